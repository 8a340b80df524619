/*
 * Builds the settings window: a fixed 220-pixel column of category buttons on the left, and on the
 * right a scrolling area that shows one of seven panels above a status line all panels share. The
 * constructor builds and fills every panel once, using the helpers Section, Toggle and ButtonRow.
 * Each toggle reads the shared settings object through a getter when it is built and writes back
 * through a setter on each click. Handlers report results and errors in the shared status line.
 * The search-engine row and the account panel are rebuilt later, and the window saves settings and
 * leaves the account's Changed event when it closes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>Окно настроек: категории слева, содержимое справа.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Shared settings object, edited in place. Most setters only change memory; the data reaches
    /// disk through App.SaveSettings on close and in the few handlers that call it directly.
    /// </summary>
    private readonly SellelixSettings _s;
    private readonly Library _library;
    private readonly PasswordVault _vault;
    /// <summary>
    /// Kept as a factory, never called in this class: it is handed on, uncalled, to
    /// ExtensionsWindow and Dialogs.ClearBrowsingData.
    /// </summary>
    private readonly Func<Microsoft.Web.WebView2.Core.CoreWebView2Profile> _profile;
    /// <summary>
    /// Supplies the Login, Sync and Logout delegates that the account panel's buttons call.
    /// </summary>
    private readonly AccountActions _actions;

    /// <summary>
    /// Used only as the click handler of the "Адрес LANLAVEX…" row; this window never calls it
    /// anywhere else.
    /// </summary>
    readonly System.Action _lanlavex;
    /// <summary>
    /// Awaited by UpdateClick; the string it returns becomes the status text as it is.
    /// </summary>
    readonly Func<Task<string>> _checkUpdate;

    /// <summary>
    /// Container that BuildAccount clears and refills. It is a field so the account section can be
    /// redrawn in place without rebuilding the category panel that holds it.
    /// </summary>
    private readonly StackPanel _account = new();

    /// <summary>
    /// Row of search-engine buttons. It is placed in the general panel once, and BuildEngines
    /// replaces only its children.
    /// </summary>
    private readonly StackPanel _engineRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// One status line docked under the content for every panel. A message written from one
    /// category stays visible after switching to another.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = Brush("DimBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(24, 8, 28, 12) };
    /// <summary>
    /// Navigation button and panel pairs in the order AddCategory was called; a pair's position
    /// here is the index that SelectCategory takes.
    /// </summary>
    private readonly List<(Button Nav, FrameworkElement Panel)> _categories = new();
    /// <summary>
    /// Hosts exactly one category panel at a time; SelectCategory swaps its Content.
    /// </summary>
    private readonly ScrollViewer _contentScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Display name and query-prefix pairs. The current engine is found by exact string equality
    /// between SearchUrl and a prefix here, so a SearchUrl that matches none highlights no button.
    /// </summary>
    internal static readonly (string Name, string Url)[] Engines =
    {
        ("Яндекс", "https://yandex.ru/search/?text="),
        ("Google", "https://www.google.com/search?q="),
        ("DuckDuckGo", "https://duckduckgo.com/?q="),
        ("Bing", "https://www.bing.com/search?q="),
    };

    /// <summary>
    /// Looks up a brush in the application resources at call time. The value is assigned directly
    /// rather than as a dynamic reference, so later changes to that resource do not recolour
    /// controls already built.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
    /// <summary>
    /// Same lookup for styles. FindResource throws if the key is absent, so every key used here
    /// must exist in the application resources.
    /// </summary>
    private static System.Windows.Style St(string key) => (System.Windows.Style)Application.Current.FindResource(key);

    /// <summary>
    /// Builds the whole window eagerly. The fields are assigned first because the Populate methods
    /// called further down read _s, _vault, _profile, _lanlavex and _actions.
    /// </summary>
    public SettingsWindow(Window owner, SellelixSettings settings, Library library, PasswordVault vault,
                          Func<Microsoft.Web.WebView2.Core.CoreWebView2Profile> profile, Action lanlavex,
                          Func<Task<string>> checkUpdate, AccountActions actions)
    {
        _actions = actions; _checkUpdate = checkUpdate; _s = settings; _library = library; _vault = vault;
        _profile = profile; _lanlavex = lanlavex;
        Title = "Настройки SELLELIX"; Owner = owner;
        // The minimum width keeps the 220-pixel navigation column plus a usable content column
        // visible.
        Width = 780; Height = 620; MinWidth = 680; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brush("BgBrush"); Foreground = Brush("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = 13;
        // The native handle exists only once the window source is created, so the title bar call
        // waits for SourceInitialized. Before that, WindowInteropHelper.Handle would be zero.
        SourceInitialized += (_, _) => Core.Native.DarkTitleBar(new System.Windows.Interop.WindowInteropHelper(this).Handle);

        Grid layout = new();
        // The navigation column has a fixed width; the content column takes all the remaining
        // width.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Левая колонка: заголовок и категории
        Border nav = new()
        {
            Background = Brush("ToolbarBrush"),
            BorderBrush = Brush("LineBrush"),
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 0),
            Padding = new System.Windows.Thickness(0, 16, 0, 16),
        };
        StackPanel navStack = new();
        StackPanel header = new() { Margin = new System.Windows.Thickness(18, 4, 18, 18) };
        header.Children.Add(new TextBlock { Text = "Настройки", FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"), FontSize = 20, FontWeight = FontWeights.Bold });
        // The version shown comes from App.Version, read once when the window is built.
        header.Children.Add(new TextBlock { Text = "SELLELIX " + App.Version, Foreground = Brush("DimBrush"), FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 0, 0) });
        navStack.Children.Add(header);
        StackPanel navList = new();
        navStack.Children.Add(navList);
        nav.Child = navStack;
        Grid.SetColumn(nav, 0);
        layout.Children.Add(nav);

        // Правая колонка: прокручиваемое содержимое и под ним строка состояния, общая для всех панелей
        DockPanel right = new();
        // The status line must be docked Bottom and added before the scroll viewer. DockPanel
        // gives the last child the remaining space, so reversing the order would let the status
        // line fill the column.
        DockPanel.SetDock(_status, Dock.Bottom);
        right.Children.Add(_status);
        right.Children.Add(_contentScroll);
        Grid.SetColumn(right, 1);
        layout.Children.Add(right);

        // Панели категорий
        var p1 = CreatePanel("Основные"); PopulateGeneral(p1);
        var p2 = CreatePanel("Внешний вид"); PopulateAppearance(p2);
        var p3 = CreatePanel("Производительность"); PopulatePerformance(p3);
        var p4 = CreatePanel("Игры и оверлей"); PopulateGaming(p4);
        var p5 = CreatePanel("Конфиденциальность и защита"); PopulatePrivacy(p5);
        var p6 = CreatePanel("Аккаунт LANLAVEX"); PopulateAccount(p6);
        var p7 = CreatePanel("О программе и обновления"); PopulateAbout(p7);

        // The order of these calls sets the category indexes: "Основные" is 0 and "О программе" is
        // 6. The button texts are independent of the panel headings.
        AddCategory(navList, "⚙️  Основные", p1);
        AddCategory(navList, "🎨  Внешний вид", p2);
        AddCategory(navList, "⚡  Производительность", p3);
        AddCategory(navList, "🎮  Игры и оверлей", p4);
        AddCategory(navList, "🛡️  Защита и приватность", p5);
        AddCategory(navList, "👤  Аккаунт LANLAVEX", p6);
        AddCategory(navList, "ℹ️  О программе", p7);
        // Without this the content area stays empty and no button is highlighted until the user
        // clicks one.
        SelectCategory(0);

        // A handler on the singleton's event keeps this window reachable from it, which is why the
        // Closed handler below removes it.
        LanlavexAccount.Instance.Changed += OnAccountChanged;
        Closed += (_, _) =>
        {
            LanlavexAccount.Instance.Changed -= OnAccountChanged;
            // Saves on close so that toggles which only change memory are kept.
            App.SaveSettings();
        };
        Content = layout;
    }

    /// <summary>Иконка и заголовок категории в левой колонке; клик переключает правую панель.</summary>
    private void AddCategory(System.Windows.Controls.Panel container, string title, FrameworkElement panel)
    {
        // The index is read before the pair is appended at the end of this method, so the first
        // button captures 0, the second 1, and each matches its slot in _categories.
        int idx = _categories.Count;
        Button b = new()
        {
            Content = title,
            Style = St("PillButton"),
            Height = 36,
            Padding = new System.Windows.Thickness(14, 0, 14, 0),
            Margin = new System.Windows.Thickness(10, 2, 10, 2),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Background = System.Windows.Media.Brushes.Transparent,
            FontSize = 13,
        };
        // Each button captures its own idx value, so a click always selects the pair this call
        // added.
        b.Click += (_, _) => SelectCategory(idx);
        container.Children.Add(b);
        _categories.Add((b, panel));
    }

    /// <summary>
    /// Restyles every button on each call and shows the panel at index. An index outside the list
    /// un-highlights all buttons but leaves the current panel displayed.
    /// </summary>
    private void SelectCategory(int index)
    {
        for (int i = 0; i < _categories.Count; i++)
        {
            bool sel = i == index;
            var (nav, panel) = _categories[i];
            nav.Background = sel ? Brush("RaisedBrush") : System.Windows.Media.Brushes.Transparent;
            nav.Foreground = sel ? Brush("GoldBrush") : Brush("TextBrush");
            nav.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
            if (sel)
            {
                _contentScroll.Content = panel;
                // Without resetting, a newly shown panel would keep the vertical offset the
                // previous panel was scrolled to.
                _contentScroll.ScrollToTop();
            }
        }
    }

    /// <summary>
    /// Returns a padded StackPanel whose first child is the large heading; the Populate methods
    /// append their rows under it.
    /// </summary>
    private System.Windows.Controls.StackPanel CreatePanel(string title)
    {
        StackPanel p = new() { Margin = new System.Windows.Thickness(24, 20, 28, 24) };
        p.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
        });
        return p;
    }

    /// <summary>Основное</summary>
    private void PopulateGeneral(System.Windows.Controls.StackPanel p)
    {
        // The engine row is inserted at this position once, and BuildEngines fills it right after.
        // Later rebuilds keep it in the same place in the panel.
        Section(p, "Поиск");
        p.Children.Add(_engineRow);
        BuildEngines();

        Section(p, "Браузер по умолчанию");
        ButtonRow(p, "Сделать браузером по умолчанию", "Откроется окно Windows, где нужно выбрать SELLELIX для http и https.",
            SystemIntegration.MakeDefaultBrowser);

        Section(p, "Работа в фоне");
        Toggle(p, "Крестик прячет в трей", "Закрытое окно почти не тратит ресурсов. Выйти можно из меню логотипа или значка в трее.",
            () => _s.CloseToTray, v => _s.CloseToTray = v);
        // The getter and setter here are SystemIntegration methods, so this toggle shows the
        // system autostart state when built, not a value from the settings object.
        Toggle(p, "Запускать вместе с Windows", "SELLELIX стартует в трее без окна, горячая клавиша Alt+E работает сразу.",
            SystemIntegration.IsAutoStart, SystemIntegration.SetAutoStart);
        Toggle(p, "Предупреждать при закрытии нескольких вкладок", "Показывать диалог подтверждения перед закрытием, чтобы случайно не закрыть нужные сайты.",
            () => _s.WarnOnCloseMultipleTabs, v => _s.WarnOnCloseMultipleTabs = v);

        Section(p, "Ввод и перевод");
        Toggle(p, "Автоматическая раскладка", "Слова, набранные не в той раскладке («ghbdtn» вместо «привет»), исправляются в полях ввода сами. Клавиша Pause исправляет последнее слово или выделенный текст.",
            () => _s.AutoLayout, v => _s.AutoLayout = v);
        Toggle(p, "Переключать раскладку Windows", "После исправления слова SELLELIX переключает раскладку на нужную, чтобы дальше можно было печатать как обычно.",
            () => _s.AutoLayoutSwitch, v => _s.AutoLayoutSwitch = v);
        Toggle(p, "Предлагать перевод страниц", "Если страница не на русском, наверху появится предложение перевести. Для перевода текст страницы отправляется в Google Translate.",
            () => _s.OfferTranslate, v => _s.OfferTranslate = v);

        Section(p, "Импорт");
        // ImportClick looks for source browsers only when clicked, so browsers installed while the
        // window is open are still found.
        ButtonRow(p, "Импорт из другого браузера…", "Закладки и история из Chrome, Edge, Яндекса и Opera. Пароли перенесите через CSV в разделе паролей другого браузера.", ImportClick);
    }

    /// <summary>Внешний вид</summary>
    private void PopulateAppearance(System.Windows.Controls.StackPanel p)
    {
        Section(p, "Пространства и вкладки");
        // Unlike most toggles, this one saves at once and asks the owner to redraw its tabs. The
        // `as` cast means nothing is refreshed if the owner is not a MainWindow.
        Toggle(p, "Закреплённые вкладки во всех пространствах", "Выключено: у каждого пространства свои закреплённые вкладки. Включено: закреплённые видны в любом пространстве.",
            () => _s.PinsShared, v => { _s.PinsShared = v; App.SaveSettings(); (Owner as MainWindow)?.RefreshTabsView(); });

        Section(p, "Боковые сервисы и расширения");
        // The extensions window gets a callback that opens a URL in a new tab of the owner. It is
        // shown modally over this window.
        ButtonRow(p, "Расширения…", "Расширения Chrome и Opera: установка из магазина по ссылке, из файла .crx или папки.",
            () => new ExtensionsWindow(this, _profile, url => (Owner as MainWindow)?.OpenInNewTab(url)).ShowDialog());
        ButtonRow(p, "Адрес LANLAVEX…", "Что открывается в боковой панели «LANLAVEX».", _lanlavex);

        Section(p, "Трансляция (Google Cast)");
        // The "Сейчас" value in the hint is captured when the panel is built; each click reports
        // the new quality in the status line instead.
        ButtonRow(p, "Качество трансляции…", "Сейчас: " + _s.CastQuality + ". Разрешение видео при трансляции на телевизор.", () =>
        {
            // Cycles Auto → 720p → 1080p → Auto. Any other stored value, "1080p" included, maps to
            // "Auto"; for example "480p" becomes "Auto".
            string next = _s.CastQuality switch { "Auto" => "720p", "720p" => "1080p", _ => "Auto" };
            _s.CastQuality = next; _status.Text = "Качество трансляции установлено: " + next + ".";
        });
        Toggle(p, "Передавать звук на телевизор", "При трансляции вкладки или экрана звук передаётся на телевизор или приставку.",
            () => _s.CastAudio, v => _s.CastAudio = v);
        Toggle(p, "Запоминать последнее устройство", "При следующем открытии окна трансляции выбранный телевизор подставится автоматически.",
            () => _s.RememberCastDevice, v => { _s.RememberCastDevice = v; if (!v) _s.LastCastDeviceId = ""; });
    }

    /// <summary>Производительность</summary>
    private void PopulatePerformance(System.Windows.Controls.StackPanel p)
    {
        Section(p, "Умное управление вкладками");
        Toggle(p, "Умное управление вкладками", "Вкладки замедляются, засыпают и выгружаются по ценности: закреплённые, со звуком, с введённым текстом и открытые недавно живут дольше.",
            () => _s.SmartTabs, v => _s.SmartTabs = v);
        // The minutes in the hint are fixed at build time; AskMinutes accepts 1 to 240 inclusive
        // and reports the result in the status line.
        ButtonRow(p, "Сон вкладки через…", $"Сейчас {_s.SleepAfterMinutes} мин. Вкладка без внимания замораживается и просыпается мгновенно.", () =>
        {
            AskMinutes("Сон вкладки", "Через сколько минут простоя вкладка засыпает:", _s.SleepAfterMinutes, 1, 240,
                v => _s.SleepAfterMinutes = v);
        });
        ButtonRow(p, "Выгрузка вкладки через…", $"Сейчас {_s.DiscardAfterMinutes} мин. Страница уничтожается и освобождает память, адрес и прокрутка остаются.", () =>
        {
            // Accepted range is 2 to 1440 minutes inclusive; 1 or 1441 gets the range message and
            // changes nothing.
            AskMinutes("Выгрузка вкладки", "Через сколько минут простоя вкладка выгружается:", _s.DiscardAfterMinutes, 2, 1440,
                v => _s.DiscardAfterMinutes = v);
        });
        ButtonRow(p, "Тёплых вкладок…", $"Сейчас {_s.MaxWarmTabs}. Столько недавних фоновых вкладок остаются готовыми к мгновенному переключению, остальные засыпают раньше.", () =>
        {
            // AskMinutes is reused here for a count of tabs, not minutes; the accepted range is 1
            // to 30.
            AskMinutes("Тёплые вкладки", "Сколько недавних вкладок держать готовыми:", _s.MaxWarmTabs, 1, 30,
                v => _s.MaxWarmTabs = v);
        });
        Toggle(p, "Закреплённые вкладки не выгружать", "По умолчанию у закреплённых те же правила, но сроки втрое длиннее.",
            () => _s.PinnedNeverDiscard, v => _s.PinnedNeverDiscard = v);

        Toggle(p, "Диагностика памяти", "Подробный журнал памяти по процессам и событий вкладок в файле diag.log.",
            () => _s.Diagnostics, v => _s.Diagnostics = v);
        // 0 is the stored value meaning an automatic limit; the hint text is chosen from that
        // value once, when the panel is built.
        ButtonRow(p, "Лимит памяти вкладок…",
            _s.TabBudgetMb > 0
                ? $"Сейчас {_s.TabBudgetMb} МБ. Выше лимита давние фоновые вкладки выгружаются, по клику они загрузятся заново."
                : "Сейчас выбирается автоматически по объёму ОЗУ.", () =>
            {
                string r = Dialogs.Ask(this, "Лимит памяти вкладок",
                    "Сколько мегабайт могут занимать все вкладки (0 — автоматически):", _s.TabBudgetMb.ToString());
                // A null answer leaves both the setting and the status line untouched.
                if (r == null) return;
                // The input is trimmed and any non-negative integer is accepted: " 1500 " stores
                // 1500, while "-5" or "1,5 ГБ" shows the hint and stores nothing.
                if (!int.TryParse(r.Trim(), out int mb) || mb < 0) { _status.Text = "Нужно число мегабайт, например 1500."; return; }
                _s.TabBudgetMb = mb;
                _status.Text = mb == 0 ? "Лимит выбирается автоматически." : $"Лимит памяти вкладок: {mb} МБ.";
            });

        Section(p, "Дисковый кэш");
        ButtonRow(p, "Дисковый кэш…",
            $"Сейчас {_s.DiskCacheMb} МБ. Сайты и картинки читаются с диска, а не из сети: страницы открываются быстрее.",
            () =>
            {
                string r = Dialogs.Ask(this, "Дисковый кэш", "Размер кэша на диске, МБ:", _s.DiskCacheMb.ToString());
                if (r == null) return;
                // Bounds are inclusive: 100 and 20000 are accepted, 99 and 20001 are rejected with
                // the range message.
                if (!int.TryParse(r.Trim(), out int mb) || mb < 100 || mb > 20000) { _status.Text = "Размер от 100 до 20000 МБ."; return; }
                _s.DiskCacheMb = mb;
                // Only the setting changes here; the status line says a restart is needed for the
                // new size to be used.
                _status.Text = $"Дисковый кэш: {mb} МБ. Перезапустите SELLELIX.";
            });
        ButtonRow(p, "Папка кэша…",
            string.IsNullOrWhiteSpace(_s.CacheDir)
                ? "Кэш лежит в профиле SELLELIX. Можно перенести на быстрый SSD."
                : "Сейчас: " + _s.CacheDir + ". Пустое значение вернёт папку по умолчанию.", () =>
            {
                // The WinForms dialog is disposed when the handler ends, whatever button closed
                // it.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Папка для кэша SELLELIX (отмена — вернуть по умолчанию)" };
                // Cancelling the folder dialog is the way back to the default: it stores an empty
                // string, and a chosen folder gets an SELLELIX-cache subfolder appended, e.g. D:\Fast
                // → D:\Fast\SELLELIX-cache.
                _s.CacheDir = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? System.IO.Path.Combine(dlg.SelectedPath, "SELLELIX-cache")
                    : "";
                _status.Text = "Папка кэша изменена. Перезапустите SELLELIX.";
            });
    }

    /// <summary>Игры и оверлей</summary>
    private void PopulateGaming(System.Windows.Controls.StackPanel p)
    {
        // The toggles in this panel only flip settings flags; nothing in this window applies them
        // to running processes.
        Section(p, "Оптимизация в играх");
        Toggle(p, "Понижать приоритет процессов браузера в игре", "Во время игры процессы SELLELIX получают пониженный приоритет CPU, отдавая ресурсы игре.",
            () => _s.GamePriority, v => _s.GamePriority = v);
        Toggle(p, "Режим эффективности Windows 11 (EcoQoS)", "Использование энергоэффективных ядер для фоновых процессов браузера.",
            () => _s.EfficiencyMode, v => _s.EfficiencyMode = v);
        Toggle(p, "Приостанавливать загрузки в игре", "Загрузки ставятся на паузу, пока идёт игра, чтобы не повышать сетевой пинг.",
            () => _s.HoldDownloadsInGame, v => _s.HoldDownloadsInGame = v);
        Toggle(p, "Усыплять вкладки при свёрнутом браузере", "Свёрнутый браузер усыпляет всё, кроме вкладок со звуком.",
            () => _s.SleepWhenMinimized, v => _s.SleepWhenMinimized = v);

        Section(p, "Игровой оверлей");
        // Plain explanatory text with no control behind it.
        p.Children.Add(new TextBlock
        {
            Text = "Нажмите Alt+E в любой запущенной игре, чтобы открыть компактный оверлей SELLELIX поверх игры: гайды, карты и стримы всегда под рукой.",
            Foreground = Brush("MutedBrush"), FontSize = 12.5, LineHeight = 18, TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 8),
        });
    }

    /// <summary>Конфиденциальность и защита</summary>
    private void PopulatePrivacy(System.Windows.Controls.StackPanel p)
    {
        Section(p, "Блокировка рекламы и трекеров");
        // The domain count in the hint is AdBlock.Count read when the panel is built.
        Toggle(p, "Блокировать рекламу и трекеры", $"Списки EasyList и EasyPrivacy обновляются раз в неделю, в базе {AdBlock.Count} доменов. Изменение вступит в силу после перезапуска.",
            () => _s.BlockAds, v => _s.BlockAds = v);

        Section(p, "Очистка данных");
        ButtonRow(p, "Очистить данные браузера…", "Удалить историю посещений, файлы cookie, кэш и данные сайтов за выбранный период.",
            () => Dialogs.ClearBrowsingData(this, _library, _profile, _vault));

        Section(p, "Пароли");
        Toggle(p, "Менеджер паролей SELLELIX", "SELLELIX предлагает сохранить пароль после входа и подставляет его при следующем визите.",
            () => _s.SavePasswords, v => _s.SavePasswords = v);
        // The saved-password count in the hint is read at build time and is not refreshed after
        // the passwords window closes.
        ButtonRow(p, "Сохранённые пароли…", $"Список, поиск, показать, скопировать, удалить, импорт и экспорт CSV. Сейчас сохранено: {_vault.Items.Count}.",
            () => new PasswordsWindow(this, _vault).ShowDialog());
            
        Section(p, "Сертификаты");
        Toggle(p, "Доверять сертификатам Минцифры", "Сайты Госуслуг, банков и других российских сервисов открываются без ошибки. Корневой сертификат вшит в SELLELIX.",
            () => _s.TrustRussianCa, v => _s.TrustRussianCa = v);
    }

    /// <summary>Аккаунт LANLAVEX</summary>
    private void PopulateAccount(System.Windows.Controls.StackPanel p)
    {
        // The same _account container stays in this panel for the window's lifetime; only its
        // children are rebuilt.
        p.Children.Add(_account);
        BuildAccount();
    }

    /// <summary>О программе и обновления</summary>
    private void PopulateAbout(System.Windows.Controls.StackPanel p)
    {
        Section(p, "Обновления");
        Toggle(p, "Обновляться при запуске", "SELLELIX сама находит новую версию, скачивает её и перезапускается.",
            () => _s.AutoUpdate, v => _s.AutoUpdate = v);
        // The hint depends on whether UpdateUrl is blank, but the button is wired to UpdateClick
        // in both cases.
        ButtonRow(p, "Проверить обновления", string.IsNullOrWhiteSpace(_s.UpdateUrl) ? "Источник обновлений пока не подключён (UpdateUrl в файле настроек)." : "Проверка идёт при каждом запуске.", UpdateClick);

        Section(p, "Данные и резервные копии");
        ButtonRow(p, "Сохранить резервную копию…", "Настройки, закладки, история, пространства и вкладки в один файл.", BackupClick);
        ButtonRow(p, "Восстановить из копии…", "После восстановления SELLELIX нужно запустить заново.", RestoreClick);
        ButtonRow(p, "Открыть файл настроек", "Тонкие настройки: сайты на новой вкладке, игры, боковые панели.", () =>
        {
            // Saving first makes the file on disk match the settings as edited in this window
            // before the editor opens it.
            App.SaveSettings();
            // The path is quoted so a settings path with spaces reaches the editor as one
            // argument; any failure to start the process is ignored.
            try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + AppPaths.SettingsFile + "\"") { UseShellExecute = true }); } catch { }
        });
        // Checked once at build time; the install section appears only when
        // SystemIntegration.IsInstalled is false.
        if (!SystemIntegration.IsInstalled)
        {
            Section(p, "Установка");
            ButtonRow(p, "Установить SELLELIX на этот компьютер", "Копия в папке программ, ярлыки на рабочем столе и в меню «Пуск».", () =>
            {
                // Installs without launching the copy, then shuts this instance down.
                SystemIntegration.InstallSelf(launch: false);
                Application.Current.Shutdown();
            });
        }
    }

    // ---- строительные блоки ---------------------------------------------
    private static void Section(System.Windows.Controls.Panel p, string text)
        => p.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("GoldBrush"),
            Margin = new System.Windows.Thickness(0, 20, 0, 8),
        });

    /// <summary>
    /// The getter runs once to set the initial state, and the setter runs on each click with the
    /// new state. Click fires only on user interaction, so the initial IsChecked value never
    /// reaches set.
    /// </summary>
    private static void Toggle(System.Windows.Controls.Panel p, string title, string hint, Func<bool> get, Action<bool> set)
    {
        var caption = new StackPanel();
        caption.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, Foreground = Brush("TextBrush") });
        caption.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Brush("DimBrush"), TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 0) });

        var box = new CheckBox
        {
            Style = St("Switch"),
            Content = caption,
            Foreground = Brush("TextBrush"),
            IsChecked = get(),
            Padding = new System.Windows.Thickness(0),
            Margin = new System.Windows.Thickness(0, 8, 0, 8),
        };
        // IsChecked == true maps both false and a null third state to false.
        box.Click += (_, _) => set(box.IsChecked == true);
        p.Children.Add(box);
    }

    /// <summary>
    /// A local Height of NaN overrides any fixed height from the style, so the button grows with a
    /// wrapped hint while MinHeight keeps it at least 44 tall.
    /// </summary>
    private static void ButtonRow(System.Windows.Controls.Panel p, string title, string hint, Action click)
    {
        var caption = new StackPanel();
        caption.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium });
        caption.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = Brush("DimBrush"), TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 0) });
        var b = new Button
        {
            Style = St("PillButton"),
            Content = caption,
            Height = double.NaN,
            MinHeight = 44,
            Padding = new System.Windows.Thickness(14, 8, 14, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 3, 0, 3),
            BorderBrush = Brush("Line2Brush"),
        };
        // Async lambdas passed as the Action run as async void; the click returns at their first
        // await.
        b.Click += (_, _) => click();
        p.Children.Add(b);
    }

    // ---- выбор поисковика ------------------------------------------------
    private void BuildEngines()
    {
        // Every button is recreated so the gold style and bold weight move to the engine whose
        // prefix now equals SearchUrl.
        _engineRow.Children.Clear();
        foreach (var (name, url) in Engines)
        {
            bool current = _s.SearchUrl == url;
            Button b = new()
            {
                Content = name,
                Style = St(current ? "GoldButton" : "PillButton"),
                Height = 32,
                Padding = new System.Windows.Thickness(14, 0, 14, 0),
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                FontWeight = current ? FontWeights.Bold : FontWeights.Medium,
            };
            var target = url;
            // Stores this engine's prefix and redraws the row, which moves the highlight to the
            // clicked button.
            b.Click += (_, _) => { _s.SearchUrl = target; BuildEngines(); };
            _engineRow.Children.Add(b);
        }
    }

    // ---- импорт ------------------------------------------------------------
    private void ImportClick()
    {
        // An empty result only writes a message to the status line; no menu opens.
        var sources = Importer.Find();
        if (sources.Count == 0) { _status.Text = "Не нашёл браузеров, из которых можно импортировать."; return; }
        ContextMenu m = new();
        foreach (var s in sources)
        {
            var item = new MenuItem { Header = s.Name };
            // Each menu item captures its own source, so a click imports from the browser shown in
            // that item.
            Importer.Source src = s;
            item.Click += (_, _) =>
            {
                // Import returns how many bookmarks and history entries it added. Bookmarks are
                // saved to disk right after; nothing here saves history explicitly.
                var (bm, hi) = Importer.Import(src, _library);
                _library.SaveBookmarks();
                _status.Text = $"Из {src.Name} добавлено закладок: {bm}, записей истории: {hi}.";
            };
            m.Items.Add(item);
        }
        // The menu is opened directly, with no control it belongs to.
        m.IsOpen = true;
    }

    // ---- данные ------------------------------------------------------------
    private void BackupClick()
    {
        // The default file name includes the current date in year-month-day form, so backups made
        // on different days do not share a name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"SELLELIX-backup-{DateTime.Now:yyyy-MM-dd}.zip",
            Filter = "Копия SELLELIX (*.zip)|*.zip",
        };
        // ShowDialog returns a nullable bool; anything other than true is treated as a cancel.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Settings are written first so the archive contains the current in-memory values, not
            // the last saved ones.
            App.SaveSettings();
            SystemIntegration.Backup(dlg.FileName);
            _status.Text = "Резервная копия сохранена.";
        }
        catch (Exception ex) { _status.Text = "Не удалось сохранить копию: " + ex.Message; }
    }

    /// <summary>
    /// Restores from the chosen archive, then shuts the app down. Any exception from the first
    /// restore leaves the app running and reports the message in the status line.
    /// </summary>
    private void RestoreClick()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Копия SELLELIX (*.zip)|*.zip" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            SystemIntegration.Restore(dlg.FileName);
            MessageBox.Show(this, "Данные восстановлены. SELLELIX закроется, запустите её снова.", "SELLELIX", MessageBoxButton.OK, MessageBoxImage.Information);
            // The windows save settings, session and history as they close, so the files are restored again on exit.
            Application.Current.Exit += (_, _) => SystemIntegration.Restore(dlg.FileName);
            Application.Current.Shutdown();
        }
        catch (Exception ex) { _status.Text = "Не удалось восстановить: " + ex.Message; }
    }
    /// <summary>
    /// BeginInvoke queues the rebuild on this window's UI thread and returns at once, so it works
    /// whatever thread raised Changed and never rebuilds inside the raiser's call.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(BuildAccount);

    /// <summary>
    /// Clears the account container and builds one of two layouts from the singleton's current
    /// state: a single sign-in button, or the profile header with sync toggles and actions.
    /// </summary>
    private void BuildAccount()
    {
        _account.Children.Clear();
        var c = LanlavexAccount.Instance;

        // When signed out, only the sign-in button is added and the method returns early.
        if (!c.SignedIn)
        {
            var logo = new Border
            {
                Width = 44, Height = 44, CornerRadius = new System.Windows.CornerRadius(22), ClipToBounds = true,
                Margin = new System.Windows.Thickness(0, 0, 12, 0),
                Child = new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/lanlavex.png")),
                    Stretch = Stretch.UniformToFill,
                },
            };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = "Войти через LANLAVEX", FontWeight = FontWeights.SemiBold, FontSize = 14 });
            text.Children.Add(new TextBlock
            {
                Text = "Вкладки, закладки и пространства появятся на всех ваших устройствах. Данные шифруются на устройстве, LANLAVEX не видит их содержимого.",
                FontSize = 12, Foreground = Brush("DimBrush"), TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            });
            var caption = new DockPanel();
            DockPanel.SetDock(logo, Dock.Left);
            caption.Children.Add(logo);
            caption.Children.Add(text);

            var b = new Button
            {
                Style = St("PillButton"), Content = caption, Height = double.NaN, MinHeight = 64,
                Padding = new System.Windows.Thickness(12, 10, 14, 10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderBrush = Brush("Line2Brush"),
            };
            // The Login delegate is read into a local before Close(), then the window closes and
            // login starts without being awaited, so the window does not wait on it.
            b.Click += (_, _) => { var login = _actions.Login; Close(); _ = login(); };
            _account.Children.Add(b);
            return;
        }

        // The signed-in branch assumes User is set whenever SignedIn is true.
        var u = c.User!;
        var head = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        // A circle of radius 22 centred at (22, 22) exactly fits the 44×44 avatar; both the border
        // and the image are clipped to it.
        var geom = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(22, 22), 22, 22);
        var avatar = new Border
        {
            Width = 44, Height = 44, CornerRadius = new System.Windows.CornerRadius(22), ClipToBounds = true,
            Background = Brush("RaisedBrush"),
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
            Clip = geom,
        };
        var avatarImg = new Image { Stretch = Stretch.UniformToFill, Clip = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(22, 22), 22, 22) };
        // An avatar URL that fails to parse or load is ignored, leaving the empty circle on the
        // RaisedBrush background.
        try
        {
            if (!string.IsNullOrEmpty(u.AvatarUrl))
                avatarImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(u.AvatarUrl));
        }
        catch { }
        avatar.Child = avatarImg;
        DockPanel.SetDock(avatar, Dock.Left);
        head.Children.Add(avatar);

        var ident = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        ident.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(u.Nickname) ? u.Login : u.Nickname,
            FontWeight = FontWeights.SemiBold, FontSize = 14,
        });
        ident.Children.Add(new TextBlock
        {
            Text = (u.Login.Length > 0 ? "@" + u.Login + "  ·  " : "") +
                   (_s.LastSync == DateTime.MinValue ? "ещё не синхронизировано" : "синхронизировано " + Ago(_s.LastSync)),
            FontSize = 12, Foreground = Brush("DimBrush"),
        });
        head.Children.Add(ident);
        _account.Children.Add(head);

        // The sync toggles only write settings; the master switch does not disable the other
        // toggles in the UI.
        Toggle(_account, "Синхронизировать", "Общий выключатель. Пока выключен, данные не уходят и не приходят.", () => _s.SyncEnabled, v => _s.SyncEnabled = v);
        Toggle(_account, "Открытые вкладки", "Список для раздела «Вкладки с других устройств». Чужие вкладки сами не открываются.", () => _s.SyncTabs, v => _s.SyncTabs = v);
        Toggle(_account, "Закреплённые вкладки",  "Закрепляются на всех устройствах.", () => _s.SyncPinned, v => _s.SyncPinned = v);
        Toggle(_account, "Закладки", "", () => _s.SyncBookmarks, v => _s.SyncBookmarks = v);
        Toggle(_account, "Пространства", "Название и значок.", () => _s.SyncSpaces, v => _s.SyncSpaces = v);
        Toggle(_account, "Страницы для игр", "Вкладки оверлея для каждой игры.", () => _s.SyncGames, v => _s.SyncGames = v);
        Toggle(_account, "Пароли", "Уходят зашифрованными ключом аккаунта. По умолчанию выключено.", () => _s.SyncPasswords, v => _s.SyncPasswords = v);

        // The "Синхронизирую…" text shows until Sync completes, then is replaced by the string
        // Sync returns. The rebuild afterwards refreshes the last-sync line.
        ButtonRow(_account, "Синхронизировать сейчас", "Забрать изменения с других устройств и отправить свои.", async () =>
        {
            _status.Text = "Синхронизирую…";
            _status.Text = await _actions.Sync(false);
            BuildAccount();
        });
        // KeyMismatch is read when the panel is built, so the reset button appears or disappears
        // only on the next rebuild.
        if (SyncService.KeyMismatch)
            ButtonRow(_account, "Начать синхронизацию заново", "Ключ аккаунта изменился, старые данные не расшифровать. Они будут заменены данными этого устройства.", async () =>
            {
                // Nothing is sent unless the user confirms; Sync is then called with true instead
                // of the false used by the normal sync button.
                if (!Dialogs.Confirm(this, "Начать заново", "Данные синхронизации на сервере будут заменены данными этого устройства. Продолжить?", "Да", "Отмена")) return;
                _status.Text = await _actions.Sync(true);
                BuildAccount();
            });
        // This handler does not call BuildAccount itself; the status line reports the sign-out
        // once Logout completes.
        ButtonRow(_account, "Выйти", "Доступ SELLELIX к аккаунту отзывается, ключ синхронизации стирается с этого устройства. Данные браузера остаются.", async () =>
        {
            await _actions.Logout();
            _status.Text = "Вы вышли из LANLAVEX.";
        });
    }
    /// <summary>
    /// Buckets the age by truncation. For example, 90 seconds gives "1 мин назад" and 3.5 hours
    /// gives "3 ч назад". A day or more gives the date and time in the current culture. A time in
    /// the future gives "только что", because its negative span is under one minute.
    /// </summary>
    private static string Ago(DateTime t)
    {
        TimeSpan d = DateTime.Now - t;
        if (d.TotalMinutes < 1) return "только что";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} мин назад";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours} ч назад";
        return t.ToString("d MMM, HH:mm");
    }

    /// <summary>
    /// Shared bounded-integer prompt with inclusive limits. A null answer cancels silently, and
    /// out-of-range or non-numeric input reports the range. A valid value is passed to set, which
    /// changes memory only until the next save.
    /// </summary>
    private void AskMinutes(string title, string prompt, int current, int min, int max, Action<int> set)
    {
        string r = Dialogs.Ask(this, title, prompt, current.ToString());
        if (r == null) return;
        if (!int.TryParse(r.Trim(), out int v) || v < min || v > max)
        {
            _status.Text = $"Нужно число от {min} до {max}.";
            return;
        }
        set(v);
        _status.Text = "Сохранено.";
    }

    /// <summary>
    /// Declared async void so it can be passed as a ButtonRow Action. The status shows "Проверяю…"
    /// until the delegate's result replaces it.
    /// </summary>
    private async void UpdateClick()
    {
        _status.Text = "Проверяю…";
        _status.Text = await _checkUpdate();
    }
}
