using System.IO;

namespace Sellelix.Core;

/// <summary>Схема sellelix.local — внутренние страницы браузера (аналог chrome://).</summary>
public static class UrlHelper
{
    public const string InternalHost = "sellelix.local";

    /// <summary>Стартовая страница новой вкладки — внутренняя страница sellelix.local.</summary>
    public static string NewTabUrl => "https://sellelix.local/newtab.html";

    public static bool IsInternal(string url) =>
        url is not null && url.StartsWith("https://sellelix.local/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Адрес ведёт на стартовую страницу.</summary>
    public static bool IsNewTab(string url) =>
        url is not null && url.StartsWith(NewTabUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>Превращает ввод пользователя в адрес: URL как есть, домен получает https://, иначе — поиск.</summary>
    public static string FromInput(string input, string searchUrl)
    {
        // input must not be null, because Trim runs before any check.
        var text = input.Trim();
        if (text.Length == 0) return NewTabUrl;
        // Text like "localhost:8080" can parse as an absolute URI with "localhost" as its scheme,
        // so only these schemes are returned as typed and everything else falls through to the
        // host rules below.
        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute) &&
            absolute.Scheme is "http" or "https" or "file" or "about" or "edge" or "view-source")
            return absolute.ToString();
        // Any space inside means a phrase, so it always goes to search.
        if (!text.Contains(' '))
        {
            // Локальные хосты (localhost, 127.0.0.x, сеть роутера) — по http, чтобы не считать их ошибкой сертификата.
            var isLocal = text.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("127.0.0.1", StringComparison.Ordinal)
                || text.StartsWith("192.168.", StringComparison.Ordinal)
                || text.StartsWith("10.", StringComparison.Ordinal)
                || text.StartsWith("172.16.", StringComparison.Ordinal)
                || text.StartsWith("172.17.", StringComparison.Ordinal)
                || text.StartsWith("172.18.", StringComparison.Ordinal)
                || text.StartsWith("172.19.", StringComparison.Ordinal)
                || text.StartsWith("172.20.", StringComparison.Ordinal)
                || text.StartsWith("172.21.", StringComparison.Ordinal)
                || text.StartsWith("172.22.", StringComparison.Ordinal)
                || text.StartsWith("172.23.", StringComparison.Ordinal)
                || text.StartsWith("172.24.", StringComparison.Ordinal)
                || text.StartsWith("172.25.", StringComparison.Ordinal)
                || text.StartsWith("172.26.", StringComparison.Ordinal)
                || text.StartsWith("172.27.", StringComparison.Ordinal)
                || text.StartsWith("172.28.", StringComparison.Ordinal)
                || text.StartsWith("172.29.", StringComparison.Ordinal)
                || text.StartsWith("172.30.", StringComparison.Ordinal)
                || text.StartsWith("172.31.", StringComparison.Ordinal)
                || text.StartsWith("169.254.", StringComparison.Ordinal);
            if (isLocal)
                return "http://" + text;

            // Требуем реалистичный домен с точкой в сегменте ХОСТА (обрезка по /?#) — иначе
            // фразы вроде «что нового в x.15.0» не прокидывает в https:// всей фразой, а уходит в поиск.
            if (text.Contains('.') &&
                Uri.TryCreate("https://" + text, UriKind.Absolute, out var probe) &&
                probe.Host.Contains('.') && !probe.Host.EndsWith('.') && !probe.Host.StartsWith('.'))
                return probe.ToString();
        }
        // Anything with a space, or without a usable dotted host, becomes a search. searchUrl must
        // end where the query value goes: "a b" appends "a%20b".
        return searchUrl + Uri.EscapeDataString(text);
    }

    public static string Normalize(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return NewTabUrl;
        // Снимаем пробелы и обрамляющие кавычки: с кавычками пути из проводника/буфера не парсятся как URI.
        var text = url.Trim().Trim('"', '\'');
        if (text.Length == 0) return NewTabUrl;
        // Голый путь Windows (C:\…) и UNC (\\Сервер\…) — переводим в file:// целиком:
        // Uri.AbsoluteUri экранирует кириллицу, пробелы и # ?.
        if ((text.Length >= 2 && text[1] == ':') || text.StartsWith(@"\\") || text.StartsWith("//"))
        {
            try { return new Uri(Path.GetFullPath(text)).AbsoluteUri; }
            catch { /* запасной разбор ниже */ }
        }
        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute))
        {
            // file://<путь> — в экранированном виде; прочие адреса — как есть.
            if (absolute.IsFile)
                return absolute.AbsoluteUri;
            // Absolute non-file addresses are returned as the trimmed text, not as Uri.ToString,
            // so the spelling the user gave is kept.
            return text;
        }
        // Text that does not parse is returned unchanged. This method never turns input into a
        // search.
        return text;
    }

    /// <summary>Что показывать в адресной строке: внутренние страницы — пусто.</summary>
    public static string Display(string url) => IsInternal(url) ? "" : url ?? "";

    public static string Host(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        // Internal pages all get the same label instead of the shared host name.
        if (IsInternal(url)) return "SELLELIX";
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Локальный файл: Host пустой — показываем короткий путь/имя файла.
            if (uri.IsFile)
            {
                var name = Path.GetFileName(uri.LocalPath);
                // A root path has no file name, so the whole local path is shown.
                return string.IsNullOrEmpty(name) ? uri.LocalPath : name;
            }
            return uri.Host.StartsWith("www.") ? uri.Host[4..] : uri.Host;
        }
        return url;
    }

    /// <summary>
    /// Internal pages use https too, but they are excluded so they are not marked as secure sites.
    /// </summary>
    public static bool IsSecure(string url) =>
        url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !IsInternal(url);
}
