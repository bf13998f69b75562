/*
 * Joins core and user modules; AllModules keeps core modules first and drops later duplicates by
 * ModuleDefinitionComparer, so a core entry wins.
 */
namespace LiveryLink.Core;

using LiveryLink.Core.Comparers;

public class ModuleCollection
{
    private static readonly ModuleDefinitionComparer _comparer = new();

    public IEnumerable<ModuleDefinition> CoreMods { get; init; } = Array.Empty<ModuleDefinition>();
    public IEnumerable<ModuleDefinition> UserMods { get; init; } = Array.Empty<ModuleDefinition>();

    public IEnumerable<ModuleDefinition> AllModules
        => CoreMods.Concat(UserMods).Distinct(_comparer);
}
