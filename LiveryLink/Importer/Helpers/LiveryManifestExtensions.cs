/*
 * Wraps a livery manifest and its module view model in a new LiveryViewModel.
 */
using LiveryLink.Browser;
using LiveryLink.Core;

namespace LiveryLink.Importer.Helpers;

public static class LiveryManifestExtensions
{
    public static LiveryViewModel ToViewModel(this LiveryManifest manifest, ModuleViewModel module) => new(manifest, module);
}
