/*
 * Wraps an already built manifest in a completed task, so the asynchronous scraper contract is met
 * without awaiting anything or touching the progress reporter.
 */
using LiveryLink.Common;
using LiveryLink.Common.Hashing;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using System;

namespace LiveryLink.Core.Installer.Scraping;

/// <summary>
/// Fallback scraper: it fetches nothing and records no version, only the source and the URL as
/// given.
/// </summary>
public class NullScraper : ILiveryScraper
{
    public LiverySource Source => LiverySource.Unknown;

    public string[] AllowedDownloadHosts => Array.Empty<string>();

    public INotifierProgress? Progress { private get; set; }

    public Task<LiveryManifest> ScrapeAsync(string url, bool isManualInstall = true)
    {
        return Task.FromResult(new LiveryManifest
        {
            Source = Source,
            IsManualInstall = isManualInstall,
            DownloadUrl = url
        });
    }

    /// <summary>
    /// A manifest built from a share is always marked as not manual, and its URL is copied from the
    /// share's DownloadUrl without any parsing.
    /// </summary>
    public Task<LiveryManifest> ScrapeAsync(LiveryShare share)
    {
        return Task.FromResult(new LiveryManifest
        {
            Source = Source,
            IsManualInstall = false,
            DownloadUrl = share.DownloadUrl
        });
    }
}
