/*
 * An empty record; only its type carries meaning, as it holds no data.
 */
namespace LiveryLink.Dcs.Messages;

public sealed record ServerStartedMessage
{
}
