/*
 * Handles the DCS process-exit event, which the constructor subscribes to. Callers set the three
 * flags beforehand, and they are read only when the event fires.
 */
using LiveryLink.Core;
using static LiveryLink.Core.Event;
using LiveryLink.Core.DcsMod;

namespace LiveryLink.Services;

public class DcsExitHandler : IDcsExitHandler
{
    private readonly IShutdownOrchestrator _shutdownOrchestrator;
    private readonly IDcsModInstaller _modInstaller;

    public bool WasAutoLaunched { get; set; }
    public bool InstallMod { get; set; } = false;
    public bool RemoveMod { get; set; } = false;

    public DcsExitHandler(IShutdownOrchestrator shutdownOrchestrator, IDcsModInstaller modInstaller)
    {
        Event.Dcs.OnProcessExited += Dcs_OnProcessExit;
        _shutdownOrchestrator = shutdownOrchestrator;
        _modInstaller = modInstaller;
    }

    private void Dcs_OnProcessExit(object sender, EventArgs e)
    {
        if (InstallMod)
        {
            // The install starts on a thread-pool thread and the handler returns, so with
            // InstallMod set, neither removal nor shutdown runs for that exit.
            Task.Run(() => _modInstaller.InstallMod(5000));
            return;
        }

        if (RemoveMod)
        {
            _modInstaller.RemoveMod();
        }

        if (WasAutoLaunched)
        {
            _shutdownOrchestrator.Shutdown();
        }
    }
}
