/*
 * Declares the update service: its update path, availability and download events, checking,
 * extracting the latest app, and starting.
 */
namespace LiveryLink.Core.Updater;

public interface IUpdateService
{
	public string UpdatePath { get; }
	public event EventHandler<(Version version, Uri uri)> OnAvailable;
	public event EventHandler<(Version version, string fullPath)> OnDownloaded;
	public Task CheckForUpdates();
	public Task ExtractLatestAppAsync(string path);
	public void Start();
}
