/*
 * Maps executable names to game names using a catalog that is loaded from a local JSON file at
 * startup and then re-fetched from the account API every six hours while the user is signed in. A
 * fetched document replaces the whole entry list, and the file is overwritten only when that
 * document parses. Find is served from whichever list is current.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Sellelix.Core;

/// <summary>
/// Игровой каталог: объекты {name, exes[], pathHints[]} -> имя игры.
/// Синкается с сервера и кэшируется в games-catalog.json.
/// </summary>
public static class GameCatalog
{
    /// <summary>
    /// Parse stores Exes and PathHints lowercased, with empty strings removed.
    /// </summary>
    private sealed record Entry(string Name, string[] Exes, string[] PathHints);

    private static string CachePath => Path.Combine(AppPaths.Root, "games-catalog.json");
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static CancellationTokenSource? _cts;
    private static List<Entry> _entries = new();

    public static void Start()
    {
        LoadCache();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            // The first refresh runs immediately. Refresh errors are swallowed so the loop keeps
            // going, and cancellation ends the delay, which breaks the loop.
            while (!ct.IsCancellationRequested)
            {
                try { await RefreshAsync(); } catch { }
                try { await Task.Delay(Every, ct); } catch { break; }
            }
        });
    }

    public static void Stop() => _cts?.Cancel();

    public static async Task RefreshAsync()
    {
        // When signed out, nothing happens until the next cycle.
        if (!LanlavexAccount.Instance.SignedIn) return;
        using var r = await LanlavexAccount.Instance.ApiAsync(System.Net.Http.HttpMethod.Get, "/api/sellelix/games/catalog");
        if (r == null || !r.Ok || r.Doc == null) return;
        var raw = r.Doc.RootElement.GetRawText();
        // Only text that parsed is written, so a bad server reply leaves the last good file in
        // place.
        if (Parse(raw))
        {
            try { File.WriteAllText(CachePath, raw); } catch { }
        }
    }

    private static void LoadCache()
    {
        // Loading the file first lets Find work before any network refresh succeeds.
        try { if (File.Exists(CachePath)) Parse(File.ReadAllText(CachePath)); } catch { }
    }

    private static bool Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Without a "games" array the method returns false and the current entries are kept.
            if (!doc.RootElement.TryGetProperty("games", out var arr) || arr.ValueKind != JsonValueKind.Array) return false;
            var list = new List<Entry>();
            foreach (var g in arr.EnumerateArray())
            {
                var name = g.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                if (name.Length == 0) continue;
                list.Add(new Entry(name, Strings(g, "exes"), Strings(g, "pathHints")));
            }
            // The list is replaced by a single reference swap, so Find sees either the old list or
            // the new one.
            _entries = list;
            return true;
        }
        catch { return false; }
    }

    private static string[] Strings(JsonElement e, string prop)
    {
        if (!e.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // A non-string element makes GetString throw. Parse catches that, so the whole document is
        // rejected.
        return p.EnumerateArray().Select(x => (x.GetString() ?? "").ToLowerInvariant())
                .Where(s => s.Length > 0).ToArray();
    }

    /// <summary>
    /// Имя игры по exe: сверяем exes[] и, если у записи есть pathHints,
    /// подсказка должна встречаться в полном пути. Без pathHints — точное
    /// совпадение exe. Одинаковые exe разных игр поэтому не путаем.
    /// </summary>
    public static string? Find(string processName, string? path)
    {
        // "Game" and "game.exe" both become "game.exe".
        var exe = processName.ToLowerInvariant();
        if (!exe.EndsWith(".exe")) exe += ".exe";
        // Forward slashes become backslashes. For example, "C:/Games/B-Game/game.exe" becomes
        // "c:\games\b-game\game.exe", which matches a hint "b-game".
        var p = path?.ToLowerInvariant().Replace('/', '\\') ?? "";

        string? fallback = null;
        foreach (var e in _entries)
        {
            if (!e.Exes.Contains(exe)) continue;
            // An entry whose hints do not match is skipped entirely. With an empty path, only
            // entries without hints can match.
            if (e.PathHints.Length == 0) { fallback ??= e.Name; continue; }
            if (p.Length > 0 && e.PathHints.Any(h => p.Contains(h))) return e.Name;
        }
        return fallback; // первая запись без pathHints с этим exe
    }
}
