/*
 * Runs the in-game overlay: a full-screen dim window, a tabbed panel at the right edge of the
 * game's screen, and the system monitor badge. ShowAsync creates the windows lazily and loads the
 * tabs for the current game. Saved tabs come from its profile, or else a guide search opens.
 * SyncProfile writes the saved tab URLs back to the profile whenever tabs are hidden, saved,
 * removed or dropped. The badge holds SystemMonitor.Instance through paired Acquire and Release
 * calls, tracked by _monitorOn. The badge can stay up after the overlay hides while it is pinned
 * and a game runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Sellelix.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sellelix.UI;

/// <summary>
/// Оверлей поверх игры: затемнение на весь экран игры и панель со вкладками —
/// отдельные окна без рамки.
/// </summary>
public sealed class OverlayController : ObservableObject, IDisposable
{
    private readonly SellelixSettings _settings;
    private readonly GameDetector _detector;
    /// <summary>
    /// Callbacks from the owner: one opens a URL outside the overlay, and one persists the
    /// settings.
    /// </summary>
    private readonly Action<string> _openInBrowser;
    private readonly Action _saveSettings;

    public ObservableCollection<OverlayPage> Pages { get; } = new();
    public ResourceGovernor Governor { get; }

    public OverlayController(SellelixSettings settings, GameDetector detector, ResourceGovernor governor,
        Action<string> openInBrowser, Action saveSettings)
    {
        _settings = settings;
        _detector = detector;
        Governor = governor;
        _openInBrowser = openInBrowser;
        _saveSettings = saveSettings;
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => UpdateClock();
        // Every property derived from the tab count is re-raised on any change to the collection.
        Pages.CollectionChanged += (_, _) => RaisePagesChanged();
    }
    public SystemMonitor Monitor => SystemMonitor.Instance;

    public Visibility NotGameVisibility => _game is null ? Visibility.Collapsed : Visibility.Visible;
    public bool IsVisible => _panel?.IsVisible == true;

    private string _gameName = "Без игры";
    public string GameName { get => _gameName; private set => Set(ref _gameName, value); }

    private string _sessionText = "";
    public string SessionText { get => _sessionText; private set => Set(ref _sessionText, value); }

    public string HeaderLabel => _game is null ? "Оверлей SELLELIX" : "Сейчас в игре";
    /// <summary>
    /// Russian plural forms by count: 1 gives "вкладка", 3 gives "3 вкладки", 5 gives "5 вкладок".
    /// </summary>
    public string PagesText => Pages.Count switch
    {
        0 => "вкладок пока нет",
        1 => "1 вкладка для этой игры",
        >= 2 and <= 4 => $"{Pages.Count} вкладки для этой игры",
        _ => $"{Pages.Count} вкладок для этой игры",
    };
    public Visibility EmptyVisibility => Pages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The save button appears only for an active tab that is not yet saved, and only while a game
    /// is known.
    /// </summary>
    public Visibility SaveVisibility => Active is { IsSaved: false } && _game is not null ? Visibility.Visible : Visibility.Collapsed;

    public IEnumerable<WebView2> Views => Pages.Where(p => p.View is not null).Select(p => p.View!);

    /// <summary>Показать или спрятать оверлей.</summary>
    public void Toggle(GameInfo? game)
    {
        // ShowAsync is started without awaiting, so Toggle returns at once.
        if (IsVisible) Hide(); else _ = ShowAsync(game);
    }
    /// <summary>
    /// Показывает затемнение и панель над экраном игры и открывает активную вкладку.
    /// </summary>
    public async Task ShowAsync(GameInfo? game)
    {
        EnsureWindows();

        // Tabs are reloaded on the first show or when the process id changes. Showing twice for
        // the same game, or twice with no game, keeps the existing tabs.
        if (!_loaded || game?.ProcessId != _game?.ProcessId) LoadGame(game);

        // EnsureWindows has already run, so both windows exist here. Position relies on this as
        // well.
        _dim!.Show();
        _panel!.Show();
        Position(game?.Window ?? IntPtr.Zero);
        _panel.Activate();
        UpdateClock();
        _clock.Start();
        ShowMonitor(game?.Window ?? IntPtr.Zero);

        OverlayPage? page = Active ?? Pages.FirstOrDefault();
        // With no tabs at all, the search box gets focus instead.
        if (page is not null) await ActivateAsync(page); else _panel.FocusSearch();
    }

    public void Hide()
    {
        if (_panel is null || !_panel.IsVisible) return;
        _clock.Stop();
        HideMonitor();
        // Saved tabs reach the profile before the panel hides. The tab pages are put to sleep
        // rather than disposed, so showing again for the same game reuses them.
        SyncProfile();
        _panel.Hide();
        _dim?.Hide();
        foreach (OverlayPage p in Pages) p.SleepAsync();
        // Focus goes back to the game window after the overlay hides.
        if (_game is not null) Native.SetForegroundWindow(_game.Window);
    }

    /// <summary>Освобождает страницы спрятанного оверлея. Звучащие вкладки не трогаем.</summary>
    public void DiscardViews()
    {
        if (IsVisible) return;
        // Only hidden pages are released. Tabs playing sound keep running. The pages stay in
        // Pages, and Dispose is called on them.
        foreach (OverlayPage p in Pages.Where(p => !p.IsAudible).ToList()) p.Dispose();
    }

    // ── Плашка монитора ──

    private void ShowMonitor(IntPtr gameWindow)
    {
        if (_mon is null)
        {
            _mon = new MonitorWindow(_settings);
            // While the overlay is hidden, the badge goes away if it is unpinned, or if it is
            // pinned with no game running.
            _mon.PinChanged += (_, _) => { if (!IsVisible && (!_mon.IsPinned || _detector.Current is null)) HideMonitor(force: true); };
        }
        if (!_mon.IsVisible) _mon.Show();
        _mon.PlaceFor(gameWindow);
        // _monitorOn makes each Acquire match exactly one Release in HideMonitor.
        if (!_monitorOn) { _monitorOn = true; SystemMonitor.Instance.Acquire(); }
    }
    private void HideMonitor(bool force = false)
    {
        if (_mon is null) return;
        if (!force && _settings.MonitorPinned && _detector.Current is not null) return;  // закреплена, пока идёт игра
        if (_mon.IsVisible) _mon.Hide();
        if (_monitorOn) { _monitorOn = false; SystemMonitor.Instance.Release(); }
    }

    public void GameStarted(GameInfo game)
    {
        if (_settings.MonitorPinned) ShowMonitor(game.Window);
    }
    /// <summary>
    /// The order matters: hide, force the badge away even if pinned, store the saved tabs, then
    /// drop all tabs. Clearing _loaded makes the next ShowAsync load afresh.
    /// </summary>
    public void GameEnded()
    {
        Hide();
        HideMonitor(force: true);
        SyncProfile();
        foreach (OverlayPage p in Pages) p.Dispose();
        Pages.Clear();
        _game = null; _profile = null;
        _loaded = false;
    }

    private MonitorWindow? _mon;
    private nint _gameWindow;
    private bool _monitorOn;

    // ── Окна ──

    private OverlayWindow? _panel;
    private OverlayDim? _dim;

    /// <summary>
    /// Both windows are created together, so the check on _panel covers _dim too.
    /// </summary>
    private void EnsureWindows()
    {
        if (_panel is not null) return;
        _dim = new OverlayDim();
        _dim.DimClicked += (_, _) => Hide();
        _panel = new OverlayWindow(this);
    }

    // ── Игра ──

    private GameInfo? _game;
    private GameProfile? _profile;
    private bool _loaded;
    /// <paramref name="game"/> — игра, на которую показали оверлей.
    private void LoadGame(GameInfo? game)
    {
        SyncProfile();   // вкладки предыдущей игры — в её профиль
        foreach (OverlayPage p in Pages) p.Dispose();
        Pages.Clear();

        _game = game;
        // With no game, _profile stays null and SyncProfile does nothing.
        _profile = game is null ? null : _detector.GetOrCreateProfile(game);
        GameName = game?.Name ?? "Без игры";
        OnPropertyChanged(nameof(HeaderLabel));
        OnPropertyChanged(nameof(NotGameVisibility));

        if (_profile is { Pages.Count: > 0 })
            foreach (string url in _profile.Pages) Pages.Add(Hook(new OverlayPage(url, true)));
        else if (game is not null)
        {
            // Без профиля — поиск гайда по названию игры.
            string q = _settings.SearchUrl + Uri.EscapeDataString(game.Name + " гайд");
            Pages.Add(Hook(new OverlayPage(q, false)));
        }
        _loaded = true;
    }

    /// <summary>
    /// Passes active and saved changes of each tab on to SaveVisibility. Every page added to Pages
    /// goes through here.
    /// </summary>
    private OverlayPage Hook(OverlayPage page)
    {
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(OverlayPage.IsActive) or nameof(OverlayPage.IsSaved))
                OnPropertyChanged(nameof(SaveVisibility));
        };
        return page;
    }

    private OverlayPage? Active => Pages.FirstOrDefault(p => p.IsActive);

    // ── Вкладки ──

    public async Task ActivateAsync(OverlayPage page)
    {
        if (_panel is null) return;
        // The other tabs are switched off before the await. After creation, IsActive is checked
        // again because another tab may have been activated meanwhile.
        foreach (OverlayPage p in Pages.Where(p => p != page)) { p.IsActive = false; p.HideView(); }
        page.IsActive = true;
        await page.EnsureCreatedAsync(_panel.Host);
        if (page.IsActive) page.Show();
    }

    public void Navigate(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return;
        string target = UrlHelper.FromInput(input, _settings.SearchUrl);
        OverlayPage? page = Active;
        if (page is null)
        {
            // With no active tab, the address opens in a new tab instead of replacing one.
            page = Hook(new OverlayPage(target, false));
            Pages.Add(page);
            _ = ActivateAsync(page);
        }
        else page.Navigate(target);
    }

    public void AddBlank()
    {
        // With no game, the query is empty, so the page opens the bare SearchUrl.
        string q = GameName == "Без игры" ? "" : GameName;
        var page = Hook(new OverlayPage(_settings.SearchUrl + Uri.EscapeDataString(q), false));
        Pages.Add(page);
        _ = ActivateAsync(page);
        _panel?.FocusSearch();
    }

    public void SaveActive()
    {
        if (Active is null || _game is null) return;
        Active.IsSaved = true;
        SyncProfile();
        RaisePagesChanged();
    }

    public void Remove(OverlayPage page)
    {
        bool wasActive = page.IsActive;
        Pages.Remove(page);
        page.Dispose();
        SyncProfile();
        // If the removed tab was the active one, the first remaining tab takes its place.
        if (wasActive && Pages.Count > 0) _ = ActivateAsync(Pages[0]);
    }

    public void OpenActiveInBrowser()
    {
        // The URL is read before Hide, and the browser opens it afterwards.
        string? url = Active?.Url;
        Hide();
        if (!string.IsNullOrEmpty(url)) _openInBrowser(url);
    }

    private void SyncProfile()
    {
        if (_profile is null) return;
        var saved = Pages.Where(p => p.IsSaved).Select(p => p.Url).ToList();
        // Same URLs in the same order means nothing changed, so no save happens.
        if (saved.SequenceEqual(_profile.Pages)) return;
        _profile.Pages = saved;
        _saveSettings();
    }

    private System.Windows.Threading.DispatcherTimer _clock;
    private void UpdateClock()
    {
        if (_game is null) { SessionText = "Игра не найдена, обычный режим"; return; }
        var played = DateTime.Now - _game.StartedAt;
        // Examples: 40 seconds gives "Игра только началась", 42 minutes gives "В игре 42 мин", 75
        // minutes gives "В игре 1 ч 15 мин".
        SessionText =
            played.TotalMinutes < 1 ? "Игра только началась"
            : played.TotalHours < 1 ? $"В игре {(int)played.TotalMinutes} мин"
            : $"В игре {(int)played.TotalHours} ч {played.Minutes} мин";
    }

    private void RaisePagesChanged()
    {
        OnPropertyChanged(nameof(PagesText));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(SaveVisibility));
    }

    // ── Размер и «это не игра» ──

    public void ResizeWidth(double dips)
    {
        var monitor = Native.MonitorFor(_gameWindow);
        nint hwnd = _panel is not null ? new System.Windows.Interop.WindowInteropHelper(_panel).Handle : IntPtr.Zero;
        double dpi = hwnd == IntPtr.Zero ? 1 : Native.GetDpiForWindow(hwnd) / 96.0;
        if (dpi <= 0) dpi = 1;
        // Example: a 2560-pixel monitor at factor 1.25 is 2048 DIPs, so widths are clamped to
        // 360..1984. The upper limit never drops below 420, even on narrow screens.
        double monitorDips = monitor.rcMonitor.Width / dpi;   // потолок: шире экрана панель не станет
        _settings.OverlayWidth = Math.Clamp(dips, 360, Math.Max(420, monitorDips - 64));
        Position(_gameWindow);
    }
    /// <summary>
    /// ResizeWidth only changes the width in memory. Writing it out happens here.
    /// </summary>
    public void SaveWidth() => _saveSettings();

    public void NotAGame() => _detector.ExcludeCurrent();

    private void Position(IntPtr gameWindow)
    {
        // Stored so that ResizeWidth can place the panel again on the same monitor.
        _gameWindow = gameWindow;
        var monitor = Native.MonitorFor(gameWindow).rcMonitor;
        nint dimHwnd = new System.Windows.Interop.WindowInteropHelper(_dim!).EnsureHandle();
        nint panelHwnd = new System.Windows.Interop.WindowInteropHelper(_panel!).EnsureHandle();
        double dpi = Native.GetDpiForWindow(panelHwnd) / 96.0;
        if (dpi <= 0) dpi = 1;
        int margin = (int)(16 * dpi);
        // Width clamped to 360..2000 DIPs, then turned into pixels. At factor 1 with width 480,
        // the panel is 480 pixels wide.
        int panelWidth = (int)(Math.Clamp(_settings.OverlayWidth, 360, 2000) * dpi);

        Native.SetWindowPos(dimHwnd, Native.HWND_TOPMOST, monitor.Left, monitor.Top, monitor.Width, monitor.Height, Native.SWP_NOACTIVATE);
        // Панель — у правого края экрана игры, с отступом.
        Native.SetWindowPos(panelHwnd, Native.HWND_TOPMOST,
            monitor.Right - panelWidth - margin, monitor.Top + margin, panelWidth, monitor.Height - margin * 2, 0);
    }

    // ── Освобождение ──

    public void Dispose()
    {
        // Saved tabs are stored before the pages are disposed, because SyncProfile reads their
        // URLs.
        _clock.Stop();
        SyncProfile();
        foreach (OverlayPage p in Pages) p.Dispose();
        // A badge still shown (pinned while a game runs) gives back its hold on the shared monitor.
        HideMonitor(force: true);
        _panel?.Close(); _dim?.Close(); _mon?.Close();
    }
}

/// <summary>Затемнение. Клик по нему — закрыть оверлей.</summary>
public sealed class OverlayDim : Window
{
    public OverlayDim()
    {
        // WPF allows AllowsTransparency only with WindowStyle.None, so both are set before the
        // window is shown.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(128, 14, 17, 21));  // #0E1115 @ 50%
        Topmost = true;
        ShowInTaskbar = false;
        // The dim window comes up without taking focus, so ShowAsync activates the panel instead.
        ShowActivated = false;
        Title = "SELLELIX";
        // A left click anywhere on the dim window raises DimClicked, and OverlayController hides
        // the overlay on it.
        MouseLeftButtonDown += (_, _) => DimClicked?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? DimClicked;
}
