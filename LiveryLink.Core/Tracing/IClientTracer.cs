/*
 * Declares tracing a link-client session with a Sentry transaction, marked on connect and
 * disconnect.
 */
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Tracing;

public interface IClientTracer
{
	ITransactionTracer Transaction { get; }
	void Connected(HandshakeContent content, string playerName);
	void Disconnected();
}
