/*
 * Resolves a page URL to a favicon data URI. It tries, in order, an in-memory map keyed by host,
 * the raw bytes in FaviconDiskCache, the site's /favicon.ico, and then icon <link> tags in the
 * root page's HTML. Each successful download is also stored through FaviconDiskCache.Save, and
 * Remember lets callers set a host's result directly.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Sellelix.Core;

public static class FaviconService
{
    private static readonly HttpClient Http;
    static FaviconService()
    {
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 4 });
        Http.Timeout = TimeSpan.FromSeconds(6);
        Cache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 SELLELIX");
    }
    /// <summary>
    /// Accessed only under lock(Cache). It holds null for hosts whose lookup failed.
    /// </summary>
    private static readonly Dictionary<string, string?> Cache;
    /// <summary>
    /// This 64 KB cap applies to each icon download.
    /// </summary>
    private const int MaxBytes = 65536; 

    // host → data:image/png;base64,…
    public static async Task<string?> GetAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return null;
        var key = uri.Host;
        lock (Cache) if (Cache.TryGetValue(key, out var hit)) return hit;

        var rawLocal = FaviconDiskCache.GetRawBytes(key);
        if (rawLocal != null && rawLocal.Length > 0)
        {
            var dataUri = "data:image/png;base64," + Convert.ToBase64String(rawLocal);
            lock (Cache) Cache[key] = dataUri;
            return dataUri;
        }

        // The lock is not held across network calls, so concurrent calls for the same host can
        // each download, and the last write wins.
        var hit1 = await TryUrlAsync(new Uri(uri, "/favicon.ico"), key)
                   ?? await FromPageAsync(uri);
        // After a failure, later calls for this host return null without network access until
        // Remember replaces the entry.
        lock (Cache) Cache[key] = hit1; // кэшируем и неудачу
        return hit1;
    }

    private static async Task<string?> FromPageAsync(Uri page)
    {
        try
        {
            var root = new Uri(page, "/");
            var html = await Http.GetStringAsync(root);
            // Only the first 200,000 characters are scanned.
            if (html.Length > 200_000) html = html[..200_000];
            foreach (Match link in Regex.Matches(html, "<link[^>]+>", RegexOptions.IgnoreCase))
            {
                var tag = link.Value;
                // The check matches any rel value containing "icon", such as "shortcut icon" or
                // "apple-touch-icon". Candidates are tried in document order, and the first one
                // that downloads wins.
                if (!Regex.IsMatch(tag, "rel=[\"'][^\"']*icon", RegexOptions.IgnoreCase)) continue;
                var m = Regex.Match(tag, "href=[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                // A relative href is resolved against the site root.
                if (!Uri.TryCreate(root, m.Groups[1].Value, out var href)
                    || href.Scheme is not ("http" or "https")) continue;
                var hit = await TryUrlAsync(href, page.Host);
                if (hit != null) return hit;
            }
        }
        catch { }
        return null;
    }

    private static async Task<string?> TryUrlAsync(Uri uri, string pageHost)
    {
        try
        {
            using var res = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) return null;
            var type = res.Content.Headers.ContentType?.MediaType ?? "";
            // A missing content type and application/octet-stream are accepted; any other
            // non-image type is rejected.
            if (type.Length > 0 && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && type != "application/octet-stream") return null;
            // A null ContentLength makes this comparison false, so the body's actual length is
            // checked below.
            if (res.Content.Headers.ContentLength > MaxBytes) return null;
            var bytes = await res.Content.ReadAsByteArrayAsync();
            if (bytes.Length > MaxBytes || bytes.Length == 0) return null;
            
            // Saved under the page host, the key GetAsync looks up, even when a <link> href points elsewhere.
            FaviconDiskCache.Save(pageHost, bytes);
            
            // For example, "/static/icon.png" served as octet-stream becomes
            // "data:image/png;base64,…"; any other path becomes image/x-icon.
            if (type is "" or "application/octet-stream")
                type = uri.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? "image/png" : "image/x-icon";
            return "data:" + type + ";base64," + Convert.ToBase64String(bytes);
        }
        catch { return null; }
    }

    public static void Remember(string url, string icon)
    {
        // An unparsable URL is ignored. The value lives only in memory and is not written to disk.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            lock (Cache) Cache[uri.Host] = icon;
    }
}
