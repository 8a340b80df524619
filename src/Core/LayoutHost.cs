using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>
/// Автоматическая раскладка: слово, набранное не в той раскладке (ЙЦУКЕН / QWERTY), исправляется в поле
/// ввода, когда оно закончено (пробел, Enter); Pause исправляет выделение или последнее слово. После
/// исправления раскладка Windows переключается на язык исправленного слова.
/// </summary>
public static class LayoutHost
{
    /// <summary>
    /// Top frame only. On the first focus in a text field the page asks the host whether AutoLayout is on
    /// ({sellelix:'kb', t:'hi'} → {sellelix:'kb', on}); a fix posts {sellelix:'kb', lang:'ru'|'en'}.
    /// An automatic fix needs the word to be impossible as typed (no vowel, a sign inside an English word,
    /// a Russian letter pattern that does not occur) and possible in the other layout; a Latin or Cyrillic
    /// word of two or three letters with no sign stays as typed until Pause.
    /// </summary>
    private const string Script = """
(() => {
  if (window.top !== window || !window.chrome || !chrome.webview) return;
  const EN = "qwertyuiop[]asdfghjkl;'zxcvbnm,.`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~";
  const RU = "йцукенгшщзхъфывапролджэячсмитьбюёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ";
  const conv = (s, from, to) => [...s].map(c => { const i = from.indexOf(c); return i < 0 ? c : to[i]; }).join('');
  const V = { en: /[aeiouy]/gi, ru: /[аеёиоуыэюя]/gi };
  const L = { en: /[a-z]/gi, ru: /[а-яё]/gi };
  const BAD = { en: /[\[\]{};:"<>~`]/, ru: /^[ьъы]|[аеёиоуыэюя][ьъ]|[ьъй][ьъй]|[бвгджзйклмнпрстфхцчшщ]{5}/i };
  const count = (s, re) => (s.match(re) || []).length;
  const ratio = (lang, s) => count(s, V[lang]) / Math.max(1, count(s, L[lang]));
  const possible = (lang, s) => count(s, V[lang]) > 0 && !BAD[lang].test(s);
  let on = false, asked = false;
  chrome.webview.addEventListener('message', e => { const d = e.data; if (d && d.sellelix === 'kb') on = !!d.on; });

  // The word in the other layout, or null when it is left as typed.
  const fix = (w, force) => {
    if (w.length < 2 || /[\d@\/\\_]/.test(w)) return null;
    const ru = /[а-яё]/i.test(w), en = /[a-z]/i.test(w);
    if (ru === en || (!force && w === w.toUpperCase())) return null;
    const from = ru ? 'ru' : 'en', to = ru ? 'en' : 'ru';
    const c = ru ? conv(w, RU, EN) : conv(w, EN, RU);
    if (force) return { text: c, lang: to };
    if (/^([a-z]{2,3}|[а-яё]{2,3})$/i.test(w)) return null; // short abbreviations (pdf, tv, кг, шт) stay as typed
    const wrong = !possible(from, w) || (ru && w.length > 3 && ratio('ru', w) <= 0.2 && ratio('en', c) >= 0.35);
    return wrong && possible(to, c) ? { text: c, lang: to } : null;
  };
  const field = el => el && !el.readOnly && !el.disabled && (el.tagName === 'TEXTAREA'
    || (el.tagName === 'INPUT' && ['text', 'search', ''].includes((el.getAttribute('type') || '').toLowerCase())));
  const apply = (el, start, end, r) => {
    el.setRangeText(r.text, start, end, 'end');
    el.dispatchEvent(new Event('input', { bubbles: true }));
    chrome.webview.postMessage({ sellelix: 'kb', lang: r.lang });
  };
  document.addEventListener('focusin', e => {
    if (!asked && field(e.target)) { asked = true; chrome.webview.postMessage({ sellelix: 'kb', t: 'hi' }); }
  }, true);
  document.addEventListener('keydown', e => {
    const el = e.target;
    if (!on || e.isComposing || !field(el)) return;
    const pause = e.key === 'Pause';
    if (!pause && e.key !== ' ' && e.key !== 'Enter') return;
    let start = el.selectionStart, end = el.selectionEnd;
    if (start === null) return;
    if (start === end) {
      const m = el.value.slice(0, start).match(/(\S+)(\s*)$/);
      if (!m || (!pause && m[2])) return;
      end = start - m[2].length; start = end - m[1].length;
    } else if (!pause) return;
    const r = fix(el.value.slice(start, end), pause);
    if (pause) e.preventDefault();
    if (r) apply(el, start, end, r);
  }, true);
})();
""";

    public static void Attach(CoreWebView2 core) => core.AddScriptToExecuteOnDocumentCreatedAsync(Script);

    /// <summary>A {sellelix:"kb"} message from a page; msg is read only during the call.</summary>
    public static void Handle(CoreWebView2 core, JsonElement msg)
    {
        var s = App.Settings;
        if (msg.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "hi")
        {
            try { core.PostWebMessageAsJson(JsonStore.ToJson(new { sellelix = "kb", on = s.AutoLayout })); } catch { }
            return;
        }
        if (!s.AutoLayoutSwitch || !msg.TryGetProperty("lang", out var lang) || lang.ValueKind != JsonValueKind.String) return;
        var klid = lang.GetString() switch { "ru" => "00000419", "en" => "00000409", _ => null };
        if (klid is null) return;
        // The page's keyboard focus sits in a WebView2 child window of another process; the request goes
        // to the focused window of the foreground thread.
        var hwnd = Native.GetForegroundWindow();
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        if (GetGUIThreadInfo(Native.GetWindowThreadProcessId(hwnd, out _), ref info) && info.Focus != IntPtr.Zero)
            hwnd = info.Focus;
        PostMessage(hwnd, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, LoadKeyboardLayout(klid, KLF_ACTIVATE));
    }

    private const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;
    private const uint KLF_ACTIVATE = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public Native.RECT CaretRect;
    }

    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadKeyboardLayout(string klid, uint flags);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}
