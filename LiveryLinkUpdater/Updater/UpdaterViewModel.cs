/*
 * Runs one update from start to finish. It gets an update zip, either by checking and downloading
 * or from a given path, then waits for the Livery Link and DCS World processes to exit. Next it
 * extracts the zip into the updater's own folder and reads the new version from the extracted
 * LiveryLink.exe. Finally it updates the DCS mod, notifies the user and schedules shutdown seven
 * seconds later. Progress goes through the optional UpdateProgress, and every notification and the
 * shutdown are marshalled onto the UI thread through App.Dispatch.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using LiveryLink.Common;
using LiveryLink.Core;
using LiveryLink.Core.DcsMod;
using LiveryLink.Core.Updater;
using LiveryLink.Server.Core;
using Notification.Wpf;
using Sentry;

namespace LiveryLink.Updater;

public class UpdaterViewModel
{
    private const string NotificationTitle = "Livery Link";
    private readonly Version _appVersion;
    private readonly IUpdateChecker _updateChecker;
    private readonly INotificationManager _notificationManager;
    private readonly IDcsModInstaller _modInstaller;
    private readonly DcsClient _dcsClient;

    public UpdaterViewModel(Version appVersion, INotificationManager notificationManager, IDcsModInstaller modInstaller, DcsClient dcsClient)
    {
        _appVersion = appVersion;
        // The view model builds its own update checker and HTTP client factory, and the factory is
        // not disposed here.
        _updateChecker = new UpdateChecker(new TemporaryHttpClientFactory());
        _notificationManager = notificationManager;
        _modInstaller = modInstaller;
        _dcsClient = dcsClient;
    }

    public async Task Update(string? updatePath = null, bool isSilent = false)
    {
        // Progress is null for silent runs or a given path; a using declaration on null is
        // allowed, and each later use is null-checked.
        using var progress = UpdateProgress.Create(updatePath, isSilent, _notificationManager);

        if (string.IsNullOrEmpty(updatePath))
        {
            // The second element of the result replaces updatePath; a null path is treated below
            // as already up to date.
            Serilog.Log.Information("Checking for updates...");
            (_, updatePath) = await _updateChecker.CheckAndDownload(true, false, progress);
        }
        else
        {
            var filename = Path.GetFileName(updatePath);
            Serilog.Log.Information("Auto-update will extract {Filename}...", filename);
        }

        // This branch returns without scheduling shutdown, unlike the missing-file and completion
        // paths.
        if (updatePath == null)
        {
            if (!isSilent)
            {
                NotifyInfo("Livery Link is already up to date!");
            }

            return;
        }

        if (!File.Exists(updatePath))
        {
            Serilog.Log.Error("{UpdatePath} doesn't exist!", updatePath);
            Serilog.Log.Information("Shutting down...");
            // Dispatch returns at the first await, so Update returns at once and the shutdown runs
            // on the UI thread seven seconds later.
            App.Dispatch(async void () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(7));
                Application.Current.Shutdown();
            });
            
            return;
        }

        // Only the first process named LiveryLink, if any, is awaited.
        var liveryLinkProcess = Process.GetProcessesByName("LiveryLink").FirstOrDefault();
        var dcsProcess = _dcsClient.GetProcess();

        var exitTasks = new List<Task>();

        // Comparing with false skips both a null process and one that has already exited.
        if (liveryLinkProcess?.HasExited == false)
        {
            Serilog.Log.Information("Waiting for Livery Link to exit...");
            exitTasks.Add(liveryLinkProcess.WaitForExitAsync());

            if (progress != null)
            {
                progress.Message = "Waiting for Livery Link to exit...";
            }
        }

        if (dcsProcess?.HasExited == false)
        {
            Serilog.Log.Information("Waiting for DCS World to exit...");
            exitTasks.Add(dcsProcess.WaitForExitAsync());

            if (progress != null)
            {
                // When both programs are running, this message overwrites the Livery Link one, so
                // only the DCS wait is shown.
                progress.Message = "Waiting for DCS World to exit...";
            }
        }

        // With neither process running the list is empty and WhenAll completes immediately.
        await Task.WhenAll(exitTasks);

        if (progress != null)
        {
            progress.Message = "Installing update...";
        }

        var version = ExtractZip(updatePath, progress);

        if (progress != null)
        {
            progress.Message = "Done!";
            progress.Value = 100;
        }

        Serilog.Log.Information("Version v{Version} has been extracted", version);

        // The zip is deleted, and the update reported, only when the mod step succeeds; outside
        // the development environment. On failure the zip is kept, yet shutdown is still scheduled
        // below.
        if (await UpdateModIfExists(version))
        {
            if (Environment.GetEnvironmentVariable("LIVERYLINK_ENVIRONMENT") != "development")
            {
                File.Delete(updatePath);
            }
            
            Serilog.Log.Information("Livery Link has been updated!");
            SentrySdk.CaptureMessage("Livery Link has been updated!", SentryLevel.Info);
            NotifyUpdateComplete(version);
        }

        Serilog.Log.Information("Shutting down...");
        App.Dispatch(async void () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(7));
            Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// Returns true when the mod is absent (after telling the user), when it is already at the
    /// extracted version, or when reinstalling Mods and Scripts brings it up to date. It returns
    /// false only when that last check fails. The check after installing compares with the
    /// updater's own version, not the extracted one.
    /// </summary>
    private async Task<bool> UpdateModIfExists(Version version)
    {
        var dcs = DcsState.GetCurrent();

        if (!dcs.IsInstalled && !dcs.IsPartInstalled)
        {
            NotifyInfo("Livery sharing will be unavailable because the DCS Mod is not installed. Please install from the Tools menu.");
            Serilog.Log.Information("Livery sharing will be unavailable unless the DCS mod is installed from the Tools menu");
            return true;
        }

        if (dcs.IsUpToDate(version))
        {
            Serilog.Log.Information("DCS mod was already on version v{Version}", version);
            return true;
        }

        await _modInstaller.InstallFolder("Mods");
        await _modInstaller.InstallFolder("Scripts");

        dcs = DcsState.GetCurrent();

        if (dcs.IsUpToDate(_appVersion))
        {
            Serilog.Log.Information("Updated DCS mod to v{Version}", version);
            return true;
        }

        const string message = "There was a problem installing the DCS mod";
        Serilog.Log.Error(message);
        NotifyError(message);
        return false;
    }

    /// <summary>
    /// Extracts every file entry into the folder of the running executable and overwrites existing
    /// files. Directory entries are skipped, and so is any entry whose path contains the updater's
    /// executable name (case-insensitive), so the running file is not written. Entries that would
    /// land outside the folder are skipped with a warning.
    /// </summary>
    private static Version ExtractZip(string source, INotifierProgress? progress)
    {
        var currentDir = Path.GetDirectoryName(Environment.ProcessPath);
        // Falls back to "Updater" when the process path is unavailable.
        var updater = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Updater";
        Serilog.Log.Information("Extracting {Source}...", Path.GetFileName(source));
        using var archive = ZipFile.OpenRead(source);

        foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/') && !e.FullName.Contains($"{updater}.exe", StringComparison.OrdinalIgnoreCase)))
        {
            Serilog.Log.Information("Extracting {FileName}...", entry.FullName);
            var parts = entry.FullName.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A leading "LiveryLink" folder is dropped; for example, "LiveryLink/Mods/a.lua"
            // becomes <dir>\Mods\a.lua, while "README.txt" becomes <dir>\README.txt.
            var relativePath = parts[0] == "LiveryLink"
                ? Path.Join(currentDir, Path.Join(parts[1..]))
                : Path.Join(currentDir, entry.FullName);

            if (!IsInsideFolder(currentDir, relativePath))
            {
                Serilog.Log.Warning("Skipping {FileName} because it points outside the install folder", entry.FullName);
                continue;
            }

            // Parent folders are created first, because ExtractToFile does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(relativePath)!);

            entry.ExtractToFile(relativePath, true);
        }

        // The version comes from the LiveryLink.exe now in the folder, cut to three parts to match
        // the form of the app version.
        var fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(currentDir!, "LiveryLink.exe"));
        return new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart);
    }

    /// <summary>
    /// The root gets a trailing separator, so for a root of C:\App the path C:\AppData\x does not
    /// match, while C:\App\x does. An empty or null base means the current directory. Both paths
    /// are made full first, so ".." segments are resolved before the comparison.
    /// </summary>
    private static bool IsInsideFolder(string? baseDir, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows a green notification for five seconds.
    /// </summary>
    private void NotifyUpdateComplete(Version version)
    {
        var message = $"Livery Link has been updated to v{version}!";

        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Title = NotificationTitle,
                TrimType = NotificationTextTrimType.NoTrim,
                Icon = SvgIcon.Download,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = message
            };
            _notificationManager.Show(content, expirationTime: TimeSpan.FromSeconds(5));
        });
    }

    private void NotifyInfo(string message)
    {
        App.Dispatch(() => { 
            var content = new NotificationContent
            {
                Icon = SvgIcon.Gears,
                Title = NotificationTitle,
                TrimType = NotificationTextTrimType.NoTrim,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.LightGray),
                Message = message
            };
            _notificationManager.Show(content, expirationTime: TimeSpan.FromSeconds(5));
        });
    }

    /// <summary>
    /// Shows a dark red error notification for eight seconds, wrapping to at most three rows.
    /// </summary>
    private void NotifyError(string message)
    {
        App.Dispatch(() => {
            var content = new NotificationContent
            {
                Icon = SvgIcon.CircleXmark,
                Title = NotificationTitle,
                TrimType = NotificationTextTrimType.NoTrim,
                Message = message,
                Type = Notification.Wpf.NotificationType.Error,
                Background = new SolidColorBrush(Colors.DarkRed),
                RowsCount = 3
            };
            _notificationManager.Show(content, expirationTime: TimeSpan.FromSeconds(8));
        });
    }
}
