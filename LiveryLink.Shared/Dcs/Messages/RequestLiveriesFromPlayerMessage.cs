/*
 * Sealed PlayerMessage record that adds one Unit string, required at construction.
 */
namespace LiveryLink.Dcs.Messages
{
    public sealed record RequestLiveriesFromPlayerMessage : PlayerMessage
    {
        /// <summary>
        /// Object initializers must set this; it cannot change after initialization.
        /// </summary>
        public required string Unit { get; init; }
    }
}
