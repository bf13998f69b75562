/*
 * Holds the updater's process name and its executable file name as fixed constants.
 */
namespace LiveryLink.Core;

public static class Const
{
	public const string UpdaterProcess = "LiveryLinkUpdater";
	public const string UpdaterFilename = "LiveryLinkUpdater.exe";
}
