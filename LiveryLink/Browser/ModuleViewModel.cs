namespace LiveryLink.Browser
{
    using System.Diagnostics;
    using CommunityToolkit.Mvvm.ComponentModel;
    using LiveryLink.Core;

    /// <summary>
    /// Used to bind livery modules to a button
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class ModuleViewModel : ObservableObject
    {
        private string DebuggerDisplay => $"{Title} ({Unit})";

        public ModuleViewModel(LiveryManifest manifest)
        {
            // Falls back to the unit name when the manifest has no module.
            Title = manifest.Module?.Name ?? manifest.Unit;
            Unit = manifest.Unit;
            // The image name is the unit name, so the picture is looked up by unit.
            ImageName = manifest.Unit;
            this.Module = manifest.Module;
        }

        /// <summary>
        /// The name of the module
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The unit the module represents
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// The filename of the module's picture
        /// </summary>
        public string ImageName { get; set; }

        /// <summary>
        /// The full module container used by DCS
        /// </summary>
        public ModuleDefinition Module { get; set; }
    }
}
