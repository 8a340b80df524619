using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sellelix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
    /// <summary>Загружает значки сайтов (не больше 30) и отдаёт их странице вкладки одним сообщением.</summary>
    private async Task PostFaviconsAsync(IEnumerable<string> urls, BrowserTab tab)
    {
        // Favicon lookups run concurrently, so the shared map is locked on every write; URLs with
        // no icon are left out of the map.
        var map = new Dictionary<string, string>();
        await Task.WhenAll(urls.Take(30).Select(async u => {
            string? d = await FaviconService.GetAsync(u);
            if (d is not null) lock (map) map[u] = d;
        }));
        // The tab's WebView may already be gone by the time the lookups finish; Core can be null
        // and posting can throw, so the message is simply dropped.
        try { tab.Core?.PostWebMessageAsJson(JsonStore.ToJson(new ar<string, Dictionary<string, string>>("icons", map))); }
        catch { /* окно уже закрыли */ }
    }
}
