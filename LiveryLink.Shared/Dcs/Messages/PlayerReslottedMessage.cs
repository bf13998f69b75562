/*
 * A player message that adds a required Unit string to the shared fields.
 */
namespace LiveryLink.Dcs.Messages;

public sealed record PlayerReslottedMessage : PlayerMessage
{
    public required string Unit { get; init; }
}
