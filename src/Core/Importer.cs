/*
 * Copies bookmarks and recent history from Chromium browser profiles into the Library. Find keeps
 * only those fixed candidate profile folders that contain a Bookmarks or History file. Import then
 * walks the bookmark JSON tree recursively and reads the History SQLite database from a temporary
 * copy, returning how many entries of each kind were added. The bookmark part and the history part
 * each swallow their own failures, so a broken bookmarks file still lets the history import run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Sellelix.Core
{
    /// <summary>
    /// Перенос закладок и истории из браузеров Chromium. Читает напрямую файлы профилей
    /// Chrome / Edge / Яндекс.Браузера / Opera: закладки — JSON «Bookmarks», посещения — базу «History»
    /// (чужой SQLite-файл копируется во временное место: браузер держит исходный открытым).
    /// </summary>
    public static class Importer
    {
        public sealed record Source(string Name, string Folder);

        /// <summary>
        /// Chrome, Edge and Yandex keep their profiles under Local app data, and Opera keeps its
        /// under Roaming; for the first three only the Default profile is checked.
        /// </summary>
        private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Браузеры, профиль которых действительно есть на этом компьютере.</summary>
        public static List<Source> Find() => new[]
        {
            new Source("Google Chrome", Path.Combine(Local, @"Google\Chrome\User Data\Default")),
            new Source("Microsoft Edge", Path.Combine(Local, @"Microsoft\Edge\User Data\Default")),
            new Source("Яндекс Браузер", Path.Combine(Local, @"Yandex\YandexBrowser\User Data\Default")),
            new Source("Opera", Path.Combine(Roaming, @"Opera Software\Opera Stable")),
            new Source("Opera GX", Path.Combine(Roaming, @"Opera Software\Opera GX Stable")),
        }.Where(s => File.Exists(Path.Combine(s.Folder, "Bookmarks")) ||
                     File.Exists(Path.Combine(s.Folder, "History"))).ToList();

        /// <summary>Закладки (папки целиком: панель, «Другие закладки», мобильные) + история.</summary>
        public static (int bookmarks, int history) Import(Source source, Library library)
        {
            var bookmarks = 0;
            var history = 0;
            try
            {
                var file = Path.Combine(source.Folder, "Bookmarks");
                if (File.Exists(file))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    // A file with no roots property yields zero bookmarks rather than an error,
                    // and non-object values under roots are skipped.
                    if (doc.RootElement.TryGetProperty("roots", out var roots))
                        foreach (var root in roots.EnumerateObject())
                            if (root.Value.ValueKind == JsonValueKind.Object)
                                bookmarks += Walk(root.Value, library);
                }
            }
            catch { }
            try { history = ImportHistory(Path.Combine(source.Folder, "History"), library); }
            catch { }
            return (bookmarks, history);
        }

        private static int Walk(JsonElement node, Library library)
        {
            var added = 0;
            // A node is either a url leaf or a folder with a children array; anything else adds
            // nothing and ends the recursion there.
            var type = node.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == "url")
            {
                var url = node.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                var name = node.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !library.IsBookmarked(url))
                {
                    library.Bookmarks.Add(new PageEntry
                    {
                        Title = name.Length == 0 ? UrlHelper.Host(url) : name,
                        Url = url,
                    });
                    added++;
                }
            }
            else if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var child in children.EnumerateArray()) added += Walk(child, library);
            return added;
        }

        /// <summary>Chromium держит файл истории открытым, пока браузер запущен —
        /// поэтому файл сначала копируется в темп (на общих правах, без требования закрывать
        /// браузер) и уже копия открывается в SQLite.</summary>
        private static int ImportHistory(string file, Library library)
        {
            if (!File.Exists(file)) return 0;
            // Every import uses the same temp file name, so each run overwrites the previous copy,
            // and the finally block deletes it.
            var temp = Path.Combine(Path.GetTempPath(), "sellelix-import-history.db");
            // FileShare.ReadWrite | FileShare.Delete lets the open succeed while the browser still
            // holds its own handle to the file with write access.
            using (var src = new FileStream(file, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var dst = File.Create(temp)) src.CopyTo(dst);

            var added = 0;
            try
            {
                // Initialises the bundled native SQLite provider before the first connection is
                // opened.
                SQLitePCL.Batteries_V2.Init();
                // Свежайшие посещения сначала, не более пятисот.
                var have = new HashSet<string>(library.History.Select(h => h.Url));
                // Pooling=False releases the file when the connection is disposed, so the finally
                // block can delete the copy.
                using var conn = new SqliteConnection($"Data Source={temp};Mode=ReadOnly;Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT title, url, last_visit_time FROM urls WHERE hidden = 0 " +
                                  "ORDER BY last_visit_time DESC LIMIT 500";
                using var reader = cmd.ExecuteReader();
                var incoming = new List<PageEntry>();
                while (reader.Read())
                {
                    var url = reader.GetString(1);
                    if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
                    // The set starts with the library's existing history URLs, and Add also
                    // rejects repeats within this batch.
                    if (!have.Add(url)) continue; // уже в истории — не дублируем
                    var chrome = reader.GetInt64(2); // WebKit-таймстемп: микросекунды от 1601-го
                    // Multiplying by 10 turns microseconds into the 100-nanosecond ticks that
                    // FromFileTimeUtc expects, and both count from 1601. For example,
                    // 13,000,000,000,000,000 µs becomes 130,000,000,000,000,000 ticks. A zero or
                    // negative value falls back to the current time.
                    var time = chrome > 0 ? DateTime.FromFileTimeUtc(chrome * 10).ToLocalTime() : DateTime.Now;
                    incoming.Add(new PageEntry
                    {
                        Title = reader.IsDBNull(0) ? UrlHelper.Host(url) : reader.GetString(0),
                        Url = url,
                        Time = time,
                    });
                }
                // Entries are collected first and added only after the reader finishes, so a read
                // error leaves the library history unchanged and skips the save.
                foreach (var entry in incoming) library.History.Add(entry);
                added = incoming.Count;
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
            // History is saved even when no new entries were added.
            library.SaveHistory();
            return added;
        }
    }
}
