/*
 * Holds the user's settings as mutable properties whose initializers supply the defaults, and
 * builds a compact summary of selected settings for error reporting. ForSentry pairs these
 * properties with the install state from DcsState.GetCurrent. That call reads its paths from
 * Settings.Instance rather than from this object, so the reported mod version follows the shared
 * settings instance.
 */
using LiveryLink.Common;
using LiveryLink.Common.Config;

namespace LiveryLink.Core;

public class AppSettings : IVersionedSettings
{
    public Version Version { get; set; } = new Version(0, 0, 1);

    public Version? ExpectedVersion { get; set; }

    /// <summary>
    /// ForSentry reports only whether each of these three folders is non-blank, never the path
    /// itself.
    /// </summary>
    public string? DcsInstallFolder { get; set; }
    public string? DcsSavedGamesFolder { get; set; }
    public string? DcsLiveriesFolder { get; set; }

    public bool ShareLiveries { get; set; } = true;
    public bool AllowUntrustedDownloads { get; set; }

    public LiveryPackStrategy LiveryPackStrategy { get; set; } = LiveryPackStrategy.Specified;

    public bool NotifyOnLiveryReceipt { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool InstalledLiveriesToTop { get; set; } = true;
    public bool NotifyOnUpdate { get; set; } = true;
    public MultiModuleStrategy MultiModuleStrategy { get; set; } = MultiModuleStrategy.Specified;
    public bool DisplayNotificationThumbnail { get; set; } = true;
    public string? Theme { get; set; } = "Light";
    public bool ShowReceivedLiveries { get; set; } = true;
    public bool GroupByModule { get; set; } = true;
    public int WindowWidth { get; set; } = 450;
    public int WindowHeight { get; set; } = 600;
    public int? DownloadSpeedLimit { get; set; }
    public bool NotifyOnLiveryAccepted { get; set; } = true;
    public bool PromptToOverwriteThumbnails { get; set; } = true;
    public bool ExtractNestedArchives { get; set; } = true;
    /// <summary>
    /// This has no initializer, so it starts at the enum's zero value, as does
    /// DeveloperDiagnostics.
    /// </summary>
    public TagLiveries TagInstalledLiveries { get; set; }
    public bool InstallMultiModuleLiveries { get; set; }
    public bool LogToFile { get; set; } = true;
    public SendTelemetry DeveloperDiagnostics { get; set; }

    /// <summary>
    /// Builds a compact settings summary; folder and notification groups collapse to a single true
    /// when every entry is set, and are otherwise sent in full.
    /// </summary>
    public object ForSentry()
    {
        // Reads the mod files from disk on every call.
        var dcsState = DcsState.GetCurrent();
        // Values are boxed as object so the dictionary can be reported as it stands. With all
        // three folders set the summary shows just true; with only the Liveries folder blank it
        // shows all three entries, Liveries being false.
        var folders = new Dictionary<string, object>
        {
            { "DCS World", !string.IsNullOrWhiteSpace(DcsInstallFolder) },
            { "Liveries", !string.IsNullOrWhiteSpace(DcsLiveriesFolder) },
            { "Saved Games", !string.IsNullOrWhiteSpace(DcsSavedGamesFolder) },
        };

        // These are grouped like the folders: all three notifications on collapses to true, and
        // any one off sends the whole dictionary.
        var notifications = new Dictionary<string, object>
        {
            { "When shared liveries are accepted", NotifyOnLiveryAccepted },
            { "When received liveries are downloaded", NotifyOnLiveryReceipt },
            { "When an update is available", NotifyOnUpdate }
        };

        // Theme, window size and the other display settings are left out of the summary.
        var uniqueSettings = new Dictionary<string, object>
        {
            { "Allow Untrusted Downloads", AllowUntrustedDownloads },
            { "Update Automatically", AutoUpdate },
            { "Folders Configured", folders.All(x => x.Value is true) ? true : folders },
            { "Install Multi-Module Liveries", InstallMultiModuleLiveries},
            { "Livery Pack Strategy", LiveryPackStrategy },
            { "Multi Module Strategy", MultiModuleStrategy },
            { "Notifications Enabled", notifications.All(x => x.Value is true) ? true : notifications },
            { "Sharing Enabled", ShareLiveries },
            { "Mod Version", dcsState.VersionsForSentry() },
            { "Developer Diagnostics", DeveloperDiagnostics },
        };

        // Omitted entirely when there is no limit, rather than reported as null.
        if (DownloadSpeedLimit.HasValue)
        {
            // The limit is reported in KB, e.g. 500 gives "500KB".
            uniqueSettings.Add("Download Limit", $"{DownloadSpeedLimit}KB");
        }
        
        // Callers get an object whose values mix booleans, enums, nested dictionaries and a
        // version or text.
        return uniqueSettings;
    }
}
