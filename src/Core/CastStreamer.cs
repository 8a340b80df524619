/*
 * Streams a browser tab or a window to a Cast device. A start call connects a session and first
 * tries mirroring: it sends an OFFER, waits for an ANSWER that names a UDP port, then sends
 * encrypted H.264 and optional Opus RTP packets, with RTCP sender reports every 500 ms. If any
 * step of that fails, it launches the media receiver app instead, which pulls an MJPEG stream from
 * a local HTTP server fed with JPEG frames. Frame-source and audio-capture events drive all
 * sending. IsStreaming gates every callback; it is set last when a cast starts and cleared first
 * in StopAsync, which tears everything down and raises Stopped.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellelix.Core;

public sealed class CastStreamer : IAsyncDisposable
{
    /// <summary>
    /// Owned by this streamer: StopAsync disposes it and sets it to null, and a non-null value is
    /// what lets StopAsync run after a failed start.
    /// </summary>
    private CastSession? _session;
    private IFrameSource? _frameSource;
    private MfH264Encoder? _videoEncoder;
    private OpusAudioEncoder? _audioEncoder;
    private AudioLoopbackCapture? _audioCapture;
    private LocalMediaServer? _mediaServer;
    private Socket? _udpSocket;
    /// <summary>
    /// The device address paired with the udpPort from the ANSWER; it is set only on the mirroring
    /// path.
    /// </summary>
    private IPEndPoint? _targetUdpEp;
    /// <summary>
    /// Created anew for each mirroring attempt, so a cast gets fresh SSRCs, AES keys and sequence
    /// numbers.
    /// </summary>
    private CastStreamingProtocol? _protocol;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the task, but StopAsync ends the loop through _cts cancellation and the IsStreaming
    /// flag, not by awaiting it.
    /// </summary>
    private Task? _rtcpTask;

    // Media / RTCP state counters
    private uint _videoPacketCount;
    /// <summary>
    /// Counts whole RTP packets, including the 18 header bytes. Example: 3000 encrypted bytes split
    /// into 1350, 1350 and 300, giving packets of 1368, 1368 and 318 bytes, so this grows by 3054
    /// and the packet count by 3.
    /// </summary>
    private uint _videoOctetCount;
    private uint _lastVideoRtpTimestamp;

    /// <summary>
    /// Audio counters follow the same rules; they are sent in a report only while an audio encoder
    /// exists.
    /// </summary>
    private uint _audioPacketCount;
    private uint _audioOctetCount;
    private uint _lastAudioRtpTimestamp;

    public CastDevice? Device => _session?.Device;
    public bool IsStreaming { get; private set; }
    public string StatusText { get; private set; } = "Готов";
    public double Volume => _session?.CurrentVolume ?? 1.0;
    public bool IsMuted => _session?.IsMuted ?? false;

    public event Action<string>? StatusChanged;
    public event Action<double, bool>? VolumeChanged;
    /// <summary>
    /// The argument is null when the stop was asked for, and a reason text when the TV connection
    /// dropped.
    /// </summary>
    public event Action<string?>? Stopped;

    public async Task StartTabCastAsync(BrowserTab tab, CastDevice device, CancellationToken ct = default)
    {
        // Uses the running App's settings, or defaults when there is no App. Only the exact string
        // "1080p" selects 1920x1080; any other value gives 1280x720.
        var is1080p = (System.Windows.Application.Current is App app ? App.Settings : new SellelixSettings()).CastQuality == "1080p";
        int w = is1080p ? 1920 : 1280;
        int h = is1080p ? 1080 : 720;
        var source = new TabCdpFrameSource(tab, w, h);
        await StartInternalAsync(source, device, tab.Title, w, h, ct).ConfigureAwait(false);
    }

    public async Task StartWindowCastAsync(nint hwnd, string title, CastDevice device, CancellationToken ct = default)
    {
        var is1080p = (System.Windows.Application.Current is App app ? App.Settings : new SellelixSettings()).CastQuality == "1080p";
        int w = is1080p ? 1920 : 1280;
        int h = is1080p ? 1080 : 720;
        var source = new WindowFrameSource(hwnd, w, h);
        await StartInternalAsync(source, device, title, w, h, ct).ConfigureAwait(false);
    }

    private async Task StartInternalAsync(IFrameSource frameSource, CastDevice device, string title, int width, int height, CancellationToken ct)
    {
        // Ends any cast still running first, which raises Stopped(null) for it, so two casts never
        // share sockets or encoders.
        await StopAsync().ConfigureAwait(false);

        _cts = new CancellationTokenSource();
        _frameSource = frameSource;
        // Each cast has new SSRCs, so the sender-report counters start again.
        _videoPacketCount = _videoOctetCount = _lastVideoRtpTimestamp = _audioPacketCount = _audioOctetCount = _lastAudioRtpTimestamp = 0;

        var settings = System.Windows.Application.Current is App app ? App.Settings : new SellelixSettings();
        // With no running App, this write goes to a new settings object that this method does not
        // keep.
        settings.LastCastDeviceId = device.Id;

        UpdateStatus($"Подключение к {device.DisplayName}…");

        // 1. Подключаемся к Cast-устройству через CASTV2
        var session = new CastSession(device);
        _session = session;
        session.StatusChanged += UpdateStatus;
        session.VolumeChanged += (v, m) => VolumeChanged?.Invoke(v, m);
        // IsStreaming becomes true only at the end of this method, so a disconnect during startup
        // is ignored here and shows up as a failing session call instead.
        session.Disconnected += (reason) =>
        {
            // StopAsync closes the session too; a disconnect once the stream is stopping is its own.
            if (!IsStreaming) return;
            _ = StopAsync(reason ?? "Соединение с телевизором разорвано.");
        };

        await session.ConnectAsync(8000, ct).ConfigureAwait(false);

        bool is1080p = settings.CastQuality == "1080p";
        // The same bitrate goes into the OFFER and into the encoder, so the receiver expects what
        // is sent.
        int bitrateBps = is1080p ? 6_000_000 : 4_000_000;
        bool includeAudio = settings.CastAudio;

        bool mirroringSuccess = false;

        try
        {
            UpdateStatus("Запуск зеркалирования экрана…");
            await session.LaunchAppAsync("0F5096E8", ct).ConfigureAwait(false);
            _protocol = new CastStreamingProtocol();

            // Отправляем OFFER для CAST_MIRRORING_APP_ID (0F5096E8)
            var offer = _protocol.CreateOffer(width, height, fps: 30, bitrateBps: bitrateBps, includeAudio: includeAudio);
            
            // Continuations run asynchronously, so code awaiting the ANSWER does not run on the
            // thread that raises the session event.
            var answerTcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<JsonObject> onWebrtcMsg = (msg) =>
            {
                if (msg["type"]?.ToString() == "ANSWER")
                {
                    answerTcs.TrySetResult(msg);
                }
            };

            // Subscribes before sending the OFFER, so an ANSWER that arrives at once is not lost.
            session.WebrtcMessageReceived += onWebrtcMsg;
            try
            {
                await session.SendWebrtcMessageAsync(offer, ct).ConfigureAwait(false);

                // Ждем ANSWER (максимум 6 секунд)
                var timeoutTask = Task.Delay(6000, ct);
                // If ct is canceled, the delay task completes as canceled and wins the race, so no
                // ANSWER is taken.
                var completed = await Task.WhenAny(answerTcs.Task, timeoutTask).ConfigureAwait(false);

                if (completed == answerTcs.Task)
                {
                    var answerMsg = await answerTcs.Task.ConfigureAwait(false);
                    var (udpPort, ssrcs) = CastStreamingProtocol.ParseAnswer(answerMsg);

                    // An ANSWER with no udpPort parses to 0 and leaves mirroringSuccess false,
                    // which leads to the fallback below.
                    if (udpPort > 0)
                    {
                        // 3. Открываем UDP сокет
                        _targetUdpEp = new IPEndPoint(device.Address, udpPort);
                        _udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                        // The OFFER carries seqNum 1, so PRESENT follows with 2.
                        await session.SendWebrtcMessageAsync(CastStreamingProtocol.CreatePresent(2), ct).ConfigureAwait(false);

                        mirroringSuccess = true;
                        UpdateStatus($"Трансляция на {device.DisplayName}");
                    }
                }
            }
            finally
            {
                session.WebrtcMessageReceived -= onWebrtcMsg;
            }
        }
        catch (Exception ex)
        {
            // Если приложение 0F5096E8 недоступно, мы перейдём к fallback
            Diag.Log($"[CastStreamer] Mirroring app failed ({ex.Message}), fallback to Media Receiver");
        }

        // Fallback на Media Receiver (CC1AD845) + HTTP MJPEG Live Server
        if (!mirroringSuccess)
        {
            // This path runs after any mirroring failure, including a timeout or a canceled token.
            UpdateStatus("Подключение через медиа-приёмник…");
            _mediaServer = new LocalMediaServer();
            await _mediaServer.StartAsync(device.Address, ct).ConfigureAwait(false);

            await session.LaunchAppAsync("CC1AD845", ct).ConfigureAwait(false);
            await session.LoadMediaAsync(_mediaServer.StreamUrl, "multipart/x-mixed-replace", title, "LIVE", ct).ConfigureAwait(false);

            UpdateStatus($"Трансляция на {device.DisplayName}");
        }

        // 2. Инициализируем MfH264Encoder
        try
        {
            // The encoder is built on both paths. On the fallback path a failure is only logged,
            // because MJPEG frames do not use it.
            _videoEncoder = new MfH264Encoder(width, height, fps: 30, bitrateBps: bitrateBps);
        }
        catch (Exception ex)
        {
            Diag.Log($"[CastStreamer] Ошибка инициализации MfH264Encoder: {ex.Message}");
            // Mirroring sends no video without the encoder, so the start fails and the device is let go.
            if (mirroringSuccess)
            {
                // _session is still set, so StopAsync runs in full and raises Stopped(null) before
                // the exception reaches the caller.
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }

        // 4. Инициализируем аудио захват/кодер если включено
        if (includeAudio && mirroringSuccess)
        {
            // Audio problems are only logged, so the cast goes on with video alone; a null
            // _audioEncoder also keeps the audio sender report from being sent.
            try
            {
                _audioEncoder = new OpusAudioEncoder(bitrateBps: 96000);
                _audioCapture = new AudioLoopbackCapture();
                _audioCapture.SamplesReady += OnAudioSamplesReady;
                _audioCapture.Start();
            }
            catch (Exception ex)
            {
                Diag.Log($"[CastStreamer] Ошибка инициализации аудио: {ex.Message}");
            }
        }

        // 5. Подключаем держателей кадров
        _frameSource.FrameArrived += OnFrameArrived;
        // Frames that arrive before IsStreaming is set below are dropped by OnFrameArrived.
        await _frameSource.StartAsync(ct).ConfigureAwait(false);

        // 6. Периодический RTCP Loop (500мс)
        if (mirroringSuccess)
        {
            // Reports exist only for RTP streams, so the fallback path has no loop.
            _rtcpTask = Task.Run(() => RtcpReportLoopAsync(_cts.Token));
        }

        IsStreaming = true;
    }

    /// <summary>
    /// Raised by the frame source. Each path below runs only when its own resources are set: RTP
    /// needs the socket, endpoint, protocol and encoder, and MJPEG needs the media server.
    /// </summary>
    private void OnFrameArrived(RawVideoFrame frame)
    {
        if (!IsStreaming) return;

        if (_udpSocket != null && _targetUdpEp != null && _protocol != null && _videoEncoder != null)
        {
            try
            {
                // 1. Кодируем кадр в H.264
                var encodedFrames = _videoEncoder.EncodeBgraFrame(frame.BgraPixels, frame.Timestamp);

                // RTP timestamp для видео (90 kHz clock)
                uint videoRtpTs = (uint)(frame.Timestamp.TotalSeconds * 90000.0);
                // 90 kHz clock. Example: a frame at 2.5 s gets 225000. Every encoded frame made
                // from this input shares that timestamp.
                _lastVideoRtpTimestamp = videoRtpTs;

                foreach (var ef in encodedFrames)
                {
                    var rtpPackets = _protocol.PacketizeFrame(ef.Data, timestamp: videoRtpTs, isVideo: true, isKeyFrame: ef.IsKeyFrame);
                    foreach (var pkt in rtpPackets)
                    {
                        _udpSocket.SendTo(pkt, SocketFlags.None, _targetUdpEp);
                        _videoPacketCount++;
                        _videoOctetCount += (uint)pkt.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed frame is logged and skipped, so one bad send does not end the stream.
                Diag.Log($"[CastStreamer] Ошибка отправки видеокадра: {ex.Message}");
            }
        }

        if (_mediaServer != null)
        {
            // Fallback: JPEG MJPEG
            try
            {
                // Format32bppRgb has a stride of width*4, so the BGRA array fits in one contiguous
                // copy, and this format ignores the alpha byte.
                using var bmp = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppRgb);
                var rect = new Rectangle(0, 0, frame.Width, frame.Height);
                var bitmapData = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                Marshal.Copy(frame.BgraPixels, 0, bitmapData.Scan0, frame.BgraPixels.Length);
                bmp.UnlockBits(bitmapData);

                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Jpeg);
                // The server gets a new JPEG byte array for every frame.
                _mediaServer.UpdateJpegFrame(ms.ToArray());
            }
            catch
            {
                // Ignore errors in MJPEG mode
            }
        }
    }

    /// <summary>
    /// Raised by loopback capture, which is started only on the mirroring path.
    /// </summary>
    private void OnAudioSamplesReady(short[] pcmStereo, TimeSpan timestamp)
    {
        if (!IsStreaming || _udpSocket == null || _targetUdpEp == null || _protocol == null || _audioEncoder == null) return;

        try
        {
            var opusFrames = _audioEncoder.EncodePcm(pcmStereo, timestamp);

            foreach (var af in opusFrames)
            {
                // RTP timestamp для аудио (48 kHz clock): у каждого 20-мс пакета — время его первого сэмпла
                uint audioRtpTs = (uint)(af.Timestamp.TotalSeconds * 48000.0);
                // Example: a 20 ms packet starting at 1.02 s gets 48960.
                _lastAudioRtpTimestamp = audioRtpTs;
                var rtpPackets = _protocol.PacketizeFrame(af.Data, timestamp: audioRtpTs, isVideo: false, isKeyFrame: false);
                foreach (var pkt in rtpPackets)
                {
                    _udpSocket.SendTo(pkt, SocketFlags.None, _targetUdpEp);
                    _audioPacketCount++;
                    _audioOctetCount += (uint)pkt.Length;
                }
            }
        }
        catch (Exception ex)
        {
            Diag.Log($"[CastStreamer] Ошибка отправки аудиопакета: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on a thread-pool task. It stops when the token is canceled or when StopAsync clears
    /// IsStreaming.
    /// </summary>
    private async Task RtcpReportLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && IsStreaming)
        {
            try
            {
                // StopAsync cancels this delay, and the break below ends the loop.
                await Task.Delay(500, ct).ConfigureAwait(false);

                if (_udpSocket != null && _targetUdpEp != null && _protocol != null)
                {
                    // Both reports carry the same wall-clock time, so the receiver can relate the
                    // video and audio RTP timestamps to one clock.
                    var utcNow = DateTime.UtcNow;

                    // Строим и отправляем RTCP SR для видеопотока
                    byte[] videoRtcp = CastStreamingProtocol.CreateSenderReport(
                        ssrc: _protocol.VideoSsrc,
                        rtpTimestamp: _lastVideoRtpTimestamp,
                        packetCount: _videoPacketCount,
                        octetCount: _videoOctetCount,
                        utcNow: utcNow);
                    _udpSocket.SendTo(videoRtcp, SocketFlags.None, _targetUdpEp);

                    // Строим и отправляем RTCP SR для аудиопотока
                    if (_audioEncoder != null)
                    {
                        byte[] audioRtcp = CastStreamingProtocol.CreateSenderReport(
                            ssrc: _protocol.AudioSsrc,
                            rtpTimestamp: _lastAudioRtpTimestamp,
                            packetCount: _audioPacketCount,
                            octetCount: _audioOctetCount,
                            utcNow: utcNow);
                        _udpSocket.SendTo(audioRtcp, SocketFlags.None, _targetUdpEp);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop waits for the next tick.
                Diag.Log($"[CastStreamer] RTCP Loop ошибка: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no session.
    /// </summary>
    public async Task SetVolumeAsync(double volume, bool? muted = null)
    {
        if (_session != null)
        {
            await _session.SetVolumeAsync(volume, muted).ConfigureAwait(false);
        }
    }

    /// <summary>Stops the cast and raises Stopped once: null for a stop asked for, else the reason.</summary>
    public async Task StopAsync(string? reason = null)
    {
        // A second call finds no session and returns, so Stopped is raised only once for each
        // cast.
        if (!IsStreaming && _session == null) return;

        // Cleared first so that frame, audio and RTCP work stops, and so the session's
        // Disconnected handler ignores the closing it causes below.
        IsStreaming = false;

        try { _cts?.Cancel(); } catch { }

        if (_frameSource != null)
        {
            // Unsubscribes before stopping the source, so no new frames reach OnFrameArrived
            // during teardown.
            _frameSource.FrameArrived -= OnFrameArrived;
            try { await _frameSource.StopAsync().ConfigureAwait(false); } catch { }
            _frameSource = null;
        }

        if (_audioCapture != null)
        {
            _audioCapture.SamplesReady -= OnAudioSamplesReady;
            _audioCapture.Dispose();
            _audioCapture = null;
        }

        // Encoders are disposed after their sources are detached.
        if (_videoEncoder != null)
        {
            _videoEncoder.Dispose();
            _videoEncoder = null;
        }

        if (_audioEncoder != null)
        {
            _audioEncoder.Dispose();
            _audioEncoder = null;
        }

        try
        {
            _udpSocket?.Close();
            _udpSocket?.Dispose();
        }
        catch { }
        _udpSocket = null;
        _targetUdpEp = null;

        if (_mediaServer != null)
        {
            try { await _mediaServer.DisposeAsync().ConfigureAwait(false); } catch { }
            _mediaServer = null;
        }

        // The session closes last, after media stops, so the device is released only once nothing
        // else is sending.
        if (_session != null)
        {
            try { await _session.DisposeAsync().ConfigureAwait(false); } catch { }
            _session = null;
        }

        UpdateStatus("Трансляция остановлена.");
        Stopped?.Invoke(reason);
    }

    private void UpdateStatus(string text)
    {
        StatusText = text;
        StatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Disposal is a plain stop with no reason, so Stopped receives null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
