/*
 * Lists the browser extensions of a WebView2 profile and installs new ones from a store link or
 * ID, a picked or dropped .crx/.zip file, or an unpacked folder. The profile comes from a delegate
 * that is read again on each use, so the window can open before any tab exists. Each install
 * handler resolves the profile through Profile(), which writes a hint to the status line when
 * there is none. It then runs the install, shows the outcome text and calls RefreshAsync to
 * rebuild one card per extension. Cards can remove or toggle an extension and open its popup or
 * options page through the openUrl callback.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sellelix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Sellelix.UI;

/// <summary>
/// Список расширений текущего профиля: установка, включение, удаление, кнопки из манифеста.
/// </summary>
public sealed class ExtensionsWindow : Window
{
    /// <summary>
    /// Returns null while no profile exists. Profile(), RefreshAsync and the Loaded handler call it
    /// each time rather than caching the result.
    /// </summary>
    private readonly Func<CoreWebView2Profile?> _profile;
    private readonly Action<string> _openUrl;
    /// <summary>
    /// Holds one Border card per extension. Only RefreshAsync fills or clears it.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Shared status line. Install handlers leave their outcome here, and RefreshAsync writes its
    /// "no extensions" text only when this is still empty, so an install message survives the
    /// refresh that follows it.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = (Brush)Application.Current.FindResource("DimBrush"),
                                                 TextWrapping = TextWrapping.Wrap, FontSize = 12,
                                                 Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// FindResource throws when the key is missing from application resources, so every brush and
    /// style key used below must be defined there.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    private static Style St(string key) => (Style)Application.Current.FindResource(key);

    public ExtensionsWindow(Window owner, Func<CoreWebView2Profile?> profile, Action<string> openUrl)
    {
        _profile = profile;
        _openUrl = openUrl;
        Title = "Расширения";
        Owner = owner;
        Width = 520; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = B("BgBrush");
        Foreground = B("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = 13;

        // тёмная системная строка заголовка
        SourceInitialized += (_, _) => Sellelix.Core.Native.DarkTitleBar(new System.Windows.Interop.WindowInteropHelper(this).Handle);

        // перетаскивание файла расширения в окно
        AllowDrop = true;
        // Only shows the copy cursor for file drops. The real check is repeated in Drop, because
        // DragEnter does not stop a drop.
        DragEnter += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                                           ? DragDropEffects.Copy : DragDropEffects.None; };
        Drop += async (_, e) =>
        {
            // Only the first dropped path is installed; any further files in the same drop are
            // ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
            var profile = Profile();
            if (profile == null) return;
            _status.Text = "Установка расширения из файла…";
            // Confirm is passed as a callback so the installer can show the extension's name and
            // version and let the user cancel before installing.
            var outcome = await ExtensionInstaller.InstallFromFileAsync(profile, files[0], Confirm);
            _status.Text = outcome.Message;
            await RefreshAsync();
        };

        var fromStore = new Button { Content = "Из магазина Chrome или Opera…", Style = St("GoldButton"), Height = 34,
                                     Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 8) };
        fromStore.Click += async (_, _) => await FromStoreAsync();

        var fromFile = new Button { Content = "Из файла .crx / .zip…", Style = St("PillButton"), Height = 34,
                                    Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 8) };
        fromFile.Click += async (_, _) => await FromFileAsync();

        var fromFolder = new Button { Content = "Из папки…", Style = St("PillButton"), Height = 34,
                                      Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 0, 8) };
        fromFolder.Click += async (_, _) => await FromFolderAsync();

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "Расширения", FontSize = 20, FontWeight = FontWeights.Bold,
                                           FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont") });
        panel.Children.Add(new TextBlock
        {
            Text = "Расширения Chromium (Chrome и Opera) работают в SELLELIX. Вы можете установить расширение " +
                   "из магазина по ссылке или ID, загрузить готовую папку, либо перетащить файл .crx/.zip " +
                   "прямо в это окно. Всплывающее окно и настройки расширения открываются из списка ниже.",
            TextWrapping = TextWrapping.Wrap, Foreground = B("DimBrush"), Margin = new Thickness(0, 4, 0, 0)
        });

        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(fromStore);
        buttons.Children.Add(fromFile);
        buttons.Children.Add(fromFolder);
        panel.Children.Add(buttons);

        panel.Children.Add(_list);
        panel.Children.Add(_status);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };

        // EnsureLoadedAsync runs before the first list is read. Without a profile it is skipped,
        // and RefreshAsync then shows its own hint instead of the one from Profile().
        Loaded += async (_, _) =>
        {
            var profile = _profile();
            if (profile != null) await ExtensionInstaller.EnsureLoadedAsync(profile);
            await RefreshAsync();
        };
    }

    /// <summary>Подтверждение установки: показываем имя и версию расширения.</summary>
    private bool Confirm(string name, string version) => Dialogs.Confirm(this, "Установить расширение",
        $"Установить «{name}» {version}?\n\nРасширение получает доступ к страницам, которые вы открываете. Ставьте только то, чему доверяете.",
        "Установить", "Отмена");

    /// <summary>
    /// Every install path calls this and returns early on null, leaving the status hint as the only
    /// feedback.
    /// </summary>
    private CoreWebView2Profile? Profile()
    {
        var p = _profile();
        if (p == null) _status.Text = "Сначала откройте любую вкладку.";
        return p;
    }

    /// <summary>
    /// An empty, whitespace-only or null answer returns before the profile is checked, so
    /// cancelling leaves the status line unchanged.
    /// </summary>
    private async Task FromStoreAsync()
    {
        var link = Dialogs.Ask(this, "Расширение из магазина",
            "Адрес страницы расширения (Chrome Web Store или addons.opera.com) или его идентификатор:", "");
        if (string.IsNullOrWhiteSpace(link)) return;
        var profile = Profile();
        if (profile == null) return;

        _status.Text = "Скачиваю…";
        var outcome = await ExtensionInstaller.InstallFromStoreAsync(profile, link, Confirm);
        _status.Text = outcome.Message;
        await RefreshAsync();
    }

    /// <summary>
    /// Cancelling the picker returns with nothing changed. Unlike the store and drop paths, no
    /// progress text is shown while the install runs.
    /// </summary>
    private async Task FromFileAsync()
    {
        var ofd = new OpenFileDialog { Filter = "Расширения (*.crx;*.zip;*.nex)|*.crx;*.zip;*.nex" };
        if (ofd.ShowDialog(this) != true) return;
        var profile = Profile();
        if (profile == null) return;

        var outcome = await ExtensionInstaller.InstallFromFileAsync(profile, ofd.FileName, Confirm);
        _status.Text = outcome.Message;
        await RefreshAsync();
    }

    /// <summary>
    /// The profile is checked before the folder picker opens, so without a tab the picker never
    /// appears. The folder goes straight to WebView2 with no confirmation prompt, and any exception
    /// text is shown in the status line.
    /// </summary>
    private async Task FromFolderAsync()
    {
        var profile = Profile();
        if (profile == null) return;

        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Папка распакованного расширения" };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            await profile.AddBrowserExtensionAsync(dlg.SelectedPath);
            _status.Text = "Расширение добавлено.";
        }
        catch (Exception ex) { _status.Text = "Не получилось добавить: " + ex.Message; }
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Cards are cleared before any await and again once the list arrives, so each call rebuilds
        // the list from scratch and entries from earlier or overlapping calls do not pile up.
        _list.Children.Clear();
        var profile = _profile();
        if (profile == null)
        {
            _status.Text = "Откройте любую вкладку, чтобы увидеть список.";
            return;
        }
        try
        {
            var items = await profile.GetBrowserExtensionsAsync();
            _list.Children.Clear();
            // Reached after the second clear. If a status message from an install is already
            // present, an empty list does not overwrite it.
            if (items.Count == 0 && _status.Text.Length == 0) _status.Text = "Расширений пока нет.";
            foreach (var ext in items)
            {
                // The installer's record is looked up by display name. The record is a nullable
                // value and stays empty for extensions it does not know, which then get neither
                // folder cleanup nor page buttons.
                var found = ExtensionInstaller.FindByName(ext.Name);
                var card = new Border { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(12, 8, 12, 8),
                    CornerRadius = new CornerRadius(10), BorderBrush = B("Line2Brush"), BorderThickness = new Thickness(1) };

                var row = new StackPanel();

                // Удаление и переключатель — в своей строке, чтобы крупное имя не оттесняло их за правый край
                var head = new DockPanel();
                var remove = new Button { Content = "Удалить", Style = St("SoftButton"), Width = 80 };
                DockPanel.SetDock(remove, Dock.Right);
                remove.Click += async (_, _) =>
                {
                    // A failed removal is shown in the status line and the list is always rebuilt;
                    // the next refresh shows whether the extension is really gone.
                    try
                    {
                        await ext.RemoveAsync();
                        // The folder is looked up before removal and deleted only once WebView2 has
                        // dropped the entry; delete errors are ignored.
                        if (found != null) try { Directory.Delete(found.Value.Folder, true); } catch { }
                    }
                    catch (Exception ex) { _status.Text = "Не получилось удалить: " + ex.Message; }
                    await RefreshAsync();
                };
                // The switch carries the extension name as its label and starts from the enabled
                // state WebView2 reported.
                var on = new CheckBox { Style = St("Switch"), IsChecked = ext.IsEnabled, Content = ext.Name,
                                        Padding = new Thickness(0), Foreground = B("TextBrush") };
                // Errors from enabling or disabling are swallowed and the list is not refreshed.
                // After a failure the switch can show a state the profile does not have until the
                // next refresh.
                on.Click += async (_, _) => { try { await ext.EnableAsync(on.IsChecked == true); } catch { } };
                head.Children.Add(remove);
                head.Children.Add(on);
                row.Children.Add(head);

                // кнопки-точки входа: окно расширения и его настройки
                if (found.HasValue && (found.Value.Manifest.Popup != null || found.Value.Manifest.Options != null))
                {
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                    void Add(string label, string page)
                    {
                        var b = new Button { Content = label, Style = St("PillButton"), Height = 28,
                            Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 6, 0), FontSize = 12 };
                        b.Click += (_, _) => { _openUrl($"chrome-extension://{ext.Id}/{page.TrimStart('/')}"); Close(); };
                        actions.Children.Add(b);
                    }
                    if (found.Value.Manifest.Popup != null)   Add("Окно расширения", found.Value.Manifest.Popup);
                    if (found.Value.Manifest.Options != null) Add("Настройки", found.Value.Manifest.Options);
                    row.Children.Add(actions);
                }

                card.Child = row;
                _list.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            // When listing fails, the cards already cleared stay cleared and only this message
            // remains.
            _status.Text = "Список недоступен: " + ex.Message;
        }
    }
}
