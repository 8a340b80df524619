/*
 * Installs browser extensions into a WebView2 profile, either from a Chrome Web Store id, an Opera
 * catalog slug or a local package file. Parse turns user input into a Source.
 * InstallFromStoreAsync downloads the package and InstallFromFileAsync reads it from disk, and
 * both hand the bytes to InstallBytesAsync. That method strips any CRX header, unpacks into a
 * temporary folder under Root, reads the manifest, asks the caller to confirm, then moves the
 * folder to its final name and registers it. EnsureLoadedAsync later registers any folder under
 * Root whose manifest name the profile does not already report.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
namespace Sellelix.Core;
public static class ExtensionInstaller
{
    /// <summary>
    /// One client is shared by all downloads. Redirects are followed because the Chrome download
    /// URL asks for response=redirect and the package arrives from the redirect target.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(60),
    };
    public static string Root => Path.Combine(AppPaths.Root, "Extensions");
    /// <summary>
    /// The Opera pattern is tried first and captures the slug after details/ or download/.
    /// Otherwise the input must contain exactly 32 letters from a to p, and the lookarounds reject
    /// a longer run of such letters. With no match it returns default, where both fields are null
    /// and IsValid is false.
    /// </summary>
    public static Source Parse(string input)
    {
        input = input.Trim();
        var opera = Regex.Match(input, @"addons\.opera\.com/[^?#]*extensions/(?:details|download)/([A-Za-z0-9_\-]+)");
        if (opera.Success) return new Source(null, opera.Groups[1].Value);
        var chrome = Regex.Match(input, @"(?<![a-p])([a-p]{32})(?![a-p])");
        if (chrome.Success) return new Source(chrome.Groups[1].Value, null);
        return default;
    }
    /// <summary>
    /// True only when the input also parses to an id or slug, so a store home page without one
    /// returns false.
    /// </summary>
    public static bool IsStorePage(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (!Parse(url).IsValid) return false;
        return u.Host == "chromewebstore.google.com"
            || (u.Host == "chrome.google.com" && u.AbsolutePath.StartsWith("/webstore"))
            || u.Host == "addons.opera.com";
    }
    /// <summary>
    /// The Chrome id goes inside the x parameter with its own "=" and "&amp;" percent-encoded.
    /// Opera packages come from the catalog's download path for the slug.
    /// </summary>
    private static string DownloadUrl(Source s) => s.ChromeId != null
        ? "https://clients2.google.com/service/update2/crx?response=redirect&os=win&arch=x64&os_arch=x86_64" +
          "&nacl_arch=x86-64&prod=chromecrx&prodchannel=&prodversion=130.0.6723.92&lang=ru&acceptformat=crx3" +
          "&x=id%3D" + s.ChromeId + "%26installsource%3Dondemand%26uc"
        : "https://addons.opera.com/extensions/download/" + s.OperaSlug + "/";
    /// <summary>
    /// Data starting with "PK" is already a zip and is returned unchanged. Otherwise it must start
    /// with "Cr24" followed by a format version.
    /// </summary>
    public static byte[] StripCrxHeader(byte[] data)
    {
        if (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B) return data;
        if (data.Length < 16 || data[0] != 'C' || data[1] != 'r' || data[2] != '2' || data[3] != '4')
            throw new InvalidDataException("Это не файл расширения.");
        var version = BitConverter.ToUInt32(data, 4);
        // Version 2 adds key and signature lengths to a 16-byte prefix, and version 3 adds one
        // header length to 12. For example, a version 3 file with header length 1000 has its zip
        // starting at byte 1012.
        int header = version switch
        {
            2 => 16 + (int)BitConverter.ToUInt32(data, 8) + (int)BitConverter.ToUInt32(data, 12),
            3 => 12 + (int)BitConverter.ToUInt32(data, 8),
            _ => throw new InvalidDataException("Неизвестная версия формата расширения: " + version),
        };
        // This rejects offsets outside the data, including negative ones produced by casting very
        // large lengths to int.
        if (header <= 0 || header >= data.Length) throw new InvalidDataException("Файл расширения повреждён.");
        return data[header..];
    }
    public static void Unzip(byte[] zip, string folder)
    {
        Directory.CreateDirectory(folder);
        var dest = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        long total = 0;
        foreach (var e in archive.Entries)
        {
            // Entries with an empty Name are directory entries and are skipped, because their
            // folders are created from file paths below.
            if (string.IsNullOrEmpty(e.Name)) continue;
            var target = Path.GetFullPath(Path.Combine(folder, e.FullName));
            // The resolved path must stay under the destination folder plus a separator, so an
            // entry such as "../x" stops the extraction.
            if (!target.StartsWith(dest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("В архиве недопустимый путь.");
            total += e.Length;
            // The cap counts declared uncompressed sizes across all entries. Exceeding it leaves
            // partial files, which the caller's finally block deletes.
            if (total > 400L * 1024 * 1024) throw new InvalidDataException("Расширение слишком большое.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            e.ExtractToFile(target, overwrite: true);
        }
    }
    /// <summary>
    /// Returns null if manifest.json is missing or any step throws. Comments and trailing commas
    /// are tolerated. A missing version becomes "", and empty popup or options values become null.
    /// </summary>
    public static Manifest? ReadManifest(string folder)
    {
        try
        {
            var file = Path.Combine(folder, "manifest.json");
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
            });
            var r = doc.RootElement;
            string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                                                   ? v.GetString() ?? "" : "";
            string name = Localized(folder, r, Str(r, "name"));
            // "action" is checked first, with "browser_action" as the fallback.
            var action = r.TryGetProperty("action", out var a1) ? a1
                       : r.TryGetProperty("browser_action", out var a2) ? a2 : default;
            string popup = action.ValueKind == JsonValueKind.Object ? Str(action, "default_popup") : "";
            string options = Str(r, "options_page");
            if (options == "" && r.TryGetProperty("options_ui", out var oui)
                && oui.ValueKind == JsonValueKind.Object) options = Str(oui, "page");
            return new Manifest(name, Str(r, "version"), popup == "" ? null : popup, options == "" ? null : options);
        }
        catch { return null; }
    }
    /// <summary>
    /// Only values of the form __MSG_key__ are looked up. Locales are tried in this order: the app
    /// language (ru or en), the manifest's default_locale, then en. Keys are compared ignoring
    /// case. For example, __MSG_appName__ under ru returns the message for appName from
    /// _locales/ru/messages.json. Unreadable files are skipped, and if nothing matches, the raw
    /// value is returned.
    /// </summary>
    private static string Localized(string folder, JsonElement manifest, string value)
    {
        var m = Regex.Match(value, "^__MSG_(.+)__$");
        if (!m.Success) return value;
        string def = manifest.TryGetProperty("default_locale", out var d) ? d.GetString() ?? "en" : "en";
        foreach (var locale in new[] { AppState.Load().Language == "ru" ? "ru" : "en", def, "en" })
        {
            try
            {
                var file = Path.Combine(folder, "_locales", locale, "messages.json");
                if (!File.Exists(file)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                });
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (string.Equals(p.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                        && p.Value.TryGetProperty("message", out var msg)) return msg.GetString() ?? value;
            }
            catch { }
        }
        return value;
    }
    /// <summary>
    /// Returns the first folder, in GetDirectories order, whose manifest name matches the given
    /// name ignoring case.
    /// </summary>
    public static (string Folder, Manifest Manifest)? FindByName(string name)
    {
        if (!Directory.Exists(Root)) return null;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var m = ReadManifest(dir);
            if (m != null
                && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return (dir, m);
        }
        return null;
    }
    public static async Task<Outcome> InstallFromStoreAsync(CoreWebView2Profile profile, string input,
                                                            Func<string, string, bool> confirm)
    {
        var src = Parse(input);
        if (!src.IsValid) return new Outcome(false, "Не распознал ссылку. Вставьте адрес страницы расширения " +
                                               "в магазине Chrome или каталоге Opera, либо его идентификатор из 32 букв.");
        byte[] bytes;
        try
        {
            using var res = await Http.GetAsync(DownloadUrl(src));
            if (!res.IsSuccessStatusCode)
                return new Outcome(false, $"Магазин ответил {(int)res.StatusCode}: расширение не найдено или недоступно.");
            bytes = await res.Content.ReadAsByteArrayAsync();
        }
        catch (Exception e) { return new Outcome(false, "Не удалось скачать расширение: " + e.Message); }
        // The key becomes the install folder name, so reinstalling the same id or slug reuses the
        // same folder.
        return await InstallBytesAsync(profile, bytes, src.ChromeId ?? "opera-" + src.OperaSlug, confirm);
    }
    public static async Task<Outcome> InstallFromFileAsync(CoreWebView2Profile profile, string path,
                                                           Func<string, string, bool> confirm)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            return await InstallBytesAsync(profile, bytes, "file-" + Path.GetFileNameWithoutExtension(path), confirm);
        }
        catch (Exception e) { return new Outcome(false, "Не удалось прочитать файл: " + e.Message); }
    }
    private static async Task<Outcome> InstallBytesAsync(CoreWebView2Profile profile, byte[] data, string key,
                                                         Func<string, string, bool> confirm)
    {
        // Characters unsafe in a folder name become underscores, so "file-my ext" becomes
        // "file-my_ext".
        var id = Regex.Replace(key, @"[^A-Za-z0-9._-]", "_");
        // The temporary folder sits under Root so that Directory.Move, which cannot cross volumes,
        // can move it into place.
        var temp = Path.Combine(Root, ".incoming-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Unzip(StripCrxHeader(data), temp);
            var manifest = ReadManifest(temp);
            if (manifest == null) return new Outcome(false, "В архиве нет manifest.json: это не расширение.");
            // Confirmation comes before anything already installed is touched, so declining leaves
            // the profile and folders as they were.
            if (!confirm(manifest.Name, manifest.Version)) return new Outcome(false, "Установка отменена.");
            var final = Path.Combine(Root, id);
            try
            {
                // Profile extensions with the same manifest name are removed so that the new copy
                // replaces them. Failures here are ignored.
                foreach (var existing in await profile.GetBrowserExtensionsAsync())
                    if (existing.Name == manifest.Name) await existing.RemoveAsync();
            }
            catch { }
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.Move(temp, final);
            await profile.AddBrowserExtensionAsync(final);
            return new Outcome(true, $"Расширение «{manifest.Name}» установлено.");
        }
        catch (Exception e) { return new Outcome(false, "Не удалось установить: " + e.Message); }
        finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
    }
    /// <summary>
    /// Matches folders to loaded extensions by manifest name, ignoring case. A folder that fails to
    /// load is skipped, and any other error ends the pass silently.
    /// </summary>
    public static async Task EnsureLoadedAsync(CoreWebView2Profile profile)
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            var known = (await profile.GetBrowserExtensionsAsync()).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in Directory.GetDirectories(Root))
            {
                var m = ReadManifest(dir);
                if (m != null && !known.Contains(m.Name))
                {
                    try { await profile.AddBrowserExtensionAsync(dir); } catch { }
                }
            }
        }
        catch { }
    }
    public sealed record Manifest(string Name, string Version, string? Popup, string? Options);
    public readonly record struct Source(string? ChromeId, string? OperaSlug)
    {
        /// <summary>
        /// Exactly one field is set by Parse. Default has neither set.
        /// </summary>
        public bool IsValid => ChromeId != null || OperaSlug != null;
    }
    /// <summary>
    /// Message is a user-facing text for both success and failure.
    /// </summary>
    public sealed record Outcome(bool Ok, string Message);
}
