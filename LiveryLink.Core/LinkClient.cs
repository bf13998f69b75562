/*
 * A TCP client that connects to the LiveryLink server, sends a handshake listing the player's
 * active liveries, and passes each newline-delimited JSON message it receives to
 * LinkClientHandler. After connecting, it sends the handshake after a short delay and, on a
 * separate timer, disconnects if IsHandshakeValid has not been set by then. When an established
 * session drops while DCS is running, and the client is neither stopping nor forced off by the
 * server, it schedules a reconnect with a doubling delay. Once RetryCount reaches the maximum,
 * OnDisconnected reports the failure and disposes the client. Active liveries are cleared whenever
 * DCS exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LiveryLink.Core.Handlers;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using NetCoreServer;
using Sentry;
using Serilog;

namespace LiveryLink.Core;

public sealed class LinkClient : NetCoreServer.TcpClient, ILinkClient
{
    public Version MinServerVersion => new Version(0, 28, 0);

    public ILiveryBrowser? Browser { get; private set; }

    public LinkClientHandler Handler { get; }

    public string PlayerName { get; }

    /// <summary>
    /// Not set to true within this class; ValidateConnection and OnDisconnecting only read it.
    /// </summary>
    public bool IsHandshakeValid { get; set; } = false;
    public int RetryCount { get; set; } = 0;
    public bool ServerForcedDisconnect { get; set; } = false;
    
    /// <summary>
    /// Holds received text until a complete line arrives; GetMessages removes each line it
    /// consumes.
    /// </summary>
    public StringBuilder MessageBuffer { get; } = new StringBuilder();
    private readonly int _timeToWaitBeforeHandshakeMilliseconds = 250;
    /// <summary>
    /// Multiplied by 1000 for the wait, so the handshake deadline is 500 seconds.
    /// </summary>
    private readonly int _timeToWaitForHandshakeResponseSeconds = 500;
    /// <summary>
    /// Doubled after each reconnect attempt: 15, then 30, then 60 seconds.
    /// </summary>
    private int _timeToWaitForReconnectSeconds = 15;
    private readonly int _maxRetryCount = 3;
    private readonly Version _version;
    private readonly DcsClient _dcsClient;
    private readonly IClientTracer? _trace;
    
    private bool _isStopping;


    public LinkClient(IPAddress address, int port, Version version, string playerName, LinkClientHandler handler, ILiveryBrowser liveryBrowser, DcsClient dcsClient, IClientTracer clientTracer) : base(address, port)
    {
        Event.Dcs.OnProcessExited += Dcs_OnProcessExit;

        Handler = handler;
        _version = version;
        _dcsClient = dcsClient;
        _trace = clientTracer;
        PlayerName = playerName ?? "Unknown";
        Browser = liveryBrowser;
    }

    public bool SendAsync(NetworkMessage message)
    {
        // The newline marks the end of the message, the same framing that GetMessages splits on.
        var json = JsonSerializer.Serialize(message, JsonConfig.Default) + "\n";

        return SendAsync(json);
    }

    protected override void OnConnected()
    {
        // Starts receiving so the server's handshake reply reaches OnReceived.
        ReceiveAsync();

        var handshake = new NetworkMessage
        {
            Type = MessageType.Handshake,
            Content = new HandshakeContent(PlayerName, _version)
            {
                Liveries = Handler.ActiveLiveries.SelectMany(a => a.Value).ToShares().ToArray()
            }
        };

        // The two delays run independently: the check fires at its deadline even after a valid
        // handshake, in which case it does nothing.
        Task.Run(() =>
        {
            Thread.Sleep(_timeToWaitBeforeHandshakeMilliseconds);
            SendAsync(message: handshake);
        });
        Task.Run(() =>
        {
            Thread.Sleep(_timeToWaitForHandshakeResponseSeconds * 1000);
            ValidateConnection();
        });
    }

    protected override void OnDisconnecting()
    {
        // Reconnects only for a session whose handshake succeeded, that the server did not end,
        // while not stopping.
        if (IsHandshakeValid && !ServerForcedDisconnect && !_isStopping)
        {
            if (_dcsClient.IsRunning())
            {
                Task.Run(async () =>
                {
                    await Task.Delay(_timeToWaitForReconnectSeconds * 1000);
                    // RetryCount rises by one per attempt; a later disconnect that sees it at 3 or
                    // more disposes the client in OnDisconnected.
                    RetryCount++;
                    _timeToWaitForReconnectSeconds *= 2;

                    // Checked again after the delay, since DisconnectAndStop may have run in the
                    // meantime.
                    if (!_isStopping) ConnectAsync();
                });
            }
        }
    }

    protected override void OnDisconnected()
    {
        // Below the limit nothing happens here; any reconnect was already scheduled in
        // OnDisconnecting.
        if (RetryCount >= _maxRetryCount)
        {
            _trace?.Disconnected();
            Event.Server.Disconnected("Disconnected from server. Tried to reconnect, but failed.");
            Log.Warning("Disconnected from server. Retry count: {RetryCount}", RetryCount);
            Event.Dcs.OnProcessExited -= Dcs_OnProcessExit;
            Dispose();
        }
    }

    protected override void OnReceived(byte[] buffer, long offset, long size)
    {
        string? jsonIn = null;
        try
        {
            // A received chunk can hold part of a message or several messages, so text is buffered
            // and only complete lines are handled.
            MessageBuffer.Append(Encoding.UTF8.GetString(buffer, (int)offset, (int)size));
            foreach (var message in GetMessages())
            {
                Handler.HandleMessage(message);
            }
        }
        catch (NotSupportedException ex)
        {
            SentrySdk.CaptureException(ex);
        }
        catch (JsonException ex)
        {
            SentrySdk.CaptureException(ex, s => s.SetExtra("json", jsonIn));
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
    }

    private IEnumerable<NetworkMessage> GetMessages()
    {
        var json = MessageBuffer.ToString();
        // e.g. a buffer of "{…}\n{…" yields the first message and keeps the unfinished second one
        // for the next receive.
        while (json.Length > 2 && json.Contains('\n'))
        {
            // The newline is included so that removing the line also drops it from the buffer.
            var line = json.Substring(0, json.IndexOf('\n') + 1);
            MessageBuffer.Remove(0, line.Length);
            var message = JsonSerializer.Deserialize<NetworkMessage>(line, JsonConfig.Default);
            // A line that parses to null is skipped; the buffer has already shrunk.
            if (message is not null)
            {
                yield return message;
            }

            // Check if there's another message in the buffer
            json = MessageBuffer.ToString();
        }
    }

    protected override void OnError(SocketError error)
    {
        // Timeouts are ignored; other socket errors are only logged.
        if (error == SocketError.TimedOut) return;
        Log.Error("Livery Link Server caught an error with code {ErrorCode}", error);
    }

    private void ValidateConnection()
    {
        // Acts only while still connected without a validated handshake.
        if (IsConnected && !IsHandshakeValid)
        {
            Log.Warning("Disconnected. The server did not respond to handshake.");
            Event.Server.Disconnected($"The server did not respond, probably outdated and needs to be updated.{Environment.NewLine}Minimum version: {MinServerVersion}");
            Disconnect();
        }
    }

    bool ILinkClient.IsConnected => IsConnected;

    public void DisconnectAndStop()
    {
        _isStopping = true;
        DisconnectAsync();
        // Blocks the caller, checking every 100 ms until the base client reports that it is
        // disconnected.
        while (IsConnected)
        {
            Thread.Sleep(100);
        }
        // Unsubscribing before Dispose stops the static event from keeping this client alive.
        Event.Dcs.OnProcessExited -= Dcs_OnProcessExit;
        Dispose();
    }

    private void Dcs_OnProcessExit(object sender, EventArgs e)
    {
        Handler.ActiveLiveries.Clear();
    }
}
