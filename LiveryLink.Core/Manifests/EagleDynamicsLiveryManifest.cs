/*
 * Describes a livery from the community file site, keyed by a numeric Id from which its id text
 * and page link are built. ParseJson reads one from JSON, and Save writes it back as manifest.json
 * in the livery's folder after clearing the download link and settling the app version.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Manifests;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed record EagleDynamicsLiveryManifest : LiveryManifest, IEquatable<EagleDynamicsLiveryManifest>
{
    public required int Id { get; set; }

    public override string IdString => Id.ToString();

    /// <summary>
    /// Id 12345 gives a page link ending in /files/12345/.
    /// </summary>
    public override string Url => $"https://www.digitalcombatsimulator.com/en/files/{Id}/";

    public override LiverySource Source => LiverySource.UserFiles;

    public override bool CanShare => true;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public override string DownloadUrl { get; set; }

    public static EagleDynamicsLiveryManifest ParseJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<EagleDynamicsLiveryManifest>(json, JsonConfig.HumanReadable);
        }
        catch (JsonException e)
        {
            // Malformed JSON is reported to Sentry with the raw text attached and gives null, so
            // callers must check the result.
            SentrySdk.CaptureException(e, s => { s.SetExtra("json", json); });
            return null;
        }
    }

    public override async Task Save(Version appVersion = null, bool forceAppVersion = false, bool includeImages = false)
    {
        // Cleared so the WhenWritingNull rule leaves the link out of the saved file; this happens
        // even when Path is null and nothing is written.
        DownloadUrl = null;

        if (forceAppVersion)
        {
            AppVersion = appVersion;
        }
        else
        {
            // Without forceAppVersion an existing AppVersion is kept, and appVersion only fills a
            // null one.
            AppVersion ??= appVersion;
        }

        if (Path == null)
        {
            return;
        }

        if (includeImages)
        {
            if (Thumbnail is not null) await Thumbnail.Save(Path, false);
        }

        var json = JsonSerializer.Serialize(this, typeof(EagleDynamicsLiveryManifest), JsonConfig.HumanReadable);
        await File.WriteAllTextAsync(System.IO.Path.Combine(Path, "manifest.json"), json);
    }

    private string DebuggerDisplay => $"[{GetType().Name}/{Source}] {Name} ({Module?.Name})";
}
