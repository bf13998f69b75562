using System.IO;
using System.Text.RegularExpressions;
using LiveryLink.Core;
using static LiveryLink.Core.Event;

namespace LiveryLink;

public partial class ModuleDetector : IModuleDetector
{
    /// <summary>
    /// Recursion depth 2 reaches entry.lua files in each module folder and up to two levels below
    /// it; deeper files are never scanned. Unreadable folders are skipped instead of aborting the
    /// enumeration.
    /// </summary>
    private static readonly EnumerationOptions _enumerationOptions = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 2,
        IgnoreInaccessible = true
    };

    /// <summary>
    /// A missing install or saved-games folder only shows a notice and leaves that list empty, so
    /// the result is always non-null even when both folders are absent.
    /// </summary>
    public ModuleCollection GetInstalledModules()
    {
        IEnumerable<ModuleDefinition> coreMods = Array.Empty<ModuleDefinition>();
        IEnumerable<ModuleDefinition> userMods = Array.Empty<ModuleDefinition>();

        var coreModsPath = Path.Combine(Settings.Instance.DcsInstallFolder, "Mods\\aircraft");
        var userModsPath = Path.Combine(Settings.Instance.DcsSavedGamesFolder, "Mods\\aircraft");

        if (!Directory.Exists(Settings.Instance.DcsInstallFolder))
        {
            Notify.Info(
                "Couldn't find DCS World folder. Please ensure this is set correctly in the options.");
        }
        else
        {
            coreMods = GetCoreMods(coreModsPath);
        }

        if (!Directory.Exists(Settings.Instance.DcsSavedGamesFolder))
        {
            Notify.Info(
                "Couldn't find Saved Games DCS folder. Please ensure this is set correctly in the options.");
        }
        else
        {
            // The core path is passed along with the user path, so core modules are also parsed by
            // the user-mod rules and may appear in both lists.
            userMods = GetUserMods(coreModsPath, userModsPath);
        }

        return new ModuleCollection {CoreMods = coreMods, UserMods = userMods};
    }

    /// <summary>
    /// Lazily evaluated: the folder check and its exception run only when the caller first
    /// enumerates the result, not when this method is called.
    /// </summary>
    public IEnumerable<ModuleDefinition> GetCoreMods(string modulesFolder)
    {
        if (!Directory.Exists(modulesFolder))
        {
            throw new InvalidOperationException("Could not access the Mods\\aircraft folder!");
        }

        // Files are read one at a time as the sequence is consumed, so a read failure surfaces
        // during enumeration.
        var entries = Directory.EnumerateFiles(
            modulesFolder, "entry.lua", _enumerationOptions);

        foreach (var entry in entries)
        {
            var entryContent = File.ReadAllText(entry);
            var module = GetModule(entryContent);
            if (module != null)
            {
                yield return module;
            }
        }
    }

    /// <summary>
    /// Folders that don't exist are skipped silently, unlike GetCoreMods, which throws.
    /// </summary>
    public IEnumerable<ModuleDefinition> GetUserMods(params string[] folders)
    {
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            var entries = Directory.EnumerateFiles(
                folder, "entry.lua", _enumerationOptions);

            foreach (var entry in entries)
            {
                var entryContent = File.ReadAllText(entry);
                var module = GetUserMod(entryContent);
                if (module != null)
                {
                    yield return module;
                }
            }
        }
    }

    /// <summary>
    /// The unique name is taken from the first of shortName, update_id and fileMenuName that
    /// matches, in that order. Returns null unless both a display name and one of these are found.
    /// </summary>
    private static ModuleDefinition GetUserMod(string entryContent)
    {
        string displayName = null;
        string uniqueName = null;

        var displayNameMatch = DisplayNameRegex().Match(entryContent);
        if (displayNameMatch.Success)
        {
            displayName = displayNameMatch.Groups[1].Value;
        }

        // Only "user" and "update" mods seem to contain the update_id,
        // so this identifier wouldn't match with anything in the liveries folder.
        // That said, there doesn't appear to be any mods that use the shortName anymore. However, that also means
        // the following 2 checks will be more common to find.
        var shortNameMatch = ShortNameRegex().Match(entryContent);
        if (shortNameMatch.Success)
        {
            uniqueName = shortNameMatch.Groups[1].Value;
        }
        else
        {
            var updateIdMatch = UpdateIdRegex().Match(entryContent);
            if (updateIdMatch.Success)
            {
                uniqueName = updateIdMatch.Groups[1].Value;
            }
            else
            {
                // Fallback to fileMenuName as our unique name
                // Many third party devs, especially JF-17, do this
                // I haven't really found any mods that don't have fileMenuName either
                // so it's quite widely used "feature"
                var fileMenuNameMatch = FileMenuNameRegex().Match(entryContent);
                if (fileMenuNameMatch.Success)
                {
                    uniqueName = fileMenuNameMatch.Groups[1].Value;
                }
            }
        }

        // A module needs both a name and an identifier to be matched against liveries, so partial
        // entries are dropped.
        if (displayName == null || uniqueName == null)
        {
            return null;
        }

        return new ModuleDefinition
        {
            Name = displayName,
            Units = [uniqueName]
        };
    }

    /// <summary>
    /// Core modules are identified by every type = "..." value in the file, so one entry.lua can
    /// yield several units.
    /// </summary>
    private static ModuleDefinition GetModule(string entryContent)
    {
        string moduleName = null;
        List<string> units = [];

        var displayNameMatch = DisplayNameRegex().Match(entryContent);
        if (displayNameMatch.Success)
        {
            moduleName = displayNameMatch.Groups[1].Value;
        }

        // Any quoted type assignment counts, including lines such as type = "update", so Units may
        // hold values that aren't aircraft types.
        var typeMatches = TypeRegex().Matches(entryContent);
        foreach (Match typeMatch in typeMatches)
        {
            units.Add(typeMatch.Groups[1].Value);
        }

        if (moduleName == null || units.Count == 0)
        {
            return null;
        }

        return new ModuleDefinition
        {
            Name = moduleName,
            Units = units.ToArray()
        };
    }

    // Thanks ChatGPT for this easy to read, RegEx syntax!
    // I still can't wrap my head around RegEx, but there we go.
    // I've tested it at https://regex101.com/codegen?language=dotnet and seems to work well
    // It handles:

    // displayName	= _("F-14B");
    // displayName	="<SOME NAME>";
    // displayName	=   _("<SOME NAME>");
    // displayName=   _("<SOME NAME>");
    // displayName=   _("<SOME NAME>");
    // displayName = _("<SOME NAME>");
    // displayName=_("<SOME NAME>");
    // displayName = _("<SOME NAME>");
    // displayName = _("<SOME NAME>");

    // type = "update";

    // shortName and update_id are similar but are for different mod types
    // shortName works typically on x-planes converted to DCS but can work elsewhere
    // update_id is more widely used but used primarily in "user" mods
    // 
    // shortName   = "p38-w-belly";
    // update_id   = "p38-w-belly";

    [GeneratedRegex(@"\s*displayName\s*=\s*_?\(?""(.*?)""\)?", RegexOptions.Multiline)]
    private static partial Regex DisplayNameRegex();

    /// <summary>
    /// The name is whatever sits between the first pair of double quotes, with an optional _(
    /// wrapper; an empty string still counts as a match.
    /// </summary>
    [GeneratedRegex(@"\s*shortName\s*=\s*_?\(?""(.*?)""\)?", RegexOptions.Multiline)]
    private static partial Regex ShortNameRegex();

    [GeneratedRegex(@"\s*update_id\s*=\s*_?\(?""(.*?)""\)?", RegexOptions.Multiline)]
    private static partial Regex UpdateIdRegex();

    /// <summary>
    /// Unlike the others this is anchored at line start, so a commented-out or indented-after-text
    /// fileMenuName is ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*fileMenuName\s*=\s*_?\(?""(.*?)""\)?", RegexOptions.Multiline)]
    private static partial Regex FileMenuNameRegex();

    /// <summary>
    /// Requires at least one character between the quotes, so type = "" is not collected.
    /// </summary>
    [GeneratedRegex(@"type\s*=\s*""([^""]+)""", RegexOptions.Multiline)]
    private static partial Regex TypeRegex();
}
