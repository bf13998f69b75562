/*
 * Tells Serilog how to log livery manifests by turning each into a small anonymous object of
 * selected fields. Each known manifest type gets its own field set, so large members such as
 * images stay out of the log. Any value that is not a manifest is declined so other policies can
 * handle it.
 */
using System.Diagnostics.CodeAnalysis;
using Serilog.Core;
using Serilog.Events;
using LiveryLink.Core.Manifests;

namespace LiveryLink.Core.Logging;

public class LiveryManifestDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory,
        [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        // The derived manifest types must come before LiveryManifest, because the base arm would
        // otherwise match them too.
        LogEventPropertyValue? manifestProps = value switch
        {
            EagleDynamicsLiveryManifest edManifest => propertyValueFactory.CreatePropertyValue(
                new
                {
                    Id = edManifest.Id,
                    Url = edManifest.Url,
                    DownloadUrl = edManifest.DownloadUrl,
                    Source = edManifest.Source,
                    Version = edManifest.Version,
                    Name = edManifest.Name,
                    Author = edManifest.Author,
                    Module = edManifest.Module?.Name,
                    Unit = edManifest.Unit,
                    IsManualInstall = edManifest.IsManualInstall,
                    WasShared = edManifest.WasShared,
                }
            ),
            GoogleDriveLiveryManifest gdManifest => propertyValueFactory.CreatePropertyValue(
                new
                {
                    FileId = gdManifest.FileId,
                    Url = gdManifest.Url,
                    DownloadUrl = gdManifest.DownloadUrl,
                    Source = gdManifest.Source,
                    Version = gdManifest.Version,
                    Name = gdManifest.Name,
                    Author = gdManifest.Author,
                    Module = gdManifest.Module?.Name,
                    Unit = gdManifest.Unit,
                    IsManualInstall = gdManifest.IsManualInstall,
                    WasShared = gdManifest.WasShared,
                }
            ),
            LiveryManifest lManifest => propertyValueFactory.CreatePropertyValue(
                new
                {
                    Url = lManifest.Url,
                    Source = lManifest.Source,
                    Version = lManifest.Version,
                    Name = lManifest.Name,
                    Author = lManifest.Author,
                    DownloadUrl = lManifest.DownloadUrl,
                    Module = lManifest.Module?.Name,
                    Unit = lManifest.Unit,
                    IsManualInstall = lManifest.IsManualInstall,
                    IsUpdate = lManifest.IsUpdate,
                    WasShared = lManifest.WasShared,
                }
            ),
            _ => null,
        };

        result = manifestProps;
        // Returning false for non-manifests lets Serilog fall back to its default handling.
        return result is not null;
    }
}
