/*
 * Runs the settings page shown inside a browser tab and the custom new-tab wallpaper.
 * SettingBindings maps each setting id to a pair of delegates: a getter that boxes the current
 * value, and a setter that reads a JSON value, clamps it and stores it. SendSettingsData reads
 * through those getters to post the whole item list to the page. ApplySetting writes through the
 * setters and then saves. SettingsAction sends button ids from the page to a system call, the
 * modal dialog or the wallpaper picker. SetWallpaper re-posts data to the page that asked, so that
 * page redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Sellelix.Core;

namespace Sellelix.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared settings object that every binding reads and writes; changes reach disk only
        /// through App.SaveSettings.
        /// </summary>
        private readonly SellelixSettings _settings;
        private TrayService? _tray;
        private DispatcherTimer? _autosave;
        private DispatcherTimer? _updateCheckTimer;
        private bool _exiting, _startHidden, _isSecondary;

        // перетаскивание вкладок
        private BrowserTab? _dragTab;
        private Point _dragStart;
        private bool _dragging;
        private FrameworkElement? _dragContainer;
        private double _dragTabStartX;
        private double _dragTabWidth;
        private double _dragMouseStartX;
        private int _dragOriginIndex;
        private int _dragTargetIndex;
        private const double TabMaxWidth = 200;
        private const double TabMinWidth = 56;
        private const double PinnedTabWidth = 36;
        private bool _syncDirty;
        private DispatcherTimer? _syncTimer;
        private (string host, string user, string pass)? _pendingCred;
        private DispatcherTimer? _pwdTimer;
        private readonly GameDetector _detector;
        private readonly OverlayController _overlay;
        private Window? _sideWin;
        private bool _sideOpen;
        private readonly string _startUrl;
        private HotkeyService _hotkey;
        private BrowserTab? _watchedTab;
        private BrowserTab? _progressTab;   // the tab whose load the progress bar is animating
        private string? _sideMode;
        private BudgetWindow? _budgetWindow;
        private bool _suppressSuggestions;
        private bool _isFullScreen;
        private WindowState _stateBeforeFullScreen;
        private SyncService.Local _local;
        private DispatcherTimer? _debounce;
        private BrowserTab? _loginTab;
        private SystemIntegration.UpdateInfo _update;
        private string? _updateFile;
        private bool _updating;
        private DispatcherTimer? _sessionTimer;
        private string? _lastHandoffUrl;
        private bool _sidePinned;
        private double _gripStartWidth;
        private int _gripStartX;
        private CastWindow? _castWin;
        private BrowserTab? _castTab;
        private CastService.Placement? _castPlacement;
        private bool _castWaiting;
        private Action? _info1;
        private Action? _info2;
        private Action? _info3;
        private Key _lastHotkey;
        private long _lastHotkeyTicks;
        private string? _notifySite;

        /// <summary>
        /// Matched by prefix and ignoring case, both here and in SetWallpaper, so the page URL with
        /// a query or fragment still counts as the settings page.
        /// </summary>
        private static string SettingsUrl => "https://sellelix.local/settings.html";

        private void OpenSettingsTab()
        {
            // Only the first matching tab is reused, so at most one extra settings tab is opened
            // by this path.
            var existing = Tabs.Tabs.FirstOrDefault(t => t.Url.StartsWith(SettingsUrl, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { _ = Tabs.ActivateAsync(existing, true); return; }
            OpenInNewTab(SettingsUrl);
        }

        /// <summary>
        /// Adapts a typed bool getter and setter into the uniform pair the bindings use. With
        /// refreshTabs the tab strip is redrawn after the value is stored.
        /// </summary>
        private
            (Func<object?> get, Action<JsonElement> set)
            Bool(Func<bool> get, Action<bool> set, bool refreshTabs = false)
            => (() => get(), v => { set(v.GetBoolean()); if (refreshTabs) RefreshTabsView(); });

        /// <summary>
        /// GetInt32 throws on a non-integer JSON value such as 3.5 or "5". ApplySetting catches
        /// that and skips saving.
        /// </summary>
        private
            (Func<object?> get, Action<JsonElement> set)
            Num(Func<int> get, Action<int> set)
            => (() => get(), v => set(v.GetInt32()));

        /// <summary>
        /// A JSON null becomes the empty string, so a text setting is never set to null through
        /// this path.
        /// </summary>
        private
            (Func<object?> get, Action<JsonElement> set)
            Text(Func<string?> get, Action<string?> set)
            => (() => get(), v => set(v.GetString() ?? ""));

        /// <summary>
        /// Keys are the ids the settings page sends back. A new dictionary is built on every call,
        /// so getters always read the live settings. Numeric setters clamp the input: "sleep" with
        /// 300 stores 240, "warm" with 0 stores 1, and "tabBudget" with -50 stores 0.
        /// </summary>
        private Dictionary<string, (Func<object?> get, Action<JsonElement> set)> SettingBindings()
            => new()
            {
                ["search"] = Text(() => _settings.SearchUrl, v => _settings.SearchUrl = v),
                ["smart"] = Bool(() => _settings.SmartTabs, v => _settings.SmartTabs = v),
                ["sleep"] = Num(() => _settings.SleepAfterMinutes, v => _settings.SleepAfterMinutes = Math.Clamp(v, 1, 240)),
                ["discard"] = Num(() => _settings.DiscardAfterMinutes, v => _settings.DiscardAfterMinutes = Math.Clamp(v, 2, 1440)),
                ["warm"] = Num(() => _settings.MaxWarmTabs, v => _settings.MaxWarmTabs = Math.Clamp(v, 1, 30)),
                ["spaceSleep"] = Bool(() => _settings.SleepOnSpaceSwitch, v => _settings.SleepOnSpaceSwitch = v),
                ["pinKeep"] = Bool(() => _settings.PinnedNeverDiscard, v => _settings.PinnedNeverDiscard = v),
                ["minSleep"] = Bool(() => _settings.SleepWhenMinimized, v => _settings.SleepWhenMinimized = v),
                ["diag"] = Bool(() => _settings.Diagnostics, v => _settings.Diagnostics = v),
                ["tabBudget"] = Num(() => _settings.TabBudgetMb, v => _settings.TabBudgetMb = Math.Max(0, v)),
                ["diskCache"] = Num(() => _settings.DiskCacheMb, v => _settings.DiskCacheMb = Math.Clamp(v, 100, 20000)),
                ["tray"] = Bool(() => _settings.CloseToTray, v => _settings.CloseToTray = v),
                ["warnClose"] = Bool(() => _settings.WarnOnCloseMultipleTabs, v => _settings.WarnOnCloseMultipleTabs = v),
                ["autostart"] = Bool(SystemIntegration.IsAutoStart, SystemIntegration.SetAutoStart),
                ["layout"] = Bool(() => _settings.AutoLayout, v => _settings.AutoLayout = v),
                ["layoutSwitch"] = Bool(() => _settings.AutoLayoutSwitch, v => _settings.AutoLayoutSwitch = v),
                ["translate"] = Bool(() => _settings.OfferTranslate, v => _settings.OfferTranslate = v),
                ["ads"] = Bool(() => _settings.BlockAds, v => _settings.BlockAds = v),
                ["ca"] = Bool(() => _settings.TrustRussianCa, v => _settings.TrustRussianCa = v),
                ["passwords"] = Bool(() => _settings.SavePasswords, v => _settings.SavePasswords = v),
                ["pinsShared"] = Bool(() => _settings.PinsShared, v => _settings.PinsShared = v, true),
                ["autoUpdate"] = Bool(() => _settings.AutoUpdate, v => _settings.AutoUpdate = v),
                ["castAudio"] = Bool(() => _settings.CastAudio, v => _settings.CastAudio = v),
                ["castQuality"] = Text(() => _settings.CastQuality, v => _settings.CastQuality = v),
            };

        /// <summary>
        /// Item order here is the order the page shows them, with each Cat entry starting a new
        /// group. Values come from the binding getters, so the page always opens with the stored
        /// state.
        /// </summary>
        private void SendSettingsData(BrowserTab tab)
        {
            var b = SettingBindings();
            var items = new List<object>();
            Cat(items, "Поиск и начальная страница");
            // Options come from SearchEngines, and the current SearchUrl is sent as the selected
            // value.
            items.Add(new { type = "choice", id = "search", title = "Поисковая система",
                desc = "Используется в адресной строке и на новой вкладке.",
                value = b["search"].get(),
                options = SearchEngines.Select(e => new { name = e.name, value = e.url }) });
            // url is null when no wallpaper is set or the stored file is missing, as WallpaperUrl
            // decides.
            items.Add(new { type = "wallpaper", title = "Обои начальной страницы",
                desc = "Своя картинка вместо стандартного фона. Файл копируется в папку данных SELLELIX.",
                url = WallpaperUrl() });

            Cat(items, "Сон вкладок и память");
            Toggle(items, "smart", "Умный сон по частоте использования",
                "SELLELIX считает клики по вкладкам: чем чаще вкладка нужна, тем дольше она бодрствует (до 8 раз от базового срока). Редкие вкладки засыпают по базовому сроку. Вкладки с пометкой «Не усыплять» не засыпают никогда.");
            Range(items, "sleep", "Базовый срок сна", "Через сколько минут без внимания засыпает редко используемая вкладка. Ползунок действует сразу, проверка идёт каждые 15 секунд.",
                1, 60, 1, "мин");
            Range(items, "discard", "Выгрузка спящей вкладки", "Через сколько минут простоя страница выгружается из памяти полностью. Адрес и прокрутка сохраняются.",
                5, 240, 5, "мин");
            Range(items, "warm", "Готовых к переключению вкладок", "Столько недавних вкладок не засыпают раньше срока.", 1, 20, 1, "шт.");
            Toggle(items, "spaceSleep", "Усыплять вкладки пространства при переключении", "Выключено: вкладки прежнего пространства засыпают по общим правилам, частые остаются живыми. Включено: редкие засыпают сразу, как только вы ушли.");
            Toggle(items, "pinKeep", "Закреплённые не выгружать из памяти",
                "Закреплённые вкладки могут спать, но не выгружаются полностью.");
            Toggle(items, "minSleep", "Свёрнутый браузер спит", "Когда окно свёрнуто, работают только вкладки со звуком и с пометкой «Не усыплять».");
            // zeroLabel gives the page a text to show at 0, the value that the "tabBudget" setter
            // keeps as the floor.
            Range(items, "tabBudget", "Лимит памяти вкладок", "Выше лимита давние фоновые вкладки выгружаются.", 0, 8000, 100, "МБ", "авто");
            Range(items, "diskCache", "Дисковый кэш", "Ускоряет повторные загрузки. Изменение вступит в силу после перезапуска.", 100, 8000, 100, "МБ");
            Toggle(items, "diag", "Диагностика памяти", "Подробный журнал в файле diag.log. Включайте для проверки.");

            Cat(items, "Работа в фоне");
            Toggle(items, "tray", "Крестик прячет в трей", "Закрытое окно почти не тратит ресурсов. Выйти можно из меню логотипа или значка в трее.");
            Toggle(items, "autostart", "Запускать вместе с Windows",
                "SELLELIX стартует в трее без окна, Alt+E работает сразу.");

            Cat(items, "Ввод и перевод");
            Toggle(items, "layout", "Автоматическая раскладка",
                "Слова, набранные не в той раскладке, исправляются в полях ввода сами. Pause исправляет последнее слово.");
            Toggle(items, "layoutSwitch", "Переключать раскладку Windows",
                "После исправления слова раскладка переключается на нужную.");
            Toggle(items, "translate", "Предлагать перевод страниц", "Для перевода текст страницы отправляется в Google Translate.");

            Cat(items, "Защита");
            Toggle(items, "ads", "Блокировать рекламу и трекеры",
                $"В базе {AdBlock.Count} доменов. Изменение вступит в силу после перезапуска.");
            Toggle(items, "ca", "Доверять сертификатам Минцифры",
                "Сайты Госуслуг и банков открываются без ошибки. Сертификат вшит в SELLELIX, в Windows ничего не ставится. Нужен перезапуск.");
            Toggle(items, "passwords", "Менеджер паролей SELLELIX",
                "Предлагает сохранить пароль после входа. Нужен перезапуск.");

            Cat(items, "Браузер");
            Toggle(items, "pinsShared", "Закреплённые вкладки во всех пространствах", "Выключено: у каждого пространства свои закреплённые вкладки.");
            Toggle(items, "autoUpdate", "Обновляться при запуске", "SELLELIX сама находит новую версию и перезапускается.");
            // The button id "default" is handled by SettingsAction, not by ApplySetting, because
            // action items carry no value.
            Action(items, "default", "Сделать браузером по умолчанию",
                "Откроется окно Windows с выбором программы для http и https.", "Сделать");

            Cat(items, "Трансляция");
            // Option values are stored as-is in CastQuality through the "castQuality" text
            // binding.
            items.Add(new { type = "choice", id = "castQuality", title = "Качество трансляции",
                desc = "Разрешение видео при трансляции на телевизор.",
                value = b["castQuality"].get(),
                options = new[] { new { name = "Авто", value = "Auto" }, new { name = "720p", value = "720p" }, new { name = "1080p", value = "1080p" } } });
            Toggle(items, "castAudio", "Передавать звук на телевизор",
                "Звук вкладки или экрана уходит на телевизор вместе с картинкой.");

            Cat(items, "Ещё");
            // "legacy" routes through SettingsAction to OpenLegacySettings.
            Action(items, "legacy", "Пароли, аккаунт LANLAVEX, расширения, импорт, резервные копии",
                "Остальные настройки пока открываются в отдельном окне.", "Открыть");

            // A null Core skips the post. Any exception from posting, for example on a closed tab,
            // is swallowed, so the page just keeps its old data.
            try { tab.Core?.PostWebMessageAsJson(JsonStore.ToJson(new { type = "settings", version = App.Version, items })); } catch { }
        }

        /// <summary>
        /// An unknown id returns without saving. A setter that throws, such as GetBoolean on a
        /// number sent for a toggle, also returns before App.SaveSettings. In both cases nothing is
        /// written.
        /// </summary>
        private void ApplySetting(string id, JsonElement value)
        {
            if (!SettingBindings().TryGetValue(id, out var binding)) return;
            try { binding.set(value); }
            catch { return; }
            // Saved on every single change, so each toggle or slider move from the page reaches
            // disk at once.
            App.SaveSettings();
        }

        private void SettingsAction(BrowserTab tab, string id)
        {
            // Ids not listed here are ignored.
            switch (id)
            {
                // Only opens the system chooser; the result is not read back.
                case "default": SystemIntegration.MakeDefaultBrowser(); break;
                case "settings": OpenSettingsTab(); break;
                // Posted so that the modal window does not run inside WebMessageReceived.
                case "legacy": _ = Dispatcher.InvokeAsync(OpenLegacySettings); break;
                // The picker needs the tab so the refreshed data goes back to the same page.
                case "wallpaper-pick": PickWallpaper(tab); break;
                // A null source clears the wallpaper, and the cleanup then deletes every
                // wallpaper.* file.
                case "wallpaper-reset": SetWallpaper(tab, null); break;
            }
        }

        /// <summary>
        /// Built from App.Settings, not _settings. An empty setting yields "" rather than the
        /// data-folder path itself.
        /// </summary>
        private static string WallpaperFile =>
            string.IsNullOrEmpty(App.Settings.NewTabWallpaper)
                ? "" : Path.Combine(AppPaths.Root, App.Settings.NewTabWallpaper);

        private static string? WallpaperUrl()
        {
            var f = WallpaperFile;
            // The last-write ticks change whenever a new file is copied over, so the page gets a
            // different URL after each change even when the extension stays the same.
            return f.Length > 0 && File.Exists(f)
                ? "wallpaper?v=" + File.GetLastWriteTimeUtc(f).Ticks
                : null;
        }

        private void PickWallpaper(BrowserTab tab)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Обои начальной страницы",
                Filter = "Картинки|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|Все файлы|*.*"
            };
            // Cancel or close returns false or null, and nothing changes.
            if (dlg.ShowDialog(this) != true) return;
            SetWallpaper(tab, dlg.FileName);
        }

        /// <summary>
        /// Old wallpaper files are deleted after the new one is copied, by the "wallpaper.*"
        /// pattern rather than the stored name, so a switch from .png to .jpg leaves no stale file
        /// behind. The setting is updated only after the copy succeeds, and a failure shows a
        /// message and returns without refreshing the page.
        /// </summary>
        private void SetWallpaper(BrowserTab tab, string? source)
        {
            try
            {
                // With an empty NewTabWallpaper, no file name matches it, so the cleanup loop
                // below removes all wallpaper.* files.
                if (source == null)
                    _settings.NewTabWallpaper = "";
                else
                {
                    var info = new FileInfo(source);
                    // Lowercased so that a source named "IMG.PNG" passes the check and is stored
                    // as "wallpaper.png".
                    var ext = info.Extension.ToLowerInvariant();
                    // Only these image extensions are accepted, and the size limit is 40 * 1024 *
                    // 1024 = 41,943,040 bytes. A rejected file returns before anything is deleted
                    // or saved, so the current wallpaper stays.
                    if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".gif") || info.Length > 40 * 1024 * 1024)
                    {
                        MessageBox.Show(this, "Нужна картинка jpg, png, webp, bmp или gif размером до 40 МБ.",
                            "Обои", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The stored name depends only on the extension. Picking another .jpg
                    // overwrites the previous wallpaper.jpg in place, because overwrite is true.
                    var name = "wallpaper" + ext;
                    File.Copy(source, Path.Combine(AppPaths.Root, name), true);
                    // Set only after File.Copy returns, so a failed copy leaves the setting
                    // pointing at the old file.
                    _settings.NewTabWallpaper = name;
                }
                // старые файлы убираем тем же шаблоном, что бы ни лежало, кроме новой копии
                foreach (var old in Directory.GetFiles(AppPaths.Root, "wallpaper.*").Where(f => !Path.GetFileName(f).Equals(_settings.NewTabWallpaper, StringComparison.OrdinalIgnoreCase)))
                    try { File.Delete(old); } catch { }
                // Reached both after clearing and after a successful copy.
                App.SaveSettings();
            }
            catch (Exception ex)
            {
                // Covers the copy, the directory listing and the save. Deletion errors are
                // swallowed one file at a time inside the loop.
                MessageBox.Show(this, "Не получилось сменить обои: " + ex.Message, "Обои",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Sends the data to whichever page the request came from: the settings page gets the
            // full item list again, and any other page gets new-tab data.
            if (tab.Url.StartsWith(SettingsUrl, StringComparison.OrdinalIgnoreCase)) SendSettingsData(tab);
            else SendNewTabData(tab);
        }

        private void OpenLegacySettings()
        {
            // The profile callback takes the first created non-private tab at the time it is
            // called and gives null when none exists. The account actions wrap login, sign-out and
            // a forced sync.
            var win = new SettingsWindow(this, _settings, _library, _vault,
                () => Tabs.Tabs.FirstOrDefault(t => t.IsCreated && !t.IsPrivate)?.Core?.Profile,
                () => LanlavexUrl_Click(this, new RoutedEventArgs()),
                CheckUpdateManualAsync,
                new AccountActions(LoginAsync,
                    async () => await LanlavexAccount.Instance.SignOutAsync(),
                    restart => SyncNowAsync(restart, true)));
            // ShowDialog blocks until the window closes, which is why SettingsAction posts this
            // call through the dispatcher instead of running it directly.
            win.ShowDialog();
        }

        /// <summary>Search engines of the settings page, the same as the settings window's; the values are SearchUrl prefixes.</summary>
        private static (string name, string url)[] SearchEngines => SettingsWindow.Engines;

        // Settings page items, in the shapes settings.html renders.
        private static void Cat(List<object> items, string title) => items.Add(new { type = "category", title });

        /// <summary>
        /// Throws KeyNotFoundException for an id missing from SettingBindings. Each call builds the
        /// dictionary again just to read one value.
        /// </summary>
        private void Toggle(List<object> items, string id, string title, string desc)
            => items.Add(new { type = "toggle", id, title, desc, value = SettingBindings()[id].get() });

        /// <summary>
        /// min, max and step only shape the page slider. The stored value is limited by the clamp
        /// in the matching binding, which can allow a wider range.
        /// </summary>
        private void Range(List<object> items, string id, string title, string desc, int min, int max, int step, string unit, string? zeroLabel = null)
            => items.Add(new { type = "range", id, title, desc, value = SettingBindings()[id].get(), min, max, step, unit, zeroLabel });

        /// <summary>
        /// Action items carry no value. A click comes back as the id alone and is routed by
        /// SettingsAction.
        /// </summary>
        private static void Action(List<object> items, string id, string title, string desc, string button)
            => items.Add(new { type = "action", id, title, desc, button });
    }
}
