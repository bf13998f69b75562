/*
 * Converts livery manifests into LiveryShare records for sending to the server, and tells whether
 * a manifest's module counts as a community mod. ToShare dispatches on the manifest's runtime
 * type. Google Drive manifests carry a FileId and Eagle Dynamics manifests an Id, while any other
 * type copies its own Source and DownloadUrl. Each variant strips leading bullet symbols from the
 * name and marks a share as a reshare when the livery was not installed manually.
 */
using System.Linq;
using System.Text.RegularExpressions;
using LiveryLink.Core;
using LiveryLink.Core.Manifests;
using LiveryLink.Network;

namespace LiveryLink;

public static partial class LiveryManifestExtensions
{
    public static IEnumerable<LiveryShare> ToShares(this IEnumerable<LiveryManifest> manifests) => manifests.Select(m => m.ToShare());

    public static LiveryShare ToShare(this LiveryManifest manifest) => manifest switch
    {
        GoogleDriveLiveryManifest gd => gd.ToShare(),
        EagleDynamicsLiveryManifest ed => ed.ToShare(),
        _ => new LiveryShare
        {
            Source = manifest.Source,
            Name = BulletRegex().Replace(manifest.Name, string.Empty),
            Version = manifest.Version,
            IsReshare = !manifest.IsManualInstall,
            Unit = manifest.Unit,
            SizeOnDisk = manifest.SizeOnDisk,
            LiveryCount = manifest.LiveryCount,
            DownloadUrl = manifest.DownloadUrl
        }
    };

    public static LiveryShare ToShare(this GoogleDriveLiveryManifest manifest)
    {
        return new LiveryShare
        {
            Source = LiverySource.GoogleDrive,
            FileId = manifest.FileId,
            Version = manifest.Version,
            Name = BulletRegex().Replace(manifest.Name, string.Empty),
            IsReshare = !manifest.IsManualInstall,
            Unit = manifest.Unit,
            SizeOnDisk = manifest.SizeOnDisk,
            LiveryCount = manifest.LiveryCount,
        };
    }

    public static LiveryShare ToShare(this EagleDynamicsLiveryManifest manifest)
    {
        return new LiveryShare
        {
            Source = LiverySource.UserFiles,
            Id = manifest.Id,
            Version = manifest.Version,
            Name = BulletRegex().Replace(manifest.Name, string.Empty),
            IsReshare = !manifest.IsManualInstall,
            Unit = manifest.Unit,
            SizeOnDisk = manifest.SizeOnDisk,
            LiveryCount = manifest.LiveryCount
        };
    }

    public static bool IsCommunityMod(this LiveryManifest manifest)
    {
        // A module counts as a community mod when it is flagged as one, or when it is absent from
        // the default module definitions as judged by ModuleDefinitionComparer.
        return (manifest.Module?.IsCommunityMod ?? false) 
               || !Default.ModuleDefinitions.Contains(manifest.Module, new Core.Comparers.ModuleDefinitionComparer());
    }

    /// <summary>
    /// Removes one or more leading symbols that are each followed by whitespace, e.g. "★ • Name"
    /// becomes "Name".
    /// </summary>
    [GeneratedRegex(@"^([•♦●✚✪★☭]\s+)+")]
    private static partial Regex BulletRegex();
}
