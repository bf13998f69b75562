namespace LiveryLink.Core.FileSystem;

/// <summary>
/// Watches one unit's liveries folder; a unit with no folder yet raises nothing.
/// </summary>
public class LiverySelectionWatcher : FileSystemWatcher, ILiverySelectionWatcher
{
    public LiverySelectionWatcher(string unitFolder)
    {
        if (!Directory.Exists(unitFolder)) return;

        Path = unitFolder;
        IncludeSubdirectories = true;
        NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite;
        Created += (s, e) => OnChanged(e);
        Renamed += (s, e) => OnChanged(e);
        EnableRaisingEvents = true;
    }
}
