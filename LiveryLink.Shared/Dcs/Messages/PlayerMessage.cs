/*
 * Abstract base record for player messages: id, address, port and player name must be set at
 * creation, while Ucid stays null unless supplied.
 */
using System;
using System.Net;
using System.Text.Json.Serialization;

namespace LiveryLink.Dcs.Messages;

public abstract record PlayerMessage : IPlayerMessage
{
    public Guid? Ucid { get; init; } = null;
    public required int Id { get; init; }
    public required IPAddress IPAddress { get; init; }
    public required int Port { get; init; }
    public required string PlayerName { get; init; }
}
