/*
 * Declares installing liveries from a URL, a share with optional livery names, or a file, and
 * queuing shares.
 */
using LiveryLink.Network;

namespace LiveryLink.Core.Installer;

public interface ILiveryInstallService
{
	string[] AllowedDownloadHosts { get; }
	Task DownloadAndInstall(string url);
	Task DownloadAndInstall(LiveryShare share, params string[] liveryNames);
	Task InstallFromFile(string file);
	void Enqueue(IEnumerable<LiveryShare> shares);
}
