using LiveryLink.Core.Manifests;

namespace LiveryLink.Core;
public sealed class Livery
{
    private static readonly char[] _invalidChars = Path.GetInvalidFileNameChars();

    public Dictionary<string, byte[]> Files { get; private set; } = new();

    /// <summary>
    /// The manifest passed in is kept as the instance's Manifest, so the name and unit filled in
    /// below are written into the caller's object.
    /// </summary>
    internal Livery(string fullName, char delimiter, string filename, LiveryManifest? manifest = null)
    {
        manifest = Manifest = manifest ?? new LiveryManifest();

        var parts = fullName.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

        if (!string.IsNullOrWhiteSpace(manifest.Name))
        {
            Folder = string.Join('_', manifest.Name.Split(_invalidChars));
        }

        // A single-segment path without a manifest name takes the file name minus its extension
        // as Folder and Manifest.Name.
        if (parts.Length == 1 && string.IsNullOrWhiteSpace(manifest.Name))
        {
            Folder = Path.GetFileNameWithoutExtension(filename);
            Manifest.Name = Folder;
        }

        if (parts.Length >= 2)
        {
            // The last segment is taken as the file, so for "Unit/Scheme/a.dds" Folder is "Scheme"
            // and the unit is "Unit".
            Folder = parts[^2];
            Manifest!.Name ??= parts[^2];
        }

        if (parts.Length >= 3)
        {
            Manifest!.Unit ??= parts[^3];
        }

        // Every segment but the last, joined and ending in the delimiter: "Unit/Scheme/a.dds" with
        // '/' gives "Unit/Scheme/". Empty parts would make the range throw.
        ArchivePath = $"{string.Join(delimiter, parts[..^1])}{delimiter}";
    }

    /// <summary>
    /// The folder name found inside the archive
    /// </summary>
    public string Folder { get; set; }

    /// <summary>
    /// The folder path found inside the archive
    /// </summary>
    public string ArchivePath { get; set; }

    /// <summary>
    /// The definition of this livery
    /// </summary>
    public LiveryManifest Manifest { get; set; }

    public bool CanInstall
    {
        get
        {
            // Needs description.lua plus at least one other file.
            if (!Files.ContainsKey("description.lua")) return false;
            if (Files.Count < 2) return false;
            return true;
        }
    }

    public bool CanShare => Manifest is not null;
}
