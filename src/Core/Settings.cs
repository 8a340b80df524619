/*
 * Plain data classes for persisted state: SellelixSettings holds user preferences with defaults in
 * property initializers, and the smaller classes describe game profiles, start-page tiles,
 * side-panel sites and a saved tab session. Every member is a public get/set property on a class
 * with a parameterless constructor, which is the shape System.Text.Json binds to, so a property
 * missing from stored JSON keeps its initializer value. Settings are read elsewhere through
 * App.Settings; for example, the certificate handler reads TrustRussianCa.
 */
using System.IO;
using System.Text.Json;

namespace Sellelix.Core;

public sealed class SellelixSettings
{
    public bool ShowBookmarksBar { get; set; } = false;
    /// <summary>
    /// Has no initializer, so it defaults to 0, unlike BudgetMb below, which starts at 400.
    /// </summary>
    public int TabBudgetMb { get; set; }
    public bool SmartSleepV2 { get; set; }
    public bool SleepOnSpaceSwitch { get; set; }
    public int BudgetMb { get; set; } = 400;              // background memory target
    public int SleepAfterMinutes { get; set; } = 2;       // suspend background tabs after this
    public string NewTabWallpaper { get; set; } = "";     // http(s) URL or local file path for the start page background
    public int DiskCacheMb { get; set; } = 1024;
    public bool SmartTabs { get; set; } = true;
    public int DiscardAfterMinutes { get; set; } = 15;
    public int MaxWarmTabs { get; set; } = 4;
    public List<string> NeverSleepHosts { get; set; } = new() { };
    public List<string> NeverBlockHosts { get; set; } = new();
    public string CacheDir { get; set; } = "";
    public bool SleepWhenMinimized { get; set; } = true;
    public bool GamePriority { get; set; } = true;
    public bool EfficiencyMode { get; set; } = true;
    public bool HoldDownloadsInGame { get; set; } = true;          // defer downloads while a game runs
    public bool MemoryTuned { get; set; } = false;
    public bool PinsShared { get; set; } = false;
    public bool CloseToTray { get; set; } = true;       // closing the window hides to the tray, so sync/downloads keep running
    public bool Diagnostics { get; set; } = false;       // verbose log.txt — off; enable in Settings under "Диагностика" for a bug report
    public bool WarnOnCloseMultipleTabs { get; set; } = true;   // confirm closing the window / "close others" when several tabs are open
    // Side panel (LANLAVEX) and site-app overlay.
    public double SidePanelWidth { get; set; } = 330;
    public bool SidePanelPinned { get; set; } = false;
    public bool MonitorPinned { get; set; } = false;
    public bool PinnedNeverDiscard { get; set; } = false;   // left-side pinned tabs never hibernate under memory pressure
    public double OverlayWidth { get; set; } = 480;
    /// <summary>
    /// NaN marks an unsaved position, and since NaN never equals itself, checks must use
    /// double.IsNaN rather than ==.
    /// </summary>
    public double MonitorLeft { get; set; } = double.NaN;
    public double MonitorTop { get; set; } = double.NaN;
    public int HiddenDiscardMinutes { get; set; } = 2;
    public bool WindowMaximized { get; set; } = false;
    public bool SavePasswords { get; set; } = true;
    public bool SyncPasswords { get; set; } = false;
    public List<string> PasswordNeverHosts { get; set; } = new();
    public bool BlockAds { get; set; } = true;
    public bool TrustRussianCa { get; set; } = true;
    public bool ChatKeepAliveMigrated { get; set; } = false;
    public string CastQuality { get; set; } = "Auto";
    public bool CastAudio { get; set; } = true;                // capture desktop/tab audio
    public string LastCastDeviceId { get; set; } = "";         // remembered cast receiver, preselected next time
    public bool RememberCastDevice { get; set; } = true;       // preselect LastCastDeviceId in the cast window
    /// <summary>
    /// Uses the same NaN sentinel as MonitorLeft and MonitorTop, while width and height have
    /// concrete defaults of 1280 by 820.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    /// <summary>
    /// Holds one bool per key, so storing a repeated host and kind pair overwrites the earlier
    /// decision instead of adding a second entry.
    /// </summary>
    public Dictionary<string, bool> PermissionDecisions { get; set; } = new(); // "host|kind" -> allowed
    /// <summary>
    /// Starts with two hosts; when stored JSON contains this list, the deserializer assigns the
    /// stored list in place of these.
    /// </summary>
    public List<string> TrustedHosts { get; set; } = new() { "web.lanlavex.example", "lanlavex.example" };
    public bool AutoUpdate { get; set; } = true;
    public string UpdateUrl { get; set; } = "http://203.0.113.10/update/latest.json";
    public bool SyncEnabled { get; set; } = true;
    public bool SyncTabs { get; set; } = true;
    public bool SyncPinned { get; set; } = true;
    public bool SyncBookmarks { get; set; } = true;
    public bool SyncSpaces { get; set; } = true;
    public bool SyncGames { get; set; } = true;
    /// <summary>
    /// DateTime.MinValue is the earliest representable time, so these three timestamps start out
    /// older than any real one.
    /// </summary>
    public DateTime LastSync { get; set; } = DateTime.MinValue;
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
    public DateTime LastAdListUpdate { get; set; } = DateTime.MinValue;
    public bool QuickSitesReset { get; set; } = false;
    public bool AutoLayout { get; set; } = true;
    public bool AutoLayoutSwitch { get; set; } = true;
    public bool OfferTranslate { get; set; } = true;   // detected-language bar for foreign pages
    /// <summary>
    /// A two-letter language code, defaulting to Russian.
    /// </summary>
    public string TranslateTo { get; set; } = "ru";
    public List<string> NeverTranslateHosts { get; set; } = new();
    public bool AutoDetectFullscreen { get; set; } = true;
    /// <summary>
    /// These are the default profiles. Several process names can share one Name, because each entry
    /// matches a single executable name without its extension.
    /// </summary>
    public List<GameProfile> Games { get; set; } = new()
    {
        new() { Process = "dota2", Name = "Dota 2" },
        new() { Process = "cs2", Name = "Counter-Strike 2" },
        new() { Process = "bg3", Name = "Baldur's Gate 3" },
        new() { Process = "bg3_dx11", Name = "Baldur's Gate 3" },
        new() { Process = "javaw", Name = "Minecraft" },
        new() { Process = "Minecraft.Windows", Name = "Minecraft" },
        new() { Process = "VALORANT-Win64-Shipping", Name = "Valorant" },
        new() { Process = "GenshinImpact", Name = "Genshin Impact" },
        new() { Process = "eldenring", Name = "Elden Ring" },
        new() { Process = "Cyberpunk2077", Name = "Cyberpunk 2077" },
        new() { Process = "witcher3", Name = "The Witcher 3" },
        new() { Process = "RocketLeague", Name = "Rocket League" },
        new() { Process = "FortniteClient-Win64-Shipping", Name = "Fortnite" },
        new() { Process = "r5apex", Name = "Apex Legends" },
        new() { Process = "League of Legends", Name = "League of Legends" },
        new() { Process = "WorldOfTanks", Name = "Мир танков" },
        new() { Process = "GTA5", Name = "GTA V" },
    };
    /// <summary>
    /// Process names in the same form as GameProfile.Process, without the .exe extension.
    /// </summary>
    public List<string> NotGames { get; set; } = new()
    {
        "explorer", "SELLELIX", "msedgewebview2", "chrome", "msedge", "firefox", "opera", "browser",
        "vlc", "mpc-hc64", "mpc-hc", "PotPlayerMini64", "POWERPNT", "Telegram", "Discord", "obs64",
        "ApplicationFrameHost", "TextInputHost", "SearchHost", "ShellExperienceHost", "LockApp",
        "StartMenuExperienceHost", "Video.UI", "Microsoft.Media.Player", "devenv", "Code",
    };
    /// <summary>
    /// Ends with an open text= parameter, so the string works as a prefix for the query.
    /// </summary>
    public string SearchUrl { get; set; } = "https://yandex.ru/search/?text=";
    public List<QuickSite> QuickSites { get; set; } = new();

