/*
 * Captures a window's image about thirty times a second on a background task and raises
 * FrameArrived with each frame as a top-down 32-bit BGRA buffer of a fixed, even size. StartAsync
 * launches the loop, and StopAsync or DisposeAsync cancel it and wait for it to end; IsRunning
 * guards both against repeated calls. Each capture opens the window DC, draws into a memory bitmap
 * of the target size, copying when sizes match and scaling otherwise, then reads the pixels with
 * GetDIBits and releases the GDI objects it created. Frame timestamps count from construction, not
 * from StartAsync.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sellelix.Core
{
    public enum CastPayloadType { String, Binary }

    public sealed class WindowFrameSource : IFrameSource, IAsyncDisposable
    {
        public event Action<RawVideoFrame>? FrameArrived;

        private readonly IntPtr _hwnd;
        private readonly DateTime _startTime = DateTime.UtcNow;
        private CancellationTokenSource? _cts;
        private Task? _loopTask;

        public int Width { get; private set; } = 1280;
        public int Height { get; private set; } = 720;
        public bool IsRunning { get; private set; }

        public WindowFrameSource(IntPtr hwnd, int width = 1280, int height = 720)
        {
            _hwnd = hwnd;
            // Sizes are rounded down to even numbers, e.g. 1281 × 721 becomes 1280 × 720.
            Width = width / 2 * 2;
            Height = height / 2 * 2;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest, IntPtr hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, int rop);

        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr hdc, int mode);

        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint uStartScan, uint cScanLines, [Out] byte[] lpvBits, ref BITMAPINFO lpbi, uint uUsage);

        private const uint PW_RENDERFULLCONTENT = 0x00000002;
        private const int SRCCOPY = 0x00CC0020;
        private const int HALFTONE = 4;
        private const int BI_RGB = 0;
        private const uint DIB_RGB_COLORS = 0;

        public Task StartAsync(CancellationToken ct = default)
        {
            // A second start while running does nothing; the loop gets its own token source, which
            // only StopAsync cancels.
            if (IsRunning) return Task.CompletedTask;
            IsRunning = true;
            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => CaptureLoopAsync(_cts.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (!IsRunning) return;
            // Clearing IsRunning first also ends the loop at its next check, even without
            // cancellation.
            IsRunning = false;
            try { _cts?.Cancel(); } catch { }
            if (_loopTask != null)
            {
                // Awaiting the loop means no FrameArrived fires after this returns; its
                // cancellation exception is swallowed.
                try { await _loopTask.ConfigureAwait(false); } catch { }
            }
        }

        private async Task CaptureLoopAsync(CancellationToken ct)
        {
            // The pixel buffer and header are built once per run at Width × Height × 4 bytes, e.g.
            // 1280 × 720 gives 3,686,400 bytes; a negative biHeight asks GetDIBits for top-down
            // rows.
            var bgra = new byte[Width * Height * 4];
            var bmi = new BITMAPINFO
            {
                bmiHeader = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = Width,
                    biHeight = -Height,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = BI_RGB
                }
            };

            while (!ct.IsCancellationRequested && IsRunning)
            {
                var sw = Environment.TickCount64;
                try
                {
                    if (CaptureWindowRawBgra(_hwnd, Width, Height, bgra, ref bmi))
                    {
                        var t = DateTime.UtcNow - _startTime;
                        // Each frame gets its own copy because bgra is overwritten by the next
                        // capture, so handlers may keep the array.
                        var framePixels = new byte[bgra.Length];
                        System.Buffer.BlockCopy(bgra, 0, framePixels, 0, bgra.Length);
                        FrameArrived?.Invoke(new RawVideoFrame(framePixels, Width, Height, t));
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Diag.Log("[WindowFrameSource] Ошибка захвата кадра: " + ex.Message);
                }

                var elapsed = (int)(Environment.TickCount64 - sw);
                // Frames are paced to a 33 ms period: a 10 ms capture waits 23 ms, and one slower
                // than 28 ms still waits 5 ms; cancellation during this wait ends the task, which
                // StopAsync absorbs.
                await Task.Delay(Math.Max(5, 33 - elapsed), ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false when the handle is zero, the rectangle cannot be read or is empty, or the
        /// DC cannot be obtained; otherwise the result is whether GetDIBits copied any lines.
        /// </summary>
        private static bool CaptureWindowRawBgra(IntPtr hwnd, int targetWidth, int targetHeight, byte[] bgraBuffer, ref BITMAPINFO bmi)
        {
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT rect)) return false;
            int winWidth = rect.Right - rect.Left;
            int winHeight = rect.Bottom - rect.Top;
            if (winWidth <= 0 || winHeight <= 0) return false;

            // The window DC covers the same rectangle as GetWindowRect.
            IntPtr hdcSrc = GetWindowDC(hwnd);
            if (hdcSrc == IntPtr.Zero) return false;
            IntPtr hdcMem = CreateCompatibleDC(hdcSrc);
            IntPtr hbmp = CreateCompatibleBitmap(hdcSrc, targetWidth, targetHeight);
            IntPtr oldBmp = SelectObject(hdcMem, hbmp);

            try
            {
                // Используем HALFTONE режим для красивого уменьшения размера окна (Minification) без лестничного эффекта
                SetStretchBltMode(hdcMem, HALFTONE);

                // At matching size PrintWindow renders straight into the memory bitmap, with a
                // plain BitBlt from the window DC as fallback; any other size is scaled by
                // StretchBlt, e.g. 1920 × 1080 into 1280 × 720.
                if (winWidth == targetWidth && winHeight == targetHeight)
                {
                    if (!PrintWindow(hwnd, hdcMem, PW_RENDERFULLCONTENT))
                    {
                        BitBlt(hdcMem, 0, 0, targetWidth, targetHeight, hdcSrc, 0, 0, SRCCOPY);
                    }
                }
                else
                {
                    StretchBlt(hdcMem, 0, 0, targetWidth, targetHeight, hdcSrc, 0, 0, winWidth, winHeight, SRCCOPY);
                }

                int lines = GetDIBits(hdcMem, hbmp, 0, (uint)targetHeight, bgraBuffer, ref bmi, DIB_RGB_COLORS);
                return lines > 0;
            }
            finally
            {
                // The original bitmap is selected back before the new one is deleted, then the
                // memory DC is deleted and the window DC released.
                SelectObject(hdcMem, oldBmp);
                DeleteObject(hbmp);
                DeleteDC(hdcMem);
                ReleaseDC(hwnd, hdcSrc);
            }
        }

        /// <summary>
        /// Disposal is just StopAsync, so it returns at once when the source is not running.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
        }
    }
}
