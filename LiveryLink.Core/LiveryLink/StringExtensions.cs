/*
 * String helpers for livery file paths: they pull folder names from the end of a path and classify
 * file names by suffix or extension. The path helpers report any failure to Sentry and then
 * rethrow it.
 */
using LiveryLink.Core;
using Sentry;

namespace LiveryLink;

public static class StringExtensions
{
    private static readonly string[] _validTextureExtensions = [".dds", ".bmp", ".jpg", ".jpeg", ".png", ".tga"];
    private static readonly string[] _validArchiveExtensions = [".zip", ".7z", ".rar"];


    /// <summary>
    /// Takes the last two segments after splitting on the platform separator, e.g. "A\B\C" gives
    /// ("B", "C") on Windows; a path with fewer than two segments throws after being reported.
    /// </summary>
    public static (string sourceName, string liveryName) GetLiveryDetailsFromPath(this string path)
    {
        try
        {
            var parts = path.Split(Path.DirectorySeparatorChar);
            return (parts[^2], parts[^1]);
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex, s => s.SetExtra("path", path));
            throw;
        }
    }

    /// <summary>
    /// For an existing file its folder is used first, so e.g. "Units\F-16\Skin\a.dds" becomes
    /// "Units\F-16\Skin" and gives "F-16", the same as the folder path itself.
    /// </summary>
    public static string GetUnitFromPath(this string path)
    {
        try
        {
            if (File.Exists(path))
            {
                path = Path.GetDirectoryName(path)!;
            }

            var parts = path.Split(Path.DirectorySeparatorChar);
            return parts[^2];
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex, s => s.SetExtra("path", path));
            throw;
        }
    }

    public static bool IsPdfFile(this string filename) => filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Suffix match only, so any name ending in description.lua qualifies.
    /// </summary>
    public static bool IsDescriptionFile(this string filename) => filename.EndsWith("description.lua", StringComparison.OrdinalIgnoreCase);

    public static bool IsManifestFile(this string filename) => filename.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase);

    public static bool IsValidTextureFile(this string filename)
    {
        var extension = Path.GetExtension(filename);
        // Path.GetExtension keeps the leading dot, as the list entries do; a name with no
        // extension gives an empty string that matches no entry.
        return _validTextureExtensions.Contains(extension, new CaseInsensitiveIEqualityComparer());
    }

    public static bool IsArchiveFile(this string filename)
    {
        var extension = Path.GetExtension(filename);
        return _validArchiveExtensions.Contains(extension, new CaseInsensitiveIEqualityComparer());
    }
}
