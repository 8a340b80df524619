using Microsoft.Data.Sqlite;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

[Collection("AppPaths")]
public sealed class ImporterTests : TempAppRoot
{
    const string Bookmarks = """
        {"checksum":"0","version":1,"roots":{
          "bookmark_bar":{"type":"folder","name":"Панель","children":[
            {"type":"url","name":"Пример","url":"https://example.com/"},
            {"type":"folder","name":"Папка","children":[
              {"type":"url","name":"","url":"https://docs.example.org/a"},
              {"type":"url","name":"JS","url":"javascript:void(0)"}]}]},
          "other":{"type":"folder","children":[{"type":"url","name":"Уже есть","url":"https://old.example/"}]},
          "synced":{"type":"folder","children":[]}},
         "sync_metadata":"x"}
        """;

    /// <summary>
    /// Chromium time: microseconds since 1601-01-01 UTC, the 100-ns file time divided by 10.
    /// </summary>
    static long WebKitTime(DateTime utc) => utc.ToFileTimeUtc() / 10;

    [Fact]
    public void Import_OfAChromiumProfile_AddsNewBookmarksAndVisits()
    {
        var profile = Directory.CreateDirectory(Path.Combine(AppPaths.Root, "Default")).FullName;
        File.WriteAllText(Path.Combine(profile, "Bookmarks"), Bookmarks);
        var newest = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        // Pooling=False so disposing the connection actually closes the History file.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(profile, "History")};Pooling=False"))
        {
            db.Open();
            var cmd = db.CreateCommand();
            cmd.CommandText = "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT, title TEXT, last_visit_time INTEGER, hidden INTEGER);" +
                              "INSERT INTO urls(title, url, last_visit_time, hidden) VALUES " +
                              "('Новости', 'https://news.example/', $t1, 0), (NULL, 'https://www.untitled.example/p', $t2, 0), " +
                              "('Скрыто', 'https://hidden.example/', $t1, 1), ('Файл', 'file:///tmp/a.txt', $t1, 0), " +
                              "('Было', 'https://seen.example/', $t1, 0), ('Без времени', 'https://zero.example/', 0, 0);";
            cmd.Parameters.AddWithValue("$t1", WebKitTime(newest));
            cmd.Parameters.AddWithValue("$t2", WebKitTime(newest.AddDays(-1)));
            cmd.ExecuteNonQuery();
        }
        var lib = new Library();
        // Same URL as the bookmark in the profile's other folder, so that one is skipped.
        lib.Bookmarks.Add(new PageEntry { Title = "Старая", Url = "https://old.example/" });
        lib.AddVisit("Было", "https://seen.example/");

        var counts = Importer.Import(new Importer.Source("Chrome", profile), lib);

        // Two bookmarks (Пример and the untitled docs link) and three visits (news, untitled, zero
        // time).
        Assert.Equal((2, 3), counts);
        Assert.Equal(new[] { ("Старая", "https://old.example/"), ("Пример", "https://example.com/"), ("docs.example.org", "https://docs.example.org/a") },
            lib.Bookmarks.Select(b => (b.Title, b.Url)));
        Assert.Equal(new[] { "https://seen.example/", "https://news.example/", "https://www.untitled.example/p", "https://zero.example/" },
            lib.History.Select(h => h.Url));
        // Imported times come back as local time.
        Assert.Equal(("Новости", newest.ToLocalTime()), (lib.History[1].Title, lib.History[1].Time));
        Assert.Equal("untitled.example", lib.History[2].Title);
        // A visit with time 0 is given the import time.
        Assert.True(lib.History[3].Time > DateTime.Now.AddMinutes(-1));

        var saved = new Library();
        saved.Load();
        Assert.Equal(4, saved.History.Count);
        Assert.Equal((0, 0), Importer.Import(new Importer.Source("Chrome", profile), lib));
    }
}
