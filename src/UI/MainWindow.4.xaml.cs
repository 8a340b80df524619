/*
 * Drives the tab strip of the main window: the ad-block shield popup, tab width layout, wheel
 * scrolling, live drag-and-drop of tabs, the tab and space context menus, and the account button
 * with its cached avatar. A drag runs through Tab_MouseDown, which arms it and captures the mouse,
 * then Tab_MouseMove, which starts it past a 6 px threshold via StartTabDrag and then moves the
 * floating tab and slides its peers. Tab_MouseUp calls FinishDrag, which reads the shared _drag*
 * fields before EndDrag resets them, then moves the tab to a space, to another window or to a new
 * index. Most tab and space changes here are followed by SaveSession.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the shield popup for the active tab: how many requests were blocked for its Core, how
    /// many domains the rule base holds, and whether protection is on for its host. Does nothing
    /// when no tab is active.
    /// </summary>
    private void Shield_Click(object sender, RoutedEventArgs e)
    {
        var tab = Tabs.Active;
        if (tab is null) return;

        var host = UrlHelper.Host(tab.Url);
        var blocked = AdBlock.GetBlockedCount(tab.Core);
        ShieldBlockedCountText.Text = $"Заблокировано на странице: {blocked}";
        ShieldDbRulesText.Text = $"В базе правил: {AdBlock.Count:N0} доменов";

        // «Защита включена на этом сайте» — галочка видна, только если хост не в белом списке
        ShieldToggleHost.IsChecked = !AdBlock.IsHostAllowed(host);
        ShieldPopup.IsOpen = true;
    }

    /// <summary>
    /// The checkbox shows "protection on", so its new state is inverted before it is stored as the
    /// host's allowed flag. A tab without a host is ignored.
    /// </summary>
    private void ShieldToggleHost_Click(object sender, RoutedEventArgs e)
    {
        var tab = Tabs.Active;
        if (tab is null) return;
        var host = UrlHelper.Host(tab.Url);
        if (string.IsNullOrEmpty(host)) return;

        // Comparing with true treats an indeterminate (null) state as unchecked.
        bool enabled = ShieldToggleHost.IsChecked == true;
        AdBlock.SetHostAllowed(host, !enabled);
        // Reloads the page so it loads again under the changed rule.
        tab.Reload();
    }

    /// <summary>
    /// Пересчитывает ширину вкладок: закреплённые — 36 px, остальные делят место (56–200 px).
    /// </summary>
    private void UpdateTabWidths()
    {
        // Worked example: TabArea 1000 px wide, 2 pinned and 8 regular tabs gives available = 1000
        // - 40 - 76 = 884, and each regular tab gets 884 / 8 - 2 = 108.5 px, clamped to
        // TabMinWidth..TabMaxWidth.
        var tabs = Tabs.Visible.Cast<BrowserTab>().ToList();
        int pinned = tabs.Count(t => t.IsPinned);
        int regular = tabs.Count - pinned;

        // Math.Max keeps the space at 0 rather than negative when the area is narrower than the
        // reserved part.
        double available = Math.Max(0, TabArea.ActualWidth - 40 /* кнопка + */ - pinned * 38);
        // With only pinned tabs there is nothing to divide by, so the regular width just falls
        // back to the maximum.
        double regWidth = regular == 0
            ? TabMaxWidth
            : Math.Clamp(available / regular - 2, TabMinWidth, TabMaxWidth);

        foreach (var t in tabs)
            t.DisplayWidth = t.IsPinned ? PinnedTabWidth : regWidth;
    }

    /// <summary>Открыть адрес в новой вкладке.</summary>
    public void OpenInNewTab(string url)
    {
        Tabs.NewTab(url, activate: true);
    }

    /// <summary>Перерисовать список вкладок (например, после смены настроек).</summary>
    public void RefreshTabsView() => Tabs.RefreshVisible();

    /// <summary>Колесо над полосой вкладок прокручивает ее горизонтально (без зажатого Shift).</summary>
    private void TabArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only takes the wheel when the strip can scroll; otherwise the event stays unhandled. One
        // notch (Delta 120) moves 72 px, and a forward turn (positive Delta) moves toward the
        // start.
        if (TabScroll.ScrollableWidth > 0)
        {
            TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta * 0.6);
            e.Handled = true;
        }
    }

    private void TabArea_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // A middle click on the strip itself, not on a button, opens a blank tab and puts focus in
        // the address bar.
        if (e.ChangedButton == MouseButton.Middle && e.OriginalSource is not Button)
        {
            Tabs.NewTab();
            FocusAddress();
            e.Handled = true;
        }
    }

    private void Tab_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Each tab element carries its BrowserTab in Tag.
        if (sender is not FrameworkElement el || el.Tag is not BrowserTab tab) return;
        // Вкладка активируется любой кнопкой мыши.
        Tabs.ActivateAsync(tab);

        // Only the left button arms a drag. _dragging stays false until the pointer moves past the
        // threshold in Tab_MouseMove, so a plain click never reorders.
        if (e.ChangedButton == MouseButton.Left &&
            e.OriginalSource is not Button)   // клик по крестику не запускает перетаскивание
        {
            _dragTab = tab;
            _dragStart = e.GetPosition(TabStrip);
            _dragging = false;
            // SubTree capture keeps move and up events coming to this tab element and its children
            // even after the pointer leaves it, and even outside the window.
            Mouse.Capture(el, CaptureMode.SubTree);
        }
    }

    /// <summary>Начать живое перетаскивание: вкладка становится «парящей», остальные смещаются.</summary>
    private void StartTabDrag(Point pos)
    {
        if (_dragTab is null) return;

        // The origin index is taken in the full Tabs.Tabs list. The target starts equal to it, so
        // a drop without any movement is a no-op in FinishDrag.
        _dragging = true;
        _dragTab.IsDragging = true;
        _dragOriginIndex = Tabs.Tabs.IndexOf(_dragTab);
        _dragTargetIndex = _dragOriginIndex;
        _dragMouseStartX = pos.X;
        _dragContainer = TabStrip.ItemContainerGenerator.ContainerFromItem(_dragTab) as FrameworkElement;

        if (_dragContainer is not null)
        {
            // A raised Z-index draws the floating tab above the neighbours that slide under it.
            Panel.SetZIndex(_dragContainer, 100);
            if (_dragContainer.RenderTransform is not TranslateTransform)
                _dragContainer.RenderTransform = new TranslateTransform();
        }

        // Снимок раскладки видимых вкладок (координаты — в системе TabStrip)
        _dragSlots.Clear();
        // The slot snapshot is taken before any offsets are applied. Target hit tests during the
        // drag therefore use the original layout, not the positions being animated. Tabs without a
        // generated container are left out.
        foreach (var t in Tabs.Visible.Cast<BrowserTab>())
        {
            if (TabStrip.ItemContainerGenerator.ContainerFromItem(t) is not FrameworkElement cont) continue;
            var pt = cont.TranslatePoint(new Point(0, 0), TabStrip);
            _dragSlots.Add(new TabDragSlot(t, cont, pt.X, cont.ActualWidth));
        }

        // The start X and width come from the snapshot slot if there is one, otherwise from the
        // container, otherwise from the pointer and DisplayWidth.
        var draggedSlot = _dragSlots.FirstOrDefault(s => s.Tab == _dragTab);
        if (draggedSlot is not null)
        {
            _dragTabStartX = draggedSlot.StartX;
            _dragTabWidth = draggedSlot.Width;
        }
        else if (_dragContainer is not null)
        {
            _dragTabStartX = _dragContainer.TranslatePoint(new Point(0, 0), TabStrip).X;
            _dragTabWidth = _dragContainer.ActualWidth;
        }
        else
        {
            _dragTabStartX = pos.X;
            _dragTabWidth = _dragTab.DisplayWidth;
        }

        Cursor = Cursors.SizeAll;
    }

    private void Tab_MouseMove(object sender, MouseEventArgs e)
    {
        // A move with nothing armed, for example after a press on a close button, is ignored.
        if (_dragTab is null) return;

        // Кнопка уже отпущена (терялся MouseUp вне окна) — снимаем перетаскивание
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // Left button no longer held means the release was missed, so the drag is torn down
            // without applying a drop.
            EndDrag();
            return;
        }

        var pos = e.GetPosition(TabStrip);

        // The drag starts only after moving more than 6 px on either axis. The first move only
        // sets up the drag; floating begins on the next event.
        if (!_dragging)
        {
            // Дрожание мыши при обычном клике не считается перетаскиванием вкладки
            if (Math.Abs(pos.X - _dragStart.X) <= 6 && Math.Abs(pos.Y - _dragStart.Y) <= 6)
                return;
            StartTabDrag(pos);
            return;
        }

        // Автопрокрутка полосы вкладок у её краёв
        var scrollPos = e.GetPosition(TabScroll);
        // Within 30 px of either edge of TabScroll, each move event scrolls by 12 px, clamped to
        // 0..ScrollableWidth.
        const double EdgeZone = 30, ScrollStep = 12;
        if (scrollPos.X < EdgeZone && TabScroll.HorizontalOffset > 0)
            TabScroll.ScrollToHorizontalOffset(Math.Max(0, TabScroll.HorizontalOffset - ScrollStep));
        else if (scrollPos.X > TabScroll.ActualWidth - EdgeZone
                 && TabScroll.HorizontalOffset < TabScroll.ScrollableWidth)
            TabScroll.ScrollToHorizontalOffset(Math.Min(TabScroll.ScrollableWidth, TabScroll.HorizontalOffset + ScrollStep));

        // Мышь ушла далеко вверх/вниз — вкладку выносят из полосы, перестановку отменяем
        if (pos.Y < -20 || pos.Y > TabStrip.ActualHeight + 30)
        {
            // Остальные вкладки возвращаются на свои места
            foreach (var s in _dragSlots)
                if (s.Tab != _dragTab) AnimateTabOffset(s.Container, 0);
            // Resetting the target means that, after a pull-out, a drop inside the strip cannot
            // reorder by accident.
            _dragTargetIndex = _dragOriginIndex;

            // Тащимая вкладка по-прежнему следует за курсором по X
            double curX = pos.X - _dragMouseStartX;
            if (_dragContainer?.RenderTransform is TranslateTransform t)
            {
                // Clearing the animation first lets the local X value take effect. Otherwise a
                // held animation value would override it.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.X = curX;
            }

            // Курсор подсказывает, можно ли вынести вкладку в отдельное окно
            Cursor = Tabs.Tabs.Count > 1 ? Cursors.Hand : Cursors.No;
            return;
        }

        Cursor = Cursors.SizeAll;

        // ── «Парящая» вкладка: следует за курсором со своего места ──
        double curOffset = pos.X - _dragMouseStartX;
        if (_dragContainer is not null)
        {
            if (_dragContainer.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform();
                _dragContainer.RenderTransform = tt;
            }
            tt.BeginAnimation(TranslateTransform.XProperty, null);
            tt.X = curOffset;
        }

        // Центр парящей вкладки — по нему определяем целевую позицию.
        // Для закреплённых вкладок — только другие закреплённые.
        double dragCenter = _dragTabStartX + curOffset + _dragTabWidth * 0.5;
        // Pinned tabs reorder only among pinned tabs, and regular tabs only among regular ones.
        var peers = _dragSlots.Where(s => s.Tab.IsPinned == _dragTab!.IsPinned).ToList();
        int self = peers.FindIndex(s => s.Tab == _dragTab);
        // If the dragged tab had no slot in the snapshot, no reordering is computed.
        if (self < 0) return;

        int target = self;
        // Each scan stops at the first peer whose center has not been passed. Since the center
        // cannot be past a right peer and before a left peer at once, only one scan can move the
        // target.
        for (int i = self + 1; i < peers.Count; i++)
        {
            var o = peers[i];
            if (dragCenter > o.StartX + o.Width * 0.5) target = i; else break;
        }
        for (int i = self - 1; i >= 0; i--)
        {
            var o = peers[i];
            if (dragCenter < o.StartX + o.Width * 0.5) target = i; else break;
        }

        // The peer position is turned into an index in the full Tabs.Tabs list, which is what
        // Tabs.Move in FinishDrag expects.
        _dragTargetIndex = Tabs.Tabs.IndexOf(peers[target].Tab);

        // Сдвигаем остальные вкладки на место тащимой
        for (int i = 0; i < peers.Count; i++)
        {
            if (i == self) continue;
            double offset = 0;
            if (target > self)
            {
                if (i > self && i <= target) offset = -_dragTabWidth;
            }
            else if (target < self)
            {
                if (i >= target && i < self) offset = _dragTabWidth;
            }
            AnimateTabOffset(peers[i].Container, offset);
        }
    }

    /// <summary>Плавно переместить вкладку-контейнер на смещение X (анимация скольжения).</summary>
    private static void AnimateTabOffset(FrameworkElement container, double targetOffset)
    {
        // Creates the transform if the container does not have one yet.
        var transform = container.RenderTransform as TranslateTransform;
        if (transform is null)
        {
            transform = new TranslateTransform();
            container.RenderTransform = transform;
        }

        // Within 0.5 px of the target nothing restarts. A new animation sets only To, so it starts
        // from the current animated value and repeated move events stay smooth.
        if (Math.Abs(transform.X - targetOffset) < 0.5) return;

        // A 160 ms ease-out slide. The animation keeps holding its final value after it ends,
        // which is why EndDrag removes it before resetting X.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            To = targetOffset,
            Duration = System.TimeSpan.FromMilliseconds(160),
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        transform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private void EndDrag()
    {
        // Сбрасываем смещения всех вкладок
        foreach (var s in _dragSlots)
        {
            if (s.Container.RenderTransform is TranslateTransform t)
            {
                // Removing the held animation is needed before X = 0 can take effect.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.X = 0;
            }
            Panel.SetZIndex(s.Container, 0);
        }
        _dragSlots.Clear();

        // The dragged container is reset on its own, because it may not be among the snapshot
        // slots.
        if (_dragContainer is not null)
        {
            if (_dragContainer.RenderTransform is TranslateTransform ft)
            {
                ft.BeginAnimation(TranslateTransform.XProperty, null);
                ft.X = 0;
            }
            Panel.SetZIndex(_dragContainer, 0);
            _dragContainer = null;
        }

        if (_dragTab is not null)
        {
            _dragTab.IsDragging = false;
            _dragTab = null;
        }
        _dragging = false;
        // A null Cursor returns the window to the default cursor.
        Cursor = null;
        // Releases the capture taken in Tab_MouseDown.
        if (Mouse.Captured is not null) Mouse.Capture(null);
    }

    /// <summary>Завершить перетаскивание: перестановка / вынос в пространство / вынос в окно.</summary>
    private void FinishDrag(MouseEventArgs e)
    {
        // The drag state is copied here because EndDrag below clears these fields.
        var drag = _dragTab;
        var wasDragging = _dragging;
        var target = _dragTargetIndex;
        var origin = _dragOriginIndex;
        var upPos = e.GetPosition(SpaceList);
        bool overSpaces = upPos.X >= 0 && upPos.X <= SpaceList.ActualWidth
                          && upPos.Y >= 0 && upPos.Y <= SpaceList.ActualHeight;

        Space? spaceTarget = null;
        if (overSpaces)
        {
            // Walks up from the hit visual to the first element whose Tag is a Space, meaning the
            // space item under the pointer.
            var hit = VisualTreeHelper.HitTest(SpaceList, upPos);
            var visual = hit?.VisualHit;
            while (visual is not null)
            {
                if (visual is FrameworkElement fe && fe.Tag is Space)
                    break;
                visual = VisualTreeHelper.GetParent(visual);
            }
            // Dropping on the active space counts only for a pinned tab. For a regular tab it
            // would change nothing.
            if (visual is FrameworkElement hitFe && hitFe.Tag is Space s
                && (s != Tabs.ActiveSpace || drag?.IsPinned == true)) spaceTarget = s;
        }

        var upPt = e.GetPosition(TabStrip);
        bool outsideTabArea = upPt.Y < -20 || upPt.Y > TabStrip.ActualHeight + 30;

        EndDrag();
        // A press and release without crossing the threshold ends here with no move.
        if (drag is null || !wasDragging) return;

        // A space drop comes first, then a drop outside the strip, then a reorder.
        if (spaceTarget is not null)
        {
            Tabs.MoveToSpace(drag, spaceTarget);
            SaveSession();
        }
        else if (outsideTabArea)
        {
            // Вынос за пределы полосы вкладок: в другое окно под курсором или в новое окно
            var screenPt = PointToScreen(e.GetPosition(this));
            // Looks for another visible MainWindow whose bounds contain the release point on
            // screen.
            var targetWin = System.Windows.Application.Current.Windows.OfType<MainWindow>()
                .FirstOrDefault(w => w != this && w.IsVisible
                    && screenPt.X >= w.Left && screenPt.X <= w.Left + w.ActualWidth
                    && screenPt.Y >= w.Top && screenPt.Y <= w.Top + w.ActualHeight);
            if (targetWin is not null)
            {
                // The tab is recreated in the other window from its PersistUrl, title and pinned
                // flag, and only then closed here.
                targetWin.Tabs.NewTab(drag.PersistUrl, activate: true, title: drag.Title, pinned: drag.IsPinned);
                Tabs.Close(drag);
                targetWin.Activate();
                SaveSession();
            }
            else if (Tabs.Tabs.Count > 1)
            {
                // Единственную вкладку в новое окно не выносим
                var second = new MainWindow(drag.PersistUrl, isSecondary: true)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = Math.Max(0, screenPt.X - 120),
                    Top = Math.Max(0, screenPt.Y - 20),
                    Width = Math.Min(Width, SystemParameters.WorkArea.Width),
                    Height = Math.Min(Height, SystemParameters.WorkArea.Height),
                };
                // The new window's top-left sits 120 px left of and 20 px above the cursor,
                // clamped to 0, and its size is capped to the work area.
                second.Show();
                second.Activate();
                Tabs.Close(drag);
                SaveSession();
            }
        }
        else if (target >= 0 && target < Tabs.Tabs.Count && target != origin)
        {
            Tabs.Move(drag, target);
            SaveSession();
        }
    }

    private void Tab_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Every left release goes to FinishDrag, before the sender is checked, so a captured drag
        // always ends even if the release lands elsewhere.
        if (e.ChangedButton == MouseButton.Left)
        {
            FinishDrag(e);
            return;
        }

        if (sender is not FrameworkElement el || el.Tag is not BrowserTab tab) return;

        // A middle click closes the tab and a right click opens its menu; both mark the event
        // handled.
        if (e.ChangedButton == MouseButton.Middle)
        {
            Tabs.Close(tab);
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            ShowTabMenu(tab, el);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds a menu item that runs the action on Click, optionally disabled.
    /// </summary>
    private static MenuItem Item(string header, Action action, bool enabled = true)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled };
        mi.Click += (_, _) => action();
        return mi;
    }

    private void ShowTabMenu(BrowserTab tab, FrameworkElement anchor)
    {
        // The menu is rebuilt on every right click, so the toggle labels reflect the tab's current
        // pinned, muted and keep-awake state.
        var menu = new ContextMenu();
        menu.Items.Add(Item(tab.IsPinned ? "Открепить вкладку" : "Закрепить вкладку", () => Tabs.SetPinned(tab, !tab.IsPinned)));
        menu.Items.Add(Item(tab.IsMuted ? "Включить звук" : "Выключить звук", tab.ToggleMute, enabled: tab.IsCreated));
        // The duplicate is inserted right after the original, in the same space.
        menu.Items.Add(Item("Дублировать", () => Tabs.NewTab(tab.PersistUrl, index: Tabs.Tabs.IndexOf(tab) + 1, title: tab.Title, spaceId: tab.SpaceId)));
        menu.Items.Add(Item("Скопировать адрес", () => Clipboard.SetText(tab.Url)));
        menu.Items.Add(Item("Перезагрузить", () => tab.Reload(), tab.IsCreated));
        menu.Items.Add(Item("Перезагрузить все вкладки", () => Tabs.ReloadAll()));

        // Не усыплять эту вкладку / не усыплять этот сайт
        menu.Items.Add(Item(tab.KeepAwake ? "Разрешить усыплять вкладку" : "Не усыплять эту вкладку",
            () => { tab.KeepAwake = !tab.KeepAwake; ScheduleSessionSave(); }));

        var siteHost = UrlHelper.Host(tab.Url);
        // The per-site entry appears only for tabs with a host that are not internal pages.
        if (!string.IsNullOrEmpty(siteHost) && !UrlHelper.IsInternal(tab.Url))
        {
            // The check ignores case; removal drops every case variant, while adding stores the
            // host as it is. The flag is fixed when the menu is built.
            bool never = _settings.NeverSleepHosts.Contains(siteHost, StringComparer.OrdinalIgnoreCase);
            menu.Items.Add(Item(never ? "Разрешить усыплять " + siteHost : "Не усыплять сайт " + siteHost, () =>
            {
                if (never) _settings.NeverSleepHosts.RemoveAll(h => string.Equals(h, siteHost, StringComparison.OrdinalIgnoreCase));
                else _settings.NeverSleepHosts.Add(siteHost);
                App.SaveSettings();
            }));
        }

        // Переместить в пространство
        var moveMenu = new MenuItem { Header = "Переместить в пространство" };
        // Lists only the spaces other than the tab's own; the submenu is added only if there is at
        // least one.
        foreach (var sp in Tabs.Spaces.Where(s => s.Id != tab.SpaceId))
        {
            var target = sp;
            moveMenu.Items.Add(Item($"{target.Icon}  {target.Name}", () => Tabs.MoveToSpace(tab, target)));
        }
        if (moveMenu.Items.Count > 0) menu.Items.Add(moveMenu);

        menu.Items.Add(new Separator());
        // Sleeping and discarding are disabled for the active tab and for tabs that are not
        // created yet.
        menu.Items.Add(Item("Усыпить", () => tab.SleepAsync(force: true), enabled: tab.IsCreated && !tab.IsActive));
        menu.Items.Add(Item("Выгрузить из памяти", () => Tabs.Discard(tab), enabled: tab.IsCreated && !tab.IsActive));
        menu.Items.Add(Item("Открыть закрытую вкладку", () => Tabs.ReopenClosed(), enabled: Tabs.RecentlyClosed.Any()));
        menu.Items.Add(Item("Закрыть вкладки справа", () => Tabs.CloseToTheRight(tab)));
        menu.Items.Add(Item("Закрыть другие", () => Tabs.CloseOthers(tab)));
        menu.Items.Add(Item("Закрыть вкладку", () => Tabs.Close(tab)));

        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void Logo_Click(object sender, RoutedEventArgs e)
    {
        // Opens the main menu below the logo button.
        MainMenu.PlacementTarget = LogoButton;
        MainMenu.Placement = PlacementMode.Bottom;
        MainMenu.IsOpen = true;
    }

    private void Space_Click(object sender, MouseButtonEventArgs e)
    {
        // Switching spaces also saves the session so the chosen space is kept.
        if (sender is not FrameworkElement el || el.Tag is not Space sp) return;
        Tabs.SwitchSpace(sp);
        SaveSession();
    }

    // ── Пространства ────────────────────────────────────────────────────────
    private void Space_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement el || el.Tag is not Space s) return;

            var menu = new ContextMenu();
            menu.Items.Add(Item("Название и значок…", () => EditSpace(s)));
            menu.Items.Add(Item("Усыпить вкладки пространства", () =>
            {
                // Sleeps every non-pinned, non-active tab of this space. ToList takes a snapshot
                // before the loop.
                foreach (var t in Tabs.Tabs.Where(t => t.SpaceId == s.Id && !t.IsPinned && !t.IsActive).ToList())
                    t.SleepAsync();
            }));
            menu.Items.Add(new Separator());
            // Deleting asks first and is disabled when only one space remains.
            menu.Items.Add(Item("Удалить пространство", () =>
            {
                if (System.Windows.MessageBox.Show(this, $"Удалить пространство «{s.Name}»? Его вкладки переедут в другое пространство.",
                        "SELLELIX", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Tabs.RemoveSpace(s);
                    SaveSession();
                }
            }, enabled: Tabs.Spaces.Count > 1));
            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = PlacementMode.Right;
            menu.IsOpen = true;
            e.Handled = true;
        }

    private void EditSpace(Space s)
    {
        // A null result means the dialog was cancelled, and nothing changes.
        var result = Dialogs.EditSpace(this, "Пространство", s.Name, s.Icon);
        if (result is null) return;
        Tabs.RenameSpace(s, result.Value.Name, result.Value.Icon);
        SaveSession();
    }

    private void NewSpace_Click(object sender, RoutedEventArgs e)
    {
        // A new space starts with an empty name and a star icon, and becomes the active space
        // right away.
        var result = Dialogs.EditSpace(this, "Новое пространство", "", "⭐");
        if (result is null) return;
        var sp = Tabs.AddSpace(result.Value.Name, result.Value.Icon);
        Tabs.SwitchSpace(sp);
        SaveSession();
    }

    // ── LANLAVEX: аккаунт в полосе вкладок ────────────────────────────────────
    // После входа показывает аватар и никнейм. Кэш аватара кладём в AppPaths.Root.
    private static string AvatarFile => System.IO.Path.Combine(AppPaths.Root, "avatar.bin");

    /// <summary>
    /// As an async void handler it catches and logs every exception itself, so a failed download
    /// cannot escape.
    /// </summary>
    private async void UpdateAccountButton()
    {
        var acc = LanlavexAccount.Instance;
        try
        {
            // Signed out: shows the generic icon, clears the image, and deletes the cached avatar,
            // ignoring any failure while deleting.
            if (!acc.SignedIn)
            {
                AccountAvatar.Visibility = Visibility.Collapsed;
                AccountIcon.Visibility   = Visibility.Visible;
                AccountImage.Source      = null;
                AccountButton.ToolTip    = "Войти через LANLAVEX";
                try
                {
                    if (File.Exists(AvatarFile)) File.Delete(AvatarFile);
                }
                catch
                {
                }
                return;
            }

            var user = acc.User;
            // Falls back to Login when Nickname is blank.
            var name = string.IsNullOrWhiteSpace(user.Nickname) ? user.Login : user.Nickname;
            AccountButton.ToolTip = name + " · LANLAVEX";

            // Буква на случай, если аватар не задан или не скачался
            AccountLetter.Text = string.IsNullOrWhiteSpace(name)
                ? "" : name.Trim()[..1].ToUpperInvariant();
            AccountAvatar.Visibility = Visibility.Visible;
            AccountIcon.Visibility   = Visibility.Collapsed;

            // 1) сначала — что уже лежит на диске: после перезапуска картинка есть мгновенно,
            //    не дожидаясь сети
            ShowCachedAvatar();

            // 2) тихо подтягиваем свежую. Без аватара — только просим обновить профиль.
            if (string.IsNullOrEmpty(user.AvatarUrl))
            {
                // Without an avatar URL it only asks for a profile refresh, without awaiting it. A
                // previously cached image stays shown.
                acc.RefreshUserAsync();
                return;
            }
            var bytes = await acc.DownloadAsync(user.AvatarUrl);
            // A missing or empty download, or one over 4 MiB (4,194,304 bytes), is logged and
            // skipped.
            if (bytes is null || bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024)
            {
                Diag.Log($"avatar: не скачалась {user.AvatarUrl}");
                return;   // буква на плашке уже стоит
            }
            // Makes sure the folder exists, writes the file, then reloads the image from disk.
            AppPaths.Ensure();
            await File.WriteAllBytesAsync(AvatarFile, bytes);
            ShowCachedAvatar();
        }
        catch (Exception e)
        {
            Diag.Log($"avatar: {e.Message}");
        }
    }

    private void ShowCachedAvatar()
    {
        try
        {
            // With no cached file the letter badge stays as it is.
            if (!File.Exists(AvatarFile)) return;
            var img = new System.Windows.Media.Imaging.BitmapImage();
            // Декодируем в уменьшенном размере — полный размер для маленькой плашки не нужен
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open and can be
            // overwritten or deleted later.
            img.CacheOption        = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // The file is rewritten under the same path, so the image cache keyed by it is skipped.
            img.CreateOptions      = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            // Decoding at 64 px width is enough for the small badge.
            img.DecodePixelWidth   = 64;
            img.UriSource          = new Uri(AvatarFile);
            img.EndInit();
            // Freezing makes the bitmap read-only, which WPF requires before it can be shared
            // across threads.
            img.Freeze();
            AccountImage.Source = img;
        }
        catch (Exception e)
        {
            // A file that cannot be decoded is logged, and the image already set stays as it was.
            Diag.Log($"avatar: не открылась ({e.Message})");
        }
    }
}
