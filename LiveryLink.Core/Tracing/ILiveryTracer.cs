/*
 * Declares trace points, mostly in start and end pairs, around the install pipeline: overall
 * progress, scraping a URL, downloading with an optional throttle, extracting, reading the
 * description, and installing.
 */
using LiveryLink.Network;

namespace LiveryLink.Core.Tracing;

public interface ILiveryTracer
{
	void ProgressStarted();
	void ProgressStarted(LiveryShare share);
	void ProgressEnded();
	void ScrapeStarted(string url);
	void ScrapeEnded(LiveryManifest manifest);
	void DownloadStarted(string downloadUrl, int? throttleLimitBps);
	void DownloadEnded();
	void ExtractStarted(Livery livery, string filename);
	void DescriptionRead(string fileContents);
	void ExtractEnded(Livery livery);
	void InstallStarted(LiveryManifest manifest);
	void InstallEnded();
}
