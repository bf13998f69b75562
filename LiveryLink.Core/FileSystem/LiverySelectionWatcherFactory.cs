/*
 * Builds a selection watcher on one unit's folder under the configured DCS liveries folder.
 */
namespace LiveryLink.Core.FileSystem;

public class LiverySelectionWatcherFactory : ILiverySelectionWatcherFactory
{
    public ILiverySelectionWatcher Create(string unit)
        => new LiverySelectionWatcher(Path.Combine(Settings.Instance.DcsLiveriesFolder!, unit));
}
