namespace LiveryLink.Core.Comparers;

/// <summary>
/// Two definitions are the same module when their names match, ignoring case.
/// </summary>
public class ModuleDefinitionComparer : IEqualityComparer<ModuleDefinition>
{
    public bool Equals(ModuleDefinition? x, ModuleDefinition? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(ModuleDefinition obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name ?? string.Empty);
}
