/*
 * Holds the current Sentry transaction and span; both checks read false while the object is null.
 */
using Sentry;

namespace LiveryLink.Core.Tracing;

public abstract class Tracer
{
    public ITransactionTracer Transaction { get; protected set; }

    public ISpan Span { get; protected set; }

    public bool IsTransactionInProgress => Transaction?.IsFinished == false;

    public bool IsSpanInProgress => Span?.IsFinished == false;
}
