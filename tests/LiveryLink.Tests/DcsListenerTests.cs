/*
 * Each test gets a unique pipe name and its own DcsListener. The constructor subscribes to the
 * static Event.Dcs events and starts listening without awaiting. Write then connects as a pipe
 * client and sends lines, while the handlers complete TaskCompletionSources that the tests await
 * with a five-second limit. Dispose unsubscribes and stops the listener; the events are static, so
 * a handler left attached would still fire during later tests.
 */
using System.IO.Pipes;
using LiveryLink.Core;
using LiveryLink.Dcs.Messages;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// JSON lines that the DCS hook writes to the named pipe, read by DcsListener.
/// </summary>
public sealed class DcsListenerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so a fresh GUID gives each test a pipe no other test
    /// is using.
    /// </summary>
    private readonly string _pipeName = $"livery-link-{Guid.NewGuid():N}";
    private readonly DcsListener _listener;
    private readonly TaskCompletionSource<ConnectToServerMessage> _connect = new();
    private readonly TaskCompletionSource _disconnect = new();

    public DcsListenerTests()
    {
        _listener = new DcsListener(_pipeName);
        Event.Dcs.OnConnect += OnConnect;
        Event.Dcs.OnDisconnect += OnDisconnect;
        _ = _listener.StartListeningAsync();
    }

    /// <summary>
    /// TrySetResult does not throw when a second event arrives after the task has completed, unlike
    /// SetResult.
    /// </summary>
    private void OnConnect(object? sender, ConnectToServerMessage message) => _connect.TrySetResult(message);
    private void OnDisconnect(object? sender, EventArgs e) => _disconnect.TrySetResult();

    private async Task Write(params string[] lines)
    {
        await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
        // The listener was started without awaiting, so the connect can wait up to 5000 ms for the
        // server end of the pipe to appear.
        await pipe.ConnectAsync(5000);
        await using var writer = new StreamWriter(pipe);
        // StreamWriter buffers these lines; they are flushed when the writer is disposed at the
        // end of Write.
        foreach (var line in lines) await writer.WriteLineAsync(line);
    }

    private const string Connect = """{"messageType":"connect","ipAddress":"127.0.0.1","port":10308,"playerName":"Alice"}""";

    [Fact]
    public async Task Connect_line_reaches_the_connect_event_after_a_line_that_is_not_json()
    {
        TestEnvironment.ConfigureSettings();
        await Write("net.get_server_host()", Connect);

        var message = await _connect.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(("127.0.0.1", 10308, "Alice"), (message.IPAddress.ToString(), message.Port, message.PlayerName));
    }

    [Fact]
    public async Task With_sharing_off_connect_is_ignored_and_disconnect_still_passes()
    {
        TestEnvironment.ConfigureSettings(s => s.ShareLiveries = false);
        // The first line has no messageType and the second has a type with no event, so the
        // listener must skip both and go on to read the remaining lines.
        await Write("""{"type":"ignored"}""", """{"messageType":"takeoff"}""", Connect, """{"messageType":"disconnect"}""");

        await _disconnect.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // This check relies on the lines being handled in order: the connect line was written
        // before the disconnect, so a raised connect would already have completed _connect.
        Assert.False(_connect.Task.IsCompleted);
    }

    public void Dispose()
    {
        Event.Dcs.OnConnect -= OnConnect;
        Event.Dcs.OnDisconnect -= OnDisconnect;
        _listener.StopListening();
    }
}
