/*
 * Declares the network link client. It connects, sends messages and disconnects, and it tracks
 * handshake validity, retry count, forced disconnects and the minimum server version.
 */
using LiveryLink.Core.Handlers;
using LiveryLink.Network;

namespace LiveryLink.Core;

public interface ILinkClient
{
	bool IsHandshakeValid { get; set; }
	Version MinServerVersion { get; }
	ILiveryBrowser Browser { get; }
	string PlayerName { get; }
	bool ServerForcedDisconnect { get; set; }
	int RetryCount { get; set; }
	bool ConnectAsync();
	void DisconnectAndStop();
	bool SendAsync(NetworkMessage message);
	bool IsConnected { get; }
	LinkClientHandler Handler { get; }
}
