/*
 * Declares settable flags for mod install, mod removal and whether the game was auto-launched.
 */
namespace LiveryLink.Core;

public interface IDcsExitHandler
{
	bool InstallMod { get; set; }
	bool RemoveMod { get; set; }
	bool WasAutoLaunched { get; set; }
}
