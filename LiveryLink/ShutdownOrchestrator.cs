using System.Diagnostics;
using System.IO;
using LiveryLink.Common.Config;
using LiveryLink.Core;
using LiveryLink.Core.Updater;
using Sentry;
using Serilog;
using Application = System.Windows.Application;

namespace LiveryLink;

public class ShutdownOrchestrator(
    ISettings<AppSettings> settings,
    IUpdateService updateService) : IShutdownOrchestrator
{
    private readonly EnumerationOptions _enumerationOptions = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 2,
        IgnoreInaccessible = true
    };

    /// <summary>
    /// Volatile so a shutdown started on one thread is seen by others checking IsShuttingDown.
    /// </summary>
    private volatile bool _isShuttingDown;

    public bool IsShuttingDown => _isShuttingDown;

    public bool WasAutoLaunched { get; set; } = false;

    public void Shutdown()
    {
        // Repeat calls are ignored while a shutdown is under way; the check and set are not
        // atomic, so two simultaneous callers can both pass.
        if (_isShuttingDown)
        {
            return;
        }

        _isShuttingDown = true;

        Log.Information("Shutting down...");

        try
        {
            // When this is going up to 10gb of files, we should clean up the temp directory on close...
            // Eventually we may need a whitelist of which file types we don't want to clear (devs may want something).
            EmptyLiveriesTempFolder();
            // The updater is started before the app exits so it can replace the files once this
            // process is gone.
            LaunchUpdater();
            SentrySdk.EndSession();
            Log.Information("Exiting");
            // Give Sentry up to two seconds to send pending events before the process ends.
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
            App.Dispatch(Application.Current.Shutdown);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during shutdown!");
            // Any failure, including in cleanup, aborts the whole sequence, so the app keeps
            // running and Shutdown can be called again.
            _isShuttingDown = false; // Allow retry if shutdown failed
        }
    }

    /// <summary>
    /// Skips cleanup, the updater and Sentry flushing.
    /// </summary>
    public void Kill()
    {
        App.Dispatch(Application.Current.Shutdown);
    }

    private void EmptyLiveriesTempFolder()
    {
        // Note: We don't want to hook up sentry in here as this is a catch-all for unknown errors
        // That said, the real errors will be sent to Sentry still anyway

        if (Directory.Exists(Default.Folder.LiveriesDownload))
        {
            var files = Directory.EnumerateFiles(Default.Folder.LiveriesDownload, "*.*", _enumerationOptions);
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                // Files still held by another process are left in place rather than failing the
                // shutdown.
                if (!fileInfo.IsLocked())
                {
                    File.Delete(file);
                }
            }
        }
    }

    private void LaunchUpdater()
    {
        // No updater runs while debugging, and none without auto-update enabled, even if an update
        // was downloaded.
        if (settings.Instance.AutoUpdate && !Debugger.IsAttached)
        {
            if (string.IsNullOrEmpty(updateService.UpdatePath))
            {
                Log.Information("No update required");
                return;
            }

            Log.Debug("Launching {Filename} -e {UpdatePath}", Const.UpdaterFilename, updateService.UpdatePath);

            var process = new ProcessStartInfo(Const.UpdaterFilename);
            // ArgumentList quotes each argument itself, so an update path with spaces arrives as
            // one argument.
            process.ArgumentList.Add("-e");
            process.ArgumentList.Add(updateService.UpdatePath);
            
            // If we reaaally wanted, we could detect if the app was (not) started from autolaunch
            // And tell the updater that as well to launch, rather than have the user do it...
            
            Log.Information("Launching updater...");
            Process.Start(process);
        }
    }
}
