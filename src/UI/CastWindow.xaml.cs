/*
 * Builds the casting setup dialog, a borderless window that covers one screen, and two converters
 * from values to Visibility. CastDialog fills a source list with either browser tabs or windows
 * from CastService.ListWindows, and a device list fed by CastService.Discovery. It tracks one
 * selected source and one selected device, and enables the cast button only when both are set.
 * Result is filled just before DialogResult closes the dialog. Discovery starts on Loaded, its
 * DevicesChanged event is passed to the UI thread, and on Closed the handler is removed and
 * discovery stops unless a stream is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>
/// "Casting" dialog: pick a browser tab or an open window as the source
/// and a TV or streaming box discovered on the network as the receiver.
/// </summary>
public sealed class CastDialog : Window
{
    /// <summary>
    /// Set only by the cast button, a double-click on a device row or the Miracast button. It stays
    /// null when the dialog is closed any other way, including through the stop button.
    /// </summary>
    public CastChoice? Result { get; private set; }

    /// <summary>
    /// Both helpers look up application-level resources by key; FindResource throws when the key is
    /// absent, so every brush and style key used below must exist in the app resources.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    static Style St(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>
    /// The tab list is read again on each switch to tab mode, so it reflects the caller's list
    /// object rather than a copy taken here.
    /// </summary>
    readonly IReadOnlyList<BrowserTab> _tabs;
    /// <summary>
    /// Produces the prefix shown before each tab title in its source row.
    /// </summary>
    readonly Func<BrowserTab, string> _spaceIcon;
    readonly StackPanel _sourceList = new();
    readonly StackPanel _deviceList = new();
    readonly Button _tabMode = new() { Content = "Вкладка" };
    readonly Button _windowMode = new() { Content = "Окно" };
    readonly TextBlock _discoveryStatus;
    readonly TextBlock _hint;
    readonly Button _go;
    readonly Button _stop;

    /// <summary>
    /// At most one of _selectedTab and _selectedWindow is non-null: tab rows pass a null window,
    /// window rows pass a null tab, and SetMode clears both.
    /// </summary>
    BrowserTab? _selectedTab;
    CastService.WindowInfo? _selectedWindow;
    CastDevice? _selectedDevice;
    /// <summary>
    /// The highlighted rows are remembered so a new selection can reset the old background and
    /// hover effects can skip the selected row.
    /// </summary>
    Border? _selectedSourceRow;
    Border? _selectedDeviceRow;
    bool _windows;

    public CastDialog(Window owner, IReadOnlyList<BrowserTab> tabs,
        Func<BrowserTab, string> spaceIcon, BrowserTab? active)
    {
        _tabs = tabs; _spaceIcon = spaceIcon;
        Title = "Трансляция";
        Owner = owner;
        Width = 540; Height = 650; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = B("BgBrush");
        Foreground = B("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = 13;
        // The dark title bar needs the native window handle, which exists only once
        // SourceInitialized fires.
        SourceInitialized += (_, _) => Native.DarkTitleBar(new System.Windows.Interop.WindowInteropHelper(this).Handle);

        // Source mode pills.
        foreach (var b in new[] { _tabMode, _windowMode })
        {
            b.Height = 30;
            b.Padding = new Thickness(20, 0, 20, 0);
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Cursor = System.Windows.Input.Cursors.Hand;
        }
        // Both mode buttons pass the same active tab, so returning to tab mode highlights it
        // again; window mode preselects nothing.
        _tabMode.Click += (_, _) => SetMode(false, active);
        _windowMode.Click += (_, _) => SetMode(true, active);
        var modes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
        modes.Children.Add(_tabMode);
        modes.Children.Add(_windowMode);

        _go = new Button { Content = "Транслировать", Height = 34, Padding = new Thickness(22, 0, 22, 0), IsEnabled = false };
        _go.Style = St("GoldButton");
        _go.Click += (_, _) =>
        {
            // The button is disabled without a device, but this guard keeps a null device out of
            // the result even if Click is raised anyway.
            if (_selectedDevice == null) return;
            // The false flag marks a normal device cast, as opposed to the Miracast path below.
            Result = new CastChoice(_selectedTab, _selectedWindow, _selectedDevice, false);
            DialogResult = true;
        };
        _stop = new Button { Content = "Остановить", Height = 34, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        // Streaming is checked once, at construction; a stream started while the dialog is open
        // does not reveal this button.
        if (CastService.Streamer.IsStreaming)
        {
            _stop.Style = St("PillButton");
            _stop.Visibility = Visibility.Visible;
            // DialogResult is set only after StopAsync finishes, and it closes the dialog with
            // Result still null.
            _stop.Click += async (_, _) => { await CastService.Streamer.StopAsync(); DialogResult = false; };
        }

        _hint = new TextBlock { Foreground = B("DimBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
        _discoveryStatus = new TextBlock { Foreground = B("DimBrush"), FontSize = 12, Margin = new Thickness(0, 4, 0, 8) };

        var escapeButton = new Button
        {
            Content = "Не нашли телевизор? Беспроводной экран Windows (Miracast)",
            Style = St("PillButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11,
        };
        // This path ignores the cast button's enabled state, so the choice carries a null device
        // and may carry no source at all.
        escapeButton.Click += (_, _) =>
        {
            // Cast_Click opens the Connect pane itself when no second screen is there yet.
            Result = new CastChoice(_selectedTab, _selectedWindow, null, true);
            DialogResult = true;
        };

        // With LastChildFill, the order of the Add calls below matters: header and footer dock
        // first, and the scrollable content added last fills the space left between them.
        var root = new DockPanel { Margin = new Thickness(22, 16, 22, 16), LastChildFill = true };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Трансляция на телевизор", FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"), FontSize = 20, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "Потоковая передача вкладки или окна на Chromecast, Android TV, Google TV и умные телевизоры.", Foreground = B("DimBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        header.Children.Add(modes);
        DockPanel.SetDock(header, Dock.Top);

        var footer = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(_stop);
        actions.Children.Add(_go);
        footer.Children.Add(actions);
        footer.Children.Add(_hint);
        footer.Children.Add(escapeButton);
        DockPanel.SetDock(footer, Dock.Bottom);

        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = "1. Выберите источник:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
        // Each list gets its own capped scroll area, while the outer ScrollViewer scrolls the
        // whole middle section when the window is short.
        var sources = new ScrollViewer { MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _sourceList };
        inner.Children.Add(sources);
        inner.Children.Add(new TextBlock { Text = "2. Выберите телевизор или приставку:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 2) });
        inner.Children.Add(_discoveryStatus);
        var devices = new ScrollViewer { MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _deviceList };
        inner.Children.Add(devices);
        var content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = inner };

        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(content);
        Content = root;
        // The initial build is in tab mode, which preselects the active tab if it passes the
        // filter.
        SetMode(false, active);

        // The discovery service is static, so the handler is removed in Closed; otherwise the
        // service would keep calling into a closed dialog.
        CastService.Discovery.DevicesChanged += OnDevicesChanged;
        Loaded += (_, _) =>
        {
            // After starting and querying, the current Devices snapshot is shown at once instead
            // of waiting for the next DevicesChanged.
            CastService.Discovery.Start();
            CastService.Discovery.QueryNow();
            UpdateDeviceList(CastService.Discovery.Devices);
        };
        Closed += (_, _) =>
        {
            CastService.Discovery.DevicesChanged -= OnDevicesChanged;
            // Discovery is left running while a stream is active.
            if (!CastService.Streamer.IsStreaming) CastService.Discovery.Stop();
        };
    }

    /// <summary>
    /// Switching modes discards the source selection and rebuilds the rows, so the window list is
    /// fetched again on every click of the window button.
    /// </summary>
    void SetMode(bool windows, BrowserTab? active)
    {
        _windows = windows;
        _tabMode.Style = St(windows ? "PillButton" : "GoldButton");
        _windowMode.Style = St(windows ? "GoldButton" : "PillButton");
        _selectedTab = null;
        _selectedWindow = null;
        _selectedSourceRow = null;
        _sourceList.Children.Clear();
        UpdateGoButton();

        if (!windows)
        {
            _hint.Text = "Вкладка остаётся в браузере и продолжает работать, а её копия передаётся на телевизор потоком.";
            // New-tab pages and internal URLs are skipped. A tab with a blank title shows its URL
            // instead, for example the icon followed by the full address, with the host alone as
            // the subtitle.
            foreach (var t in _tabs.Where(t => !t.IsNewTab && !UrlHelper.IsInternal(t.Url)))
                AddSourceRow($"{_spaceIcon(t)}  " + (string.IsNullOrWhiteSpace(t.Title) ? t.Url : t.Title), UrlHelper.Host(t.Url), t, null, t == active);
            // If the filter left nothing, a hint line takes the place of rows and the cast button
            // stays disabled.
            if (_sourceList.Children.Count == 0)
                _sourceList.Children.Add(new TextBlock { Text = "Откройте страницу, которую нужно транслировать.", Foreground = B("DimBrush"), Margin = new Thickness(0, 8, 0, 0) });
        }
        else
        {
            _hint.Text = "Выбранное окно транслируется на телевизор без переноса на второй экран.";
            foreach (var w in CastService.ListWindows())
                AddSourceRow(w.Title, w.Process, null, w, false);
            if (_sourceList.Children.Count == 0)
                _sourceList.Children.Add(new TextBlock { Text = "Подходящих окон не найдено.", Foreground = B("DimBrush"), Margin = new Thickness(0, 8, 0, 0) });
        }
    }

    /// <summary>
    /// Each row carries either a tab or a window, and selecting it copies both values into the
    /// selection fields.
    /// </summary>
    void AddSourceRow(string title, string subtitle, BrowserTab? tab, CastService.WindowInfo? win, bool select)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.Medium });
        stack.Children.Add(new TextBlock { Text = subtitle, FontSize = 11, Foreground = B("DimBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        var row = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 1, 0, 1), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, Child = stack };
        // Hover colours apply only to rows that are not selected, so the gold selection background
        // is not overwritten.
        row.MouseEnter += (_, _) => { if (row != _selectedSourceRow) row.Background = B("RaisedBrush"); };
        row.MouseLeave += (_, _) => { if (row != _selectedSourceRow) row.Background = Brushes.Transparent; };

        void select2()
        {
            if (_selectedSourceRow != null) _selectedSourceRow.Background = Brushes.Transparent;
            _selectedSourceRow = row;
            row.Background = B("GoldSoftBrush");
            _selectedTab = tab;
            _selectedWindow = win;
            UpdateGoButton();
        }

        row.MouseLeftButtonUp += (_, _) => select2();
        _sourceList.Children.Add(row);

        // Only the active tab's row asks to be selected on creation.
        if (select) select2();
    }

    /// <summary>
    /// Rebuilding the list touches WPF elements, so the update is queued on the dialog's dispatcher
    /// instead of running on the raising thread.
    /// </summary>
    void OnDevicesChanged(IReadOnlyList<CastDevice> devices) => Dispatcher.BeginInvoke(() => UpdateDeviceList(devices));

    /// <summary>
    /// Rows and the highlighted row are rebuilt, but _selectedDevice is not cleared here; it keeps
    /// its previous value until a row is selected again.
    /// </summary>
    void UpdateDeviceList(IReadOnlyList<CastDevice> devices)
    {
        _deviceList.Children.Clear();
        _selectedDeviceRow = null;
        if (devices.Count == 0)
        {
            _discoveryStatus.Text = "Поиск устройств в сети Wi-Fi…";
            _deviceList.Children.Add(new TextBlock { Text = "Телевизоры не найдены. Убедитесь, что телевизор включён и находится в одной сети с компьютером.", Foreground = B("DimBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 });
            UpdateGoButton();
            return;
        }
        _discoveryStatus.Text = $"Найдено устройств: {devices.Count}";

        // Pre-select the last used device, or the only one if just one is known.
        var lastId = App.Settings.RememberCastDevice ? App.Settings.LastCastDeviceId : "";
        CastDevice? selected = null;
        foreach (var dev in devices)
        {
            // Only the first device whose Id matches is taken.
            if (!string.IsNullOrEmpty(lastId) && dev.Id == lastId && selected == null) selected = dev;
            var row = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 1, 0, 1), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = $"📺  {dev.DisplayName}", FontWeight = FontWeights.Medium });
            stack.Children.Add(new TextBlock { Text = dev.Subtitle, FontSize = 11, Foreground = B("DimBrush") });
            row.Child = stack;
            row.MouseEnter += (_, _) => { if (row != _selectedDeviceRow) row.Background = B("RaisedBrush"); };
            row.MouseLeave += (_, _) => { if (row != _selectedDeviceRow) row.Background = Brushes.Transparent; };

            void select()
            {
                if (_selectedDeviceRow != null) _selectedDeviceRow.Background = Brushes.Transparent;
                _selectedDeviceRow = row;
                row.Background = B("GoldSoftBrush");
                _selectedDevice = dev;
                // Every selection, including the automatic one below, writes the device Id and
                // saves the settings.
                App.Settings.LastCastDeviceId = dev.Id;
                App.SaveSettings();
                UpdateGoButton();
            }

            row.MouseLeftButtonUp += (_, _) => select();
            // A double-click selects the row and casts at once, but only if a source is also
            // chosen; the null-forgiving operator holds because select has just set the device.
            row.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { select(); if (_go.IsEnabled) { Result = new CastChoice(_selectedTab, _selectedWindow, _selectedDevice!, false); DialogResult = true; } } };
            _deviceList.Children.Add(row);
            // Example: with devices A and B and a remembered B, A is left unselected and B is
            // selected on its turn; with a single device and no match, that device is selected
            // anyway.
            if (selected == dev || (selected == null && devices.Count == 1)) select();
        }

        // This runs even when nothing was preselected, so the button reflects the current
        // selection fields.
        UpdateGoButton();
    }

    void UpdateGoButton()
    {
        var hasSource = _selectedTab != null || _selectedWindow != null;
        var hasDevice = _selectedDevice != null;
        _go.IsEnabled = hasSource && hasDevice;
    }
}

/// <summary>
/// A borderless window placed over the whole bounds of the given screen,
/// hosting the picture in <see cref="Host"/>.
/// </summary>
public sealed class CastWindow : Window
{
    /// <summary>
    /// The window's whole content is this grid; callers place the picture inside it.
    /// </summary>
    public Grid Host { get; } = new();

    public CastWindow(System.Windows.Forms.Screen screen)
    {
        Title = "SELLELIX — трансляция";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = Host;
        // The position is applied once the handle exists, using screen.Bounds, which Windows Forms
        // reports in pixels, instead of WPF's device-independent Left, Top, Width and Height.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var r = screen.Bounds;
            Native.SetWindowPos(h, System.IntPtr.Zero, r.Left, r.Top, r.Width, r.Height, 0x0004);
        };
    }
}

/// <summary>true -> Collapsed, otherwise Visible.</summary>
public sealed class InverseBoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Collapsed; false, null or a value of any other type gives Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only Collapsed maps back to true; Hidden and Visible both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is Visibility v && v == Visibility.Collapsed;
}

/// <summary>Non-null value -> Visible, null -> Collapsed (or the reverse
/// with `invert` parameter).</summary>
public sealed class NullToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var present = value != null;
        // The parameter must be exactly the string invert, compared with case; any other parameter
        // leaves the result unchanged.
        if (parameter is string s && s == "invert") present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The converter supports one-way bindings only; converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
