/*
 * File system watcher on the given path or the configured liveries folder, raising events for it
 * and every subfolder from construction.
 */
namespace LiveryLink.Browser
{
    using System.IO;
    using LiveryLink.Core;

    /// <summary>
    /// Watches the liveries folder for changes
    /// </summary>
    internal class LiveryWatcher : FileSystemWatcher
    {
        public LiveryWatcher(string path = null)
            : base(path ?? Settings.Instance.DcsLiveriesFolder)
        {
            EnableRaisingEvents = true;
            IncludeSubdirectories = true;
        }
    }
}
