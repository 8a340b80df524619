/*
 * Handles several jobs for every browser window: saving the session, hiding to and showing from
 * the tray, closing (with tabs moving between windows), the side panel, and keeping the toolbar in
 * step with the active tab. Several fields are shared across these methods: the `_isSecondary`,
 * `_exiting` and `_updating` flags decide which closing path runs, and `_sideOpen`, `_sidePinned`
 * and `_sideWin` decide how `SyncSideWindow` places the panel. On close, tabs are moved to another
 * window before `SaveAllSessions` runs, so the saved session lists them under the window that
 * received them. Any change to panel state, window state or panel width ends with a call to
 * `SyncSideWindow`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sellelix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
    // ================ Сохранение сессии ================

    public static void SaveAllSessions(MainWindow? closing = null)
    {
        // A closing window whose tabs were moved into another window is left out, so they are
        // saved once, under the window that took them.
        var all = Application.Current?.Windows.OfType<MainWindow>().Where(w => w != closing).ToList();
        // `Application.Current` is checked for null, and an empty window list saves nothing at
        // all, not even history.
        if (all == null || all.Count == 0) return;

        // The first non-secondary window is the primary; if every window is secondary, the first
        // one in the list is used. Only the primary's bounds are remembered, and only its active
        // tab and active space are written as the session's active state.
        var primary = all.FirstOrDefault(w => !w._isSecondary) ?? all.First();
        primary.RememberBounds();

        var sessionTabs = new List<SessionTab>();
        var sessionSpaces = new List<Space>();
        // The same space may appear in several windows, so ids are de-duplicated. The Space object
        // from the first window that has that id is the one saved.
        var spaceIds = new HashSet<string>();

        foreach (var w in all)
        {
            foreach (var s in w.Tabs.Spaces.Where(sp => !sp.IsPrivate))
            {
                if (spaceIds.Add(s.Id)) sessionSpaces.Add(s);
            }
        }

        // `OrderBy` on a bool puts false first and keeps the original order within each group, so
        // the primary's tabs are written first, followed by each secondary window's tabs in list
        // order.
        foreach (var w in all.OrderBy(w => w._isSecondary))
        {
            foreach (var t in w.Tabs.Tabs.Where(tb => !tb.IsPrivate))
            {
                // The usage score is kept to two decimals, e.g. 3.14159 becomes 3.14.
                sessionTabs.Add(new SessionTab { Url = t.PersistUrl, Title = t.Title, Space = t.SpaceId, Pinned = t.IsPinned, Scroll = t.ScrollY, Uses = Math.Round(t.UsageScore(), 2) });
            }
        }

        var act = primary.Tabs.Active;
        // The active tab is found by URL, so if two tabs share a URL the earlier one wins. When
        // there is no match, `FindIndex` returns -1, which `Math.Max` raises to 0. A private or
        // missing active tab also gives 0.
        int idx = (act != null && !act.IsPrivate) ? Math.Max(0, sessionTabs.FindIndex(t => t.Url == act.PersistUrl)) : 0;
        // A private active space is not saved, so the first saved space's id is used instead, or
        // an empty string if no spaces were saved.
        var data = new SessionData { Tabs = sessionTabs, Active = idx, Spaces = sessionSpaces, ActiveSpace = primary.Tabs.ActiveSpace.IsPrivate ? (sessionSpaces.FirstOrDefault()?.Id ?? "") : primary.Tabs.ActiveSpace.Id };
        // With no tabs to save, the existing session file is left untouched, but history is still
        // saved.
        if (sessionTabs.Count > 0) JsonStore.Save(AppPaths.SessionFile, data);
        _library.SaveHistory();
    }

    private void HideToTray()
    {
        SaveSession();
        PushPendingSync();
        Hide();
        // The minimized state is passed on without awaiting the call.
        Governor.SetMinimizedAsync(true);
    }

    public void ShowFromTray(string? url = null)
    {
        // On the first show of a window that started hidden, its opacity and taskbar entry are
        // restored and any pending tabs are activated.
        if (_startHidden)
        {
            _startHidden = false;
            Opacity = 1;
            ShowInTaskbar = true;
            Tabs.ActivatePending();
        }
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting `Topmost` to true and then back to false brings the window to the front without
        // leaving it permanently on top.
        Topmost = true;
        Topmost = false;
        if (!string.IsNullOrWhiteSpace(url))
        {
            string norm = UrlHelper.Normalize(url);
            var now = DateTime.UtcNow;
            // Repeated handoffs of the same normalized URL are ignored within 1.5 seconds. For
            // example, a URL sent at 0 s and again at 1.0 s opens one tab; sent again at 2.0 s it
            // opens a second tab. A different URL always opens.
            if (_lastHandoffUrl != norm || (now - _lastHandoffTime).TotalSeconds > 1.5)
            {
                _lastHandoffUrl = norm;
                _lastHandoffTime = now;
                OpenInNewTab(norm);
            }
        }
        Governor.SetMinimizedAsync(false);
    }

    /// <summary>
    /// Exit closes every browser window, the secondary ones first so that their tabs move into the
    /// primary and are saved with its session; the last one to close shuts the app down.
    /// </summary>
    private void ExitApp()
    {
        // Secondary windows sort first because their key (`!_isSecondary`) is false. The list is a
        // snapshot taken before the loop, because `Close` changes `Application.Windows`. Setting
        // `_exiting` makes the Closing handler skip both close-to-tray and the confirmation
        // prompt.
        foreach (var w in Application.Current.Windows.OfType<MainWindow>().OrderBy(w => !w._isSecondary).ToList())
        {
            w._exiting = true;
            w.Close();
        }
    }

    private void DiscardSideAndOverlay()
    {
        // The list is copied first because entries are removed from `_sideViews` inside the loop.
        // Views that are playing audio, or whose panel is marked KeepAlive, are kept.
        foreach (var (id, v) in _sideViews.ToList())
        {
            if (v.CoreWebView2?.IsDocumentPlayingAudio == true) continue;
            if (_settings.SidePanels.FirstOrDefault(s => s.Id == id)?.KeepAlive == true)
                continue;
            SideWebHost.Children.Remove(v);
            try { v.Dispose(); } catch { }
            _sideViews.Remove(id);
        }
        _overlay.DiscardViews();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Only the primary window can close to the tray; secondary windows always go on to close.
        if (!_exiting && _settings.CloseToTray && !_isSecondary)
        {
            e.Cancel = true;
            HideToTray(); // close-to-tray skips the confirmation prompt
            return;
        }

        int total = Tabs.Tabs.Count;
        if (!_updating && !_exiting && _settings.WarnOnCloseMultipleTabs && total > 1)
        {
            // Picks the Russian plural form. 11 to 14 take the genitive plural; otherwise the last
            // digit decides: 1 takes the singular, 2 to 4 the paucal form, everything else the
            // genitive plural. For example, 21 gives "вкладка", 23 gives "вкладки" and 12 gives
            // "вкладок".
            string s = total >= 11 && total <= 14 ? "вкладок"
                  : total % 10 == 1 ? "вкладка"
                  : total % 10 is 2 or 3 or 4 ? "вкладки" : "вкладок";
            if (!Dialogs.Confirm(this, "Закрытие SELLELIX", $"У вас открыто {total} {s}. Вы действительно хотите закрыть окно?", "Закрыть всё", "Отмена"))
            {
                e.Cancel = true;
                _exiting = false;
                return;
            }
        }

        var others = Application.Current.Windows.OfType<MainWindow>().Where(w => w != this).ToList();
        bool moved = false;

        if (_isSecondary)
        {
            // Closing cloned window -> migrate tabs back to primary
            var primary = others.FirstOrDefault(w => !w._isSecondary) ?? others.FirstOrDefault();
            // If no other window exists, nothing is moved and `moved` stays false, so this
            // window's own tabs are saved as they are.
            if (primary != null)
            {
                moved = true;
                foreach (var tb in Tabs.Tabs.Where(tb => !tb.IsPrivate).ToList())
                {
                    // Private tabs are not moved and are lost on close. Moved tabs open in the
                    // background and carry over only their URL, title, pinned state and space.
                    primary.Tabs.NewTab(tb.PersistUrl, activate: false, title: tb.Title, pinned: tb.IsPinned, spaceId: tb.SpaceId);
                }
            }
        }
        else if (others.Count > 0 && !_exiting && !_updating)
        {
            // Primary window closing manually when secondary windows still exist. Promote first secondary window to primary.
            var next = others[0];
            // The promoted window now counts as primary. This affects the session order,
            // close-to-tray, and which window disposes shared services when it closes.
            next._isSecondary = false;
            // The tray icon and hotkey are made anew for it, so a later close to tray can still be
            // undone; this window's hotkey is freed first so Alt+E can be registered again.
            _hotkey?.Dispose();
            next._hotkey = new HotkeyService(next);
            next._hotkey.Pressed += delegate { next._overlay.Toggle(next._detector.Current); };
            next._hotkey.RegisterDefault();
            // The tray actions, in order: show the window; show it and open a focused new tab;
            // toggle the overlay; exit.
            next._tray = new TrayService(() => next.ShowFromTray(), () => { next.ShowFromTray(); next.Tabs.NewTab(); next.FocusAddress(); },
                () => next._overlay.Toggle(next._detector.Current), next.ExitApp);
            next._tray.BalloonClicked += delegate { next.ShowFromTray(); if (next._notifySite != null) next.OpenSide(next._notifySite); };
            moved = true;
            foreach (var tb in Tabs.Tabs.Where(tb => !tb.IsPrivate).ToList())
            {
                next.Tabs.NewTab(tb.PersistUrl, activate: false, title: tb.Title, pinned: tb.IsPinned, spaceId: tb.SpaceId);
            }
        }

        // Saving runs after migration so the moved tabs are written under their new window; this
        // window is left out once its tabs were moved, else its own tabs are saved as they are.
        SaveAllSessions(moved ? this : null);
        // Settings, sync, tray, hotkey and detector belong to the primary window. A promoted
        // window runs this block too when it closes later.
        if (!_isSecondary)
        {
            PushPendingSync();
            App.SaveSettings();
            _tray?.Dispose();

            _hotkey?.Dispose();
            _detector.Stop();
        }
        // Per-window resources are released for every window, primary or secondary.
        _overlay.Dispose();
        _budgetWindow?.Close();
        foreach (var v in _sideViews.Values) v.Dispose();
        Tabs.DisposeAll();
    }

    private async void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (!_isFullScreen)
        {
            var sys = SystemParameters.WindowResizeBorderThickness;
            // While maximized, the root grid is inset by the system resize border thickness plus 4
            // on each side; otherwise the margin is zero. In full screen the margin is left
            // unchanged.
            RootGrid.Margin = WindowState == WindowState.Maximized ? new Thickness(sys.Left + 4, sys.Top + 4, sys.Right + 4, sys.Bottom + 4) : new Thickness(0);
        }
        MaxIcon.Data = (Geometry)FindResource(WindowState == WindowState.Maximized ? "I.Restore" : "I.Max");
        SyncSideWindow();
        // A hidden window is reported to the governor as minimized. Once the window is visible and
        // not minimized, the active tab is woken.
        await Governor.SetMinimizedAsync(WindowState == WindowState.Minimized || !IsVisible);
        if (WindowState != WindowState.Minimized && IsVisible) Tabs.EnsureActiveAwake();
    }



    // =====================================================================
    //  Боковая панель: отдельное окно без рамки, позиционируется над
    //  областью контента, выезжает/сдвигается вручную.
    // =====================================================================

    private double SideWidth => Math.Clamp(_settings.SidePanelWidth, 260, 900);

    /// <summary>
    /// Takes `SidePanel` out of the XAML layout and builds a borderless window that is not
    /// activated on show and has no taskbar entry. This window hosts the panel when it is unpinned;
    /// when pinned, the window stays empty and the panel returns to `PageArea`.
    /// </summary>
    private void InitSideWindow()
    {

        SidePanel.Width = SideWidth;
        _sidePinned = _settings.SidePanelPinned;
        SidePin.IsChecked = _sidePinned;
        // An element can have only one parent, so the panel is detached and its grid position
        // cleared before it becomes window content.
        if (SidePanel.Parent is Panel p) p.Children.Remove(SidePanel);
        SidePanel.ClearValue(Grid.ColumnProperty);
        SidePanel.ClearValue(Grid.RowSpanProperty);
        SidePanel.Visibility = Visibility.Visible;
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = SideWidth,
            Height = 600,
            Background = (Brush)FindResource("PanelBrush"),
            Content = _sidePinned ? null : SidePanel,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            FontFamily = (FontFamily)FindResource("UiFont"),
            FontSize = 13,
            Foreground = (Brush)FindResource("TextBrush"),
        };
        _sideWin = win;
        // Escape pressed inside the panel window closes the panel.
        _sideWin.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { CloseSide(); e.Handled = true; } };
        if (_sidePinned) AttachPinnedPanel();
    }

    /// <summary>Закреплённый режим: панель — колонка сетки слева во всю
    /// высоту страницы, сдвигает контент вправо.
    /// В поток окна возвращается XAML-панель, окно отцепляется.</summary>
    private void AttachPinnedPanel()
    {
        // The `Contains` check prevents adding the panel twice when it is pinned again.
        if (!PageArea.Children.Contains(SidePanel)) PageArea.Children.Add(SidePanel);
        Grid.SetColumn(SidePanel, 0);
        Grid.SetRowSpan(SidePanel, 2);
        SidePanel.Visibility = _sideOpen && !_isFullScreen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SidePin_Click(object sender, RoutedEventArgs e)
    {
        _sidePinned = SidePin.IsChecked == true;
        _settings.SidePanelPinned = _sidePinned;
        App.SaveSettings();
        SidePin.ToolTip = _sidePinned
            ? "Открепить: панель снова будет выезжать поверх страницы"
            : "Закрепить: панель встанет колонкой и сдвинет страницу";
        if (_sideWin == null) return;
        if (_sidePinned)
        {
            _sideWin.Content = null;            // освобождает SidePanel
            if (_sideWin.IsVisible) _sideWin.Hide();
            AttachPinnedPanel();
        }
        else
        {
            // Undoes `AttachPinnedPanel` so the panel can become the side window's content again.
            PageArea.Children.Remove(SidePanel);
            SidePanel.ClearValue(Grid.ColumnProperty);
            SidePanel.ClearValue(Grid.RowSpanProperty);
            SidePanel.Visibility = Visibility.Visible;
            _sideWin.Content = SidePanel;
        }
        SyncSideWindow();
    }

    private void SideGrip_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // Dragging tracks the screen cursor from the position recorded here, rather than the drag
        // event's own offsets.
        _gripStartWidth = SidePanel.ActualWidth;
        Native.GetCursorPos(out var p);
        _gripStartX = p.X;
    }

    private void SideGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        Native.GetCursorPos(out var p);
        // The cursor position is in physical pixels, so the change is divided by the DPI scale to
        // get layout units.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Width is limited to 260 to 70% of the window, but never below 300 nor above SideWidth's
        // 900 at the top, e.g. a 1000-wide window allows up to 700.
        double max = Math.Min(900, Math.Max(300, ActualWidth * 0.7));
        // For example, starting at 320 wide and moving the cursor 150 px at a DPI scale of 1.5
        // gives 320 + 100 = 420, which is then clamped to the range 260 to max.
        double w = Math.Clamp(_gripStartWidth + (p.X - _gripStartX) / dpi, 260, max);
        // The width setting changes on every drag step but is written to disk only in
        // `DragCompleted`.
        _settings.SidePanelWidth = w;
        SidePanel.Width = w;
        if (!_sidePinned && _sideWin != null) _sideWin.Width = w;
        SyncSideWindow();
    }

    private void SideGrip_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Saves once when the drag ends, rather than on every step.
        App.SaveSettings();
    }

    /// <summary>Размещает и показывает/скрывает окно панели над областью контента.
    /// Ширина — скруглённая к ближайшему целому пикселю, без Transform:
    /// на HiDPI дробная ширина давала субпиксельное сжатие глифов и
    /// «кривые буквы».</summary>
    private void SyncSideWindow()
    {
        if (_sideWin == null) return;
        // In pinned mode the floating window is always hidden; the panel's own visibility follows
        // the open and full-screen state.
        if (_sidePinned)
        {
            if (_sideWin.IsVisible) _sideWin.Hide();
            SidePanel.Visibility = _sideOpen && !_isFullScreen ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // The floating panel is hidden while it is closed, while the main window is hidden or
        // minimized, and in full screen.
        if (!_sideOpen || !IsVisible || WindowState == WindowState.Minimized || _isFullScreen)
        {
            if (_sideWin.IsVisible) _sideWin.Hide();
            return;
        }
        // Making the main window the owner keeps the panel above it and hides the panel when the
        // main window is minimized.
        if (_sideWin.Owner == null) _sideWin.Owner = this;
        // `EnsureHandle` creates the HWND before the window is shown, so `SetWindowPos` has a
        // handle to work with.
        var hwndSide = new System.Windows.Interop.WindowInteropHelper(_sideWin).EnsureHandle();
        var source = PresentationSource.FromVisual(ContentHost);
        if (source?.CompositionTarget == null) return;      // окно ещё не показано
        var m = source.CompositionTarget.TransformToDevice;
        var origin = ContentHost.PointToScreen(new Point(0, 0));
        // Sizes are converted to device pixels and rounded. For example, a width of 320 at a scale
        // of 1.25 gives 400 px. `PointToScreen` already returns device pixels, so the origin is
        // not scaled.
        int wPx = (int)Math.Round(SideWidth * m.M11);
        int hPx = (int)Math.Round(ContentHost.ActualHeight * m.M22);
        // Below 50 px of content height the panel is not shown or moved.
        if (hPx < 50) return;
        if (!_sideWin.IsVisible) { _sideWin.ShowActivated = false; _sideWin.Show(); }
        Native.SetWindowPos(hwndSide, System.IntPtr.Zero, (int)origin.X, (int)origin.Y, wPx, hPx, 0x0014);
    }

    private async Task WarmUpKeepAliveAsync()
    {
        // Creates web views for KeepAlive panels ahead of time. A failure for one site is
        // swallowed and the loop moves on to the next site.
        foreach (var site in _settings.SidePanels.Where(s => s.KeepAlive && !string.IsNullOrWhiteSpace(s.Url)))
        {
            try
            {
                if (_sideWin == null) return;
                if (_sidePinned)
                {
                    // When pinned, the view is created inside the pinned panel and collapsed until
                    // it is opened.
                    var pv = await GetSideViewAsync(site);
                    pv.Visibility = Visibility.Collapsed;
                    continue;
                }
                if (_sideWin.Owner == null) _sideWin.Owner = this;
                var hwnd = new System.Windows.Interop.WindowInteropHelper(_sideWin).EnsureHandle();
                if (!_sideWin.IsVisible)
                {
                    _sideWin.ShowActivated = false;
                    _sideWin.Show();
                    // When unpinned and not yet visible, the window is shown far off-screen so its
                    // views can be created without appearing to the user. It is hidden again
                    // afterwards if the panel is closed.
                    Native.SetWindowPos(hwnd, System.IntPtr.Zero, -32000, -32000, (int)SideWidth, 600, 0x0014);
                }
                var v = await GetSideViewAsync(site);
                v.Visibility = Visibility.Collapsed;
                if (!_sideOpen) _sideWin.Hide();
            }
            catch { }
        }
    }

    // ================ Вкладки и тулбар ================

    private void Tabs_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes of the active tab matter here. The previous tab's handler is removed so
        // that a background tab cannot keep updating the toolbar.
        if (e.PropertyName != nameof(TabManager.Active)) return;
        HideInfo();
        if (_watchedTab != null) _watchedTab.PropertyChanged -= ActiveTab_PropertyChanged;
        _watchedTab = Tabs.Active;
        if (_watchedTab != null) _watchedTab.PropertyChanged += ActiveTab_PropertyChanged;
        SyncToolbar();
    }

    private void ActiveTab_PropertyChanged(object? sender, PropertyChangedEventArgs e) => SyncToolbar();



    private void SyncToolbar()
    {
        var t = Tabs.Active;
        if (t == null) return;
        // The address text is not overwritten while the user is typing in the box.
        if (!Address.IsKeyboardFocusWithin) Address.Text = t.AddressText;

        UpdateSiteSecurityIcon(t);
        UpdateShieldButton(t);
        UpdatePageProgress(t);

        BackButton.IsEnabled = t.CanGoBack;
        ForwardButton.IsEnabled = t.CanGoForward;
        // While the page is loading, the reload button shows the close icon.
        ReloadIcon.Data = (Geometry)FindResource(t.IsLoading ? "I.Close" : "I.Reload");
        bool marked = _library.IsBookmarked(t.PersistUrl);
        StarIcon.Data = (Geometry)FindResource(marked ? "I.StarFilled" : "I.Star");
        StarIcon.Foreground = (Brush)FindResource(marked ? "GoldBrush" : "MutedBrush");
        Title = (t.IsNewTab ? "SELLELIX" : t.Title + " — SELLELIX") + (t.IsPrivate ? " (приватно)" : "");
        // The zoom button appears only when zoom is not 100%.
        ZoomButton.Visibility = t.ZoomPercent != 100 ? Visibility.Visible : Visibility.Collapsed;
        ZoomButton.Content = $"{t.ZoomPercent}%";
    }

    private void UpdateSiteSecurityIcon(BrowserTab t)
    {
        // Checks run in order: HTTPS, then local file, then internal page. Anything else,
        // including plain HTTP, gets the insecure style.
        if (t.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            LockIcon.Data = (Geometry)FindResource("I.Lock");
            LockIcon.Foreground = (Brush)FindResource("GoldBrush");
            SiteInfoButton.ToolTip = "Безопасное подключение (HTTPS)";
        }
        else if (t.Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            LockIcon.Data = (Geometry)FindResource("I.Lock");
            LockIcon.Foreground = (Brush)FindResource("MutedBrush");
            SiteInfoButton.ToolTip = "Локальный файл";
        }
        else if (UrlHelper.IsInternal(t.Url))
        {
            LockIcon.Data = (Geometry)FindResource("I.Logo");
            LockIcon.Foreground = (Brush)FindResource("GoldBrush");
            SiteInfoButton.ToolTip = "Страница SELLELIX";
        }
        else
        {
            LockIcon.Data = (Geometry)FindResource("I.Lock");
            LockIcon.Foreground = (Brush)FindResource("DimBrush");
            SiteInfoButton.ToolTip = "Незащищённое подключение";
        }
        LockIcon.Visibility = Visibility.Visible;
    }

    private void UpdateShieldButton(BrowserTab t)
    {
        int blocked = AdBlock.GetBlockedCount(t.Core);
        // The badge shows at most "99+" and is hidden when the count is 0.
        ShieldBadgeText.Text = blocked > 99 ? "99+" : blocked.ToString();
        ShieldBadge.Visibility = blocked > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdatePageProgress(BrowserTab tab)
    {
        // Only the active tab drives the progress bar.
        if (tab != Tabs.Active) return;
        if (tab.IsLoading)
        {
            // Other property changes during the same load leave the running animation alone.
            if (_progressTab == tab) return;
            _progressTab = tab;
            PageProgressBar.Visibility = Visibility.Visible;
            // During a load the bar eases from 15 to 85 over 2.5 seconds and waits there until
            // loading ends.
            var anim = new DoubleAnimation { From = 15, To = 85, Duration = TimeSpan.FromSeconds(2.5), DecelerationRatio = 0.8 };
            PageProgressBar.BeginAnimation(RangeBase.ValueProperty, anim);
        }
        else
        {
            _progressTab = null;
            // When loading ends, the bar fills to 100 in 200 ms. The reset runs only if the same
            // tab has not started loading again by then. Removing the animation first is needed,
            // because otherwise the animation would keep holding the value and `Value = 0` would
            // have no effect.
            var complete = new DoubleAnimation { To = 100, Duration = TimeSpan.FromMilliseconds(200) };
            complete.Completed += (_, _) =>
            {
                if (!tab.IsLoading)
                {
                    PageProgressBar.Visibility = Visibility.Collapsed;
                    PageProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
                    PageProgressBar.Value = 0;
                }
            };
            PageProgressBar.BeginAnimation(RangeBase.ValueProperty, complete);
        }
    }

    private void SiteInfo_Click(object sender, RoutedEventArgs e)
    {
        var t = Tabs.Active;
        if (t == null) return;
        string host = UrlHelper.Host(t.Url);
        // If the URL has no host, the full URL is shown instead.
        SiteInfoHost.Text = string.IsNullOrEmpty(host) ? t.Url : host;

        if (t.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            SiteInfoIcon.Data = (Geometry)FindResource("I.Lock");
            SiteInfoIcon.Foreground = (Brush)FindResource("GoldBrush");
            SiteInfoStatus.Text = "Безопасное подключение (HTTPS)";
            SiteInfoDesc.Text = "Ваши данные (пароли, номера карт) передаются на этот сайт конфиденциально.";
        }
        else if (t.Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            SiteInfoIcon.Data = (Geometry)FindResource("I.Lock");
            SiteInfoIcon.Foreground = (Brush)FindResource("MutedBrush");
            SiteInfoStatus.Text = "Локальный файл";
            SiteInfoDesc.Text = "Этот файл открыт с локального диска вашего компьютера.";
        }
        else if (UrlHelper.IsInternal(t.Url))
        {
            SiteInfoIcon.Data = (Geometry)FindResource("I.Logo");
            SiteInfoIcon.Foreground = (Brush)FindResource("GoldBrush");
            SiteInfoStatus.Text = "Встроенная страница SELLELIX";
            SiteInfoDesc.Text = "Системный раздел браузера.";
        }
        else
        {
            SiteInfoIcon.Data = (Geometry)FindResource("I.Lock");
            SiteInfoIcon.Foreground = (Brush)FindResource("DimBrush");
            SiteInfoStatus.Text = "Незащищённое подключение";
            SiteInfoDesc.Text = "Сайт не использует HTTPS. Не передавайте на нём пароли и платёжные данные.";
        }
        SiteInfoPopup.IsOpen = true;
    }

    private async void SiteInfoClearCookies_Click(object sender, RoutedEventArgs e)
    {
        var t = Tabs.Active;
        SiteInfoPopup.IsOpen = false;
        if (t?.Core == null) return;
        try
        {
            // Only cookies sent to the current URL are deleted. Any failure is ignored without a
            // message. The reload action in the info bar reloads the tab that was active when the
            // button was clicked.
            var cookies = await t.Core.CookieManager.GetCookiesAsync(t.Url);
            foreach (var c in cookies) t.Core.CookieManager.DeleteCookie(c);
            ShowInfo($"Куки и данные для {UrlHelper.Host(t.Url)} очищены.", ("Обновить страницу", () => t.Reload()));
        }
        catch { }
    }
}
