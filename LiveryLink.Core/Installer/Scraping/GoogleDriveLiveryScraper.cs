/*
 * Builds a manifest for a Google Drive file from either a share record or a download URL, without
 * downloading the file. Both ScrapeAsync overloads look up the file's Drive version, hash it
 * together with the file ID into the manifest's Version, and report progress at 20 and then 30. A
 * changed Drive version therefore yields a different Version for the same file.
 */
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common.Hashing;
using LiveryLink.Core.Installer.Downloading;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using Sentry;
using System.Net.Http;
using System.Text.Json;

namespace LiveryLink.Core.Installer.Scraping;

public class GoogleDriveLiveryScraper : ILiveryScraper
{
    private readonly HttpClient _httpClient;
    private readonly StringHasher _stringHasher;
    private readonly ILiveryTracer _trace;


    public LiverySource Source => LiverySource.GoogleDrive;

    /// <summary>
    /// LiveryScraperProvider matches a URL's host against these names to pick this scraper.
    /// </summary>
    public string[] AllowedDownloadHosts =>
    [
        "drive.google.com",
        "drive.usercontent.google.com"
    ];

    public INotifierProgress? Progress { private get; set; }

    public GoogleDriveLiveryScraper(HttpClient httpClient, StringHasher stringHasher, ILiveryTracer tracer)
    {
        _httpClient = httpClient;
        _stringHasher = stringHasher;
        _trace = tracer;
    }

    public async Task<LiveryManifest> ScrapeAsync(LiveryShare share)
    {
        if (Progress is not null)
        {
            Progress.Title = "Google Drive";
            Progress.Message = "Reading...";
        }

        // The share's FileId is assumed to be set here.
        var version = await GetFileVersion(share.FileId!);

        if (Progress is not null)
            Progress.Value = 20;

        // File ID abc with Drive version 12 hashes the text abc-12; a failed lookup hashes abc-
        // instead.
        var hashedVersion = _stringHasher.Hash(share.FileId + "-" + version);

        if (Progress is not null)
            Progress.Value = 30;

        return new GoogleDriveLiveryManifest
        {
            IsManualInstall = false,
            FileId = share.FileId,
            DownloadUrl = $"https://drive.google.com/file/d/{share.FileId}/view?usp=drive_link",
            Version = hashedVersion
        };
    }

    public async Task<LiveryManifest> ScrapeAsync(string url, bool isManualInstall = true)
    {
        if (Progress is not null)
        {
            Progress.Title = "Google Drive";
            Progress.Message = "Reading...";
        }

        var match = GoogleDriveLiveryManifest.GoogleDriveFileIdRegex().Match(url);
        if (!match.Success)
            throw new InvalidUrlException("Unable to extract Google Drive file ID from download URL");

        // Group 1 of the pattern is taken as the file ID.
        var fileId = match.Groups[1].Value;

        var version = await GetFileVersion(fileId);
        if (Progress is not null)
            Progress.Value = 20;

        var hashedVersion = _stringHasher.Hash(fileId + "-" + version);

        if (Progress is not null)
            Progress.Value = 30;

        return new GoogleDriveLiveryManifest
        {
            IsManualInstall = isManualInstall,
            FileId = fileId,
            DownloadUrl = $"https://drive.google.com/file/d/{fileId}/view?usp=drive_link",
            Version = hashedVersion
        };
    }

    public async Task<string> GetFileVersion(string fileId)
    {
        try
        {
            var url = $"https://www.googleapis.com/drive/v3/files/{fileId}?fields=version&key=GOOGLE_API_KEY_PLACEHOLDER";
            using var response = await _httpClient.GetAsync(url);
            var result = await response.Content.ReadAsStringAsync();
            // Reads the version field from the Drive v3 files endpoint; a null result becomes an
            // empty version.
            var version = JsonSerializer.Deserialize<GoogleDriveFileVersion>(result, JsonConfig.Default);
            return version == null ? string.Empty : version.Version;
        }
        catch (Exception ex)
        {
            // Any failure, including a network or JSON error, is reported to Sentry with the file
            // ID and treated as an empty version, so scraping continues.
            SentrySdk.CaptureException(ex, s => s.SetExtra("fileId", fileId));
            return string.Empty;
        }
    }
}
