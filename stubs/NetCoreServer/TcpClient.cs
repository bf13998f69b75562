// Stand-in for the NetCoreServer package (no registry here serves it): a small TCP client over
// System.Net.Sockets with the members and overridable hooks that LiveryLink.Core.LinkClient uses.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetCoreServer;

public class TcpClient : IDisposable
{
    private readonly IPEndPoint _endpoint;
    private readonly object _lock = new();
    private Socket? _socket;
    private bool _receiving;
    private bool _disposed;

    public TcpClient(IPAddress address, int port)
    {
        _endpoint = new IPEndPoint(address, port);
    }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// Starts connecting in the background; false when already connected or disposed.
    /// </summary>
    public virtual bool ConnectAsync()
    {
        Socket socket;
        lock (_lock)
        {
            if (IsConnected || _disposed) return false;
            _socket = socket = new Socket(_endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        }

        Task.Run(async () =>
        {
            try
            {
                await socket.ConnectAsync(_endpoint);
            }
            catch (SocketException e)
            {
                socket.Dispose();
                OnError(e.SocketErrorCode);
                OnDisconnected();
                return;
            }

            IsConnected = true;
            OnConnected();
            ReceiveAsync();
        });
        return true;
    }

    public virtual bool Disconnect()
    {
        Socket? socket;
        lock (_lock)
        {
            if (!IsConnected) return false;
            socket = _socket;
            _socket = null;
            _receiving = false;
            IsConnected = false;
        }

        OnDisconnecting();
        try
        {
            socket?.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException)
        {
        }
        socket?.Dispose();
        OnDisconnected();
        return true;
    }

    public virtual bool DisconnectAsync()
    {
        if (!IsConnected) return false;
        Task.Run(Disconnect);
        return true;
    }

    /// <summary>
    /// Sends in the caller's order; false when not connected or the send failed.
    /// </summary>
    public virtual bool SendAsync(string text)
    {
        var socket = _socket;
        if (!IsConnected || socket is null) return false;
        try
        {
            lock (socket)
            {
                // This stub blocks the caller until the socket has taken the bytes.
                // NetCoreServer's SendAsync copies the data into a send buffer and returns at
                // once.
                socket.Send(Encoding.UTF8.GetBytes(text));
            }
            return true;
        }
        catch (SocketException e)
        {
            OnError(e.SocketErrorCode);
            DisconnectAsync();
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the receive loop once per connection; each chunk is handed to OnReceived.
    /// </summary>
    public virtual void ReceiveAsync()
    {
        Socket? socket;
        lock (_lock)
        {
            if (!IsConnected || _receiving || _socket is null) return;
            _receiving = true;
            socket = _socket;
        }

        Task.Run(async () =>
        {
            var buffer = new byte[8192];
            while (true)
            {
                int read;
                try
                {
                    read = await socket.ReceiveAsync(buffer, SocketFlags.None);
                }
                catch (SocketException e)
                {
                    OnError(e.SocketErrorCode);
                    read = 0;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                if (read == 0)
                {
                    if (ReferenceEquals(socket, _socket)) Disconnect();
                    return;
                }

                OnReceived(buffer, 0, read);
            }
        });
    }

    /// <summary>
    /// Only these five hooks exist in this stub. NetCoreServer's TcpClient also calls OnConnecting,
    /// OnSent and OnEmpty.
    /// </summary>
    protected virtual void OnConnected() { }
    protected virtual void OnDisconnecting() { }
    protected virtual void OnDisconnected() { }
    protected virtual void OnReceived(byte[] buffer, long offset, long size) { }
    protected virtual void OnError(SocketError error) { }

    public void Dispose()
    {
        if (_disposed) return;
        Disconnect();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
