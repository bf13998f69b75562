/*
 * Supplies fixed folder locations, file names and the module definitions built into the assembly.
 * Folder paths are recomputed on each read, under the user's temp folder or the application's base
 * folder. Module definitions come from embedded JSON resources whose names carry the
 * LiveryDefinitions prefix.
 */
using System.Text.Json;
using LiveryLink.Network;

namespace LiveryLink.Core;

public static class Default
{
    public static class Folder
    {
        public static string LiveriesDownload => Path.Combine(Path.GetTempPath(), "LiveryLink\\Liveries");
        public static string UpdatesDownload => Path.Combine(Path.GetTempPath(), "LiveryLink\\Updates");
        /// <summary>
        /// This resolves against the application's base folder, not the working directory.
        /// </summary>
        public static string Dependencies => Path.Combine(AppContext.BaseDirectory, "Dependencies");
    }

    public static class File
    {
        public const string Motd = "motd.txt";
        /// <summary>
        /// The name that release archives start with.
        /// </summary>
        public const string InstallerPrefix = "LiveryLink";
    }

    /// <summary>
    /// This holds the iterator object, not a list of definitions.
    /// </summary>
    private static IEnumerable<ModuleDefinition>? _moduleDefinitions;
    /// <summary>
    /// Cached lazily, but the iterator re-reads and deserializes the resources on every
    /// enumeration.
    /// </summary>
    public static IEnumerable<ModuleDefinition> ModuleDefinitions => _moduleDefinitions ??= CreateModuleDefinitions();

    private static IEnumerable<ModuleDefinition> CreateModuleDefinitions()
    {
        var names = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("LiveryLink.Core.Assets.LiveryDefinitions"));

        foreach(var name in names)
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
            using StreamReader reader = new StreamReader(stream);
            // Malformed resource JSON throws here, during enumeration rather than when the
            // property is first read; a null result is skipped.
            var moduleDefinition = JsonSerializer.Deserialize<ModuleDefinition>(reader.ReadToEnd(), JsonConfig.HumanReadable);
            if (moduleDefinition is not null)
            {
                yield return moduleDefinition;
            }
        }
    }
}
