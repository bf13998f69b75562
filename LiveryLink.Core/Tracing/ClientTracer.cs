/*
 * Opens one Sentry transaction per player connection, continuing the trace named in the handshake,
 * and finishes it on disconnect if it is still open.
 */
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Tracing;

public class ClientTracer : IClientTracer
{
    public ITransactionTracer Transaction { get; protected set; }

    /// <summary>
    /// False when no transaction exists yet or it is already finished.
    /// </summary>
    public bool IsTransactionInProgress => Transaction?.IsFinished == false;

    public void Connected(HandshakeContent content, string playerName)
    {
        Transaction = SentrySdk.StartTransaction(playerName ?? "", "player", SentryTraceHeader.Parse(content.TraceHeader));
        Transaction.Description = "Represents the client session for a single player connection.";
        Transaction.SetTag("server.name", content.ServerName);
    }

    public void Disconnected()
    {
        if (IsTransactionInProgress)
        {
            Transaction.Finish();
        }
    }
}
