/*
 * Translates a page in place: injected script gathers its text nodes, the C# side sends them in
 * batches to a web translation endpoint, and each result is written back into the same node. All
 * page-side state lives in window.__sellelixTr. CollectScript stores the nodes, their original
 * texts and the title there. ApplyScript indexes into that stored list, DoneScript marks the
 * translation finished, and RestoreScript writes the originals back. TranslateAsync must therefore
 * collect before applying. DetectForeignAsync separately guesses from letter counts whether a page
 * is worth offering to translate.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>
/// Перевод страниц по типу Firefox, но на нативном WebView2: переводим текстовые узлы прямо
/// в DOM (исходная разметка, картинки и поведение страницы не ломаются), по видимым сперва.
/// </summary>
public static class PageTranslator
{
    /// <summary>
    /// Restores the originals first if an earlier run finished, so it always reads source text. It
    /// keeps only text nodes that contain a letter, outside skipped tags, editable areas and
    /// translate=no or .notranslate subtrees. It stops at 3000 nodes or once the collected length
    /// reaches 150000 characters. The texts array puts the title at index 0. The order array sorts
    /// node indexes by how far the parent's box lies outside the viewport, for example 200 for a
    /// parent at top 1000 with a height of 800.
    /// </summary>
    private const string CollectScript = @"(() => {
  if (window.__sellelixTr && window.__sellelixTr.done) { window.__sellelixTr.nodes.forEach((n, i) => { try { n.data = window.__sellelixTr.orig[i]; } catch (_) {} }); document.title = window.__sellelixTr.title; }
  const skip = new Set(['SCRIPT', 'STYLE', 'NOSCRIPT', 'CODE', 'PRE', 'TEXTAREA', 'INPUT', 'SVG', 'IFRAME', 'KBD', 'SAMP', 'OPTION']);
  const w = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT, {
    acceptNode(n) {
      const p = n.parentElement;
      if (!p || skip.has(p.tagName.toUpperCase()) || p.isContentEditable || (p.closest && p.closest('[translate=no], .notranslate'))) return NodeFilter.FILTER_REJECT;
      return /\p{L}/u.test(n.data) ? NodeFilter.FILTER_ACCEPT : NodeFilter.FILTER_REJECT;
    }
  });
  const nodes = [], orig = [];
  let n, total = 0;
  while ((n = w.nextNode()) && nodes.length < 3000 && total < 150000) { nodes.push(n); orig.push(n.data); total += n.data.length; }
  window.__sellelixTr = { nodes, orig, title: document.title, done: false };
  const h = window.innerHeight || 800;
  const dist = nodes.map((n) => { const r = n.parentElement.getBoundingClientRect(); return r.top < 0 ? -r.top : r.top > h ? r.top - h : 0; });
  const order = nodes.map((_, i) => i).sort((a, b) => dist[a] - dist[b]);
  return JSON.stringify({ texts: [document.title].concat(orig), order });
})()";

    /// <summary>
    /// An index of -1 targets the title. Other entries replace node data, re-adding the original's
    /// leading and trailing whitespace, because the C# side sends trimmed text. Detached nodes and
    /// empty translations are left untouched.
    /// </summary>
    private const string ApplyScript = @"((idxs, list) => {
  const t = window.__sellelixTr;
  if (!t) return;
  list.forEach((s, k) => {
    const i = idxs[k];
    if (i === -1) { if (s) document.title = s; return; }
    const n = t.nodes[i];
    if (!n || !n.isConnected || !s) return;
    const o = t.orig[i];
    const lead = o.match(/^\s*/)[0], trail = o.match(/\s*$/)[0];
    n.data = lead + s + trail;
  });
})";

    /// <summary>
    /// Returns false when nothing was ever collected. Clearing done stops the next CollectScript
    /// from restoring a second time.
    /// </summary>
    private const string RestoreScript = @"(() => {
  const t = window.__sellelixTr;
  if (!t) return false;
  t.nodes.forEach((n, i) => { try { n.data = t.orig[i]; } catch (_) {} });
  document.title = t.title;
  t.done = false;
  return true;
})()";

    /// <summary>
    /// Runs only after all batches, so a later collect knows the nodes hold translated text.
    /// </summary>
    private const string DoneScript = "(() => { if (window.__sellelixTr) window.__sellelixTr.done = true; })()";

    /// <summary>Тихое определение языка: атрибут страницы или доминирующий алфавит текста.</summary>
    public static async Task<string?> DetectForeignAsync(CoreWebView2 core, string target)
    {
        // Any failure, such as a script error, a missing property or bad JSON, means no
        // suggestion: null.
        try
        {
            // ExecuteScriptAsync returns the script result JSON-encoded, and the script itself
            // returns a JSON string, so it is decoded once to a string and then parsed.
            var json = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(DetectScript));
            if (json == null) return null;
            using var d = JsonDocument.Parse(json);
            var lang = d.RootElement.GetProperty("lang").GetString() ?? "";
            var text = d.RootElement.GetProperty("text").GetString() ?? "";
            // A declared language starting with the target, such as "ru-RU" for "ru", needs no
            // translation.
            if (lang.StartsWith(target, StringComparison.OrdinalIgnoreCase)) return null;
            int letters = text.Count(char.IsLetter);
            // Fewer than 80 letters in the first 1500 characters is too little to judge.
            if (letters < 80) return null;
            // The cjk count takes every letter at or above U+3040, not just CJK scripts.
            int cyr = text.Count(c => c is >= 'А' and <= 'я' or 'Ё' or 'ё');
            int lat = text.Count(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
            int cjk = text.Count(c => c >= 0x3040 && char.IsLetter(c));
            // For Russian, 200 letters with 40 Cyrillic and 120 Latin gives 40 ≤ 60 and 120 > 100,
            // so the result is the first two letters of lang, or "en" when lang is shorter.
            if (target == "ru")
            {
                if (cyr > letters * 0.3) return null;
                if (cjk > letters * 0.3) return "zh";
                return lat > letters * 0.5 ? (lang.Length >= 2 ? lang[..2] : "en") : null;
            }
            // For other targets, only mostly Latin text (over 60%) counts as native.
            return lat > letters * 0.6 ? null : "other";
        }
        catch { return null; }
    }

    /// <summary>Переводит текстовые узлы страницы. Прогресс и состояние держит страница (window.__sellelixTr), поэтому перевод устойчив к навигациям SPA.</summary>
    public static async Task<Result> TranslateAsync(CoreWebView2 core, string target, CancellationToken ct = default)
    {
        string[] texts;
        int[] order;
        try
        {
            var json = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(CollectScript));
            if (json == null) return new Result { Message = "На странице нет текста для перевода." };
            using (var d = JsonDocument.Parse(json))
            {
                texts = JsonSerializer.Deserialize<string[]>(d.RootElement.GetProperty("texts")) ?? Array.Empty<string>();
                order = JsonSerializer.Deserialize<int[]>(d.RootElement.GetProperty("order")) ?? Array.Empty<int>();
            }
        }
        catch (Exception ex) { return new Result { Message = "Не удалось прочитать страницу: " + ex.Message }; }
        // texts[0] is the title, so a length of 1 means no nodes were collected.
        if (texts.Length <= 1) return new Result { Message = "На странице нет текста для перевода." };

        // Порядок работы: title первым, дальше видимые узлы; батчи укладываются под лимиты бесплатного API.
        var order2 = new[] { -1 }.Concat(order);
        var batches = new List<(List<int> Idx, List<string> Texts)>();
        var bi = new List<int>();
        var bt = new List<string>();
        int chars = 0;
        foreach (int i in order2)
        {
            var t = texts[i + 1].Trim();
            // Flushes before 100 items or before exceeding 5000 characters. A text longer than
            // 5000 still fits alone, because the first item never triggers a flush. For example,
            // 4900 characters plus 200 starts a new batch.
            if (bt.Count >= 100 || (bt.Count > 0 && chars + t.Length > 5000))
            {
                batches.Add((bi, bt)); bi = new List<int>(); bt = new List<string>(); chars = 0;
            }
            bi.Add(i); bt.Add(t); chars += t.Length;
        }
        if (bt.Count > 0) batches.Add((bi, bt));

        // Counts texts per detected source language. The lock is needed because batches finish
        // concurrently.
        var langs = new Dictionary<string, int>();
        int failed = 0;
        // At most five batches are in flight at once.
        using var gate = new SemaphoreSlim(5);
        await Task.WhenAll(batches.Select(async b =>
        {
            // The wait sits outside try, so a cancelled wait neither releases the gate nor counts
            // as a failure. It surfaces through Task.WhenAll.
            await gate.WaitAsync(ct);
            try
            {
                var (tr, lang) = await TranslateBatchAsync(b.Texts, target, ct);
                if (tr == null) { Interlocked.Increment(ref failed); return; }
                lock (langs)
                {
                    if (lang != "") langs[lang] = langs.GetValueOrDefault(lang) + b.Texts.Count;
                }
                // Each batch is applied as soon as it returns, so visible text tends to change
                // first. Idx and tr line up by position.
                await core.ExecuteScriptAsync($"({ApplyScript})({JsonSerializer.Serialize(b.Idx)},{JsonSerializer.Serialize(tr)})");
            }
            catch { Interlocked.Increment(ref failed); }
            finally { gate.Release(); }
        }));
        // Partial failure still counts as success. Translated batches stay on the page.
        if (failed == batches.Count)
            return new Result { Message = "Сервис перевода недоступен или ограничил запросы. Попробуйте позже." };

        await core.ExecuteScriptAsync(DoneScript);
        // The source language is the one reported for the most texts, or empty if none was
        // reported.
        var srcLang = langs.Count == 0 ? "" : langs.OrderByDescending(p => p.Value).First().Key;
        return new Result { Ok = true, SourceLang = srcLang, Message = failed > 0 ? "Страница переведена не полностью." : "Страница переведена." };
    }

    public static async Task RestoreAsync(CoreWebView2 core)
    {
        // Restoring is best effort, and script errors are ignored.
        try { await core.ExecuteScriptAsync(RestoreScript); } catch { }
    }

    /// <summary>
    /// One client with a 25-second timeout is shared by all batches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    private static async Task<(List<string>? Texts, string Lang)> TranslateBatchAsync(List<string> items, string target, CancellationToken ct)
    {
        // Only 429 responses are retried, after 1.5 s, 3 s and 4.5 s. Any other error status
        // returns a failure at once.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // The form is rebuilt on each attempt because the request and its content are disposed
            // after it.
            var form = new List<KeyValuePair<string, string>>();
            foreach (var s in items) form.Add(new KeyValuePair<string, string>("q", s));
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://translate.googleapis.com/translate_a/t?client=gtx&sl=auto&tl=" + Uri.EscapeDataString(target) + "&format=text")
            { Content = new FormUrlEncodedContent(form) };
            using HttpResponseMessage resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                await Task.Delay(1500 * (attempt + 1), ct);
                continue;
            }
            if (!resp.IsSuccessStatusCode) return (null, "");
            using var d = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var arr = d.RootElement;
            var outList = new List<string>();
            string lang = "";
            // Each element is expected to be either a [translation, language] array or a plain
            // string.
            if (arr.ValueKind != JsonValueKind.Array) return (null, "");
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind == JsonValueKind.Array)
                {
                    outList.Add(e[0].GetString() ?? "");
                    if (lang == "" && e.GetArrayLength() > 1) lang = e[1].GetString() ?? "";
                }
                else if (e.ValueKind == JsonValueKind.String) outList.Add(e.GetString() ?? "");
            }
            // A single-item reply can be ["text","lang"], which the loop read as two strings, so
            // it is replaced here.
            if (items.Count == 1 && arr.GetArrayLength() == 2 && arr[0].ValueKind == JsonValueKind.String)
            {
                outList = new List<string> { arr[0].GetString() ?? "" };
                lang = arr[1].GetString() ?? "";
            }
            // Results that cannot be matched one-to-one with the inputs fail the whole batch.
            return outList.Count == items.Count ? (outList, lang) : (null, "");
        }
        return (null, "");
    }

    /// <summary>Определение исходного языка страницы (для баннера "перевести?").</summary>
    private const string DetectScript = @"(() => {
  const lang = (document.documentElement.lang || '').toLowerCase();
  const text = (document.body ? document.body.innerText : '').slice(0, 1500);
  return JSON.stringify({ lang, text });
})()";

    /// <summary>
    /// Russian language names keyed by code, in the genitive adjective form.
    /// </summary>
    private static readonly Dictionary<string, string> LangNames = new()
    {
        ["en"] = "английского", ["de"] = "немецкого", ["fr"] = "французского", ["es"] = "испанского",
        ["it"] = "итальянского", ["pt"] = "португальского", ["zh"] = "китайского", ["zh-CN"] = "китайского",
        ["ja"] = "японского", ["ko"] = "корейского", ["uk"] = "украинского", ["pl"] = "польского",
        ["tr"] = "турецкого", ["ar"] = "арабского", ["nl"] = "нидерландского", ["cs"] = "чешского",
        ["fi"] = "финского", ["sv"] = "шведского", ["hi"] = "хинди", ["be"] = "белорусского", ["kk"] = "казахского",
    };

    /// <summary>
    /// Tries the exact code, then the part before the first hyphen, then falls back to the code
    /// itself. For example, "pt-BR" gives the "pt" entry, and "xx" stays "xx".
    /// </summary>
    public static string LangName(string code)
        => LangNames.TryGetValue(code, out var n) ? n : LangNames.TryGetValue(code.Split('-')[0], out var f) ? f : code;

    /// <summary>
    /// Ok is set only on the success path, and SourceLang may be empty.
    /// </summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = "";
        public string SourceLang { get; init; } = "";
    }
}
