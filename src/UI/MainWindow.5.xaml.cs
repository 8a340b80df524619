/*
 * Handles the browser window's toolbar actions: the account menu, casting to a TV,
 * picture-in-picture, password save prompts, find in page, printing and saving to PDF, the info
 * bar, page translation and the offer to install an extension. Casting runs two ways. Google Cast
 * hands a tab or window to CastService.Streamer, while Miracast moves the tab's view into a
 * CastWindow or moves an outside window to a secondary screen. Every cast path records its state
 * in _castTab, _castWin, _castPlacement and _castKeepAwake, and StopCast is the shared teardown
 * that reverses them. The info bar keeps up to three button actions in _info1.._info3, and these
 * are cleared when the bar hides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sellelix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var lanlavex = LanlavexAccount.Instance;
        // When not signed in, the button only starts login without awaiting it and shows no menu.
        if (!lanlavex.SignedIn) { _ = LoginAsync(); return; }

        var user = lanlavex.User!;
        var menu = new ContextMenu { PlacementTarget = AccountButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // This disabled item works as a label and falls back to the login when the nickname is
        // blank.
        menu.Items.Add(new MenuItem { Header = string.IsNullOrWhiteSpace(user.Nickname) ? user.Login : user.Nickname, IsEnabled = false, FontWeight = FontWeights.Bold });
        // DateTime.MinValue marks that no sync has happened yet, so the "synced" line is left out.
        if (_settings.LastSync != DateTime.MinValue)
            menu.Items.Add(new MenuItem { Header = "Синхронизировано " + _settings.LastSync.ToString("d MMM, HH:mm"), IsEnabled = false });
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Синхронизировать сейчас", () => _ = SyncNowAsync(manual: true), true));
        menu.Items.Add(Item("Выйти из аккаунта", () => _ = LanlavexAccount.Instance.SignOutAsync(), true));
        menu.IsOpen = true;
    }

    // Кнопка трансляции: Google Cast — основной способ (телевизор сам выводит картинку окна
    // SELLELIX), Miracast — запасной, для устройств без Cast.
    private async void Cast_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the cast: a streamer session, a cast window or a moved window each
        // count as an active cast, and pressing the button then stops it.
        if (CastService.Streamer.IsStreaming || _castWin != null || _castPlacement != null)
        {
            StopCast();
            return;
        }
        // While Miracast is waiting for a screen, further presses are ignored; the wait is
        // cancelled from the info bar instead.
        if (_castWaiting) return;

        // The dialog gets a spread copy of the tab list and an icon lookup by the tab's space id,
        // which gives an empty string when no space matches.
        var dialog = new CastDialog(this, [.. Tabs.Tabs],
            t => Tabs.Spaces.FirstOrDefault(s => s.Id == t.SpaceId)?.Icon ?? "", Tabs.Active);
        if (dialog.ShowDialog() != true || dialog.Result == null) return;
        var choice = dialog.Result;

        // A chosen Cast device selects the streamer path; without a device, only UseMiracast leads
        // anywhere.
        if (choice.Device != null)
        {
            try
            {
                var devName = choice.Device.DisplayName;
                string sourceTitle;
                if (choice.Tab != null)
                {
                    await Tabs.ActivateAsync(choice.Tab);
                    _castTab = choice.Tab;
                    // The tab's own KeepAwake value is saved so StopCast can restore it, and the
                    // tab is forced awake for the whole cast.
                    _castKeepAwake = choice.Tab.KeepAwake; choice.Tab.KeepAwake = true;
                    choice.Tab.IsCasting = true;
                    sourceTitle = string.IsNullOrWhiteSpace(choice.Tab.Title) ? choice.Tab.Url : choice.Tab.Title;
                    await CastService.Streamer.StartTabCastAsync(choice.Tab, choice.Device);
                }
                else if (choice.Window is { } win)
                {
                    sourceTitle = win.Title;
                    await CastService.Streamer.StartWindowCastAsync(win.Handle, win.Title, choice.Device);
                }
                else return;

                // Подстраховка: если трансляция завершится сама по себе.
                CastService.Streamer.Stopped += OnStreamerStopped;
                // The tooltip and gold background mark the button as "stop" until StopCast resets
                // them.
                PipButton.ToolTip = "Трансляция на " + devName + " (нажмите для остановки)";
                PipButton.Background = (Brush)Application.Current.FindResource("GoldSoftBrush");
                // The volume buttons show the bar again, so it stays up for the next press.
                void CastInfo() => ShowInfo($"Идёт трансляция «{sourceTitle}» на {devName}.",
                    ("Остановить", StopCast), ("Громкость -", () => { _ = CastService.Streamer.SetVolumeAsync(Math.Max(0, CastService.Streamer.Volume - 0.1)); CastInfo(); }),
                    ("Громкость +", () => { _ = CastService.Streamer.SetVolumeAsync(Math.Min(1, CastService.Streamer.Volume + 0.1)); CastInfo(); }));
                // CastInfo is a local function, so each volume handler can show the bar again. A
                // button click hides the bar before running its action. Each press changes the
                // volume by 0.1, clamped to the 0–1 range, so 0.95 plus a step gives 1 and 0.05
                // minus a step gives 0.
                CastInfo();
            }
            catch (Exception ex)
            {
                // StopCast also undoes any tab state set before the failure, such as IsCasting and
                // KeepAwake.
                StopCast();
                ShowInfo("Не удалось начать трансляцию: " + ex.Message, ("Хорошо", () => { }));
            }
            // This return keeps a Cast device choice from falling through to the Miracast branch.
            return;
        }

        if (choice.UseMiracast)
        {
            // The last secondary screen is taken as the TV; with none, Windows' connect pane is
            // opened and the code waits for one.
            var screen = CastService.SecondaryScreens().LastOrDefault();
            if (screen == null)
            {
                _castWaiting = true;
                CastService.OpenConnectPane();
                ShowInfo("Выберите телевизор в панели Windows. Жду подключения экрана…",
                    ("Отмена", () => _castWaiting = false));
                // The loop polls every 1.5 s up to 160 times (about 4 minutes) and ends early once
                // a screen appears or Cancel clears _castWaiting.
                for (int i = 0; i < 160 && _castWaiting && screen == null; i++)
                {
                    await Task.Delay(1500);
                    screen = CastService.SecondaryScreens().LastOrDefault();
                }
                // The flag is read before the reset, because the reset would otherwise hide a
                // cancel by the user.
                bool cancelled = !_castWaiting;
                _castWaiting = false;
                if (cancelled) return;
                if (screen == null)
                {
                    ShowInfo("Телевизор не подключился. Проверьте, что на нём включён приём трансляции (Miracast).",
                        ("Повторить", () => Cast_Click(this, new RoutedEventArgs())));
                    return;
                }
                // The displays are switched to extend mode and checked again after 2.5 s; if that
                // check finds nothing, the screen found earlier is kept.
                CastService.ExtendDisplays();
                await Task.Delay(2500);
                screen = CastService.SecondaryScreens().LastOrDefault() ?? screen;
                HideInfo();
            }

            try
            {
                if (choice.Tab != null)
                    await StartCastTabAsync(choice.Tab, screen);
                else if (choice.Window is { } win)
                {
                    // The returned placement records where the window was, so StopCast can pass it
                    // to RestoreWindow.
                    _castPlacement = CastService.MoveWindowToScreen(win.Handle, screen);
                    ShowInfo("Окно «" + win.Title + "» показано на телевизоре.",
                        ("Остановить трансляцию", StopCast));
                }
                // Display changes are watched so that a TV which disconnects ends the Miracast
                // cast (see CastDisplaysChanged).
                SystemEvents.DisplaySettingsChanged += CastDisplaysChanged;
                PipButton.ToolTip = "Остановить трансляцию";
                PipButton.Background = (Brush)Application.Current.FindResource("GoldSoftBrush");
            }
            catch (Exception ex)
            {
                StopCast();
                ShowInfo("Не удалось начать трансляцию: " + ex.Message, ("Хорошо", () => { }));
            }
        }
    }

    /// <summary>
    /// The teardown runs through the dispatcher so the UI is touched on the window's thread
    /// whatever thread raises Stopped; an empty reason stops the cast without a message.
    /// </summary>
    private void OnStreamerStopped(string reason)
    {
        Dispatcher.BeginInvoke(() =>
        {
            StopCast();
            if (!string.IsNullOrEmpty(reason)) ShowInfo("Трансляция завершена: " + reason, ("Хорошо", () => { }));
        });
    }

    // Трансляция одной вкладки: страница переезжает целиком на второй экран во весь экран,
    // а на основном мониторе открывается другая вкладка.
    private async Task StartCastTabAsync(BrowserTab tab, System.Windows.Forms.Screen screen)
    {
        // Activating the tab first is what the view check below relies on; when the view is null,
        // the throw ends up in Cast_Click's catch block.
        await Tabs.ActivateAsync(tab);
        var view = tab.View;
        if (view == null) throw new InvalidOperationException("страница не загрузилась");
        _castTab = tab;
        _castKeepAwake = tab.KeepAwake; tab.KeepAwake = true;
        tab.IsCasting = true;
        // A WPF element can have only one parent, so the view is taken out of ContentHost before
        // the cast window hosts it.
        ContentHost.Children.Remove(view);
        _castWin = new CastWindow(screen);
        _castWin.Host.Children.Add(view);
        view.Visibility = Visibility.Visible;
        // StopCast sets _castWin to null before it closes the window, so this handler only stops
        // the cast when the user closes the window directly, and it never re-enters StopCast.
        _castWin.Closed += (_, _) => { if (_castWin != null) StopCast(); };
        _castWin.Show();
        // активная вкладка здесь ушла на телевизор — показываем другую или пустую
        var next = Tabs.Tabs.FirstOrDefault(t => t != tab && !t.IsPrivate);
        if (next != null) _ = Tabs.ActivateAsync(next);
        else Tabs.NewTab();
        ShowInfo("Вкладка «" + tab.Title + "» идёт на телевизор.",
            ("Остановить трансляцию", StopCast));
    }

    /// <summary>
    /// A secondary screen count of 0 during a Miracast cast means the TV went away, so the cast is
    /// stopped.
    /// </summary>
    private void CastDisplaysChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            if ((_castWin != null || _castPlacement != null) && CastService.SecondaryScreens().Count == 0)
                StopCast();
        });

    // The tab's own keep-awake pin from before the cast, put back when the cast stops.
    private bool _castKeepAwake;

    /// <summary>
    /// Every step is guarded, so a second call does no harm. _castWin is cleared before Close so
    /// the Closed handler does not recurse, and the view goes back to ContentHost before its window
    /// closes.
    /// </summary>
    private void StopCast()
    {
        CastService.Streamer.Stopped -= OnStreamerStopped;
        if (CastService.Streamer.IsStreaming) _ = CastService.Streamer.StopAsync();
        SystemEvents.DisplaySettingsChanged -= CastDisplaysChanged;
        var win = _castWin;
        _castWin = null;
        if (_castPlacement != null) { CastService.RestoreWindow(_castPlacement); _castPlacement = null; }
        if (_castTab is { } tab)
        {
            _castTab = null;
            tab.IsCasting = false;
            tab.KeepAwake = _castKeepAwake;
            // вкладка возвращается на главный экран
            if (tab.View is { } view && win != null && win.Host.Children.Contains(view))
            {
                win.Host.Children.Remove(view);
                // The check avoids adding the view twice, in case it is already back in the main
                // host.
                if (!ContentHost.Children.Contains(view)) ContentHost.Children.Add(view);
            }
            // The tab is activated again only if it is still open, since it may have been closed
            // during the cast.
            if (Tabs.Tabs.Contains(tab)) _ = Tabs.ActivateAsync(tab);
        }
        try { win?.Close(); } catch { }
        PipButton.ToolTip = "Трансляция на телевизор (Google Cast)";
        PipButton.Background = Brushes.Transparent;
        HideInfo();
    }

    // Картинка в картинке: видео активной вкладки выносится в отдельное окно и возвращается обратно.
    private async void Pip_Click(object sender, RoutedEventArgs e)
    {
        var tab = Tabs.Active;
        if (tab == null) return;
        // A result of "none" means no video was found, and one starting with "error" is shown with
        // its text; any other result shows nothing.
        var result = await tab.TogglePictureInPictureAsync();
        if (result == "none")
            MessageBox.Show(this, "На этой странице нет видео, которое можно вынести в окно. " +
                                  "Запустите видео и попробуйте ещё раз.",
                "Картинка в картинке", MessageBoxButton.OK, MessageBoxImage.Information);
        else if (result.StartsWith("error", StringComparison.Ordinal))
            MessageBox.Show(this, "Сайт не разрешил вынести это видео в окно.\n" + result,
                "Картинка в картинке", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Предложение сохранить введённый пароль (сообщение от скрипта формы входа).

    private void HandlePasswordMessage(BrowserTab tab, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // No save prompts or autofill happen when saving is off or in private tabs.
        if (!_settings.SavePasswords || tab.IsPrivate) return;
        try
        {
            using var doc = JsonDocument.Parse(args.WebMessageAsJson);
            var kind = doc.RootElement;
            // Messages without the marker sellelix = "pw" come from other page scripts and are ignored
            // here.
            if (kind.ValueKind != JsonValueKind.Object || !kind.TryGetProperty("sellelix", out var marker) ||
                marker.GetString() != "pw") return;
            // Only https pages or loopback/localhost pages get credentials; other sources are
            // dropped.
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback && uri.Host != "localhost") return;
            var host = uri.Host.ToLowerInvariant();
            var type = kind.TryGetProperty("t", out var t) ? t.GetString() : null;

            // For "ask", the first stored entry for the host is sent back as a "fill" message and
            // marked as used; a host with no entries gets no reply.
            if (type == "ask")
            {
                var entry = _vault.ForHost(host).FirstOrDefault();
                if (entry == null) return;
                var reply = PasswordVault.Json(new { sellelix = "fill", username = entry.Username, password = _vault.Reveal(entry) });
                tab.Core?.PostWebMessageAsJson(reply);
                _vault.MarkUsed(entry);
                return;
            }

            // Saving is offered only for the active tab, because the prompt bar belongs to the
            // page in view.
            if (type != "save" || tab != Tabs.Active) return;
            var user = kind.TryGetProperty("u", out var u) ? u.GetString() ?? "" : "";
            var pass = kind.TryGetProperty("p", out var p) ? p.GetString() ?? "" : "";
            // An empty password is ignored, and so are usernames over 256 characters and passwords
            // over 1024.
            if (pass.Length == 0 || user.Length > 256 || pass.Length > 1024) return;
            if (!_vault.NeedsPrompt(host, user, pass)) return;
            // The prompt says "update" when the same host already has this username, compared
            // without regard to case.
            bool update = _vault.Items.Any(e => e.Host == host && string.Equals(e.Username, user, StringComparison.OrdinalIgnoreCase));
            // The credential waits here until a bar button or the timeout handles it, and a newer
            // save replaces it.
            _pendingCred = (host, user, pass);
            PwdText.Text = (update ? "Обновить пароль для " : "Сохранить пароль для ") + host +
                           (user.Length > 0 ? " (" + user + ")" : "") + "?";
            PwdSaveButton.Content = update ? "Обновить" : "Сохранить";
            PwdBar.Visibility = Visibility.Visible;
            // The timer is created once. Removing Tick before adding it keeps a single handler,
            // and Stop then Start restarts the 45 s countdown for each new prompt.
            _pwdTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
            _pwdTimer.Tick -= PwdTimer_Tick;
            _pwdTimer.Tick += PwdTimer_Tick;
            _pwdTimer.Stop();
            _pwdTimer.Start();
        }
        catch { }
    }

    private void PwdTimer_Tick(object? sender, EventArgs e) => HidePwdBar();

    private void HidePwdBar()
    {
        // Clearing _pendingCred makes the bar buttons do nothing after a timeout.
        _pwdTimer?.Stop();
        _pendingCred = null;
        PwdBar.Visibility = Visibility.Collapsed;
    }

    private void PwdSave_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingCred is { } c)
            _vault.Remember(c.host, c.user, c.pass);
        HidePwdBar();
    }

    private void PwdLater_Click(object sender, RoutedEventArgs e) => HidePwdBar();

    private void PwdNever_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingCred is { } c)
            _vault.Never(c.host);
        HidePwdBar();
    }

    private void Passwords_Click(object sender, RoutedEventArgs e) => new PasswordsWindow(this, _vault).ShowDialog();

    // Панель поиска по странице: поиск выполняет window.find в активной вкладке.

    private void Find_Click(object sender, RoutedEventArgs e) => OpenFind();

    private void OpenFind()
    {
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void CloseFind()
    {
        FindBar.Visibility = Visibility.Collapsed;
        FindStatus.Text = "";
        // An empty search only clears the selection left by earlier searches.
        _ = RunFindAsync("", false, false);                // снятие выделения
        Tabs.Active?.FocusPage();
    }

    private async Task RunFindAsync(string text, bool backwards, bool fromStart)
    {
        var core = Tabs.Active?.Core;
        if (core == null) return;
        if (text.Length == 0) { await core.ExecuteScriptAsync("window.getSelection().removeAllRanges()"); return; }
        // JSON serialization turns the text into a JavaScript string literal, so quotes and
        // backslashes cannot break the script.
        string lit = JsonSerializer.Serialize(text);
        // при вводе текста поиск начинается с начала текущего выделения
        string start = fromStart ? "{ const s = window.getSelection(); if (s.rangeCount) s.collapseToStart(); }" : "";
        string r = await core.ExecuteScriptAsync(
            $"(() => {{ {start} return window.find({lit}, false, {(backwards ? "true" : "false")}, true); }})()");
        // ExecuteScriptAsync returns the result as JSON, so a match comes back as the text "true".
        FindStatus.Text = r == "true" ? "" : "Не найдено";
    }

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e) => _ = RunFindAsync(FindBox.Text, false, true);

    private void FindNext_Click(object sender, RoutedEventArgs e) => _ = RunFindAsync(FindBox.Text, false, false);

    private void FindPrev_Click(object sender, RoutedEventArgs e) => _ = RunFindAsync(FindBox.Text, true, false);

    private void FindClose_Click(object sender, RoutedEventArgs e) => CloseFind();

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes to the next match and Shift+Enter to the previous one.
        if (e.Key == Key.Enter) { _ = RunFindAsync(FindBox.Text, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), false); e.Handled = true; }
        else if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try { Tabs.Active?.Core?.ShowPrintUI(); } catch { }
    }

    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        var tab = Tabs.Active;
        if (tab?.Core == null) return;
        // Splitting on invalid file-name characters and joining the pieces drops those characters,
        // so "a/b: c" becomes "ab c"; an empty result falls back to "page".
        string safe = string.Concat(tab.Title.Split(Path.GetInvalidFileNameChars()));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = safe.Length == 0 ? "page" : safe,
            DefaultExt = ".pdf",
            Filter = "PDF (*.pdf)|*.pdf",
        };
        if (dlg.ShowDialog(this) != true) return;
        try { await tab.Core.PrintToPdfAsync(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "Не удалось сохранить PDF: " + ex.Message, "SELLELIX"); }
    }

    // Полоска сообщений под адресной строкой с одной–тремя кнопками.

    private void ShowInfo(string text, (string, Action) b1,
            (string, Action)? b2 = null, (string, Action)? b3 = null)
    {
        // Buttons 2 and 3 are hidden when not given, and their old actions stay stored but cannot
        // be reached. Each call also refreshes the tab widths, the downloads indicator and the
        // bookmarks bar.
        InfoText.Text = text;
        InfoB1.Content = b1.Item1; _info1 = b1.Item2;
        InfoB2.Visibility = b2 == null ? Visibility.Collapsed : Visibility.Visible;
        if (b2 != null) { InfoB2.Content = b2.Value.Item1; _info2 = b2.Value.Item2; }
        InfoB3.Visibility = b3 == null ? Visibility.Collapsed : Visibility.Visible;
        if (b3 != null) { InfoB3.Content = b3.Value.Item1; _info3 = b3.Value.Item2; }
        InfoBar.Visibility = Visibility.Visible;
        UpdateTabWidths();
        UpdateDownloadsIndicator();
        BookmarksItems.ItemsSource = _library.Bookmarks;
        BookmarksBar.Visibility = _settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideInfo()
    {
        InfoBar.Visibility = Visibility.Collapsed;
        _info1 = _info2 = _info3 = null;
    }

    /// <summary>
    /// The action is copied before HideInfo clears it and runs after the bar is hidden, so it is
    /// free to show a new bar.
    /// </summary>
    private void InfoB1_Click(object sender, RoutedEventArgs e) { var a = _info1; HideInfo(); a?.Invoke(); }
    private void InfoB2_Click(object sender, RoutedEventArgs e) { var a = _info2; HideInfo(); a?.Invoke(); }
    private void InfoB3_Click(object sender, RoutedEventArgs e) { var a = _info3; HideInfo(); a?.Invoke(); }
    private void InfoClose_Click(object sender, RoutedEventArgs e) => HideInfo();

    private void Translate_Click(object sender, RoutedEventArgs e) => _ = TranslateActiveAsync();

    private async Task TranslateActiveAsync()
    {
        var tab = Tabs.Active;
        // New-tab pages and internal pages are never translated.
        if (tab?.Core == null || tab.IsNewTab || UrlHelper.IsInternal(tab.Url)) return;
        var core = tab.Core;

        // A tab that is already translated is restored instead, so the button toggles the
        // translation.
        if (_translated.Contains(tab))
        {
            await PageTranslator.RestoreAsync(core);
            _translated.Remove(tab);
            HideInfo();
            return;
        }

        // The bar's only button is hidden while translation runs, so its empty Cancel action
        // cannot be pressed.
        ShowInfo("Перевожу страницу…", ("Отмена", () => { }));
        // пока идёт перевод, кнопка на полоске скрыта
        InfoB1.Visibility = Visibility.Collapsed;
        var result = await PageTranslator.TranslateAsync(core, _settings.TranslateTo);
        InfoB1.Visibility = Visibility.Visible;

        // If the user switched tabs meanwhile, the bar is dropped but a successful translation is
        // still recorded so the next press restores it.
        if (Tabs.Active != tab) { HideInfo(); if (result.Ok) _translated.Add(tab); return; }

        if (!result.Ok)
        {
            ShowInfo(result.Message, ("Повторить", () => _ = TranslateActiveAsync()));
            return;
        }
        _translated.Add(tab);
        // An empty SourceLang leaves out the "from language" part of the message.
        string from = result.SourceLang == "" ? "" : " с " + PageTranslator.LangName(result.SourceLang);
        ShowInfo(result.Message.TrimEnd('.') + from + ".", ("Показать оригинал", () => _ = TranslateActiveAsync()));
    }

    // Страница расширения открыта — предложить поставить его в SELLELIX.

    private void OfferExtensionInstall(BrowserTab tab)
    {
        // The offer is made only for the active tab on a store page; the URL is captured now, so
        // Install uses that page even if the tab moves on.
        if (tab != Tabs.Active || !ExtensionInstaller.IsStorePage(tab.Url)) return;
        string url = tab.Url;
        ShowInfo("Это расширение можно установить в SELLELIX.", ("Установить", () => _ = InstallExtensionAsync(url)));
    }
}
