/*
 * Declares producing a nullable manifest from a URL or a share, with its source, allowed hosts and
 * progress.
 */
using LiveryLink.Common;
using LiveryLink.Network;

namespace LiveryLink.Core.Installer.Scraping;

public interface ILiveryScraper
{
	INotifierProgress? Progress { set; }
	LiverySource Source { get; }
	string[] AllowedDownloadHosts { get; }
	Task<LiveryManifest?> ScrapeAsync(string url, bool isManualInstall = true);
	Task<LiveryManifest?> ScrapeAsync(LiveryShare share);
}
