/*
 * Looks for an aircraft's icon.png on disk under the configured install folder, and returns a
 * bundled default when nothing is found. Candidate folders are produced lazily in priority order.
 * Each existing folder is searched up to five levels deep, and the first match is returned. Any
 * exception during the walk also yields the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using LiveryLink.Common.Config;
using LiveryLink.Core;

namespace LiveryLink.Browser
{
    public class AircraftImageDetector
    {
        private readonly ISettings<AppSettings> _settings;
        /// <summary>
        /// These options are shared by every search, so icons nested more than five levels below a
        /// candidate folder are not found.
        /// </summary>
        private static readonly EnumerationOptions _enumerationOptions = new()
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 5
        };
        private static readonly string iconFilename = "icon.png";

        /// <summary>
        /// Each read builds a new BitmapImage from the packed asset; no instance is cached.
        /// </summary>
        public BitmapImage DefaultIcon { get => new BitmapImage(new Uri($"pack://application:,,,/Assets/icon.png")); }

        public AircraftImageDetector(ISettings<AppSettings> settings)
        {
            _settings = settings;
        }

        public BitmapImage TryFindAircraftIcon(ModuleDefinition module)
        {
            try
            {
                BitmapImage? result = null;
                // Folders that do not exist are skipped without searching. The first folder that
                // holds an icon ends the loop.
                foreach (var path in GetPossiblePaths(module))
                {
                    if (Directory.Exists(path))
                    {
                        result = SearchFolderForIcon(path);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }

                return DefaultIcon;
            }
            catch
            {
                return DefaultIcon;
            }
        }

        /// <summary>
        /// The candidate order is the module's own folder under Mods\aircraft when set, then each
        /// unit under Mods\aircraft, then each unit under DemoMods\aircraft. For example, a mod
        /// folder and two units give five paths. Later paths are built only when earlier ones yield
        /// nothing.
        /// </summary>
        private IEnumerable<string> GetPossiblePaths(ModuleDefinition module)
        {
            if (module.ModFolder != null)
            {
                yield return Path.Combine(_settings.Instance.DcsInstallFolder, "Mods\\aircraft", module.ModFolder);
            }

            foreach (var unit in module.Units)
            {
                yield return Path.Combine(_settings.Instance.DcsInstallFolder, "Mods\\aircraft", unit);
            }

            foreach (var unit in module.Units)
            {
                yield return Path.Combine(_settings.Instance.DcsInstallFolder, "DemoMods\\aircraft", unit);
            }
        }

        private BitmapImage? SearchFolderForIcon(string path)
        {
            // FirstOrDefault stops at the first file named icon.png. When there are several,
            // enumeration order decides which one is used.
            var file = Directory.EnumerateFiles(path, iconFilename, _enumerationOptions).FirstOrDefault();
            if (file != null)
            {
                return new BitmapImage(new Uri(file));
            }

            return null;
        }
    }

}
