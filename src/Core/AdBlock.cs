using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>
/// Блокировка рекламы и трекеров по домену: база доменов из правил <c>||домен^</c> списков EasyList и
/// EasyPrivacy, обновляется раз в неделю. Запросы к доменам базы (и их поддоменам) получают 403.
/// </summary>
public static class AdBlock
{
    private static readonly string[] Lists =
    {
        "https://easylist.to/easylist/easylist.txt",
        "https://easylist.to/easylist/easyprivacy.txt",
    };

    private static string DbFile => Path.Combine(AppPaths.Root, "adblock.txt");

    /// <summary>Replaced whole after an update, never changed in place, so readers need no lock.</summary>
    private static HashSet<string> _domains = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Host of the page and blocked requests, per WebView.</summary>
    private sealed class PageState { public string Host = ""; public int Blocked; }
    private static readonly ConditionalWeakTable<CoreWebView2, PageState> Pages = new();

    /// <summary>Domains in the database.</summary>
    public static int Count => _domains.Count;

    /// <summary>The page's blocked count changed (reset to 0 on navigation); any thread.</summary>
    public static event Action<CoreWebView2, int>? BlockedCountChanged;

    /// <summary>Reads the database; a missing one or one a week old is fetched again in the background.</summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(DbFile))
                _domains = new HashSet<string>(File.ReadLines(DbFile).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        if (_domains.Count == 0 || DateTime.Now - App.Settings.LastAdListUpdate > TimeSpan.FromDays(7))
            _ = Task.Run(UpdateAsync);
    }

    /// <summary>Without network the old database stays and the next start tries again.</summary>
    private static async Task UpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in Lists) set.UnionWith(Parse(await http.GetStringAsync(url)));
            if (set.Count == 0) return;
            File.WriteAllLines(DbFile, set);
            _domains = set;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                App.Settings.LastAdListUpdate = DateTime.Now;
                App.SaveSettings();
            });
        }
        catch { }
    }

    /// <summary>
    /// Domains of the whole-domain rules of an Adblock Plus list: <c>||ads.example.com^</c>, alone or with
    /// <c>$third-party</c>. Rules with a path, a wildcard or other options are left out: they block less
    /// than the whole domain.
    /// </summary>
    public static IEnumerable<string> Parse(string list)
    {
        foreach (var raw in list.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("||", StringComparison.Ordinal)) continue;
            var end = line.IndexOf('^');
            if (end < 0) continue;
            var rest = line[(end + 1)..];
            if (rest.Length > 0 && rest != "$third-party") continue;
            var domain = line[2..end].ToLowerInvariant();
            if (domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.')
                && domain.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-'))
                yield return domain;
        }
    }

    /// <summary>The host or one of its parent domains is in the database.</summary>
    public static bool IsBlocked(string host)
    {
        var domains = _domains;
        for (var h = host; ; )
        {
            if (domains.Contains(h)) return true;
            var dot = h.IndexOf('.');
            if (dot < 0) return false;
            h = h[(dot + 1)..];
        }
    }

    public static void Attach(CoreWebView2 core)
    {
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnRequest;
        core.NavigationStarting += (_, e) =>
        {
            // Each new page starts at 0; a same-document jump raises no NavigationStarting and keeps its count.
            var state = Pages.GetOrCreateValue(core);
            state.Host = UrlHelper.Host(e.Uri);
            state.Blocked = 0;
            BlockedCountChanged?.Invoke(core, 0);
        };
    }

    private static void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            if (sender is not CoreWebView2 core
                || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
                || uri.Host.Equals(UrlHelper.InternalHost, StringComparison.OrdinalIgnoreCase)) return;
            var state = Pages.GetOrCreateValue(core);
            // The page's own host is never blocked, nor anything on a site the user allowed.
            var host = uri.Host.ToLowerInvariant();
            if (host == state.Host || host.EndsWith("." + state.Host, StringComparison.Ordinal)
                || IsHostAllowed(state.Host) || !IsBlocked(host)) return;
            e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            BlockedCountChanged?.Invoke(core, ++state.Blocked);
        }
        catch { }
    }

    /// <summary>Blocked requests on the page now shown in this WebView.</summary>
    public static int GetBlockedCount(CoreWebView2? core) =>
        core != null && Pages.TryGetValue(core, out var state) ? state.Blocked : 0;

    /// <summary>The site is on the user's allow list (NeverBlockHosts).</summary>
    public static bool IsHostAllowed(string host) =>
        host.Length > 0 && App.Settings.NeverBlockHosts.Contains(host, StringComparer.OrdinalIgnoreCase);

    public static void SetHostAllowed(string host, bool allowed)
    {
        var list = App.Settings.NeverBlockHosts;
        list.RemoveAll(h => h.Equals(host, StringComparison.OrdinalIgnoreCase));
        if (allowed) list.Add(host);
        App.SaveSettings();
    }
}
