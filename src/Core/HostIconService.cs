namespace Sellelix.Core;

/// <summary>Site icons for the new-tab page, by host.</summary>
public static class HostIconService
{
    /// <summary>Загружает значки сайтов (не больше 30): хост → data URI; хосты без значка не попадают в ответ.</summary>
    public static async Task<Dictionary<string, string?>> GetManyAsync(IEnumerable<string> urls)
    {
        // Favicon lookups run concurrently, so the shared map is locked on every write.
        var map = new Dictionary<string, string?>();
        await Task.WhenAll(urls.Take(30).Select(async u => {
            string? d = await FaviconService.GetAsync(u);
            if (d is not null && Uri.TryCreate(u, UriKind.Absolute, out var uri)) lock (map) map[uri.Host] = d;
        }));
        return map;
    }
}
