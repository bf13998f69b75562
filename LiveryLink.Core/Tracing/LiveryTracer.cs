/*
 * Records one livery install as a Sentry transaction with at most one child span open at a time:
 * scrape, download, extract or install. Each Started method opens its span only while the
 * transaction runs and no span is open, so a call out of order is dropped rather than nested, and
 * each Ended method finishes whatever span is open. ProgressStarted has to come first for any span
 * to open, and ProgressEnded closes everything.
 */
using System.IO;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Tracing;

public sealed class LiveryTracer : Tracer, ILiveryTracer
{
    public void ProgressStarted()
    {
        if (!IsTransactionInProgress)
        {
            SentryConfig.ConfigureScope();
            Transaction = SentrySdk.StartTransaction(string.Empty, "install-livery", "Install a livery");
        }
    }

    public void ProgressStarted(LiveryShare share)
    {
        if (!IsTransactionInProgress)
        {
            SentryConfig.ConfigureScope();
            // A share that carries the client's transaction reuses it, so the install joins that
            // trace instead of starting its own.
            Transaction = share.ClientTransaction ?? SentrySdk.StartTransaction(string.Empty, "install-livery", "Install a livery");
        }
    }

    public void ProgressEnded()
    {
        // Finishing both here also closes a span whose Ended call never came.
        if (IsSpanInProgress)
        {
            Span.Finish();
        }
        if (IsTransactionInProgress)
        {
            Transaction.Finish();
        }
    }

    public void ScrapeStarted(string url)
    {
        if (IsTransactionInProgress && !IsSpanInProgress)
        {
            Span = Transaction.StartChild("scrape", url);
            Span.SetExtra("url", url);
        }
    }

    public void ScrapeEnded(LiveryManifest manifest)
    {
        if (IsSpanInProgress)
        {
            // The transaction starts with an empty name; a scraped manifest renames it, and
            // ExtractStarted falls back to the file name only while the name is still empty.
            Transaction.Name = manifest.Name ?? "";
            Span.SetExtra("manifest", manifest);
            Span.Finish();
        }
    }

    public void DownloadStarted(string downloadUrl, int? throttleLimitBps)
    {
        if (IsTransactionInProgress && !IsSpanInProgress)
        {
            Span = Transaction.StartChild("download", downloadUrl);
            if(throttleLimitBps != null)
            {
                Span.SetExtra("throttled", true);
            }
        }
    }

    public void DownloadEnded()
    {
        if (IsSpanInProgress)
        {
            Span.Finish();
        }
    }

    public void ExtractStarted(Livery livery, string filename)
    {
        if (IsTransactionInProgress && !IsSpanInProgress)
        {
            // Tags the file extension, e.g. "blue.zip" gives ".zip".
            Transaction?.SetTag("filetype", Path.GetExtension(filename));
            Span = Transaction.StartChild("extract", livery.Folder);
            if (string.IsNullOrEmpty(Transaction.Name))
            {
                Transaction.Name = Path.GetFileName(filename);
            }
        }
    }

    public void ExtractEnded(Livery livery)
    {
        if (IsSpanInProgress)
        {
            Transaction?.SetTag("module", livery.Manifest.Module?.Name ?? "Unknown");
            Span.SetExtra("files", livery.Files.Select(f => f.Key));
            Span.Finish();
        }
    }

    public void DescriptionRead(string fileContents)
    {
        if (IsSpanInProgress)
        {
            Span.SetExtra("description", fileContents);
        }
    }

    public void InstallStarted(LiveryManifest manifest)
    {
        if (IsTransactionInProgress && !IsSpanInProgress)
        {
            Span = Transaction.StartChild("install", manifest.Name);
            Span.SetExtra("manifest", manifest);
        }
    }

    public void InstallEnded()
    {
        if (IsSpanInProgress)
        {
            Span.Finish();
        }
    }
}
