/*
 * Receives newline-separated JSON messages from DCS over an inbound named pipe and turns them into
 * Event.Dcs connect and disconnect calls. StartListeningAsync loops until StopListening cancels
 * it. In each pass it waits for a client, reads lines until the client closes the pipe, and then
 * replaces the server stream for the next connection. An error during a connection disposes the
 * stream and, unless cancellation was requested, recreates it, so one broken client does not end
 * listening. ProcessMessage reads the messageType field and, for Connect, deserializes the whole
 * line into ConnectToServerMessage.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LiveryLink.Dcs;
using LiveryLink.Dcs.Messages;
using Serilog;
using Sentry;

namespace LiveryLink.Core;

public class DcsListener
{
    private readonly string _pipeName;
    /// <summary>
    /// Not reused across connections: after a client has gone, the stream is disposed and a new one
    /// is created.
    /// </summary>
    private NamedPipeServerStream _pipeServer;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    public DcsListener(string pipeName)
    {
        _pipeName = pipeName;
        // The third argument allows up to two server instances under this pipe name.
        _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.In, 2);
    }

    public async Task StartListeningAsync()
    {
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            try
            {
                // A stream whose client has gone is replaced with a fresh one before waiting for
                // the next connection.
                if (!_pipeServer.IsConnected)
                {
                    await _pipeServer.DisposeAsync();
                    _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.In, 2);
                }

                await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);

                // Linked to the listener's token, so StopListening also cancels a pending read.
                using var connectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
                using var reader = new StreamReader(_pipeServer, Encoding.UTF8);
                string? message;
                while ((message = await reader.ReadLineAsync(connectionCancellationTokenSource.Token)) != null)
                {
                    Log.Verbose(message);
                    // A line that fails is logged and skipped, so the connection and the lines
                    // after it are kept.
                    try
                    {
                        ProcessMessage(message);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Failed to process a message from DCS: {Message}", message);
                    }
                }
            }
            catch (Exception)
            { 
                await _pipeServer.DisposeAsync();
                // On cancellation the loop ends with the stream disposed; otherwise a fresh stream
                // is created and the loop waits again.
                if (_cancellationTokenSource.IsCancellationRequested) break;
                _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.In, 2);
            }
        }
    }

    private void ProcessMessage(string message)
    {
        using var jsonDocument = JsonDocument.Parse(message);
        // Lines without a messageType field are ignored.
        if (!jsonDocument.RootElement.TryGetProperty("messageType", out var messageTypeProperty)) return;
 
        MessageType messageType = MessageType.Unknown;
        // Matched case-insensitively; an unparseable type falls through the switch.
        if (!Enum.TryParse(messageTypeProperty.GetString(), true, out messageType))
        {
            Log.Error("Failed to determine message type from DCS");
        }

        switch (messageType)
        {
            case MessageType.Connect:
                // Connect messages are dropped while livery sharing is turned off in settings.
                if (!Settings.Instance.ShareLiveries) break;
                var connectToServerMessage = JsonSerializer.Deserialize<ConnectToServerMessage>(message, JsonConfig.Default);
                if (connectToServerMessage == null)
                {
                    Log.Error("Failed to deserialize DCS command {MessageType}", MessageType.Unknown);
                }

                Event.Dcs.Connect(connectToServerMessage);
                break;
            case MessageType.Disconnect:
                Event.Dcs.Disconnect();
                break;
        }
    }

    public void StopListening()
    {
        // Cancelling before disposing lets the loop's catch see the request and exit instead of
        // recreating the pipe.
        _cancellationTokenSource.Cancel();
        _pipeServer.Dispose();
    }
}
