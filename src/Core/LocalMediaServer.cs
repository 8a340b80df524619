using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sellelix.Core;

/// <summary>
/// The fallback stream for the Default Media Receiver: an HTTP server on the local address that
/// routes to the device, sending every client the latest JPEG frame as
/// multipart/x-mixed-replace (MJPEG). A TcpListener needs no URL ACL on a LAN address.
/// </summary>
public sealed class LocalMediaServer : IAsyncDisposable
{
    private const string Boundary = "sellelixframe";
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private Task? _acceptTask;
    private byte[]? _frame;
    private TaskCompletionSource _next = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Absolute URL of the stream as the device reaches it; set by StartAsync.</summary>
    public string StreamUrl { get; private set; } = "";

    /// <summary>
    /// Listens on the local address the system would use to reach <paramref name="deviceAddress"/>
    /// (a connected UDP socket sends nothing), on a free port. The token covers starting only.
    /// </summary>
    public Task StartAsync(IPAddress deviceAddress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        IPAddress local;
        using (var probe = new Socket(deviceAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Connect(deviceAddress, 9);
            local = ((IPEndPoint)probe.LocalEndPoint!).Address;
        }
        _listener = new TcpListener(local, 0);
        _listener.Start();
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        StreamUrl = $"http://{new IPEndPoint(local, port)}/stream.mjpeg";
        _acceptTask = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>Replaces the frame sent to clients; callable from any thread.</summary>
    public void UpdateJpegFrame(byte[] jpeg)
    {
        TaskCompletionSource waiting;
        lock (_lock)
        {
            _frame = jpeg;
            waiting = _next;
            _next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        waiting.TrySetResult();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var connection = client;
        try
        {
            var stream = connection.GetStream();
            // The request is read up to the blank line and otherwise ignored: every path gets the stream.
            var buf = new byte[4096];
            int read = 0;
            while (read < buf.Length)
            {
                int n = await stream.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0) return;
                read += n;
                if (Encoding.ASCII.GetString(buf, 0, read).Contains("\r\n\r\n")) break;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=" + Boundary +
                "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n"), ct).ConfigureAwait(false);

            byte[]? sent = null;
            while (!ct.IsCancellationRequested)
            {
                byte[]? frame;
                Task next;
                lock (_lock) { frame = _frame; next = _next.Task; }
                if (frame == null || frame == sent)
                {
                    await next.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }
                var head = Encoding.ASCII.GetBytes($"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n");
                await stream.WriteAsync(head, ct).ConfigureAwait(false);
                await stream.WriteAsync(frame, ct).ConfigureAwait(false);
                await stream.WriteAsync("\r\n"u8.ToArray(), ct).ConfigureAwait(false);
                sent = frame;
            }
        }
        catch { } // the client went away or the server stopped
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener?.Stop();
        if (_acceptTask != null) await _acceptTask.ConfigureAwait(false);
    }
}
