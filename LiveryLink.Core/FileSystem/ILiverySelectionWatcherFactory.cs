/*
 * Declares a factory that creates a livery selection watcher for a given unit.
 */
namespace LiveryLink.Core.FileSystem;

public interface ILiverySelectionWatcherFactory
{
	ILiverySelectionWatcher Create(string unit);
}
