/*
 * Adds a HasEnded check to Process that reads the exit code through Win32 calls instead of managed
 * properties. It opens a limited-query handle from the process id, reads the exit code, compares
 * it with the still-active code, and closes the handle before either return.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LiveryLink.Common.Extensions;

public static class ProcessExtensions
{
    [DllImport("kernel32.dll")]
    static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);


    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool CloseHandle(nint handle);

    public static bool HasEnded(this Process process)
    {
        // A null process has nothing left to run, so it is reported as ended.
        if (process == null)
        {
            return true;
        }

        nint procHandle = OpenProcess(ProcessAccessFlags.PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
        GetExitCodeProcess(procHandle, out uint exitCode);
        // STILL_ACTIVE means the process is still running, so anything else is treated as ended.
        if (exitCode == (uint)ExitCode.STILL_ACTIVE)
        {
            CloseHandle(procHandle);
            return false;
        }
        CloseHandle(procHandle);
        return true;
    }
}
