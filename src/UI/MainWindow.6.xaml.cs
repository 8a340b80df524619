/*
 * Handles browser keyboard shortcuts, full-screen mode, and the side panel. Key presses arrive by
 * two routes: the thread message hook and PreviewKeyDown. Both feed ProcessHotkey and share the
 * _lastHotkey/_lastHotkeyTicks pair, so one press handled by both routes runs once. The side panel
 * is driven by _sideMode and _sideOpen, set by OpenSide and cleared by CloseSide. It shows either
 * a WebView2 for a configured site or a list of bookmarks, history or downloads. Site views are
 * created lazily, cached per id in _sideViews, suspended on close and resumed on reopen. Rail
 * buttons and their badges are kept in dictionaries keyed by the same ids.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Sellelix.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;

namespace Sellelix.UI;

public partial class MainWindow
{
    /// <summary>Подстраховка клавиатурных комбинаций. WebView2 не всегда доставляет
    /// нажатия с модификаторами другим обработчикам, поэтому PreviewKeyDown
    /// иногда не срабатывает — рассылку горячих клавиш делаем и на уровне
    /// WM_KEYDOWN приложения. Событие со временной меткой: если обработчик
    /// XAML уже отработал то же нажатие, ничего не выполняем дважды.</summary>
    private void OnThreadPreprocessMessage(ref MSG msg, ref bool handled)
    {
        // If another handler already consumed this message, stop here so the shortcut does not run
        // a second time.
        if (handled) return;
        if (msg.message != 0x0100 && msg.message != 0x0104) return; // WM_KEYDOWN / WM_SYSKEYDOWN
        // Ignore key messages while this window is not the active one.
        if (!IsActive) return;
        // For key-down messages wParam carries the virtual-key code, which is converted to a WPF
        // Key so both routes compare the same values.
        var key = KeyInterop.KeyFromVirtualKey((int)msg.wParam);
        // Modifiers are read from the Win32 key state rather than Keyboard.Modifiers. 0x11, 0x10
        // and 0x12 are VK_CONTROL, VK_SHIFT and VK_MENU, and a set high bit 0x8000 means the key
        // is down.
        bool ctrl = (Native.GetKeyState(0x11) & 0x8000) != 0;
        bool shift = (Native.GetKeyState(0x10) & 0x8000) != 0;
        bool alt = (Native.GetKeyState(0x12) & 0x8000) != 0;
        long now = DateTime.UtcNow.Ticks;
        // 800_000 ticks is 80 ms, since one tick is 100 ns. If the same key was handled within
        // that time by either route, the message is only marked handled. For example, if
        // PreviewKeyDown ran Ctrl+T at time t, the WM_KEYDOWN for it at t+1 ms is swallowed. Any
        // repeat of that key within 80 ms is swallowed as well.
        if (_lastHotkey == key && (now - _lastHotkeyTicks) < 800_000) { handled = true; return; }
        // The guard is updated only when ProcessHotkey matched, so unmatched keys pass through and
        // leave the last-hotkey record alone.
        if (ProcessHotkey(key, ctrl, shift, alt)) { _lastHotkey = key; _lastHotkeyTicks = now; handled = true; }
    }

    /// <summary>Горячие клавиши обрабатываются здесь (preview), потому что внутри
    /// WebView2 фокус клавиатуры и события уходят в страницу раньше обычных команд окна.</summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey, so Alt+D,
        // Alt+Left, Alt+P and the like are matched by their real key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        long now = DateTime.UtcNow.Ticks;
        // Same 80 ms guard as the message hook, so whichever route sees the press first wins.
        if (_lastHotkey == key && (now - _lastHotkeyTicks) < 800_000) { e.Handled = true; return; }
        if (ProcessHotkey(key, ctrl, shift, alt)) { _lastHotkey = key; _lastHotkeyTicks = now; e.Handled = true; }
    }

    /// <summary>
    /// The first matching rule wins, so order matters. Ctrl+Shift+T must come before Ctrl+T, and
    /// the hard reload before the plain reload, because the later tests do not check that Shift is
    /// up. Returning true marks the key as consumed.
    /// </summary>
    private bool ProcessHotkey(Key key, bool ctrl, bool shift, bool alt)
    {
        if (ctrl && key == Key.T && shift) { Reopen_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.T) { Tabs.NewTab(); FocusAddress(); return true; }
        // Ctrl+W and Ctrl+F4 count as handled even when there is no active tab.
        if (ctrl && (key == Key.W || key == Key.F4)) { if (Tabs.Active != null) Tabs.Close(Tabs.Active); return true; }
        if (ctrl && key == Key.Tab) { Tabs.Cycle(shift ? -1 : 1); return true; }
        if (ctrl && key == Key.PageDown) { Tabs.Cycle(1); return true; }
        if (ctrl && key == Key.PageUp) { Tabs.Cycle(-1); return true; }
        // D1 to D8 are consecutive enum values, so Ctrl+1 gives index 0 and Ctrl+8 gives index 7.
        if (ctrl && key >= Key.D1 && key <= Key.D8) { Tabs.ActivateIndex((int)key - (int)Key.D1); return true; }
        // Ctrl+9 always targets the last tab. With no tabs it passes -1 to ActivateIndex.
        if (ctrl && key == Key.D9) { Tabs.ActivateIndex(Tabs.Tabs.Count - 1); return true; }
        // F6 has no modifier check, so any F6 combination moves focus to the address bar.
        if ((ctrl && key == Key.L) || key == Key.F6 || (alt && key == Key.D)) { FocusAddress(); return true; }
        if ((ctrl && shift && key == Key.R) || (ctrl && key == Key.F5)) { Tabs.Active?.Reload(true); return true; }
        // Plain F5 and Ctrl+R reload without the flag. Shift+F5 also lands here, since F5 is
        // tested without modifiers.
        if (key == Key.F5 || (ctrl && key == Key.R)) { Tabs.Active?.Reload(); return true; }
        if (alt && key == Key.Left) { Tabs.Active?.GoBack(); return true; }
        if (alt && key == Key.Right) { Tabs.Active?.GoForward(); return true; }
        if (ctrl && (key == Key.OemPlus || key == Key.Add)) { Tabs.Active?.ZoomIn(); return true; }
        if (ctrl && (key == Key.OemMinus || key == Key.Subtract)) { Tabs.Active?.ZoomOut(); return true; }
        if (ctrl && (key == Key.D0 || key == Key.NumPad0)) { Tabs.Active?.ZoomReset(); return true; }
        if (ctrl && shift && key == Key.N) { NewPrivateSpace_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && shift && key == Key.E) { Extensions_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.D) { Star_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.H) { ToggleSide("history"); return true; }
        if (ctrl && key == Key.J) { ToggleSide("downloads"); return true; }
        if (ctrl && shift && key == Key.B) { ToggleBookmarksBar(); return true; }
        if (ctrl && shift && key == Key.O) { ToggleSide("bookmarks"); return true; }
        if (alt && key == Key.P) { Pip_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.OemComma) { Settings_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.F) { OpenFind(); return true; }
        if (ctrl && key == Key.P) { Print_Click(this, new RoutedEventArgs()); return true; }
        if (ctrl && key == Key.Space) { TabSearch_Click(this, new RoutedEventArgs()); return true; }
        if (key == Key.Escape && _dragging) { EndDrag(); return true; }
        if (key == Key.Escape && FindBar.Visibility == Visibility.Visible) { CloseFind(); return true; }
        if (key == Key.F12) { Tabs.Active?.Core?.OpenDevToolsWindow(); return true; }
        if (key == Key.F11) { SetFullScreen(!_isFullScreen); return true; }
        if (key == Key.Escape && _isFullScreen) { SetFullScreen(false); return true; }
        // False lets the key continue to the page and to other handlers.
        return false;
    }

    private void SetFullScreen(bool on)
    {
        // Re-entering the current mode returns early, so the saved pre-full-screen state is never
        // overwritten with full-screen values.
        if (_isFullScreen == on) return;
        _isFullScreen = on;
        var vis = on ? Visibility.Collapsed : Visibility.Visible;
        TitleBar.Visibility = vis;
        Toolbar.Visibility = vis;
        Rail.Visibility = vis;
        // The side window is resynced after the chrome rows change visibility, both on entering
        // and on leaving.
        SyncSideWindow();
        if (on)
        {
            // The window state and resize mode are captured only on entry and restored in the else
            // branch.
            _stateBeforeFullScreen = WindowState;
            _resizeModeBeforeFullScreen = ResizeMode;
            RootGrid.Margin = new Thickness(0);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            // из уже развёрнутого состояния сначала возвращаем окно в Normal
            // и разворачиваем заново
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            Topmost = false;
            // ResizeMode меняли только на время полноэкранного режима — возвращаем прежний
            ResizeMode = _resizeModeBeforeFullScreen;
            // On exit the style is always set to SingleBorderWindow rather than a saved value.
            WindowStyle = WindowStyle.SingleBorderWindow;
            // A previously maximized window goes through Normal and back to Maximized, mirroring
            // the entry path, so it re-maximizes with the restored border style.
            if (_stateBeforeFullScreen == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else WindowState = _stateBeforeFullScreen;
            // Called directly because the assigned state may equal the current one, in which case
            // the StateChanged event would not fire.
            MainWindow_StateChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Configured site panels come first, then a 1-pixel separator, then the three built-in panels.
    /// Their ids "bookmarks", "history" and "downloads" are the strings OpenSide switches on.
    /// </summary>
    private void BuildRail()
    {
        foreach (var site in _settings.SidePanels)
            AddRailButton(site.Id, site.Title, site.Icon);
        RailItems.Children.Add(new Border { Height = 1, Width = 28, Margin = new Thickness(0, 8, 0, 8), Background = (Brush)FindResource("LineBrush") });
        AddRailButton("bookmarks", "Закладки", "I.Bookmark");
        AddRailButton("history", "История", "I.History");
        AddRailButton("downloads", "Загрузки", "I.Download");
    }

    private void AddRailButton(string id, string title, string iconKey)
    {
        // An unknown icon key falls back to I.Globe. FindResource throws if that fallback is
        // missing too.
        var geo = TryFindResource(iconKey) as Geometry ?? (Geometry)FindResource("I.Globe");
        var btn = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (Style)FindResource("RailToggle"),
            ToolTip = title,
            Content = new Icon { Data = geo, Size = 20, Filled = true }
        };
        AutomationPropertiesHelper.SetName(btn, title);
        // Each button toggles its own panel by id, so clicking the checked button closes the
        // panel.
        btn.Click += (_, _) => ToggleSide(id);
        _railButtons[id] = btn;

        // маленький значок наложен на правый верхний угол кнопки
        var badge = new Ellipse
        {
            Width = 11, Height = 11,
            Fill = (Brush)FindResource("GoldBrush"),
            Stroke = (Brush)FindResource("ChromeBrush"),
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 2, 0),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // The badge and the button share one Grid cell, so the badge overlays the button's corner.
        // Its IsHitTestVisible is false so clicks still reach the button.
        _railBadges[id] = badge;
        var wrap = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        wrap.Children.Add(btn);
        wrap.Children.Add(badge);
        RailItems.Children.Add(wrap);
    }

    /// <summary>
    /// Ids without a badge, such as unknown ids, are ignored.
    /// </summary>
    private void SetBadge(string id, bool on)
    {
        if (_railBadges.TryGetValue(id, out var b)) b.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Панель открыта и её окно видно и активно.</summary>
    private bool IsSideFocused(string id)
        => _sideOpen && _sideMode == id && (_sideWin?.IsVisible ?? false) && _sideWin.IsActive;

    /// <summary>
    /// A panel notification is dropped if that panel is open, visible and active. Otherwise it sets
    /// the rail badge, and it reaches the tray only when the main window is not in the foreground.
    /// _notifySite records which panel raised the latest tray notification.
    /// </summary>
    private void OnSideNotification(SidePanelSite site, string title, string body)
    {
        if (IsSideFocused(site.Id)) return;   // панель на виду и активна — ответ уже в ней самой
        SetBadge(site.Id, true);
        // уведомление в трее — только если главное окно не активно, скрыто или свёрнуто
        if (IsActive && IsVisible && WindowState != WindowState.Minimized) return;
        _notifySite = site.Id;
        // An empty title falls back to the panel's configured title.
        _tray?.Notify(string.IsNullOrEmpty(title) ? site.Title : title, body);
    }

    // ---------------------------------------------------------------- STATE
    private void ToggleSide(string id) { if (_sideMode == id && _sideOpen) CloseSide(); else OpenSide(id); }

    private async void OpenSide(string id)
    {
        _sideMode = id;
        _sideOpen = true;
        SyncSideWindow();
        SetBadge(id, false);
        // Only the rail button whose key equals id ends up checked.
        foreach (var (key, btn) in _railButtons) btn.IsChecked = (key == id);
        // All cached site views are hidden. Only the requested one is made visible once it is
        // ready.
        foreach (var wv in _sideViews.Values) wv.Visibility = Visibility.Collapsed;
        SideEmpty.Visibility = Visibility.Collapsed;
        SideClear.Visibility = Visibility.Collapsed;
        SideSearchFrame.Visibility = id == "history" || id == "bookmarks" ? Visibility.Visible : Visibility.Collapsed;
        SideSearchBox.Text = "";
        SideSearchHint.Visibility = Visibility.Visible;

        // A configured site whose id matches takes precedence over the built-in list handling
        // below.
        var site = _settings.SidePanels.FirstOrDefault(s => s.Id == id);
        if (site != null)
        {
            SideTitle.Text = site.Title;
            SideScroll.Visibility = Visibility.Collapsed;
            SideWebHost.Visibility = Visibility.Visible;
            SideAction.Visibility = Visibility.Visible;
            SideAction.ToolTip = "Открыть во вкладке";
            SideActionIcon.Data = (Geometry)FindResource("I.Expand");
            if (string.IsNullOrWhiteSpace(site.Url))
            {
                var url = Dialogs.Ask(this, site.Title, "Адрес веб-версии " + site.Title + " (откроется в боковой панели):", "https://");
                if (string.IsNullOrWhiteSpace(url) || url == "https://") { CloseSide(); return; }
                site.Url = UrlHelper.FromInput(url!, _settings.SearchUrl);
                App.SaveSettings();
            }
            var view = await GetSideViewAsync(site);
            // If the user switched panels or closed the panel during initialization, the view
            // stays cached but is not shown. CloseSide sets _sideMode to null, so closing also
            // fails this check.
            if (_sideMode != id) return;
            // Resumes a view that CloseSide suspended. Errors are ignored.
            try { if (view.CoreWebView2?.IsSuspended == true) view.CoreWebView2.Resume(); } catch { }
            view.Visibility = Visibility.Visible;
        }
        else
        {
            SideWebHost.Visibility = Visibility.Collapsed;
            SideScroll.Visibility = Visibility.Visible;
            // An id that is neither a configured site nor one of these three only gets the shared
            // setup above, and the title is left as it was.
            switch (id)
            {
                case "bookmarks":
                    SideTitle.Text = "Закладки";
                    SideAction.Visibility = Visibility.Collapsed;
                    ShowSideList(_library.Bookmarks, "PageEntryTemplate", "Закладок пока нет. Нажмите звёздочку в адресной строке, чтобы сохранить страницу.");
                    break;
                case "history":
                    SideTitle.Text = "История";
                    SideAction.Visibility = Visibility.Collapsed;
                    SideClear.Visibility = Visibility.Visible;
                    ShowSideList(_library.History, "PageEntryTemplate", "История пуста.");
                    break;
                case "downloads":
                    SideTitle.Text = "Загрузки";
                    SideAction.Visibility = Visibility.Collapsed;
                    ShowSideList(Tabs.Downloads, "DownloadTemplate", "Скачанные файлы появятся здесь.");
                    break;
            }
        }
    }

    private void ShowSideList(System.Collections.IEnumerable items, string templateKey, string emptyText)
    {
        SideItems.ItemTemplate = (DataTemplate)FindResource(templateKey);
        SideItems.ItemsSource = items;
        SideEmpty.Text = emptyText;
        // Enumerates the source once just to decide whether the empty-list message is shown.
        bool any = Enumerable.Any(items.Cast<object>());
        SideEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        // списки пополняются, пока панель открыта — следим за ними,
        // чтобы обновлять надпись о пустом списке
        if (items is System.Collections.Specialized.INotifyCollectionChanged inc)
        {
            // Unsubscribing first keeps repeated opens of the same collection from stacking
            // duplicate handlers.
            inc.CollectionChanged -= SideList_Changed;
            inc.CollectionChanged += SideList_Changed;
        }
    }

    private void SideList_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Handlers may remain on several collections. Only changes to the collection currently
        // bound are acted on, so a filtered search result (a plain List) ignores changes to the
        // underlying list.
        if (!ReferenceEquals(sender, SideItems.ItemsSource)) return;
        SideEmpty.Visibility = SideItems.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseSide()
    {
        _sideMode = null;
        _sideOpen = false;
        SyncSideWindow();
        SideSearchFrame.Visibility = Visibility.Collapsed;
        SideSearchBox.Text = "";
        foreach (var btn in _railButtons.Values) btn.IsChecked = false;
        foreach (var (id, wv) in _sideViews)
        {
            wv.Visibility = Visibility.Collapsed;
            // панели с KeepAlive и страницы, играющие звук, не усыпляем
            bool hidden = _settings.SidePanels.FirstOrDefault(s => s.Id == id)?.KeepAlive == true;
            var core = wv.CoreWebView2;
            // Fire-and-forget. TrySuspend swallows its own exceptions, so the discarded task never
            // surfaces an error.
            if (core != null && !hidden && !core.IsDocumentPlayingAudio) _ = TrySuspend(core);
        }
        // Keyboard focus returns to the active tab's page.
        Tabs.Active?.FocusPage();
    }

    private static async Task TrySuspend(CoreWebView2 core)
    {
        try { await core.TrySuspendAsync(); } catch { }
    }

    /// <summary>
    /// Views are cached by site id. The view is stored and attached to the host before the awaited
    /// initialization, so a second call during that await returns the same, not yet initialized
    /// instance.
    /// </summary>
    private async Task<WebView2> GetSideViewAsync(SidePanelSite site)
    {
        if (_sideViews.TryGetValue(site.Id, out var existing)) return existing;
        var view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 31, 35, 40) };
        _sideViews[site.Id] = view;
        SideWebHost.Children.Add(view);
        await WebEnvironment.InitAsync(view);
        view.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Pop-ups from the panel open as browser tabs instead of separate windows.
            e.Handled = true;
            OpenInNewTab(e.Uri);
        };
        // уведомления страницы перехватываем и показываем сами
        try
        {
            view.CoreWebView2.NotificationReceived += (_, e) =>
            {
                e.Handled = true;
                OnSideNotification(site, e.Notification.Title ?? "", e.Notification.Body ?? "");
            };
        }
        catch { }
        var core = view.CoreWebView2;
        // счётчик в заголовке вида "(3) Inbox" означает количество непрочитанных
        core.DocumentTitleChanged += (_, _) =>
        {
            // Only a leading count in parentheses counts as unread. "(3) Inbox" matches, "Inbox
            // (3)" does not.
            bool unread = System.Text.RegularExpressions.Regex.IsMatch(core.DocumentTitle ?? "", @"^\(\d+\)");
            // Unread mail while the panel is focused leaves the badge as it is. A title without a
            // count clears the badge.
            if (unread && !IsSideFocused(site.Id)) SetBadge(site.Id, true);
            else if (!unread) SetBadge(site.Id, false);
        };
        view.CoreWebView2.Navigate(site.Url);
        return view;
    }

    private void SideClose_Click(object sender, RoutedEventArgs e) => CloseSide();
    private void SideAction_Click(object sender, RoutedEventArgs e)
    {
        var site = _settings.SidePanels.FirstOrDefault(s => s.Id == _sideMode);
        if (site != null)
        {
            // Opens the page the panel is currently on, falling back to the configured URL if the
            // view does not exist or has no source yet.
            var url = _sideViews.TryGetValue(site.Id, out var wv) ? (wv.CoreWebView2?.Source ?? site.Url) : site.Url;
            OpenInNewTab(url);
        }
        else if (_sideMode == "history")
            Dialogs.ClearBrowsingData(this, _library, () => Tabs.Tabs.FirstOrDefault(t => t.IsCreated && !t.IsPrivate)?.Core?.Profile, _vault);
    }

    private void ClearBrowsingData_Click(object sender, RoutedEventArgs e)
        => Dialogs.ClearBrowsingData(this, _library, () => Tabs.Tabs.FirstOrDefault(t => t.IsCreated && !t.IsPrivate)?.Core?.Profile, _vault);

    private void SideSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // An empty query rebinds the full live collection and restores its empty message. A
        // non-empty one binds a snapshot list.
        var q = SideSearchBox.Text.Trim();
        SideSearchHint.Visibility = string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;
        if (_sideMode == "history")
        {
            if (string.IsNullOrEmpty(q)) { SideItems.ItemsSource = _library.History; SideEmpty.Visibility = _library.History.Count == 0 ? Visibility.Visible : Visibility.Collapsed; SideEmpty.Text = "История пуста."; return; }
            // Case-insensitive substring match on the title or the URL. Null or empty fields never
            // match.
            var filtered = _library.History.Where(h => (!string.IsNullOrEmpty(h.Title) && h.Title.Contains(q, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(h.Url) && h.Url.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            SideItems.ItemsSource = filtered; SideEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed; SideEmpty.Text = "Ничего не найдено.";
        }
        else if (_sideMode == "bookmarks")
        {
            if (string.IsNullOrEmpty(q)) { SideItems.ItemsSource = _library.Bookmarks; SideEmpty.Visibility = _library.Bookmarks.Count == 0 ? Visibility.Visible : Visibility.Collapsed; SideEmpty.Text = "Закладок пока нет."; return; }
            var filtered = _library.Bookmarks.Where(b => (!string.IsNullOrEmpty(b.Title) && b.Title.Contains(q, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrEmpty(b.Url) && b.Url.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            SideItems.ItemsSource = filtered; SideEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed; SideEmpty.Text = "Ничего не найдено.";
        }
    }

    private void SideItem_Click(object sender, MouseButtonEventArgs e)
    {
        // Each list item carries its PageEntry in Tag.
        if ((sender as FrameworkElement)?.Tag is PageEntry entry) OpenInNewTab(entry.Url);
    }

    private void Bookmarks_Click(object sender, RoutedEventArgs e) => OpenSide("bookmarks");

    private void BookmarksBarMenu_Click(object sender, RoutedEventArgs e) => ToggleBookmarksBar();

    private void ToggleBookmarksBar()
    {
        // The setting is flipped, applied to the bar and persisted at once.
        _settings.ShowBookmarksBar = !_settings.ShowBookmarksBar;
        BookmarksBar.Visibility = _settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
        App.SaveSettings();
    }

    private void BookmarkBarItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is PageEntry entry)
        {
            // A bookmark replaces the active tab only when that tab is a new-tab page. Otherwise
            // it opens in a fresh tab.
            if (Tabs.Active == null || !Tabs.Active.IsNewTab) Tabs.NewTab(entry.Url);
            else Tabs.Active.Navigate(entry.Url);
        }
    }

    private void History_Click(object sender, RoutedEventArgs e) => OpenSide("history");

    private void Downloads_Click(object sender, RoutedEventArgs e)
    {
        // The download badge is cleared even when this click closes the panel.
        DownloadBadge.Visibility = Visibility.Collapsed;
        ToggleSide("downloads");
    }

    private void Download_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is DownloadItem item) item.Open();
    }

    private void DownloadPause_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is DownloadItem item) item.TogglePause();
        // The click is marked handled so it does not bubble further up the item template.
        e.Handled = true;
    }

    private void DownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is DownloadItem item) item.ShowInFolder();
        e.Handled = true;
    }
}
