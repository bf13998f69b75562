/*
 * Adds no data to PlayerMessage; only its type tells it apart.
 */
namespace LiveryLink.Dcs.Messages;

public sealed record PlayerDisconnectedMessage : PlayerMessage
{
}
