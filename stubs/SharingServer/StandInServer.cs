// Stand-in for the livery sharing server: speaks newline-delimited NetworkMessage JSON
// (JsonConfig.Default) with each LinkClient, answers handshakes and passes shares between players.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LiveryLink.Network;

namespace LiveryLink.SharingServer;

public sealed class StandInServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Version _minClientVersion;
    private readonly Version _serverVersion;
    private readonly ConcurrentDictionary<string, StreamWriter> _players = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();

    public StandInServer(int port, Version minClientVersion, Version serverVersion)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _minClientVersion = minClientVersion;
        _serverVersion = serverVersion;
    }

    public string Name => "Stand-in Sharing Server";

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>
    /// Runs a typed command: "slot &lt;player&gt; &lt;unit&gt;" or "request &lt;player&gt; &lt;unit&gt;".
    /// </summary>
    public bool Command(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) return false;
        var type = parts[0].ToLowerInvariant() switch
        {
            "slot" => MessageType.Slot,
            "request" => MessageType.Request,
            _ => MessageType.Unknown,
        };
        return type != MessageType.Unknown
               && Send(parts[1], new NetworkMessage { Type = type, Content = new LiveryShare { Unit = parts[2] } });
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        string? player = null;
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync(_stop.Token)) != null)
            {
                var message = JsonSerializer.Deserialize<NetworkMessage>(line, JsonConfig.Default);
                if (message is null) continue;
                player = Handle(message, writer, player);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            if (player is not null) _players.TryRemove(player, out _);
        }
    }

    /// <summary>
    /// Returns the name of the player on this connection, once the handshake has named them.
    /// </summary>
    private string? Handle(NetworkMessage message, StreamWriter writer, string? player)
    {
        switch (message.Type)
        {
            case MessageType.Handshake:
                var handshake = Content<HandshakeContent>(message);
                if (handshake.Version < _minClientVersion)
                {
                    Write(writer, new NetworkMessage { Type = MessageType.Handshake, Content = HandshakeContent.Fail(_minClientVersion) });
                    return player;
                }

                player = handshake.PlayerName ?? "Unknown";
                _players[player] = writer;
                var traceHeader = $"{Guid.NewGuid():N}-{Guid.NewGuid():N}"[..49];
                Write(writer, new NetworkMessage { Type = MessageType.Handshake, Content = HandshakeContent.Success(Name, _serverVersion, traceHeader) });
                if (handshake.Liveries.Length > 0)
                {
                    ShareWithOthers(player, handshake.Liveries);
                }
                return player;
            case MessageType.Share when player is not null:
                ShareWithOthers(player, Content<ShareContent>(message).Liveries);
                return player;
            case MessageType.Received when player is not null:
                // The client names the sharer; the sharer is told who received the shares.
                var received = Content<ShareContent>(message);
                Send(received.Sender ?? string.Empty, new NetworkMessage
                {
                    Type = MessageType.Received,
                    Content = new ShareContent { Sender = player, Liveries = received.Liveries },
                });
                return player;
            default:
                return player;
        }
    }

    private void ShareWithOthers(string sender, LiveryShare[] liveries)
    {
        var share = new NetworkMessage { Type = MessageType.Share, Content = new ShareContent { Sender = sender, Liveries = liveries } };
        foreach (var other in _players.Keys.Where(p => !p.Equals(sender, StringComparison.OrdinalIgnoreCase)))
        {
            Send(other, share);
        }
    }

    private bool Send(string player, NetworkMessage message)
    {
        if (!_players.TryGetValue(player, out var writer)) return false;
        Write(writer, message);
        return true;
    }

    private static void Write(StreamWriter writer, NetworkMessage message)
    {
        var json = JsonSerializer.Serialize(message, JsonConfig.Default);
        lock (writer)
        {
            writer.Write(json + "\n");
        }
    }

    private static T Content<T>(NetworkMessage message)
        => JsonSerializer.Deserialize<T>(message.Content!.ToString()!, JsonConfig.Default)!;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
