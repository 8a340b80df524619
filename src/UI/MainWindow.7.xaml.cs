/*
 * Handles messages that web pages in browser tabs post through WebView2, and builds the new-tab
 * page's quick sites and start data. Each message from an outside page is first checked for a tool
 * command, which goes to LayoutHost; any other message from such a page goes to the password
 * handler. Messages from internal pages are dispatched on their "type" field to settings,
 * wallpaper, search and quick-site actions. Quick-site changes update _settings.QuickSites, save
 * through App.SaveSettings and then re-send the "init" payload, so the page always redraws from
 * the saved list.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sellelix.Core;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
    // ── tool messages ──
    private bool TryRouteToolMessage(BrowserTab tab, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Internal pages are never tool senders; returning false lets OnWebMessage dispatch them
        // by type.
        if (UrlHelper.IsInternal(args.Source)) return false;
        try
        {
            using var d = JsonDocument.Parse(args.WebMessageAsJson);
            var root = d.RootElement;
            // Only a JSON object whose "sellelix" property is "kb" is claimed. Any other shape, or
            // a parse or GetString failure, returns false so the message goes on to the password
            // handler.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("sellelix", out var el) || el.GetString() != "kb") return false;
            // The message counts as handled even when tab.Core is null, so it is dropped instead
            // of reaching the password handler.
            if (tab.Core != null) LayoutHost.Handle(tab.Core, root);
            return true;
        }
        catch { return false; }
    }

    private void OnWebMessage(BrowserTab tab, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // The tool check must run first, because every other message from an outside page is
        // passed on to the password manager.
        if (TryRouteToolMessage(tab, args)) return;
        // запросы со страниц — менеджер паролей
        if (!UrlHelper.IsInternal(args.Source)) { HandlePasswordMessage(tab, args); return; }
        try
        {
            // A parse failure, or a property of the wrong JSON kind (for example a non-number
            // "index" read with GetInt32), throws into the empty catch, so a malformed message
            // does nothing.
            using var d = JsonDocument.Parse(args.WebMessageAsJson);
            var root = d.RootElement;
            // Str yields "" both for a missing property and for a JSON null value.
            string Str(string name) => root.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "ready":
                    SendNewTabData(tab);
                    break;
                case "settings-ready":
                    SendSettingsData(tab);
                    break;
                case "set":
                    if (root.TryGetProperty("value", out var val)) ApplySetting(Str("id"), val);
                    break;
                case "action":
                    SettingsAction(tab, Str("id"));
                    break;
                case "wallpaper-pick":
                    PickWallpaper(tab);
                    break;
                case "wallpaper-reset":
                    SetWallpaper(tab, null);
                    break;
                case "quick-add":
                    // The task is not awaited, so the handler returns at once; the new-tab data is
                    // re-sent when the favicon lookup finishes.
                    _ = QuickAddAsync(tab, Str("url"), Str("title"));
                    break;
                case "quick-edit":
                    _ = QuickAddAsync(tab, Str("url"), Str("title"),
                        root.TryGetProperty("index", out var idx) ? idx.GetInt32() : -1);
                    break;
                case "quick-remove":
                    if (root.TryGetProperty("index", out var ridx))
                    {
                        int i = ridx.GetInt32();
                        // An out-of-range index is ignored, with no save and no refresh.
                        if (i >= 0 && i < _settings.QuickSites.Count)
                        {
                            _settings.QuickSites.RemoveAt(i);
                            App.SaveSettings();
                            SendNewTabData(tab);
                        }
                    }
                    break;
                case "quick-open":
                    QuickOpen(tab,
                        root.TryGetProperty("index", out var open) ? open.GetInt32() : -1,
                        root.TryGetProperty("space", out var sp) ? sp.GetString() : null);
                    break;
                case "icons":
                    if (root.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
                    {
                        var list = new System.Collections.Generic.List<string>();
                        // Only non-empty strings are kept; a JSON null element is skipped.
                        foreach (var u in urls.EnumerateArray()) if (u.GetString() is { Length: > 0 } s) list.Add(s);
                        _ = SendIconsAsync(tab, list);
                    }
                    break;
                case "search":
                    // A non-empty "engine" is saved as the default and used for this query; an
                    // empty one falls back to the saved engine.
                    var engInline = Str("engine");
                    if (!string.IsNullOrEmpty(engInline) && _settings.SearchUrl != engInline)
                    { _settings.SearchUrl = engInline; App.SaveSettings(); }
                    tab.Navigate(UrlHelper.FromInput(Str("q"),
                        !string.IsNullOrEmpty(engInline) ? engInline : _settings.SearchUrl));
                    break;
                case "set-search-engine": {
                    var eng = Str("engine");
                    if (!string.IsNullOrEmpty(eng) && _settings.SearchUrl != eng)
                    { _settings.SearchUrl = eng; App.SaveSettings(); }
                    break;
                }
                case "open":
                    tab.Navigate(UrlHelper.FromInput(Str("url"), _settings.SearchUrl));
                    break;
                case "overlay":
                    _overlay.Toggle(_detector.Current);
                    break;
                case "budget":
                    // The toolbar click handler is reused with this window as the sender.
                    Budget_Click(this, new RoutedEventArgs());
                    break;
            }
        }
        catch { }
    }

    // ── быстрые сайты ──
    // Нормализует ввод в адрес https://host/путь — или "" если ввод некорректен
    private static string NormalizeUrl(string input)
    {
        input = input.Trim();
        if (!input.Contains("://")) input = "https://" + input;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var u) ||
            (u.Scheme != "http" && u.Scheme != "https") || !u.Host.Contains('.')) return "";
        return u.GetLeftPart(UriPartial.Path).TrimEnd('/') + (u.Query.Length > 0 ? u.Query : "");
    }

    private async System.Threading.Tasks.Task QuickAddAsync(BrowserTab tab, string rawUrl, string title,
                                                            int index = -1)
    {
        string url = NormalizeUrl(rawUrl);
        if (url == "") return;
        string host = UrlHelper.Host(url);
        // Any index outside the list, including the default -1, means a new item; otherwise the
        // existing item is changed in place.
        bool add = index < 0 || index >= _settings.QuickSites.Count;
        var item = add ? new QuickSite() : _settings.QuickSites[index];
        item.Url = url;
        item.Title = string.IsNullOrWhiteSpace(title) ? host : title.Trim();
        // On an edit, Url and Title are already changed before this await. If no icon is found, an
        // edited item keeps its old icon and a new one gets "".
        string? icon = await FaviconService.GetAsync(url);
        if (icon != null) item.Icon = icon;
        else if (add) item.Icon = "";
        // A new item is appended only after the favicon lookup completes.
        if (add) _settings.QuickSites.Add(item);
        App.SaveSettings();
        SendNewTabData(tab);
    }

    private void QuickOpen(BrowserTab tab, int index, string? spaceId)
    {
        if (index < 0 || index >= _settings.QuickSites.Count) return;
        string url = _settings.QuickSites[index].Url;
        // An unknown space id leaves target null, so the site opens next to the current tab
        // instead.
        var target = spaceId == null ? null : Tabs.Spaces.FirstOrDefault(s => s.Id == spaceId);
        if (target != null)
        {
            Tabs.NewTab(url, true, null, null, false, target.Id);
            // The switch makes the space holding the new tab the visible one.
            Tabs.SwitchSpace(target);
            return;
        }
        Tabs.NewTab(url, true, Tabs.Tabs.IndexOf(tab) + 1);
    }

    private async System.Threading.Tasks.Task SendIconsAsync(BrowserTab tab,
                                                             System.Collections.Generic.IEnumerable<string> urls)
    {
        // The lookup is awaited outside the try block; only the post to the page is guarded. A
        // null icon is sent as "".
        var map = await HostIconService.GetManyAsync(urls);
        try
        {
            tab.Core?.PostWebMessageAsJson(JsonStore.ToJson(new
            {
                type = "icons",
                items = map.Select(kv => new { host = kv.Key, icon = kv.Value ?? "" })
            }));
        }
        catch { }
    }

    private void SendNewTabData(BrowserTab tab)
    {
        // реально закрытые вкладки; если пусты — запасной блок истории
        var recent = Tabs.RecentlyClosed.Take(5).Select(r => new { title = r.Title, url = r.Url }).ToList();
        bool fromHistory = recent.Count == 0;
        var recentList = fromHistory
            ? _library.History.Take(5).Select(h => new { title = h.Title, url = h.Url }).ToList<object>()
            : recent.Cast<object>().ToList();
        try
        {
            tab.Core?.PostWebMessageAsJson(JsonStore.ToJson(new
            {
                type = "init",
                quick = _settings.QuickSites.Select(s => new { title = s.Title, url = s.Url, color = s.Color, icon = s.Icon }),
                spaces = Tabs.Spaces.Where(s => !s.IsPrivate)
                           .Select(s => new { id = s.Id, name = s.Name, icon = s.Icon }),
                // самые посещаемые сайты по хосту
                freq = (from h in _library.History
                        where Uri.TryCreate(h.Url, UriKind.Absolute, out var u) && u.Scheme == "https"
                        group h by UrlHelper.Host(h.Url) into g
                        where g.Key.Length > 0 && !_settings.QuickSites.Any(q => UrlHelper.Host(q.Url) == g.Key)
                        orderby g.Count() descending
                        select new { title = g.First().Title, url = "https://" + g.Key + "/" })
                       .Take(24),
                games = _settings.Games.Where(g => g.Pages.Count > 0).Select(g => g.Name).Distinct().Take(6),
                game = _detector.Current?.Name,
                recentLabel = fromHistory ? "Недавно открытые" : "Недавно закрытые",
                recent = recentList,
                budget = _settings.BudgetMb,
                wallpaper = WallpaperUrl(),
                searchEngine = _settings.SearchUrl
            }));
        }
        catch { }
    }
}
