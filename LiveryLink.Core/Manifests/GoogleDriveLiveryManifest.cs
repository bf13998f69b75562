/*
 * Manifest for liveries hosted on Google Drive, keyed by a Drive file ID from which the page URL
 * is built. Parsing JSON fills a missing file ID from a stored download URL. Saving clears that
 * URL, sets the app version, optionally writes the thumbnail, and writes "manifest.json" into the
 * manifest's folder.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Manifests;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed partial record GoogleDriveLiveryManifest : LiveryManifest
{
    /// <summary>
    /// Shown in the debugger as type, source, name and module.
    /// </summary>
    private string DebuggerDisplay => $"[{GetType().Name}/{Source}] {Name} ({Module?.Name})";

    public string FileId { get; set; }

    /// <summary>
    /// The file ID doubles as the generic ID string used by the installer's missing-ID check.
    /// </summary>
    public override string IdString => FileId;
    public override string Url => $"https://drive.google.com/file/d/{FileId}";

    /// <summary>
    /// Null URLs are left out of the written JSON; Save always sets it to null first.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public override string? DownloadUrl { get; set; }

    public override LiverySource Source => LiverySource.GoogleDrive;
    public override bool CanShare => true;

    /// <summary>
    /// Copy constructor used by `with` expressions, such as the per-folder copy made during
    /// install.
    /// </summary>
    [SetsRequiredMembers]
    private GoogleDriveLiveryManifest(GoogleDriveLiveryManifest original) : base(original)
    {
        FileId = original.FileId;
        DownloadUrl = original.DownloadUrl;
    }

    public GoogleDriveLiveryManifest() { }

    /// <summary>
    /// Returns null when the JSON is invalid; other exception types are not caught here.
    /// </summary>
    public static new GoogleDriveLiveryManifest? ParseJson(string json)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<GoogleDriveLiveryManifest>(json, JsonConfig.HumanReadable);

            // When only a download URL is present, the ID is lifted from it, e.g.
            // ".../d/abc123/view" or "...?id=abc123&x=1" gives "abc123", and the URL is then
            // dropped.
            if (manifest is not null && manifest.FileId is null && manifest.DownloadUrl is not null)
            {
                var m = GoogleDriveFileIdRegex().Match(manifest.DownloadUrl);
                if (m.Success)
                {
                    manifest.FileId = m.Groups[1].Value;
                    manifest.DownloadUrl = null;
                }
            }

            return manifest;
        }
        catch (JsonException ex)
        {
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtra("json", json);
            });
            return null;
        }
    }

    /// <summary>
    /// Group 1 holds the ID: the text after "/d/" or "id=" up to the next "/" or "&amp;".
    /// </summary>
    [GeneratedRegex(@"(?:\/d\/|[?&]id=)([^\/&]+)")]
    public static partial Regex GoogleDriveFileIdRegex();

    public override async Task Save(Version? appVersion = null, bool forceAppVersion = false, bool includeImages = false)
    {
        // Cleared before serialising so the file stores only the file ID, from which Url is
        // rebuilt.
        DownloadUrl = null;
        if (forceAppVersion)
        {
            AppVersion = appVersion;
        }
        else
        {
            // Without forcing, an existing app version is kept and only a missing one is filled
            // in.
            AppVersion ??= appVersion;
        }

        // Without a folder nothing is written, though the URL and version changes above remain on
        // the object.
        if (Path is null)
        {
            return;
        }

        if (includeImages)
        {
            // Only the thumbnail is written with the images; the cover is not saved here.
            if (Thumbnail is not null) await Thumbnail.Save(Path);
        }

        var json = JsonSerializer.Serialize(this, typeof(GoogleDriveLiveryManifest), JsonConfig.HumanReadable);
        await File.WriteAllTextAsync(System.IO.Path.Combine(Path, "manifest.json"), json);
    }
}
