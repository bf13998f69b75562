/*
 * Attaches a DcsLmManifest to a Serilog logger as the destructured "Import" property on the events
 * it writes.
 */
using LiveryLink.Importer.DcsLm;

namespace LiveryLink.Logging;

public static class ILoggerExtensions
{
    public static Serilog.ILogger WithDcsLmManifest(
        this Serilog.ILogger logger,
        DcsLmManifest dcsLmManifest)
    {
        return logger.ForContext("Import", dcsLmManifest, destructureObjects: true);
    }
}
