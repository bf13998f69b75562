/*
 * STILL_ACTIVE is the code Windows reports for a process still running.
 */
namespace LiveryLink.Common {
	public enum ExitCode {
		STILL_ACTIVE = 259
	}
}
