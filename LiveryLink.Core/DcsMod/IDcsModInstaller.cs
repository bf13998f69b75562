/*
 * Declares installing a named folder, installing the mod after an optional delay, and removing the
 * mod.
 */
namespace LiveryLink.Core.DcsMod;

public interface IDcsModInstaller
{
	Task InstallFolder(string folderName);
	Task InstallMod(int delayMilliseconds = 0);
	void RemoveMod();
}
