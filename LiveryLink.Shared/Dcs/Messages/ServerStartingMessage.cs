/*
 * An immutable message with server name, theatre, response port and instance id, all required at
 * creation.
 */
namespace LiveryLink.Dcs.Messages;

public sealed record ServerStartingMessage
{
    public required string ServerName { get; init; }
    public required string Theatre { get; init; }
    public required int ResponsePort { get; init; }
    public required string InstanceId { get; init; }
}
