/*
 * Turns a browser tab into a stream of raw video frames by repeatedly taking PNG snapshots of its
 * WebView2 core, decoding them, scaling them to the configured size and raising FrameArrived with
 * 32-bit pixel buffers. StartAsync marks the tab as casting, forces it to stay awake and starts a
 * thread-pool loop. StopAsync restores both tab flags, cancels the loop and waits for it to end.
 * IsRunning makes repeated Start or Stop calls no-ops, and DisposeAsync simply calls StopAsync.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core
{
    /// <summary>
    /// Источник кадров на основе скриншотов вкладки (<see cref="BrowserTab.Core"/>).
    /// </summary>
    public sealed class TabCdpFrameSource : IFrameSource, IAsyncDisposable
    {
        private readonly BrowserTab _tab;
        private CancellationTokenSource? _cts;
        private Task? _loopTask;
        // The tab's own keep-awake value from before StartAsync, put back by StopAsync.
        private bool _keepAwake;

        public event Action<RawVideoFrame>? FrameArrived;

        public bool IsRunning { get; private set; }

        public int Width { get; private set; } = 1280;
        public int Height { get; private set; } = 720;

        private readonly DateTime _startTime = DateTime.UtcNow;

        public TabCdpFrameSource(BrowserTab tab, int width = 1280, int height = 720)
        {
            _tab = tab;
            // Both sizes are rounded down to even numbers, so 1281×721 becomes 1280×720.
            Width = width / 2 * 2;
            Height = height / 2 * 2;
        }

        public Task StartAsync(CancellationToken ct = default)
        {
            if (IsRunning) return Task.CompletedTask;
            IsRunning = true;
            _tab.IsCasting = true;
            // The tab's current value is saved before it is overwritten, so StopAsync can put it
            // back.
            _keepAwake = _tab.KeepAwake;
            _tab.KeepAwake = true; // wake lock: каст — явное действие, экран не гаснет
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool. Only reading Core and the capture call hop to the
            // UI thread.
            _loopTask = Task.Run(() => CaptureLoopAsync(_cts.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (!IsRunning) return;
            IsRunning = false;
            _tab.IsCasting = false;
            _tab.KeepAwake = _keepAwake;

            try { _cts?.Cancel(); } catch { }
            if (_loopTask != null)
            {
                // Cancellation ends the loop through Task.Delay, which throws; that exception and
                // any others are swallowed here, so StopAsync itself does not fail.
                try { await _loopTask.ConfigureAwait(false); } catch { }
            }
        }

        private async Task CaptureLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && IsRunning)
            {
                var loopStart = Environment.TickCount64;
                try
                {
                    // Core is read on the UI thread. If it is null, no frame is produced this
                    // round, but the loop still waits and tries again.
                    var core = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => _tab.Core).Task.ConfigureAwait(false);
                    if (core != null)
                    {
                        // The stream is filled on the UI thread and then read here on the pool
                        // thread. Unwrap makes the await cover the snapshot itself, not just the
                        // scheduling of the lambda.
                        using var ms = new MemoryStream();
                        // CapturePreviewAsync обязан выполняться на UI-потоке WPF.
                        var ok = await System.Windows.Application.Current.Dispatcher
                            .InvokeAsync(async () =>
                            {
                                try
                                {
                                    await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    Diag.Log($"[TabCdpFrameSource] Ошибка снимка вкладки: {ex.Message}");
                                    return false;
                                }
                            }).Task.Unwrap().ConfigureAwait(false);

                        // A failed or empty snapshot produces no frame for this round.
                        if (ok && ms.Length > 0)
                        {
                            ms.Position = 0;
                            using var bmp = new Bitmap(ms);

                            Bitmap? resized = null;
                            Bitmap src = bmp;
                            bool disposeResized = false;
                            // A snapshot whose size differs from the target is scaled with
                            // bilinear filtering into a new 32bpp bitmap, and src then points at
                            // that copy.
                            if (bmp.Width != Width || bmp.Height != Height)
                            {
                                resized = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
                                disposeResized = true;
                                using var g = Graphics.FromImage(resized);
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                                g.DrawImage(bmp, 0, 0, Width, Height);
                                src = resized;
                            }

                            var rect = new Rectangle(0, 0, Width, Height);
                            // Each pixel is read as 4 bytes, so a 1280×720 frame is 3,686,400
                            // bytes.
                            var bmpData = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                            var pixels = new byte[Width * Height * 4];
                            Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);
                            src.UnlockBits(bmpData);

                            if (disposeResized)
                                resized?.Dispose();

                            // Timestamps count from when the object was created, not from
                            // StartAsync.
                            var ts = DateTime.UtcNow - _startTime;
                            FrameArrived?.Invoke(new RawVideoFrame(pixels, Width, Height, ts));
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Diag.Log($"[TabCdpFrameSource] Ошибка захвата кадра: {ex.Message}");
                }

                // Целимся в ~30 fps.
                const int targetMs = 33;
                // If a round takes 20 ms, the loop waits 13 ms. If it takes 40 ms, it waits the 5
                // ms minimum, so the rate falls to about 22 fps.
                var elapsed = (int)(Environment.TickCount64 - loopStart);
                await Task.Delay(Math.Max(5, targetMs - elapsed), ct).ConfigureAwait(false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
        }
    }
}
