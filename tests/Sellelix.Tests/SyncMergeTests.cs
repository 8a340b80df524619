/*
 * Drives SyncService's static Stamp, Merge, Encrypt and Decrypt between two simulated devices and
 * the test server, and checks Local.Read and Apply on a Library. CallAsync encrypts a document
 * with the account's sync key and sends it with an ifVersion. It then decodes the reply's blob and
 * version; a reply without a body comes back as version 0 with an empty Doc. Before each PUT the
 * two-device test runs Stamp and then Merge for that device.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Sellelix.Core;
using Xunit;
using static Sellelix.Core.SyncService;

namespace Sellelix.Tests;

/// <summary>
/// The sync pass's own steps (Read, Stamp, Merge, Apply, Encrypt, Decrypt) as RunAsync takes them, between two devices and the
/// LANLAVEX stand-in; RunAsync itself needs the WPF dispatcher.
/// </summary>
[Collection("AppPaths")]
public sealed class SyncMergeTests(LanlavexFixture f) : TempAppRoot, IClassFixture<LanlavexFixture>
{
    private const string Sync = "/api/sellelix/sync";
    private static readonly Categories All = Categories.All;
    /// <summary>
    /// Stays empty until the first test fills it from the signed-in account's sync key, before any
    /// CallAsync.
    /// </summary>
    private byte[] _key = [];

    private static Doc Local(State st, params (string Url, string Title)[] bookmarks) => new()
    {
        Bookmarks = [.. bookmarks.Select(b => new SyncBookmark { Url = b.Url, Title = b.Title })],
        Devices = { [st.DeviceId] = new DeviceDoc { Tabs = [new DeviceTab { Url = "https://ya.ru/", Title = "Яндекс" }] } },
    };

    private async Task<(HttpStatusCode Status, long Version, Doc Doc)> CallAsync(HttpMethod method, string path, Doc? doc = null, long ifVersion = 0)
    {
        // A PUT body names the version it builds on, so the server can refuse a write based on an
        // older one; a GET sends no body.
        object? body = doc == null ? null
            : new { ifVersion, blob = Convert.ToBase64String(Encrypt(JsonSerializer.SerializeToUtf8Bytes(doc), _key)) };
        using var r = await LanlavexAccount.Instance.ApiAsync(method, path, body);
        // When the reply carries no JSON, as with NotModified, only the status is returned.
        if (r!.Doc == null)
            return (r.Status, 0, new Doc());
        var root = r.Doc.RootElement;
        // A missing or null blob, as on an empty server, reads as an empty Doc.
        Doc remote = root.TryGetProperty("blob", out var b) && b.GetString() is { } blob
            ? JsonSerializer.Deserialize<Doc>(Decrypt(Convert.FromBase64String(blob), _key)!)!
            : new Doc();
        return (r.Status, root.GetProperty("version").GetInt64(), remote);
    }

    [Fact]
    public async Task TwoDevices_NewerEditWinsAndADeletionSticksThroughTheServer()
    {
        Assert.Null(await f.SignInAsync());
        _key = LanlavexCrypto.FromB64(LanlavexAccount.Instance.SyncKey);
        long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // v0 is whatever version the server holds at the start, and the first writes from both
        // devices build on it.
        var (_, v0, empty) = await CallAsync(HttpMethod.Get, Sync);

        // Device A writes first.
        var stA = new State();
        var a = Local(stA, ("https://a.ru/", "A"), ("https://b.ru/", "B"));
        Stamp(a, stA, All, empty, "PC-A", t);
        var mergedA = Merge(a, empty, t);
        var (_, v1, _) = await CallAsync(HttpMethod.Put, Sync, mergedA, v0);
        // Recording what A pushed as known lets A's later Stamp treat the absence of a.ru as a
        // deletion, which yields the tombstone asserted below.
        stA.Known["bm"] = mergedA.Bookmarks.ToDictionary(x => x.Key, x => new KnownItem { Hash = x.Hash, Updated = x.Updated });

        // Device B, not having seen it, retitles b.ru: its stale write gets A's data back and merges it.
        var stB = new State();
        var b = Local(stB, ("https://b.ru/", "B2"));
        Stamp(b, stB, All, empty, "PC-B", t + 1000);
        // B still builds on v0, so the server answers Conflict with version v1 and A's document. B
        // stamps and merges against that document, then retries on v1.
        var (conflict, current, seen) = await CallAsync(HttpMethod.Put, Sync, Merge(b, empty, t + 1000), v0);
        Stamp(b, stB, All, seen, "PC-B", t + 2000);
        var (_, v3, _) = await CallAsync(HttpMethod.Put, Sync, Merge(b, seen, t + 2000), current);

        // Device A deletes a.ru; its unchanged b.ru keeps its old stamp, so B's newer title wins.
        var (_, _, remote) = await CallAsync(HttpMethod.Get, Sync + "?since=" + v1);
        a = Local(stA, ("https://b.ru/", "B"));
        Stamp(a, stA, All, remote, "PC-A", t + 3000);
        var merged = Merge(a, remote, t + 3000);
        var (_, v4, _) = await CallAsync(HttpMethod.Put, Sync, merged, v3);
        // Reading since the version just written must give NotModified, which shows v4 is the
        // latest.
        var (unchanged, _, _) = await CallAsync(HttpMethod.Get, Sync + "?since=" + v4);

        Assert.Equal((HttpStatusCode.Conflict, v1), (conflict, current));
        Assert.Equal(new[] { ("https://a.ru/", "A"), ("https://b.ru/", "B") }, seen.Bookmarks.OrderBy(x => x.Url).Select(x => (x.Url, x.Title)));
        var bookmark = Assert.Single(merged.Bookmarks);
        Assert.Equal(("https://b.ru/", "B2"), (bookmark.Url, bookmark.Title));
        var tomb = Assert.Single(merged.Tombstones);
        // The tombstone carries the time of the pass that noticed the deletion, t + 3000.
        Assert.Equal(("bm", "https://a.ru/", t + 3000), (tomb.Kind, tomb.Key, tomb.At));
        // Stamp names each device's entry, and the merge keeps both entries.
        Assert.Equal(new[] { "PC-A", "PC-B" }, merged.Devices.Values.Select(x => x.Name).Order());
        Assert.Equal(HttpStatusCode.NotModified, unchanged);
    }

    [Fact]
    public void ApplyingBookmarks_KeepsABookmarkWithoutAUrl()
    {
        var lib = new Library();
        lib.Bookmarks.Add(new PageEntry { Title = "Без адреса", Url = "" });
        lib.Bookmarks.Add(new PageEntry { Title = "A", Url = "https://a.ru/" });
        var st = new State();
        // The other two parts are passed as null, so this test relies on a bookmarks-only Read and
        // Apply never touching them.
        var local = new SyncService.Local(lib, null!, null!, new SellelixSettings(), st);
        // Only the first flag is set, so only bookmarks are read, stamped, merged and applied.
        var bookmarks = new Categories(true, false, false, false, false, false);
        var doc = local.Read(bookmarks);
        Stamp(doc, st, bookmarks, new Doc(), "PC", 42);

        local.Apply(Merge(doc, new Doc(), 42), bookmarks);

        // The bookmark without a URL survives the round trip and keeps its place before A.
        Assert.Equal(new[] { "Без адреса", "A" }, lib.Bookmarks.Select(b => b.Title));
    }
}
