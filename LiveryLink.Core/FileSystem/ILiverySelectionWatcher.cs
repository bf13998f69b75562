/*
 * Declares a disposable watcher that raises a file-system Changed event.
 */
namespace LiveryLink.Core.FileSystem;

public interface ILiverySelectionWatcher : IDisposable
{
	event FileSystemEventHandler Changed;
}
