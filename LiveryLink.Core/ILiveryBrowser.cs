/*
 * Declares access to installed modules and livery manifests, filtering of new or outdated shares,
 * and asynchronous livery loading.
 */
using LiveryLink.Network;

namespace LiveryLink.Core;

public interface ILiveryBrowser
{
	IEnumerable<string> Modules { get; }
	LiveryManifest? GetLiveryManifest(string path, string unit);
	IEnumerable<LiveryShare> GetNewOrOutdatedShares(IEnumerable<LiveryShare> shares);
	Task LoadLiveries(bool refreshWindow = false);
}
