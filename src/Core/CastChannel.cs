using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Sellelix.Core;

/// <summary>
/// Канал TLS к приёмнику уровня CASTV2 (порт 8009).
/// Приёмники Cast используют самоподписанные сертификаты под собственным PKI,
/// поэтому цепочка не проверяется.
/// </summary>
public sealed class CastChannel : IAsyncDisposable
{
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private CancellationTokenSource? _cts;
    private Task? _readTask;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>Получен кадр CASTV2.</summary>
    public event Action<CastMessage>? MessageReceived;

    /// <summary>Канал разорван: null — штатное закрытие, иначе ошибка.</summary>
    public event Action<Exception?>? Disconnected;

    /// <summary>
    /// Отпечаток (SHA-1) сертификата текущего подключения. CASTV2 не проверяет PKI-цепочку, но
    /// отпечаток позволяет заметить смену устройства на том же IP.
    /// </summary>
    public string? PeerCertificateThumbprint { get; private set; }

    public bool IsConnected => _tcp?.Connected == true && _ssl != null;

    public async Task ConnectAsync(IPAddress address, int port, int timeoutMs = 8000, CancellationToken ct = default)
    {
        // Closing first drops any previous socket and cancels its read loop. That loop's finally
        // then sees a different token and leaves this new connection alone.
        Close();

        _cts = new CancellationTokenSource();
        // The linked token ends on caller cancellation, on Close, or after timeoutMs. It covers
        // only the TCP connect and the handshake; the read loop gets _cts.Token alone.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        linkedCts.CancelAfter(timeoutMs);

        // InterNetwork limits the socket to IPv4, matching CastDevice.Address.
        var tcp = new TcpClient(AddressFamily.InterNetwork)
        {
            NoDelay = true
        };
        _tcp = tcp;

        try
        {
            await tcp.ConnectAsync(address, port, linkedCts.Token).ConfigureAwait(false);

            var ssl = new SslStream(
                tcp.GetStream(),
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: ValidateServerCertificate);
            // Stored before the handshake so that Close in the catch block disposes it if
            // authentication fails.
            _ssl = ssl;

            var options = new SslClientAuthenticationOptions
            {
                TargetHost = address.ToString(),
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };

            await ssl.AuthenticateAsClientAsync(options, linkedCts.Token).ConfigureAwait(false);

            // Started only after a completed handshake, so frames are never read from an
            // unauthenticated stream.
            _readTask = Task.Run(() => ReadLoopAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            // Close leaves IsConnected false. The original exception is kept as InnerException.
            Close();
            throw new IOException($"Не удалось установить соединение с {address}:{port}: {ex.Message}", ex);
        }
    }

    private bool ValidateServerCertificate(object? sender, X509Certificate? certificate, X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is not null)
        {
            PeerCertificateThumbprint = certificate.GetCertHashString();
        }

        // Цепочка и PKI приёмника не проверяются (см. класс). Решение о доверии к устройству и
        // контроль смены отпечатка принимает вызывающий код по PeerCertificateThumbprint.
        return true;
    }

    /// <summary>Отправить кадр CASTV2 (сериализация записи).</summary>
    public async Task SendMessageAsync(CastMessage message, CancellationToken ct = default)
    {
        if (!IsConnected || _ssl is null)
            throw new InvalidOperationException("Канал не подключён.");

        // The frame is built outside the lock so the lock covers only write and flush. That keeps
        // frames from concurrent senders from interleaving on the stream.
        byte[] framed = message.ToFramedBytes();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ssl.WriteAsync(framed, ct).ConfigureAwait(false);
            await _ssl.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        Exception? error = null;
        try
        {
            while (!ct.IsCancellationRequested && _ssl is not null)
            {
                CastMessage? message = await CastMessage.ReadFramedAsync(_ssl, ct).ConfigureAwait(false);
                // A peer close ends the loop with error null, which is reported as a normal
                // disconnect.
                if (message is null) break;   // удалённая сторона закрыла поток

                try
                {
                    MessageReceived?.Invoke(message);
                }
                catch (Exception ex)
                {
                    // Ошибка обработчика не разрывает канал.
                    Diag.Log("[CastChannel] Ошибка обработки сообщения: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions after cancellation come from Close disposing the stream, so they are
            // reported as a normal close.
            if (!ct.IsCancellationRequested) error = ex;
        }
        finally
        {
            // A loop whose connection a later ConnectAsync has replaced leaves the new one alone.
            if (_cts?.Token == ct)
            {
                // Close runs before Disconnected so handlers already see IsConnected as false.
                Close();
                Disconnected?.Invoke(error);
            }
        }
    }

    public void Close()
    {
        // Each step has its own try so one failure still releases the rest, and Close can run
        // repeatedly. _cts is not cleared, so the read loop's token check still matches after
        // Close.
        try { _cts?.Cancel(); } catch { }
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        _ssl = null;
        _tcp = null;
    }

    public async ValueTask DisposeAsync()
    {
        Close();
        if (_readTask is not null)
        {
            // Waiting for the read loop lets Disconnected fire before the write lock is disposed.
            try { await _readTask.ConfigureAwait(false); } catch { }
        }
        _writeLock.Dispose();
    }
}
