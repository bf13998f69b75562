/*
 * Watches for a running process named "DCS" and raises an exit notification when it ends. The
 * constructor starts a search timer that runs TrySetup one second later and then every five
 * seconds. Once a live process is found, that timer is disposed and the process's Exited event is
 * subscribed. If that setup throws Win32Exception, a second timer polls every five seconds
 * instead, first through HasEnded and then by asking kernel32 for the exit code. Both paths end in
 * Process_Exited, which starts a new search timer before raising Event.Dcs.Exited, so watching
 * resumes for the next launch.
 */
using System.ComponentModel;
using System.Diagnostics;
using LiveryLink.Common;
using LiveryLink.Common.Extensions;
using Process = System.Diagnostics.Process;

namespace LiveryLink.Core;

public class DcsClient
{
    /// <summary>
    /// Disposed once a process is found, and replaced with a new timer each time Process_Exited
    /// runs.
    /// </summary>
    private Timer _checkForProcessTimer;
    private Timer _waitForExitTimer;
    private Process? _process;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    public const string ProcessName = "DCS";

    public DcsClient()
    {
        _checkForProcessTimer = CheckForProcessTimer();
    }

    private void TrySetup(object? state)
    {
        _process = GetProcess();
        try
        {
            // With no process, or one that already ended, the search timer stays active and tries
            // again on its next tick.
            if (_process is null || _process.HasExited) return;

            
            // Disposing the search timer first stops later ticks from picking up the process again
            // and adding a second Exited handler.
            _checkForProcessTimer?.Dispose();
            _process.EnableRaisingEvents = true;
            _process.Exited += Process_Exited;
        }
        catch (Win32Exception)
        {
            _checkForProcessTimer?.Dispose();
            // Fallback when reading or watching the process throws Win32Exception: exit is
            // detected by polling instead of by the event.
            _waitForExitTimer = new Timer(CheckForExit, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }
    }

    private void CheckForExit(object? state)
    {
        if (_process is null || _process.HasEnded())
        {
            _waitForExitTimer?.Dispose();
            Process_Exited(state, EventArgs.Empty);
            return;
        }

        // Opened with limited query rights only; the handle is closed on both branches below.
        var processHandle = OpenProcess(ProcessAccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, _process.Id);

        GetExitCodeProcess(processHandle, out var exitCode);
        // STILL_ACTIVE means the process has not exited yet.
        if (exitCode == (uint)ExitCode.STILL_ACTIVE)
        {
            CloseHandle(processHandle);
            return;
        }

        _waitForExitTimer?.Dispose();
        CloseHandle(processHandle);
        Process_Exited(state, EventArgs.Empty);
    }

    public void Kill()
    {
        // Ends only the first process found by name, and does nothing when none is running.
        GetProcess()?.Kill();
    }

    public bool IsRunning()
    {
        return Process.GetProcessesByName(ProcessName).Length > 0;
    }

    public Process? GetProcess()
    {
        return Process.GetProcessesByName(ProcessName).FirstOrDefault();
    }

    private Timer CheckForProcessTimer()
    {
        return new Timer(TrySetup, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
    }

    private void Process_Exited(object? sender, EventArgs e)
    {
        // The new search timer is created before the event is raised, so the next DCS launch is
        // picked up whatever the event handlers do.
        _checkForProcessTimer = CheckForProcessTimer();
        Event.Dcs.Exited();
    }
}
