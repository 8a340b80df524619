using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Sellelix.Core;

/// <summary>
/// Синхронизация данных через LANLAVEX (закладки, пространства, игровые страницы).
/// Объекты шифруются AES-256-GCM ключом из учётки — сервер видит только шифртекст.
/// Синхронизация объединяющая: элементы множества сливаются по ключу, побеждает более новая метка.
/// Выключенные категории в объединении не участвуют: свой набор не отдаётся, локальные данные не трогаются.
/// </summary>
public static partial class SyncService
{
    public const bool Available = true;
    const int MaxAttempts = 5;
    /// <summary>Удаления хранятся столько, чтобы старая копия успела синхронизироваться.</summary>
    static readonly long TombstoneTtl = (long)TimeSpan.FromDays(30).TotalMilliseconds;
    /// <summary>Столько не виденное устройство считается исчезнувшим и пропадает из списка.</summary>
    static readonly long DeviceTtl = (long)TimeSpan.FromDays(30).TotalMilliseconds;

    static string StatePath => Path.Combine(AppPaths.Root, "sync-state.json");

    /// <summary>Данные на сервере зашифрованы другим ключом.</summary>
    public static bool KeyMismatch { get; private set; }

    public static event EventHandler DevicesChanged;

    /// <summary>Другие устройства с их открытыми вкладками, самые свежие первыми.</summary>
    public static IReadOnlyList<(string Name, long Updated, List<DeviceTab> Tabs)> OtherDevices { get; private set; } = [];

    public static State LoadState() => JsonStore.Load<State>(StatePath);
    public static void SaveState(State s) => JsonStore.Save(StatePath, s);

    /// <summary>Сброс состояния синхронизации — начать заново: прежняя «память» не нужна.</summary>
    public static void ResetState()
    {
        try { File.Delete(StatePath); } catch { }
        OtherDevices = [];
    }

    /// <summary>
    /// Ключ шифрования имеет формат: 32 байта base64url без заполнения = 43 символа из
    /// алфавита base64url. Пустой или чужой ключ — учётка не настоящая, синхронизация не работает.
    /// </summary>
    public static bool IsValidKey(string key) =>
        key.Length == 43 && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// The encryption key is SHA-256 over the bytes of "sellelix-enc" followed by the account key, so
    /// the stored key is never used as the AES key directly.
    /// </summary>
    static byte[] EncKey(byte[] key) =>
        SHA256.HashData([.. Encoding.UTF8.GetBytes("sellelix-enc"), .. key]);

