/*
 * Describes one aircraft module and how to recognise it, either by unit name through the static
 * lookups over Default.ModuleDefinitions or by texture file name through IsForThisModule.
 */
namespace LiveryLink.Core;

using System.Diagnostics;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public class ModuleDefinition
{
    private string DebuggerDisplay => Name ?? "";

    public string Prefix { get; set; } = "♦";

    public string[] Units { get; set; } = Array.Empty<string>();

    public string[] AltUnits { get; set; } = Array.Empty<string>();

    public string[] TextureNames { get; set; } = Array.Empty<string>();

    public string[] MatchPatterns { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Returns the first module, in Default.ModuleDefinitions order, whose Name matches while
    /// ignoring case.
    /// </summary>
    public static ModuleDefinition? ByName(string name)
        => Default.ModuleDefinitions.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching ignores case, and a null name matches nothing. Example: A has Units ["x","y"] and B
    /// has Units ["y"]; for "y", B wins because y is its primary unit, even though A comes first.
    /// </summary>
    public static ModuleDefinition? ByUnitName(string name)
    {
        IEnumerable<ModuleDefinition> allMatches =
            Default.ModuleDefinitions.Where(m => m.Units.Any(u => u.Equals(name, StringComparison.OrdinalIgnoreCase))
                || m.AltUnits.Any(u => u.Equals(name, StringComparison.OrdinalIgnoreCase)));

        // The order of preference is: primary unit (Units[0]), then any unit, then an alternate
        // unit. A module with an empty Units array can still match by an alt unit.
        return
            allMatches.FirstOrDefault(m => m.Units.Length > 0 && m.Units[0].Equals(name, StringComparison.OrdinalIgnoreCase))
         ?? allMatches.FirstOrDefault(m => m.Units.Any(u => u.Equals(name, StringComparison.OrdinalIgnoreCase)))
         ?? allMatches.FirstOrDefault(m => m.AltUnits.Any(u => u.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    public AircraftType AircraftType { get; set; }

    public string Name { get; set; } = null!;

    public bool IsCommunityMod { get; set; }

    /// <summary>
    /// Name of the folder the community mod uses
    /// </summary>
    public string? ModFolder { get; set; }

    /// <summary>
    /// True for a case-insensitive exact match in TextureNames or a name starting with any
    /// MatchPatterns entry; patterns are plain prefixes, so "wing" matches "WING_left.dds".
    /// </summary>
    public bool IsForThisModule(string filename)
    {
        if (TextureNames.Contains(filename, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (string prefix in MatchPatterns)
        {
            if (filename.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
