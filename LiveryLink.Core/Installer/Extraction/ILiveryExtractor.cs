/*
 * Declares reading liveries from an archive file or an optional stream, with settable progress and
 * provider.
 */
using LiveryLink.Common;

namespace LiveryLink.Core.Installer.Extraction;

public interface ILiveryExtractor
{
	INotifierProgress? Progress { set; }
	LiveryExtractorProvider? LiveryExtractorProvider { get; set; }
	Task<IEnumerable<Livery>> GetLiveriesFromArchive(string filename, LiveryManifest manifest, Stream? stream = null);
}
