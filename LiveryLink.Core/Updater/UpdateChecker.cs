/*
 * Asks GitHub for the project's releases, picks the highest version that has a LiveryLink.v asset,
 * and compares it with the file version of LiveryLink.exe beside the running process. A newer
 * release is either announced or downloaded into the updates folder, where an existing file of the
 * same name is reused, and its version is saved in settings as the expected version.
 * _latestVersion remembers the last release acted on, so each newer version is handled once per
 * instance.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using LiveryLink.Common;
using Octokit;
using Serilog;

namespace LiveryLink.Core.Updater;

public sealed class UpdateChecker : IUpdateChecker
{
    private const string _githubUsername = "Evrobex";

    private const string _githubRepository = "LiveryLink";

    private static readonly string _githubUserAgent = "Evrobex_LiveryLink";

    private readonly GitHubClient _gitHubClient;

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Starts null, so the first newer release found is not held back by it.
    /// </summary>
    private Version _latestVersion;

    public UpdateChecker(IHttpClientFactory httpClientFactory)
    {
        _httpClient = httpClientFactory.CreateClient("UpdateChecker");
        var credentials = new Credentials("<github-token>");
        // LIVERYLINK_GITHUB_URL points the release check at another server, such as the stand-in
        // in stubs/ReleaseServer.
        var githubUrl = Environment.GetEnvironmentVariable("LIVERYLINK_GITHUB_URL");
        _gitHubClient = new GitHubClient(new ProductHeaderValue(_githubUserAgent),
            string.IsNullOrEmpty(githubUrl) ? GitHubClient.GitHubApiUrl : new Uri(githubUrl))
        {
            Credentials = credentials
        };
    }

    public async Task<(Version version, string installerPath)> CheckAndDownload(bool download, bool notify,
        INotifierProgress progress = null)
    {
        var currentVersion = GetAppVersion();
        (Version version, var url, var asset) = await GetLatestVersion();
        // Returns early when the release was already handled, is not newer (current 1.3.0 against
        // latest 1.3.0 stops here, 1.2.0 against 1.3.0 goes on), or no release with an asset was
        // found; a failed lookup gives version 0.0 and nulls, which stop here too.
        if (version <= _latestVersion || currentVersion >= version || url == null || asset == null)
        {
            return (currentVersion, null);
        }
        _latestVersion = version;

        if (!download)
        {
            Log.Information("v{Version} is available for download", version);
            if (notify)
            {
                Event.Update.Available(version, url);
            }
            return (version, null);
        }

        if (progress != null)
        {
            progress.Title = $"Updating Livery Link to v{version}";
        }

        Log.Information("Updating to v{Version}...", version);
        Directory.CreateDirectory(Default.Folder.UpdatesDownload);
        // The file name is the last segment of the asset's download link, and it doubles as the
        // key for the existing-download check.
        var filename = Path.GetFileName(asset.BrowserDownloadUrl);
        var fullPath = Path.Combine(Default.Folder.UpdatesDownload, filename);

        if (File.Exists(fullPath))
        {
            Log.Debug("Found existing download: {Path}", fullPath);
        }
        else
        {
            Log.Debug("Downloading v{Version} to: {Path}", version, fullPath);
            using var request = await _httpClient.GetAsync(asset.BrowserDownloadUrl);
            request.EnsureSuccessStatusCode();
            Log.Debug("Response from Github: {StatusCode}", request.StatusCode);
            // Written under another name and renamed once complete, so a download that was cut off
            // is not found as an existing one.
            await using (var fileStream = File.Create(fullPath + ".part"))
            {
                await using var httpStream = await request.Content.ReadAsStreamAsync();
                await httpStream.CopyToAsync(fileStream);
            }
            File.Move(fullPath + ".part", fullPath);
            Log.Information("v{Version} has been downloaded", version);
        }

        if (notify)
        {
            Event.Update.Downloaded(version, fullPath);
        }

        // Store the version developer intends to run with current update
        Settings.Instance.ExpectedVersion = version;
        Settings.Save();

        return (version, fullPath);
    }

    private async Task<(Version version, Uri url, ReleaseAsset ReleaseAsset)> GetLatestVersion()
    {
        try
        {
            return (await _gitHubClient.Repository.Release.GetAll(_githubUsername, _githubRepository))
                .Select(r =>
                {
                    // Tag "v1.4.2" becomes 1.4.2; a tag that will not parse throws, and the catch
                    // below then discards the whole list.
                    var version = new Version(r.TagName.Replace("v", ""));
                    var url = new Uri(r.HtmlUrl);
                    var asset = r.Assets.FirstOrDefault(a => a.Name.StartsWith("LiveryLink.v"));
                    return (version, url, asset);
                })
                .OrderByDescending(r => r.version)
                .FirstOrDefault(r => r.asset != null);
        }
        catch
        {
            return (new Version(), null, null);
        }
    }

    private Version GetAppVersion()
    {
        var path = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "LiveryLink.exe");
        if (!File.Exists(path))
        {
            Log.Warning("LiveryLink.exe not found! ({Path})", path);
            // With no exe the current version is null, and any release found then counts as newer.
            return null;
        }
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
        // Only major, minor and build are read, so the revision part plays no role in the
        // comparison.
        var version = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart);
        Log.Debug("LiveryLink.exe v{Version} found", version);
        return version;
    }
}
