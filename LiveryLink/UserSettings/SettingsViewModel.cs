/*
 * Copies the shared Settings.Instance values into bindable properties when constructed, lets the
 * view edit them, and writes them all back and saves when the window-closing command runs. Two
 * enum settings, livery tagging and diagnostics, are each shown as a pair of dependent checkboxes
 * and recombined on save. The download limit is shown as a number plus a 1024-based unit index and
 * turned back into a single raw value. Folder paths can be browsed through DcsFolderDetector, and
 * empty ones are filled by detection or a forced prompt before saving. Browser reload and tag
 * refresh events are raised only when their settings actually change.
 */
using CommunityToolkit.Mvvm.Input;
using LiveryLink.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common;
using System.IO;
using System;
using LiveryLink.Services;
using LiveryLink.Themes;
using System.Collections.Generic;
using System.Linq;

namespace LiveryLink.UserSettings;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the folder browse dialogs and auto-detection used by the browse commands and by the
    /// forced folder updates on closing.
    /// </summary>
    private readonly DcsFolderDetector _dcsFolderDetector;

    [ObservableProperty]
    private string dcsInstallFolder;

    [ObservableProperty]
    private string dcsSavedGamesFolder;

    [ObservableProperty]
    private string dcsLiveriesFolder;

    [ObservableProperty]
    private bool shareLiveries;

    [ObservableProperty]
    private bool allowUntrustedDownloads;

    [ObservableProperty]
    private LiveryPackStrategy liveryPackStrategy;

    /// <summary>
    /// On save the stored strategy is cast from this index, not taken from LiveryPackStrategy.
    /// </summary>
    [ObservableProperty]
    private int liveryPackStrategySelectedIndex;

    [ObservableProperty]
    private MultiModuleStrategy multiModuleStrategy;

    [ObservableProperty]
    private int multiModuleStrategySelectedIndex;

    [ObservableProperty]
    private bool notifyOnLiveryReceipt;

    [ObservableProperty]
    private bool notifyOnLiveryAccepted;

    /// <summary>
    /// Null means no limit is set. Otherwise the stored limit is this value times 1024 raised to
    /// DownloadUnitSelectedIndex.
    /// </summary>
    [ObservableProperty]
    private int? downloadSpeedLimit;

    /// <summary>
    /// Power of 1024 that DownloadSpeedLimit is scaled by: 0 keeps the raw value, 1 multiplies by
    /// 1024, 2 by 1048576.
    /// </summary>
    [ObservableProperty]
    private int downloadUnitSelectedIndex;

    [ObservableProperty]
    private bool installedLiveriesToTop;

    [ObservableProperty]
    private bool notifyOnUpdate;

    [ObservableProperty]
    private bool autoUpdate;

    [ObservableProperty]
    private bool installMultiModuleLiveries;

    [ObservableProperty]
    private bool displayNotificationThumbnail;

    [ObservableProperty]
    private ListItemModel selectedTheme;

    [ObservableProperty]
    private ListItemModel[] themeOptions;

    [ObservableProperty]
    private bool promptToOverwriteThumbnails;

    [ObservableProperty]
    private bool extractNestedArchives;

    /// <summary>
    /// Keyed by the theme name stored in Settings.Theme. Its values populate ThemeOptions, and an
    /// empty or unknown stored name falls back to the System entry.
    /// </summary>
    private static readonly Dictionary<string, ListItemModel> _themes = new Dictionary<string, ListItemModel>
        {
            { "System", new ListItemModel("System") },
            { "Light", new ListItemModel("Light") },
            { "Dark", new ListItemModel("Dark") },
        };

    [ObservableProperty]
    private bool tagInstalledLiveries;

    [ObservableProperty]
    private bool tagByCoalition;

    [ObservableProperty]
    private bool logToFile;

    [ObservableProperty]
    private bool developerDiagnostics;

    [ObservableProperty]
    private bool includeCallsignInLogs;

    public SettingsViewModel(DcsFolderDetector dcsFolderDetector)
    {
        _dcsFolderDetector = dcsFolderDetector;
        ShareLiveries = Settings.Instance.ShareLiveries;
        DcsInstallFolder = Settings.Instance.DcsInstallFolder;
        AllowUntrustedDownloads = Settings.Instance.AllowUntrustedDownloads;
        DcsSavedGamesFolder = Settings.Instance.DcsSavedGamesFolder;
        DcsLiveriesFolder = Settings.Instance.DcsLiveriesFolder;
        NotifyOnLiveryReceipt = Settings.Instance.NotifyOnLiveryReceipt;
        NotifyOnLiveryAccepted = Settings.Instance.NotifyOnLiveryAccepted;
        InstalledLiveriesToTop = Settings.Instance.InstalledLiveriesToTop;
        NotifyOnUpdate = Settings.Instance.NotifyOnUpdate;
        AutoUpdate = Settings.Instance.AutoUpdate;
        InstallMultiModuleLiveries = Settings.Instance.InstallMultiModuleLiveries;
        DisplayNotificationThumbnail = Settings.Instance.DisplayNotificationThumbnail;
        PromptToOverwriteThumbnails = Settings.Instance.PromptToOverwriteThumbnails;
        ExtractNestedArchives = Settings.Instance.ExtractNestedArchives;
        MultiModuleStrategy = Settings.Instance.MultiModuleStrategy;
        // The selected index is the enum's numeric value, and OnWindowClosing casts it back. The
        // list order in the view must match the enum order.
        MultiModuleStrategySelectedIndex = (int)Settings.Instance.MultiModuleStrategy;
        LiveryPackStrategy = Settings.Instance.LiveryPackStrategy;
        LiveryPackStrategySelectedIndex = (int)Settings.Instance.LiveryPackStrategy;
        // Maps None to both boxes off, Simple to only the first on, and ByCoalition to both on.
        // Setting TagInstalledLiveries runs OnTagInstalledLiveriesChanged, which copies its value
        // into TagByCoalition, so the next line must come after it. For Simple the handler sets
        // TagByCoalition to true and the next line resets it to false.
        TagInstalledLiveries = Settings.Instance.TagInstalledLiveries != TagLiveries.None;
        TagByCoalition = Settings.Instance.TagInstalledLiveries == TagLiveries.ByCoalition;
        LogToFile = Settings.Instance.LogToFile;
        // Same pairing as the tag settings: None, Anonymous (first box only) or All (both boxes).
        // The next line must again follow, because OnDeveloperDiagnosticsChanged overwrites
        // IncludeCallsignInLogs.
        DeveloperDiagnostics = Settings.Instance.DeveloperDiagnostics != SendTelemetry.None;
        IncludeCallsignInLogs = Settings.Instance.DeveloperDiagnostics == SendTelemetry.All;

        // Divides by 1024 until the value is below 1024, counting the steps as the unit index.
        // 3145728 becomes 3072, then 3, with index 2. Integer division drops remainders, so 1536
        // is shown as 1 with index 1. When no limit is stored, DownloadSpeedLimit stays null.
        if (Settings.Instance.DownloadSpeedLimit is not null)
        {
            var i = 0;
            var limit = Settings.Instance.DownloadSpeedLimit.Value;
            while (limit >= 1024)
            {
                limit = limit / 1024;
                i += 1;
            }
            DownloadSpeedLimit = limit;
            DownloadUnitSelectedIndex = i;
        }

        ThemeOptions = _themes.Values.ToArray();
        if (string.IsNullOrEmpty(Settings.Instance.Theme))
        {
            SelectedTheme = _themes["System"];
        }
        else
        {
            SelectedTheme = _themes.TryGetValue(Settings.Instance.Theme, out var selectedTheme) ? selectedTheme : _themes["System"];
        }
    }

    /// <summary>
    /// Applies the theme as soon as the selection changes. It is only written to Settings when the
    /// window closes.
    /// </summary>
    [RelayCommand]
    private void ThemeChanged()
        => ThemeManager.ApplyTheme(SelectedTheme.SelectedValue.ToString()!);

    [RelayCommand]
    private void BrowseToDcsInstall()
    {
        if (_dcsFolderDetector.BrowseForDcsInstall(out var folderResult))
        {
            DcsInstallFolder = folderResult;
        }
    }

    [RelayCommand]
    private void BrowseToSavedGames()
    {
        if (_dcsFolderDetector.BrowseForSavedGames(out var folderResult))
        {
            DcsSavedGamesFolder = folderResult;
        }
    }

    [RelayCommand]
    private void BrowseToLiveries()
    {
        // Passes the current, possibly unsaved, saved-games path to the liveries browse dialog.
        if (_dcsFolderDetector.BrowseForLiveries(out var folderResult, DcsSavedGamesFolder))
        {
            DcsLiveriesFolder = folderResult;
        }
    }

    [RelayCommand]
    private void OnWindowClosing()
    {
        // Detection or the forced prompt runs before anything is written. If the user cancels, the
        // thrown DcsFolderNotFoundException leaves Settings unchanged.
        if (string.IsNullOrWhiteSpace(DcsInstallFolder))
        {
            ForceUpdateDcsInstallFolder();
        }

        if (string.IsNullOrWhiteSpace(DcsSavedGamesFolder))
        {
            ForceUpdateSavedGamesFolder();
        }

        // By now the saved-games folder is non-empty, so a blank liveries path becomes its
        // Liveries subfolder.
        if (string.IsNullOrWhiteSpace(DcsLiveriesFolder))
        {
            DcsLiveriesFolder = Path.Combine(DcsSavedGamesFolder, "Liveries");
        }

        Settings.Instance.DcsInstallFolder = DcsInstallFolder;
        Settings.Instance.DcsSavedGamesFolder = DcsSavedGamesFolder;

        // The browser reloads only when the liveries path differs from the stored one.
        if (Settings.Instance.DcsLiveriesFolder != DcsLiveriesFolder)
        {
            Settings.Instance.DcsLiveriesFolder = DcsLiveriesFolder;
            Event.Browser.Reload();
        }

        Settings.Instance.ShareLiveries = ShareLiveries;
        Settings.Instance.AllowUntrustedDownloads = AllowUntrustedDownloads;
        // Casts the list indexes back to the enums, reversing the constructor's mapping.
        Settings.Instance.MultiModuleStrategy = (MultiModuleStrategy)MultiModuleStrategySelectedIndex;
        Settings.Instance.LiveryPackStrategy = (LiveryPackStrategy)LiveryPackStrategySelectedIndex;
        Settings.Instance.NotifyOnLiveryReceipt = NotifyOnLiveryReceipt;
        Settings.Instance.NotifyOnLiveryAccepted = NotifyOnLiveryAccepted;
        Settings.Instance.AutoUpdate = AutoUpdate;
        Settings.Instance.InstalledLiveriesToTop = InstalledLiveriesToTop;
        Settings.Instance.NotifyOnUpdate = NotifyOnUpdate;
        Settings.Instance.InstallMultiModuleLiveries = InstallMultiModuleLiveries;
        Settings.Instance.DisplayNotificationThumbnail = DisplayNotificationThumbnail;
        Settings.Instance.Theme = SelectedTheme.SelectedValue.ToString();
        Settings.Instance.PromptToOverwriteThumbnails = PromptToOverwriteThumbnails;
        Settings.Instance.ExtractNestedArchives = ExtractNestedArchives;
        Settings.Instance.LogToFile = LogToFile;

        // The old value is kept so the tag refresh below fires only when tagging actually changes.
        var previousLiveryTagSettings = Settings.Instance.TagInstalledLiveries;
        // ByCoalition is checked first because it can only be set together with the tagging box.
        if (TagByCoalition)
        {
            Settings.Instance.TagInstalledLiveries = TagLiveries.ByCoalition;
        }
        else if (TagInstalledLiveries)
        {
            Settings.Instance.TagInstalledLiveries = TagLiveries.Simple;
        }
        else
        {
            Settings.Instance.TagInstalledLiveries = TagLiveries.None;
        }

        if (Settings.Instance.TagInstalledLiveries != previousLiveryTagSettings)
        {
            Event.Browser.RefreshLiveryTags(Settings.Instance.TagInstalledLiveries);
        }

        // All takes precedence, mirroring how the tag setting is rebuilt above.
        if (IncludeCallsignInLogs)
        {
            Settings.Instance.DeveloperDiagnostics = SendTelemetry.All;
        }
        else if (DeveloperDiagnostics)
        {
            Settings.Instance.DeveloperDiagnostics = SendTelemetry.Anonymous;
        }
        else
        {
            Settings.Instance.DeveloperDiagnostics = SendTelemetry.None;
        }

        if (DownloadSpeedLimit.HasValue)
        {
            // For example, 3 with index 2 gives 3 × 1048576 = 3145728.
            var multiplier = Math.Pow(1024, DownloadUnitSelectedIndex);
            double limit = DownloadSpeedLimit.Value * multiplier;
            // A limit beyond int range is kept at int.MaxValue rather than wrapping.
            Settings.Instance.DownloadSpeedLimit = (int)Math.Min(limit, int.MaxValue);
        }
        else
        {
            Settings.Instance.DownloadSpeedLimit = null;
        }

        // Runs after every setting, including DeveloperDiagnostics, has been written, and before
        // the settings are saved.
        SentryConfig.ConfigureScope();
        Settings.Save();
    }

    /// <summary>
    /// Tries auto-detection first, then shows a message and the browse dialog. It throws if
    /// browsing is cancelled, so the property is only assigned a found or chosen path.
    /// </summary>
    private void ForceUpdateDcsInstallFolder()
    {
        if (!_dcsFolderDetector.TryFindDcsInstall(out var installFolder))
        {
            MessageBox.Show("Please browse to your \"DCS World\" installation folder.",
                "\"DCS World\" installation folder not found", MessageBoxButton.OK, MessageBoxImage.Information);

            if (!_dcsFolderDetector.BrowseForDcsInstall(out installFolder))
            {
                throw new DcsFolderNotFoundException("Could not find \"DCS World\" installation folder.");
            }
        }

        DcsInstallFolder = installFolder;
    }

    /// <summary>
    /// Same detect, prompt, browse or throw sequence as ForceUpdateDcsInstallFolder, for the saved
    /// games folder.
    /// </summary>
    private void ForceUpdateSavedGamesFolder()
    {
        if (!_dcsFolderDetector.TryFindSavedGames(out var savedGamesFolder))
        {
            MessageBox.Show("Please browse to your \"Saved Games\\DCS World\" folder.",
                "\"Saved Games\\DCS World\" folder not found", MessageBoxButton.OK, MessageBoxImage.Information);

            if (!_dcsFolderDetector.BrowseForSavedGames(out savedGamesFolder))
            {
                throw new DcsFolderNotFoundException("Could not find \"Saved Games\\DCS World\" folder.");
            }
        }

        DcsSavedGamesFolder = savedGamesFolder;
    }

    /// <summary>
    /// Checking or unchecking the tagging box sets the by-coalition box to match. It also raises a
    /// change for IsTagByCoalitionEnabled so the dependent box's enabled state updates.
    /// </summary>
    partial void OnTagInstalledLiveriesChanged(bool value)
    {
        TagByCoalition = value;
        OnPropertyChanged(nameof(IsTagByCoalitionEnabled));
    }

    /// <summary>
    /// Same coupling as the tag boxes, between diagnostics and including the callsign in logs.
    /// </summary>
    partial void OnDeveloperDiagnosticsChanged(bool value)
    {
        IncludeCallsignInLogs = value;
        OnPropertyChanged(nameof(IsIncludeCallsignInLogsEnabled));
    }

    /// <summary>
    /// Read-only mirrors that the view uses to enable the dependent checkboxes. They are refreshed
    /// by the change handlers above.
    /// </summary>
    public bool IsTagByCoalitionEnabled => TagInstalledLiveries;

    public bool IsIncludeCallsignInLogsEnabled => DeveloperDiagnostics;
}
