/*
 * Keeps favicons for hosts as 32-pixel-wide frozen bitmaps in a process-wide memory map, backed by
 * PNG-named files under CacheDir. Every public entry point first reduces its input to a host key
 * with NormalizeKey; an empty key means the call does nothing. Get checks memory and then disk.
 * Save decodes the bytes, publishes them to memory at once, and writes the file in the background.
 * FetchAsync chains these: it tries the cache, then downloads /favicon.ico over https and then
 * http, saves the result, and reports it on the UI dispatcher.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sellelix.Core;

public static class FaviconDiskCache
{
    /// <summary>
    /// Shared by Get and Save and keyed by normalized host, compared case-insensitively. Only
    /// ClearMemoryCache removes entries, and failed lookups are never stored here.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Windows.Media.ImageSource> _memCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient Http;

    /// <summary>
    /// GetDiskPath reads this on every call, so changing it redirects later reads and writes, while
    /// entries already in memory stay.
    /// </summary>
    public static string CacheDir { get; set; } = AppPaths.FaviconsDir;

    static FaviconDiskCache()
    {
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 });
        Http.Timeout = TimeSpan.FromSeconds(5);
        try
        {
            // A failure to add the User-Agent is swallowed so the static constructor cannot fail.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 SELLELIX");
        }
        catch { }
    }

    public static string NormalizeKey(string? urlOrHost)
    {
        if (string.IsNullOrWhiteSpace(urlOrHost)) return string.Empty;
        var input = urlOrHost.Trim();
        
        // A bare host such as "example.com/a" has no scheme, so it would not parse as an absolute
        // URI without this prefix.
        if (!input.Contains("://")) input = "http://" + input;
        
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
        {
            var host = (uri.Host.StartsWith("www.") ? uri.Host[4..] : uri.Host).Trim().ToLowerInvariant();
            // Empty hosts and the app's own "SELLELIX" / "sellelix.local" hosts yield an empty key, which
            // every caller treats as "do not cache".
            if (string.IsNullOrWhiteSpace(host) ||
                string.Equals(host, "SELLELIX", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "sellelix.local", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return host;
        }
        
        return string.Empty;
    }

    public static string GetFileName(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return string.Empty;
        var sb = new StringBuilder();
        var s = host.ToLowerInvariant();
        foreach (var c in s)
        {
            // Only lowercase ASCII letters, digits, '.', '-' and '_' are kept; any other character
            // becomes '_'.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_')
                sb.Append(c);
            else
                sb.Append('_');
        }
        var safe = sb.ToString();
        // A name longer than 64 characters is cut to its first 32 characters, followed by "_" and
        // the first 8 hex digits of the SHA-256 of the original host. That makes 41 characters
        // before ".png".
        if (safe.Length > 64)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(host);
            var hash = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
            safe = safe.Substring(0, 32) + "_" + hash.Substring(0, 8);
        }
        return safe + ".png";
    }

    public static string GetDiskPath(string host)
    {
        var fileName = GetFileName(host);
        // An empty file name yields an empty path, which callers treat as "no disk copy".
        return string.IsNullOrEmpty(fileName) ? string.Empty : Path.Combine(CacheDir, fileName);
    }

    public static ImageSource? Get(string? urlOrHost)
    {
        var key = NormalizeKey(urlOrHost);
        if (string.IsNullOrEmpty(key)) return null;

        if (_memCache.TryGetValue(key, out var cached)) return cached;

        try
        {
            var path = GetDiskPath(key);
            // On a memory miss the file is decoded and promoted to memory. A missing, unreadable
            // or undecodable file returns null, and the disk is checked again on the next call.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                var bmp = LoadBitmapFromBytes(bytes);
                if (bmp != null)
                {
                    _memCache[key] = bmp;
                    return bmp;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Returns the stored file bytes unchanged and skips both the memory map and decoding.
    /// </summary>
    public static byte[]? GetRawBytes(string? urlOrHost)
    {
        var key = NormalizeKey(urlOrHost);
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            var path = GetDiskPath(key);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
        }
        catch { }
        return null;
    }

    public static ImageSource? Save(string? urlOrHost, byte[]? bytes)
    {
        var key = NormalizeKey(urlOrHost);
        if (string.IsNullOrEmpty(key) || bytes == null || bytes.Length == 0) return null;

        // Bytes that do not decode as an image are neither cached nor written.
        var bmp = LoadBitmapFromBytes(bytes);
        if (bmp == null) return null;

        // Memory is updated before the background write, so Get returns the image at once even if
        // the disk write fails.
        _memCache[key] = bmp;

        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(CacheDir);
                var path = GetDiskPath(key);
                if (!string.IsNullOrEmpty(path))
                {
                    // The file is written under a unique temporary name and then moved over the
                    // target. Readers therefore never see a half-written file, and concurrent
                    // saves for one host do not share a temp file.
                    var tmp = path + ".tmp" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    File.WriteAllBytes(tmp, bytes);
                    File.Move(tmp, path, overwrite: true);
                }
            }
            catch { }
        });

        return bmp;
    }

    public static void FetchAsync(string? url, Action<ImageSource?>? onLoaded = null)
    {
        // All work, the cache check included, runs on the thread pool, so the caller returns
        // immediately. The callback runs only on success and is never called on failure.
        _ = Task.Run(async () =>
        {
            try
            {
                var key = NormalizeKey(url);
                if (string.IsNullOrEmpty(key)) return;

                var cached = Get(key);
                if (cached != null)
                {
                    NotifyLoaded(onLoaded, cached);
                    return;
                }

                // A bare host can be served from the cache, but a download needs an absolute http
                // or https URL.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return;

                var bytes = await DownloadFaviconBytesAsync(uri);
                if (bytes != null && bytes.Length > 0)
                {
                    var bmp = Save(key, bytes);
                    if (bmp != null)
                    {
                        NotifyLoaded(onLoaded, bmp);
                    }
                }
            }
            catch { }
        });
    }

    private static void NotifyLoaded(Action<ImageSource?>? callback, ImageSource? img)
    {
        if (callback == null || img == null) return;
        // Runs the callback directly when there is no application dispatcher or the caller is
        // already on its thread. Otherwise it is queued with BeginInvoke; the bitmap is frozen, so
        // it can be used on the UI thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => callback(img));
        }
        else
        {
            callback(img);
        }
    }

    private static async Task<byte[]?> DownloadFaviconBytesAsync(Uri pageUri)
    {
        try
        {
            // Логика скачивания
            var primary = await TryDownloadBytesAsync(new Uri($"https://{pageUri.Authority}/favicon.ico"));
            if (primary != null) return primary;

            // Фоллбэк
            return await TryDownloadBytesAsync(new Uri($"http://{pageUri.Authority}/favicon.ico"));
        }
        catch
        {
            return null;
        }
    }

    private static async Task<byte[]?> TryDownloadBytesAsync(Uri uri)
    {
        // This 128 KB cap is twice the limit that FaviconService applies.
        const int maxBytes = 131072; // 128 KB
        try
        {
            // Reading only the headers lets an oversized Content-Length be rejected before the
            // body is downloaded.
            using var res = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) return null;
            if (res.Content.Headers.ContentLength is long len && len > maxBytes) return null;
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // The body length is checked again because the Content-Length header may be missing.
            if (bytes.Length > maxBytes || bytes.Length == 0) return null;

            // The bytes are decoded here only to confirm they are an image.
            var bmp = LoadBitmapFromBytes(bytes);
            if (bmp == null) return null;

            return bytes;
        }
        catch
        {
            return null;
        }
    }

    public static BitmapSource? LoadBitmapFromBytes(byte[] bytes)
    {
        // Input of fewer than 4 bytes is rejected without trying to decode it.
        if (bytes == null || bytes.Length < 4) return null;

        try
        {
            using var ms = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the image during EndInit, so the stream can be disposed when the
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The height scales with the width, keeping the aspect ratio.
            bitmap.DecodePixelWidth = 32;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
    public static void ClearMemoryCache()
    {
        // Files stay on disk, so the next Get reloads them.
        _memCache.Clear();
    }
}
