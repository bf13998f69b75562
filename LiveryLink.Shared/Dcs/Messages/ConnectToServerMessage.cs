/*
 * An immutable message holding an address, port and player name, all three required at creation.
 */
using System.Net;

namespace LiveryLink.Dcs.Messages;

public sealed record ConnectToServerMessage
{
    public required IPAddress IPAddress { get; init; }
    public required int Port { get; init; }
    public required string PlayerName { get; init; }
}