    /// <summary>Формат: nonce(12) | tag(16) | ciphertext.</summary>
    public static byte[] Encrypt(byte[] plain, byte[] key)
    {
        // A fresh random nonce on every call matters because AES-GCM must never reuse a nonce with
        // the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using var aes = new AesGcm(EncKey(key), 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>null — блоб не читается этим ключом (другой аккаунт или повреждён).</summary>
    public static byte[] Decrypt(byte[] blob, byte[] key)
    {
        // A valid blob holds at least the 12-byte nonce and the 16-byte tag, so anything shorter
        // cannot decrypt and is reported as unreadable.
        if (blob.Length < 28) return null;
        try
        {
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(EncKey(key), 16);
            // The slices follow the layout written by Encrypt: nonce at 0..12, tag at 12..28,
            // ciphertext from 28. A 100-byte blob yields 72 bytes of plain text.
            aes.Decrypt(blob[..12], blob[28..], blob[12..28], plain);
            return plain;
        }
        catch { return null; }
    }

    /// <summary>
    /// Проставляет метки объектам и записывает удаления. Неизменённый объект сохраняет
    /// уже известную метку, изменённый или новый получает текущее время.
    /// </summary>
    static List<T> StampList<T>(List<T> items, string kind, State st, long now, List<Tomb> tombs, bool enabled) where T : ISyncItem
    {
        // A disabled category contributes an empty list and no tombstones, so merge keeps whatever
        // the remote side has for it.
        if (!enabled) return []; // объединение не затрагивает несинхронизируемую категорию
        st.Known.TryGetValue(kind, out var known);
        known ??= [];
        foreach (var it in items)
            it.Updated = known.TryGetValue(it.Key, out var k) && k.Hash == it.Hash ? k.Updated : now;
        var present = items.Select(i => i.Key).ToHashSet();
        // A key known from the last sync but absent now was deleted here, so it becomes a
        // tombstone stamped with the current time.
        foreach (var k in known.Keys.Where(k => !present.Contains(k)))
            tombs.Add(new Tomb { Kind = kind, Key = k, At = now });
        return items;
    }

    /// <summary>Проставляет метки локальному состоянию перед объединением.</summary>
    public static void Stamp(Doc local, State st, Categories cats, Doc remote, string deviceName, long now)
    {
        var tombs = new List<Tomb>();
        local.Bookmarks = StampList(local.Bookmarks, "bm", st, now, tombs, cats.Bookmarks);
        local.Spaces = StampList(local.Spaces, "sp", st, now, tombs, cats.Spaces);
        local.Games = StampList(local.Games, "gm", st, now, tombs, cats.Games);
        local.Pins = StampList(local.Pins, "pin", st, now, tombs, cats.Pins);
        local.Passwords = StampList(local.Passwords, "pw", st, now, tombs, cats.Passwords);
        local.Tombstones = tombs;
        if (cats.Pins) // порядок закреплённых помечается отдельно
        {
            var orderNow = string.Join("\u0001", local.Pins.OrderBy(p => p.Order).Select(p => p.Url));
            local.PinsOrderUpdated = orderNow == st.PinsOrderHash ? st.PinsOrderUpdated : now;
        }

        // своё устройство — короткая запись «сейчас», чтобы другие могли дотянуться до открытых вкладок
        if (cats.Tabs)
        {
            DeviceDoc prev = null;
            remote?.Devices.TryGetValue(st.DeviceId, out prev);
            // The device entry keeps its previous stamp when name and every tab's URL, title and
            // pinned flag match the remote copy, so an idle device is not rewritten each sync.
            var same = prev != null && prev.Name == deviceName
                && prev.Tabs.Count == local.Devices[st.DeviceId].Tabs.Count
                && prev.Tabs.Zip(local.Devices[st.DeviceId].Tabs)
                    .All(p => p.First.Url == p.Second.Url && p.First.Title == p.Second.Title && p.First.Pinned == p.Second.Pinned);
            local.Devices[st.DeviceId].Name = deviceName;
            local.Devices[st.DeviceId].Updated = same ? prev.Updated : now; // есть ли что-нибудь новее
        }
        else local.Devices.Remove(st.DeviceId); // с других устройств убирается в RunAsync после объединения
        local.Updated = now;
    }

    /// <summary>Объединяет два объекта с одинаковыми ключами: более новое побеждает.</summary>
    static List<T> MergeList<T>(string kind, List<T> a, List<T> b, Dictionary<(string, string), long> tombs) where T : ISyncItem
    {
        var m = new Dictionary<string, T>();
        // Remote items go in first and local ones replace them on ties (>=), so with equal stamps
        // the local side wins.
        foreach (var it in b)
            if (!string.IsNullOrEmpty(it.Key)) m[it.Key] = it;
        foreach (var it in a)
            if (!string.IsNullOrEmpty(it.Key) && (!m.TryGetValue(it.Key, out var cur) || it.Updated >= cur.Updated))
                m[it.Key] = it;
        // An item survives a tombstone only if it was stamped strictly after the deletion; at
        // equal times the deletion wins.
        return [.. m.Values.Where(it => !tombs.TryGetValue((kind, it.Key), out var at) || it.Updated > at)];
    }

    /// <summary>Объединяет локальное состояние с удалённым.</summary>
    public static Doc Merge(Doc local, Doc remote, long now)
    {
        var tombs = new Dictionary<(string, string), long>();
        foreach (var t in remote.Tombstones.Concat(local.Tombstones))
        {
            var key = (t.Kind, t.Key);
            // Tombstones from both sides are reduced to the latest deletion time per kind and key.
            if (!tombs.TryGetValue(key, out var at) || t.At > at) tombs[key] = t.At;
        }

        var m = new Doc
        {
            Bookmarks = MergeList("bm", local.Bookmarks, remote.Bookmarks, tombs),
            Spaces = MergeList("sp", local.Spaces, remote.Spaces, tombs),
            Games = MergeList("gm", local.Games, remote.Games, tombs),
            Passwords = MergeList("pw", local.Passwords, remote.Passwords, tombs),
            Updated = now,
        };
        var pins = MergeList("pin", local.Pins, remote.Pins, tombs);
        // The side with the newer order stamp dictates pin order; on a tie the local order is
        // used.
        var order = (remote.PinsOrderUpdated > local.PinsOrderUpdated ? remote : local).Pins
            .OrderBy(p => p.Order).Select(p => p.Key).ToList();
        var rank = new Dictionary<string, int>();
        // TryAdd keeps the first position if a key repeats. Pins missing from that order go last,
        // sorted by key for a stable result.
        foreach (var k in order) rank.TryAdd(k, rank.Count);
        m.Pins = [.. pins.OrderBy(p => rank.TryGetValue(p.Key, out var r) ? r : int.MaxValue)
            .ThenBy(p => p.Key, StringComparer.Ordinal)];
        // Orders are renumbered 0..n-1 so both sides see identical values after merging.
        for (int i = 0; i < m.Pins.Count; i++) m.Pins[i].Order = i;
        m.PinsOrderUpdated = Math.Max(local.PinsOrderUpdated, remote.PinsOrderUpdated);

        // Remote devices come first and local ones replace them on equal stamps.
        foreach (var (id, d) in remote.Devices.Concat(local.Devices))
            if (!m.Devices.TryGetValue(id, out var cur) || d.Updated >= cur.Updated) m.Devices[id] = d;
        // устройство без новостей слишком долго — убирается вместе со своими вкладками
        foreach (var id in m.Devices.Where(d => now - d.Value.Updated > DeviceTtl).Select(d => d.Key).ToList())
            m.Devices.Remove(id);

        // могила живёт, пока объект мёртв; у воскресшего объекта она снимается
        var alive = m.Bookmarks.Select(i => ("bm", i.Key))
            .Concat(m.Spaces.Select(i => ("sp", i.Key)))
            .Concat(m.Games.Select(i => ("gm", i.Key)))
            .Concat(m.Pins.Select(i => ("pin", i.Key)))
            .Concat(m.Passwords.Select(i => ("pw", i.Key))).ToHashSet();
        // A tombstone is dropped after TombstoneTtl or once its item is alive again in the merged
        // result.
        m.Tombstones = [.. tombs.Where(t => now - t.Value < TombstoneTtl && !alive.Contains(t.Key))
            .Select(t => new Tomb { Kind = t.Key.Item1, Key = t.Key.Item2, At = t.Value })];
        return m;
    }

    /// <summary>
    /// Canon sorts everything and zeroes Updated so two documents with the same content compare
    /// equal as strings regardless of list order or merge time.
    /// </summary>
    public static string Canon(Doc d) => JsonSerializer.Serialize(new Doc
    {
        Updated = 0,
        Bookmarks = [.. d.Bookmarks.OrderBy(x => x.Key, StringComparer.Ordinal)],
        Spaces = [.. d.Spaces.OrderBy(x => x.Key, StringComparer.Ordinal)],
        Games = [.. d.Games.OrderBy(x => x.Key, StringComparer.Ordinal)],
        Pins = [.. d.Pins.OrderBy(p => p.Order)],
        PinsOrderUpdated = d.PinsOrderUpdated,
        Passwords = [.. d.Passwords.OrderBy(p => p.Key, StringComparer.Ordinal)],
        Devices = d.Devices.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value),
        Tombstones = [.. d.Tombstones.OrderBy(t => t.Kind + t.Key, StringComparer.Ordinal)],
    });

    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// UI-поток обязателен: локальные коллекции трогаются только через ui.InvokeAsync.
    /// Возвращает результат с текстом для пользователя.
    /// </summary>
    public static async Task<Result> SyncAsync(LanlavexAccount account, Local local, SellelixSettings s,
        System.Windows.Threading.Dispatcher ui, bool dirty = true, bool restart = false)
    {
        if (!s.SyncEnabled || !account.SignedIn) return new Result { Text = "Войдите через LANLAVEX, чтобы синхронизировать." };
        if (!IsValidKey(account.SyncKey)) return new Result { Text = "Нет ключа синхронизации. Выйдите и войдите снова." };
        // The gate allows one sync at a time, so State is never loaded and saved by two runs at
        // once.
        await Gate.WaitAsync();
        try { return await RunAsync(account, local, s, ui, dirty, restart); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { return new Result { Text = "LANLAVEX недоступен. Попробую позже." }; }
        catch (Exception ex) { return new Result { Text = "Ошибка синхронизации: " + ex.Message }; }
        finally { Gate.Release(); }
    }

    static async Task<Result> RunAsync(LanlavexAccount account, Local local, SellelixSettings s,
        System.Windows.Threading.Dispatcher ui, bool dirty, bool restart)
    {
        var key = LanlavexCrypto.FromB64(account.SyncKey);
        var cats = Categories.From(s);
        var st = LoadState();
        // Read files this device under the id Local was made with; a fresh state would have another.
        st.DeviceId = local.DeviceId;
        var device = Environment.MachineName;
        // A since query is only sent for a read-only pass with a known version; local changes or a
        // restart need the full document.
        var since = !dirty && !restart && st.Version > 0 ? "?since=" + st.Version : "";
        using var first = await account.ApiAsync(HttpMethod.Get, "/api/sellelix/sync" + since, null);
        if (first == null) return new Result { Text = account.SignedIn ? "LANLAVEX недоступен. Попробую позже." : "Доступ отозван. Войдите снова." };
        if (first.Status == HttpStatusCode.NotModified) return new Result { Ok = true, Text = "Всё актуально." };
        if (!first.Ok || first.Doc == null) return new Result { Text = $"LANLAVEX ответил {(int)first.Status}." };

        var root = first.Doc.RootElement;
        var version = root.GetProperty("version").GetInt64();
        var remote = Open(first.Doc.RootElement, key, out bool mismatch) ?? new Doc();
        // данные зашифрованы другим ключом — безвозвратно пропали бы при следующей записи
        if (mismatch && !restart)
        {
            KeyMismatch = true;
            return new Result { Text = "Данные на сервере зашифрованы другим ключом. Можно начать синхронизацию заново." };
        }
        // On restart the unreadable remote data is treated as empty and replaced on the next
        // write.
        if (mismatch) remote = new Doc();
        KeyMismatch = false;

        int changed = 0;
        Doc merged = remote;
        bool wrote = false;
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // The loop retries up to MaxAttempts times when the server reports a version conflict;
            // each attempt rereads and restamps local data.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // локальные данные собираются и пишутся в UI-потоке, остальное — в фоне
            var l = await ui.InvokeAsync(() => local.Read(cats));
            Stamp(l, st, cats, remote, device, now);
            merged = Merge(l, remote, now);
            // Merge keeps the server's copy of this device; one that shares no tabs drops it, so
            // the pass writes and the other devices stop listing its tabs.
            if (!cats.Tabs) merged.Devices.Remove(st.DeviceId);
            changed += await ui.InvokeAsync(() => local.Apply(merged, cats));
            // Nothing is written when the merge equals the remote content, except when version is
            // 0 and no document exists on the server yet.
            if (version > 0 && Canon(merged) == Canon(remote))
                break; // записывать нечего — версию LANLAVEX не повышаем

            var blob = Encrypt(JsonSerializer.SerializeToUtf8Bytes(merged), key);
            if (blob.Length > 5 * 1024 * 1024)
                return new Result { Text = "Данных слишком много для синхронизации (больше 5 МБ)." };

            // ifVersion makes the write conditional: if another device wrote first, the server
            // answers Conflict with its newer version.
            using var resp = await account.ApiAsync(HttpMethod.Put, "/api/sellelix/sync",
                new { ifVersion = version, blob = Convert.ToBase64String(blob) });
            if (resp == null) return new Result { Text = "LANLAVEX недоступен. Попробую позже." };
            if (resp.Ok && resp.Doc != null)
            {
                version = resp.Doc.RootElement.GetProperty("version").GetInt64();
                wrote = true;
                break;
            }
            if (resp.Status == HttpStatusCode.Conflict && resp.Doc != null)
            {
                // версия ушла — подтягиваем свежее и снова объединяем
                version = resp.Doc.RootElement.GetProperty("version").GetInt64();
                remote = Open(resp.Doc.RootElement, key, out mismatch) ?? new Doc();
                if (mismatch) { KeyMismatch = true; return new Result { Text = "Данные на сервере зашифрованы другим ключом. Можно начать синхронизацию заново." }; }
                // The last conflict ends as a failed write below, so nothing unwritten is saved as synced.
                if (attempt < MaxAttempts - 1) continue;
            }
            if (resp.Status == HttpStatusCode.RequestEntityTooLarge)
                return new Result { Text = "Данных слишком много для синхронизации (больше 5 МБ)." };
            return new Result { Text = $"Не удалось записать: LANLAVEX ответил {(int)resp.Status}." };
        }

        // запоминаем то, до каких объектов синхронизация дошла
        var after = await ui.InvokeAsync(() => local.Read(cats));
        RememberKnown(st, after, merged, cats, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        st.Version = version;
        SaveState(st);
        OtherDevices = [.. merged.Devices.Where(d => d.Key != st.DeviceId)
            .OrderByDescending(d => d.Value.Updated)
            .Select(d => (d.Value.Name, d.Value.Updated, d.Value.Tabs))];
        ui.Invoke(() => DevicesChanged?.Invoke(null, EventArgs.Empty));
        s.LastSync = DateTime.Now;
        App.SaveSettings();
        return new Result { Ok = true, Changed = changed, Wrote = wrote,
            Text = changed > 0 ? $"Готово. С других устройств получено: {changed}." : "Готово. Всё актуально." };
    }

    static Doc Open(JsonElement root, byte[] key, out bool mismatch)
    {
        mismatch = false;
        // A missing or empty blob means the server has no data yet, which is not a key mismatch.
        if (!root.TryGetProperty("blob", out var b) || b.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(b.GetString())) return new Doc();
        var plain = Decrypt(Convert.FromBase64String(b.GetString()), key);
        // Undecryptable or unparsable data both count as a mismatch, and null is returned so the
        // caller can tell it apart from an empty document.
        if (plain == null) { mismatch = true; return null; }
        try { return JsonSerializer.Deserialize<Doc>(plain) ?? new Doc(); }
        catch { mismatch = true; return null; }
    }

    /// <summary>
    /// Запоминает метки и отпечатки объектов, до которых синхронизация дошла.
    /// Метка берётся из объединённого состояния, а у объекта, которого там нет, — текущее время.
    /// </summary>
    static void RememberKnown(State st, Doc after, Doc merged, Categories c, long now)
    {
        void Remember<T>(string kind, List<T> items, IEnumerable<T> from, bool on) where T : ISyncItem
        {
            // With the category off, its remembered entries stay untouched, so re-enabling it does
            // not turn every item into a deletion.
            if (!on) return; // категория уже не синхронизируется — её «память» не трогается
            // Stamps come from the merged result; an item present locally but not in it gets the
            // current time.
            var stamps = from.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First().Updated);
            st.Known[kind] = items.GroupBy(i => i.Key).ToDictionary(g => g.Key,
                g => new KnownItem { Hash = g.First().Hash, Updated = stamps.TryGetValue(g.Key, out var u) ? u : now });
        }
        Remember("bm", after.Bookmarks, merged.Bookmarks, c.Bookmarks);
        Remember("sp", after.Spaces, merged.Spaces, c.Spaces);
        Remember("gm", after.Games, merged.Games, c.Games);
        Remember("pin", after.Pins, merged.Pins, c.Pins);
        Remember("pw", after.Passwords, merged.Passwords, c.Passwords);
        if (c.Pins)
        {
            st.PinsOrderHash = string.Join("\u0001", after.Pins.OrderBy(p => p.Order).Select(p => p.Url));
            st.PinsOrderUpdated = merged.PinsOrderUpdated;
        }
    }
}
