/*
 * A player message that adds a server name and response port, both required.
 */
using System.Text.Json.Serialization;

namespace LiveryLink.Dcs.Messages;

public sealed record PlayerConnectedMessage : PlayerMessage
{
    public required string ServerName { get; init; }
    public required int ResponsePort { get; init; }
}
