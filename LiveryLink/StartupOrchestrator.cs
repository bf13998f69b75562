/*
 * Runs the app's startup sequence. It shows an optional message read from a file, checks for
 * updates and hands over to shutdown if one is pending, and offers to extract when the executable
 * path looks like a zip. It then makes sure the DCS install, Saved Games and liveries folders in
 * the settings point at existing folders, asking the user to browse when detection fails. If a
 * folder still can't be found it shows an error and calls Kill. Otherwise it creates the download
 * folder, records the app's folder in the registry and loads liveries.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Updater;
using LiveryLink.Importer;
using LiveryLink.Services;
using Microsoft.Win32;
using Serilog;
using Notification.Wpf;
using LiveryLink.Common;
using System.Text.Json;
using Sentry;

namespace LiveryLink;

public class StartupOrchestrator
{
    private readonly MainWindowViewModel _viewModel;
    private readonly DcsFolderDetector _dcsFolderDetector;
    private readonly ILiveryBrowser _liveryBrowser;
    private readonly IUpdateService _updateService;
    private readonly IShutdownOrchestrator _shutdownOrchestrator;
    private readonly ILiveryImporter _liveryImporter;
    private readonly Version _appVersion;

    public StartupOrchestrator(
        Version appVersion,
        MainWindowViewModel mainWindowViewModel,
        DcsFolderDetector dcsFolderDetector,
        ILiveryBrowser liveryBrowser,
        IUpdateService updateService,
        IShutdownOrchestrator shutdownOrchestrator,
        ILiveryImporter liveryImporter
    )
    {
        _viewModel = mainWindowViewModel;
        _dcsFolderDetector = dcsFolderDetector;
        _liveryBrowser = liveryBrowser;
        _updateService = updateService;
        _shutdownOrchestrator = shutdownOrchestrator;
        _liveryImporter = liveryImporter;

        _appVersion = appVersion;
    }

    /// <summary>
    /// Each early return ends startup. A pending update path or an accepted extraction hands off to
    /// Shutdown, and a missing folder ends with Kill, so the folder, registry and livery steps only
    /// run when none of these happen.
    /// </summary>
    public async Task StartupAsync()
    {
        // The message file is optional; when it is absent ConnectedText keeps whatever value the
        // view model already has.
        if (File.Exists(Path.Combine(Default.Folder.Dependencies, Default.File.Motd)))
        {
            _viewModel.ConnectedText = File.ReadAllText(Path.Combine(Default.Folder.Dependencies, Default.File.Motd));
        }

        await _updateService.CheckForUpdates();

        // A non-empty UpdatePath after the check means an update is ready, so startup stops here
        // before touching folders, the registry or liveries.
        if (!string.IsNullOrEmpty(_updateService.UpdatePath))
        {
            _shutdownOrchestrator.Shutdown();
            return;
        }

        if (IsRunningFromZip())
        {
            Log.Information("Running from zip");
            // Only No keeps running from the archive; any other result extracts and shuts down.
            var result = System.Windows.MessageBox.Show(
                "Running LiveryLink from Zip...\n\n" +
                "Note: Files will not be saved. Would you like to extract then run?",
                "Cannot Save Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.No)
            {
                Log.Information("Continuing from zip.");
            }
            else
            {
                Log.Information("Exiting to be able to extract");
                // Awaited, so the updater and UpdatePath are in place before shutdown starts it.
                await _updateService.ExtractLatestAppAsync(
                    Path.Combine(
                        Default.Folder.UpdatesDownload,
                        $"{Default.File.InstallerPrefix}.zip"));
                _shutdownOrchestrator.Shutdown();
                return;
            }
        }

        // The order matters: the Saved Games step also sets the liveries folder, which the third
        // step then checks, and once an earlier step throws, the later ones don't run.
        try
        {
            UpdateDcsInstallFolder();
            UpdateSavedGamesFolder();
            UpdateLiveriesFolder();
        }
        catch (DcsFolderNotFoundException)
        {
            // Kill is used rather than Shutdown here, so the temp cleanup and updater launch that
            // Shutdown performs are not run.
            System.Windows.MessageBox.Show(
                "Couldn't find your DCS World folders.\n\n" +
                "Please manually browse for the DCS World installation folder, and try again!",
                "Folders not found!",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            _shutdownOrchestrator.Kill();
            return;
        }

        // Loads the pilot's callsign for the logs and crash reports, once the folders are known.
        _ = DcsConfig.GetPilotDetails();

        // Ensure folders exist
        Directory.CreateDirectory(Default.Folder.LiveriesDownload);

        // Update the registry
        UpdateRegistry();
        
        // Liveries load last, after the download folder exists and the registry value is written.
        await _liveryBrowser.LoadLiveries(true);
    }

    /// <summary>
    /// A null ProcessPath counts as not zipped. Otherwise any ".zip" in the path, in any letter
    /// case, or either of the two device-path prefixes means zipped; for example
    /// C:\Downloads\LiveryLink.zip\LiveryLink.exe returns true.
    /// </summary>
    private bool IsRunningFromZip()
    {
        if (Environment.ProcessPath == null)
        {
            return false;
        }

        // If the path contains '.zip' then it's running from a zip file
        if (Environment.ProcessPath.Contains(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Sorry but prefixing with `\\?\` means that it is no longer a "zip" but rather a container
        if (Environment.ProcessPath.StartsWith("\\\\?\\ZIP", StringComparison.OrdinalIgnoreCase)
            || Environment.ProcessPath.StartsWith("\\\\?\\Volume", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Re-detects only when forced or when the stored path is blank or no longer exists. Detection
    /// falls back to a browse dialog, and if browsing also fails a DcsFolderNotFoundException is
    /// thrown. Returns true when the setting was replaced and false when the existing folder was
    /// kept.
    /// </summary>
    private bool UpdateDcsInstallFolder(bool force = false)
    {
        if (force ||
            string.IsNullOrWhiteSpace(Settings.Instance.DcsInstallFolder)
            || !Directory.Exists(Settings.Instance.DcsInstallFolder))
        {
            if (!_dcsFolderDetector.TryFindDcsInstall(out var installFolder))
            {
                System.Windows.MessageBox.Show(
                    "Please browse to your \"DCS World\" installation folder.",
                    "\"DCS World\" installation folder not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                if (!_dcsFolderDetector.BrowseForDcsInstall(out installFolder))
                {
                    throw new DcsFolderNotFoundException("Could not find \"DCS World\" installation folder.");
                }
            }

            Settings.Instance.DcsInstallFolder = installFolder;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Follows the same pattern as the install folder, but it also resets the liveries folder to
    /// Saved Games\Liveries, so a newly chosen Saved Games folder doesn't keep a liveries path
    /// pointing into the old one.
    /// </summary>
    private bool UpdateSavedGamesFolder(bool force = false)
    {
        if (force ||
            string.IsNullOrWhiteSpace(Settings.Instance.DcsSavedGamesFolder)
            || !Directory.Exists(Settings.Instance.DcsSavedGamesFolder))
        {
            if (!_dcsFolderDetector.TryFindSavedGames(out var savedGamesFolder))
            {
                System.Windows.MessageBox.Show(
                    "Please browse to your \"Saved Games\\DCS World\" folder.",
                    "\"Saved Games\\DCS World\" folder not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                if (!_dcsFolderDetector.BrowseForSavedGames(out savedGamesFolder))
                {
                    throw new DcsFolderNotFoundException("Could not find \"Saved Games\\DCS World\" folder.");
                }
            }

            Settings.Instance.DcsSavedGamesFolder = savedGamesFolder;
            Settings.Instance.DcsLiveriesFolder = Path.Combine(savedGamesFolder, "Liveries");

            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs after the Saved Games step. When the stored liveries folder is blank or missing, it is
    /// rebuilt as Saved Games\Liveries without checking that the result exists.
    /// </summary>
    private bool UpdateLiveriesFolder(bool force = false)
    {
        if (force || string.IsNullOrWhiteSpace(Settings.Instance.DcsLiveriesFolder) ||
            !Directory.Exists(Settings.Instance.DcsLiveriesFolder))
        {
            Settings.Instance.DcsLiveriesFolder =
                Path.Combine(Settings.Instance.DcsSavedGamesFolder, "Liveries");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Skipped under a debugger. Otherwise it writes the running executable's folder as ClientPath
    /// under HKCU\SOFTWARE\LiveryLink, creating the key if needed.
    /// </summary>
    private static void UpdateRegistry()
    {
        if (!Debugger.IsAttached)
        {
            var registryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveryLink");
            registryKey.SetValue(
                "ClientPath",
                Path.GetDirectoryName(Environment.ProcessPath)!);
            registryKey.Close();
        }
    }
}