    /// <summary>
    /// Each default panel has a distinct Id. Only the first sets KeepAlive, and an entry without an
    /// Icon would get I.Globe from SidePanelSite.
    /// </summary>
    public List<SidePanelSite> SidePanels { get; set; } = new()
    {
        new() { Id = "chat", Title = "LANLAVEX", Url = "https://web.lanlavex.example/", Icon = "I.Chat", KeepAlive = true },
        new() { Id = "music", Title = "Музыка", Url = "https://music.yandex.ru/", Icon = "I.Music" },
        new() { Id = "streams", Title = "Стримы", Url = "https://www.twitch.tv/directory/following", Icon = "I.Stream" },
    };
}

public sealed class GameProfile
{
    public string Process { get; set; } = "";  // without .exe, case-insensitive
    public string Name { get; set; } = "";
    public List<string> Pages { get; set; } = new();  // sites to open on entering game mode
}

/// <summary>
/// A start-page tile whose four strings all default to non-null values, so a partially stored tile
/// still binds.
/// </summary>
public sealed class QuickSite
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Color { get; set; } = "#5A6370"; // hex, no alpha
    public string Icon { get; set; } = "";  // path to .ico/.png for the tile; empty = drawn letter glyph
}

/// <summary>
/// One side-panel entry; its Icon values follow the I.Name key form used by the defaults in
/// SellelixSettings.SidePanels.
/// </summary>
public sealed class SidePanelSite
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Icon { get; set; } = "I.Globe";
    public bool KeepAlive { get; set; }
}

/// <summary>
/// Space is stored as a plain string here, not as a Space object, and defaults to empty.
/// </summary>
public sealed class SessionTab
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Pinned { get; set; }
    public string Space { get; set; } = "";
    public double Scroll { get; set; }
    public double Uses { get; set; }   // accumulated time viewed, seconds — survives restart (weighted LRU)
}

/// <summary>
/// The root of a saved session: the tab list with Active and ActiveSpace, and the Space objects
/// themselves in Spaces.
/// </summary>
public sealed class SessionData
{
    public List<SessionTab> Tabs { get; set; } = new();
    public int Active { get; set; }
    /// <summary>
    /// Starts at 2, so both a new session and stored JSON that lacks the field read as version 2.
    /// </summary>
    public int Version { get; set; } = 2;
    public List<Space> Spaces { get; set; } = new();
    /// <summary>
    /// Empty by default, while a new Space gets a 32-character GUID string as its Id, so this
    /// default never matches a generated Id.
    /// </summary>
    public string ActiveSpace { get; set; } = "";
}
