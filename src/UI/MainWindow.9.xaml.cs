using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>Window buttons, menu items and the helpers the other parts call.</summary>
public partial class MainWindow
{
    private void FocusAddress()
    {
        Address.Focus();
        Address.SelectAll();
    }

    /// <summary>The dot on the downloads button shows while a file is still downloading.</summary>
    private void UpdateDownloadsIndicator()
        => DownloadBadge.Visibility = Tabs.Downloads.Any(d => d.IsInProgress) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Offers translation once per tab and host, for pages in another language than TranslateTo,
    /// unless the host is on the never-translate list.
    /// </summary>
    private async Task OfferTranslateAsync(BrowserTab tab)
    {
        _translated.Remove(tab);   // a new page is not translated yet
        var host = UrlHelper.Host(tab.Url);
        if (!_settings.OfferTranslate || tab.Core == null || tab != Tabs.Active || host.Length == 0
            || UrlHelper.IsInternal(tab.Url)
            || _settings.NeverTranslateHosts.Contains(host, StringComparer.OrdinalIgnoreCase)
            || (_offeredFor.TryGetValue(tab, out var offered) && offered == host)) return;
        var lang = await PageTranslator.DetectForeignAsync(tab.Core, _settings.TranslateTo);
        if (lang == null || tab != Tabs.Active) return;
        _offeredFor[tab] = host;
        ShowInfo("Перевести страницу" + (lang == "other" ? "" : " с " + PageTranslator.LangName(lang)) + "?",
            ("Перевести", () => _ = TranslateActiveAsync()),
            ("Не переводить " + host, () => { _settings.NeverTranslateHosts.Add(host); App.SaveSettings(); }));
    }

    private Microsoft.Web.WebView2.Core.CoreWebView2Profile? FirstProfile()
        => Tabs.Tabs.FirstOrDefault(t => t.IsCreated && !t.IsPrivate)?.Core?.Profile;

    /// <summary>Installs the extension of a store page, asking first, and reports the outcome in the info bar.</summary>
    private async Task InstallExtensionAsync(string url)
    {
        var profile = FirstProfile();
        if (profile == null) return;
        ShowInfo("Скачиваю расширение…", ("Скрыть", HideInfo));
        var outcome = await ExtensionInstaller.InstallFromStoreAsync(profile, url, (name, version) =>
            Dialogs.Confirm(this, "Установить расширение",
                $"Установить «{name}» {version}?\n\nРасширение получает доступ к страницам, которые вы открываете. Ставьте только то, чему доверяете.",
                "Установить", "Отмена"));
        ShowInfo(outcome.Message, ("Хорошо", HideInfo));
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettingsTab();

    /// <summary>Asks for the address of the LANLAVEX side panel and opens it there if the panel is loaded.</summary>
    private void LanlavexUrl_Click(object sender, RoutedEventArgs e)
    {
        var site = _settings.SidePanels.FirstOrDefault(s => s.Id == "chat");
        if (site == null) return;
        var url = Dialogs.Ask(this, site.Title, "Адрес веб-версии " + site.Title + " (откроется в боковой панели):",
            string.IsNullOrWhiteSpace(site.Url) ? "https://" : site.Url);
        if (string.IsNullOrWhiteSpace(url) || url == "https://") return;
        site.Url = UrlHelper.FromInput(url, _settings.SearchUrl);
        App.SaveSettings();
        if (_sideViews.TryGetValue(site.Id, out var view)) view.CoreWebView2?.Navigate(site.Url);
    }

    private void Reopen_Click(object sender, RoutedEventArgs e) => Tabs.ReopenClosed();

    private void NewPrivateSpace_Click(object sender, RoutedEventArgs e)
    {
        Tabs.SwitchSpace(Tabs.AddSpace("Приватное", "🕶", isPrivate: true));
    }

    private void Extensions_Click(object sender, RoutedEventArgs e)
        => new ExtensionsWindow(this, FirstProfile, OpenInNewTab).ShowDialog();

    /// <summary>Adds the active page to the bookmarks, or removes it when it is already there.</summary>
    private void Star_Click(object sender, RoutedEventArgs e)
    {
        var t = Tabs.Active;
        if (t == null || t.IsNewTab) return;
        var mark = _library.Bookmarks.FirstOrDefault(b => b.Url == t.PersistUrl);
        if (mark != null) _library.Bookmarks.Remove(mark);
        else _library.Bookmarks.Add(new PageEntry { Title = t.Title, Url = t.PersistUrl });
        _library.SaveBookmarks();
        SyncToolbar();
    }

    /// <summary>A menu of every open tab, in all spaces, each under its space's icon; a click activates it.</summary>
    private void TabSearch_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = TabArea, Placement = PlacementMode.Bottom };
        foreach (var t in Tabs.Tabs.ToList())
            menu.Items.Add(Item((Tabs.Spaces.FirstOrDefault(s => s.Id == t.SpaceId)?.Icon ?? "") + "  " + t.Title,
                () => _ = Tabs.ActivateAsync(t)));
        menu.IsOpen = true;
    }

    private void Budget_Click(object sender, RoutedEventArgs e)
    {
        if (_budgetWindow != null) { _budgetWindow.Activate(); return; }
        _budgetWindow = new BudgetWindow(_settings, Governor, Tabs) { Owner = this, OnNotGame = () => _detector.ExcludeCurrent() };
        _budgetWindow.Closed += (_, _) => _budgetWindow = null;
        _budgetWindow.Show();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Tabs.Active?.GoBack();

    private void Forward_Click(object sender, RoutedEventArgs e) => Tabs.Active?.GoForward();

    /// <summary>While the page loads the button stops it (its icon follows IsLoading).</summary>
    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (Tabs.Active is not { } t) return;
        if (t.IsLoading) t.Stop(); else t.Reload();
    }

    /// <summary>Enter opens the typed address or searches for it; Escape puts the page address back.</summary>
    private void Address_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Address.Text.Trim().Length > 0)
        {
            Tabs.Navigate(Address.Text.Trim(), _settings.SearchUrl);
            Tabs.Active?.FocusPage();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && Tabs.Active is { } t)
        {
            Address.Text = t.AddressText;
            t.FocusPage();
            e.Handled = true;
        }
    }

    private void NewTab_Click(object sender, RoutedEventArgs e)
    {
        Tabs.NewTab();
        FocusAddress();
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is BrowserTab tab) Tabs.Close(tab);
        e.Handled = true;
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Max_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Zoom_Click(object sender, RoutedEventArgs e) => Tabs.Active?.ZoomReset();

    private void Overlay_Click(object sender, RoutedEventArgs e) => _overlay.Toggle(_detector.Current);

    private void Exit_Click(object sender, RoutedEventArgs e) => ExitApp();
}
