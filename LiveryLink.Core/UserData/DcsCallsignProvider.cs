using System.Text.RegularExpressions;
using Sentry;

namespace LiveryLink.Core.UserData;

public partial class DcsCallsignProvider
{
    /// <summary>
    /// Once a lookup returns a name, it is kept for the life of this instance. A null result is not
    /// stored, so the lookup runs again on the next call.
    /// </summary>
    private string _callsign;

    /// <summary>
    /// Gets the callsign or null if the callsign is empty or cannot be found
    /// </summary>
    public string GetCallsign()
    {
        try
        {
            // Check is we have already tried to get the callsign this session
            if (_callsign != null) {
                return _callsign;
            }
            _callsign = GetPilotCallsign();
            return _callsign;
        }
        catch (Exception e)
        {
            // Ignore, this is a non-critical piece of functionality
            SentrySdk.CaptureException(e);
            // Any failure, such as an unreadable file or a missing folder setting, gives null and
            // nothing is cached.
            return null;
        }
    }

    /// <summary>
    /// Gets the first defined pilot callsign, looking in `Config\nicknames.lua`, then `MissionEditor\logbook.lua`,
    /// then the first crash log in `Logs`.
    /// </summary>
    public static string GetPilotCallsign()
    {
        // Sources are tried in order and the first non-null wins. An empty name from the logbook
        // or crash log counts as found and stops the search.
        return GetPilotCallsignFromNicknames(Settings.Instance.DcsSavedGamesFolder) ??
               GetPilotCallsignFromLogbook(Settings.Instance.DcsSavedGamesFolder) ??
               GetPilotCallsignFromCrashLog(Settings.Instance.DcsSavedGamesFolder);
    }

    /// <summary>
    /// Gets the PlayerName value from the `Config\nicknames.lua`. This file exists when playing the game in multiplayer
    /// and will contain the unique identifier and the last seen player name.
    /// </summary>
    /// <returns>The PlayerName value, otherwise, `null` if player name not found</returns>
    private static string GetPilotCallsignFromNicknames(string dcsSavedGamesFolder)
    {
        // Uses backslash paths, following the Windows folder layout.
        var nicknamesLuaPath = Path.Combine(dcsSavedGamesFolder, "Config\\nicknames.lua");

        // Verify we have a valid file to read
        if (!File.Exists(nicknamesLuaPath))
        {
            return null;
        }

        // Find the player name property in the file (should be early on)
        foreach (var line in File.ReadLines(nicknamesLuaPath))
        {
            // Reads lazily and stops at the first matching line. The pattern needs at least one
            // character between the quotes.
            var match = NicknameRegex().Match(line);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        // Not found
        return null;
    }
    
    /// <summary>
    /// Gets a player callsign from the logbook in the MissionEditor folder
    /// </summary>
    /// <returns>The PlayerName value, otherwise, `null` if player name not found</returns>
    private static string GetPilotCallsignFromLogbook(string dcsSavedGamesFolder)
    {
        var logbookLuaPath = Path.Combine(dcsSavedGamesFolder, "MissionEditor\\logbook.lua");
        
        if (!File.Exists(logbookLuaPath))
        {
            return null;
        }

        // Find the player name property in the file (should be early on)
        foreach (var line in File.ReadLines(logbookLuaPath))
        {
            // Values starting "new pilot" or "new callsign", with optional digits, do not match,
            // so those entries are skipped.
            var match = LogbookRegex().Match(line);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        // Not found
        return null;
    }

    /// <summary>
    /// Gets a player callsign from any crash logs in `{DCS Saved Games}\Logs`, this file may contain the player name in
    /// the following format (as an example): "UserName: 'Gambit'".
    /// </summary>
    /// <returns>The PlayerName value, otherwise, `null` if player name not found</returns>
    private static string GetPilotCallsignFromCrashLog(string dcsSavedGamesFolder) 
    {
        var logsDirectory = Path.Combine(dcsSavedGamesFolder, "Logs");
        
        // Check the directory exists..
        if (!Directory.Exists(logsDirectory))
        {
            return null;
        }

        // Find the first crash file, use the filename from the headline
        var firstCrashFilename = Directory.GetFiles(logsDirectory, "*.crash")
            .FirstOrDefault();
        
        //.. if no crash logs found, return early...
	    if (firstCrashFilename == null) {
	        return null;	
        }

        // Only the one crash file chosen above is searched. Directory.GetFiles guarantees no
        // order, so which file that is can vary.
        foreach (var line in File.ReadLines(firstCrashFilename))
        {
            var match = CrashLogRegex().Match(line);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        // Not found
        return null;
    }

    /// <summary>
    /// Matches the PlayerName property and the value on the line, e.g. 'PlayerName = "foo"', expects to find an equals and
    /// quoted value. Value is extracted into a group
    /// </summary>
    [GeneratedRegex("PlayerName\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex NicknameRegex();

    /// <summary>
    /// Matches the name property in the files `MissionEditor\logbook.lua` in the format of
    /// `["name"] = "{value}",`. Value is extracted into a group
    /// </summary>
    [GeneratedRegex("\\s*\\[\"(?:name)\"\\]\\s*=\\s*\"((?!new\\s*(?:pilot|callsign)\\d*)[^\"]*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex LogbookRegex();
    
    /// <summary>
    /// Match the UserName property in the files .../Logs/*.crash in the format of UserName: 'pilot'`
    /// </summary>
    [GeneratedRegex("UserName:\\s*'([^']*)'", RegexOptions.IgnoreCase)]
    private static partial Regex CrashLogRegex();
}
