/*
 * Reads a livery manifest whose JSON holds a "dcsuf" block and an "installs" block, and converts
 * it into an EagleDynamicsLiveryManifest that is flagged as a manual install.
 */
using LiveryLink.Core.Manifests;
using System.Text.Json.Serialization;

namespace LiveryLink.Importer.DcsLm;

public class DcsLmManifest
{
    [JsonPropertyName("dcsuf")]
    public DcsUserFile Dcsuf { get; set; } = new();

    [JsonPropertyName("installs")]
    public Installs Installs { get; set; } = new();
    /// <summary>
    /// Id, Author, title and download link come from the dcsuf block, and LiveryCount is the number
    /// of entries in Installs.Liveries.
    /// </summary>
    public EagleDynamicsLiveryManifest ToManifest() =>
        new EagleDynamicsLiveryManifest
        {
            Id = Dcsuf.Id,
            Author = Dcsuf.Author,
            Name = Dcsuf.Title,
            DownloadUrl = Dcsuf.Download,
            IsManualInstall = true,
            LiveryCount = Installs.Liveries.Count
        };
}
