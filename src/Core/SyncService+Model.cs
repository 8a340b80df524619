using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellelix.Core;

public static partial class SyncService
{
    /// <summary>Общий вид записи синхронизации: что хранится и какая у записи метка.</summary>
    public interface ISyncItem
    {
        string Kind { get; }
        string Key { get; }
        string Hash { get; }
        long Updated { get; set; }
    }

    public sealed class SyncBookmark : ISyncItem
    {
        [JsonIgnore] public string Kind => "bm";
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public long Updated { get; set; }
        [JsonIgnore] public string Key => Url;
        /// <summary>Отпечаток только переносимых полей.</summary>
        [JsonIgnore] public string Hash => Title;
    }

    public sealed class SyncSpace : ISyncItem
    {
        [JsonIgnore] public string Kind => "sp";
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        public long Updated { get; set; }
        [JsonIgnore] public string Key => Id;
        /// <summary>Отпечаток только переносимых полей.</summary>
        [JsonIgnore] public string Hash => Name + "\u0001" + Icon;
    }

    public sealed class SyncGame : ISyncItem
    {
        [JsonIgnore] public string Kind => "gm";
        // ID на каждой стороне свой — профиль идёт под ключом exe.
        public string Process { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Pages { get; set; } = [];
        public long Updated { get; set; }
        /// <summary>
        /// The key is lower-cased so process names that differ only in case merge into one profile.
        /// </summary>
        [JsonIgnore] public string Key => Process.ToLowerInvariant();
        /// <summary>Отпечаток только переносимых полей.</summary>
        [JsonIgnore] public string Hash => Name + "\u0001" + string.Join("\u0002", Pages.Order(StringComparer.Ordinal));
    }

    public sealed class SyncPin : ISyncItem
    {
        [JsonIgnore] public string Kind => "pin";
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public int Order { get; set; }
        public long Updated { get; set; }
        [JsonIgnore] public string Key => Url;
        /// <summary>Отпечаток только переносимых полей.</summary>
        [JsonIgnore] public string Hash => Title;
    }

    public sealed class SyncPassword : ISyncItem
    {
        [JsonIgnore] public string Kind => "pw";
        public string Host { get; set; } = "";
        public string User { get; set; } = "";
        public string Pass { get; set; } = "";
        public long Updated { get; set; }
        /// <summary>
        /// Host and user are lower-cased and joined by '|', so case differences map to one entry.
        /// </summary>
        [JsonIgnore] public string Key => Host.ToLowerInvariant() + "|" + User.ToLowerInvariant();
        /// <summary>
        /// The hash is the password itself, so only a password change gets a new stamp.
        /// </summary>
        [JsonIgnore] public string Hash => Pass;
    }

    public sealed class DeviceTab
    {
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public bool Pinned { get; set; }
    }

    public sealed class DeviceDoc
    {
        public string Name { get; set; } = "";
        public long Updated { get; set; }
        public List<DeviceTab> Tabs { get; set; } = [];
    }

    /// <summary>Могила — запись об удалении, без которой удалённое вернулось бы от второго устройства.</summary>
    public sealed class Tomb
    {
        public string Kind { get; set; } = "";
        public string Key { get; set; } = "";
        public long At { get; set; }
    }

    public sealed class Doc
    {
        /// <summary>
        /// V marks the document format and is serialized with it.
        /// </summary>
        public int V { get; set; } = 2;
        public List<SyncBookmark> Bookmarks { get; set; } = [];
        public List<SyncSpace> Spaces { get; set; } = [];
        public List<SyncGame> Games { get; set; } = [];
        public List<SyncPin> Pins { get; set; } = [];
        public long PinsOrderUpdated { get; set; }
        public List<SyncPassword> Passwords { get; set; } = [];
        public Dictionary<string, DeviceDoc> Devices { get; set; } = [];
        public List<Tomb> Tombstones { get; set; } = [];
        public long Updated { get; set; }
    }

    /// <summary>Разрешённые для объединения категории.</summary>
    public readonly record struct Categories(bool Bookmarks, bool Spaces, bool Games, bool Pins, bool Passwords, bool Tabs)
    {
        public static Categories From(SellelixSettings s) =>
            new(s.SyncBookmarks, s.SyncSpaces, s.SyncGames, s.SyncPinned, s.SyncPasswords, s.SyncTabs);
        public static Categories All => new(true, true, true, true, true, true);
    }

    /// <summary>Что записано при последней синхронизации — вторая сторона для определения заметных изменений.</summary>
    public sealed class KnownItem
    {
        public string Hash { get; set; } = "";
        public long Updated { get; set; }
    }

    public sealed class State
    {
        public long Version { get; set; }
        /// <summary>
        /// A new state gets a fresh random device id; ResetState deleting the file therefore also
        /// gives this device a new id from the next start (a run takes the id Local was made with).
        /// </summary>
        public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Known maps kind to item key to the hash and stamp seen at the last sync; StampList uses
        /// it to detect edits and deletions.
        /// </summary>
        public Dictionary<string, Dictionary<string, KnownItem>> Known { get; set; } = [];
        public string PinsOrderHash { get; set; } = "";
        public long PinsOrderUpdated { get; set; }
    }

    /// <summary>Итог синхронизации для показа пользователю.</summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        public int Changed { get; init; }
        public bool Wrote { get; init; }
        public string Text { get; init; } = "";
    }
}
