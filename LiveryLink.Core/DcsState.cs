/*
 * Reports which versions of the LiveryLink mod and of the GUI hook script are installed in the DCS
 * Saved Games folder. GetCurrent reads each Lua file line by line and takes the first version
 * assignment that its regex finds. A version stays null when its file is absent or holds no match.
 * Any exception, such as a null folder setting or an unparseable version, is swallowed and leaves
 * the state as far as it got. The Is… properties derive install status from which versions are
 * non-null, and VersionsForSentry picks a compact value for error reports.
 */
using System.Text.RegularExpressions;
using LiveryLink;

namespace LiveryLink.Core;

public partial class DcsState
{
    public Version? ModVersion { get; set; }
    public Version? ScriptVersion { get; set; }

    public bool IsUpToDate(Version appVersion)
    {
        // A null version compares as false against appVersion, so a missing part counts as out of
        // date.
        return ModVersion >= appVersion && ScriptVersion >= appVersion;
    }

    public object VersionsForSentry()
    {
        if (IsInstalled)
        {
            // Equal versions collapse to one value; otherwise both are reported under their own
            // names.
            if (ModVersion == ScriptVersion)
            {
                return ModVersion!;
            }

            return new Dictionary<string, object>()
            {
                { "DCS Script", ScriptVersion! },
                { "DCS Mod", ModVersion! },
            };
        }

        if (IsModInstalled)
        {
            return ModVersion!;
        }

        if (IsScriptInstalled)
        {
            return ScriptVersion!;
        }

        return "N/A";
    }

    public bool IsInstalled => IsModInstalled && IsScriptInstalled;
    public bool IsUninstalled => !IsModInstalled && !IsScriptInstalled;
    /// <summary>
    /// Exclusive or: true when exactly one of the two parts is installed.
    /// </summary>
    public bool IsPartInstalled => IsModInstalled ^ IsScriptInstalled; 
    public bool IsModInstalled => ModVersion is not null;
    public bool IsScriptInstalled => ScriptVersion is not null;

    public static DcsState GetCurrent()
    {
        var dcsState = new DcsState();

        try
        {
            var entryPath = Path.Combine(Settings.Instance.DcsSavedGamesFolder!, "Mods\\Services\\DCS-LiveryLink\\entry.lua");
            if (File.Exists(entryPath))
            {
                var content = File.ReadLines(entryPath);
                foreach (var line in content)
                {
                    // Mod lines are trimmed and need double quotes; the script pattern below reads
                    // lines untrimmed and needs single quotes and a word boundary before version.
                    var match = ModVersionRegex().Match(line.Trim());
                    if (!match.Success) continue;
                    // e.g. version = "1.2.3" gives 1.2.3.
                    dcsState.ModVersion = new Version(match.Groups["version"].Value);
                    break;
                }
            }

            var scriptPath = Path.Combine(Settings.Instance.DcsSavedGamesFolder!, "Scripts\\Hooks\\LiveryLinkGUI.lua");
            if (File.Exists(scriptPath))
            {
                var content = File.ReadLines(scriptPath);
                foreach (var line in content)
                {
                    var match = ScriptVersionRegex().Match(line);
                    if (!match.Success) continue;
                    // e.g. version = '2.0' gives 2.0.
                    dcsState.ScriptVersion = new Version(match.Groups["version"].Value);
                    break;
                }
            }

        }
        catch { }

        return dcsState;
    }

    [GeneratedRegex("version\\s*=\\s*\\\"(?<version>[\\d.]+)\\\"")]
    private static partial Regex ModVersionRegex();

    [GeneratedRegex("\\bversion\\s*=\\s*'(?<version>[\\d.]+)'")]
    private static partial Regex ScriptVersionRegex();
}
