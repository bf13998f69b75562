/*
 * Adds the manifest's runtime type name and its destructured properties to a logger's context.
 */
using Serilog.Core;
using Serilog;

namespace LiveryLink.Core.Logging;

public static class ILoggerExtensions
{
    public static ILogger WithManifest(this ILogger logger, LiveryManifest manifest)
    {
        return logger
            .ForContext("ManifestType", manifest.GetType().Name)
            .ForContext(propertyName: "Manifest", manifest, destructureObjects: true);
    }
}
