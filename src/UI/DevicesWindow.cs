/*
 * Builds a modal dialog in code that lists the tabs reported for other devices, with a gold header
 * per device followed by one clickable row per tab. Clicking a row stores that tab's URL in a
 * field and sets DialogResult, which closes the window. ShowAndPick then returns the stored URL,
 * or null if the window was closed any other way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>
/// Shows the tabs open on the user's other devices. Picking a tab closes
/// the dialog and hands back its URL.
/// </summary>
public sealed class DevicesWindow : Window
{
    /// <summary>
    /// Set only by a row click. It stays null when the dialog is dismissed without a pick, and that
    /// null is what ShowAndPick reports.
    /// </summary>
    private string? _picked;

    /// <summary>
    /// FindResource throws if the key is missing, so every brush key used here must exist in the
    /// application's resources.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);

    public DevicesWindow(Window owner)
    {
        Title = "Вкладки с других устройств";
        Owner = owner;
        Width = 560; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = B("BgBrush");
        Foreground = B("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = 13;
        // The native window handle exists only after SourceInitialized, so the dark title bar is
        // applied then rather than directly in the constructor.
        SourceInitialized += (_, _) => Native.DarkTitleBar(new System.Windows.Interop.WindowInteropHelper(this).Handle);

        var root = new StackPanel { Margin = new Thickness(22) };
        root.Children.Add(new TextBlock
        {
            Text = "Вкладки с других устройств",
            FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"),
            FontSize = 20, FontWeight = FontWeights.Bold
        });

        var devices = SyncService.OtherDevices;
        // The sign-in note takes priority over the empty-list note. The device loop below runs
        // either way, so any devices returned are still listed.
        if (!LanlavexAccount.Instance.SignedIn)
            root.Children.Add(Note("Войдите через LANLAVEX в настройках, чтобы видеть вкладки с других устройств."));
        else if (devices.Count == 0)
            root.Children.Add(Note("Других устройств пока нет. Войдите через LANLAVEX на втором устройстве, и его вкладки появятся здесь."));

        foreach (var (name, updated, tabs) in devices)
        {
            // The updated value is treated as Unix milliseconds and shown in local time.
            var stamp = DateTimeOffset.FromUnixTimeMilliseconds(updated).LocalDateTime;
            root.Children.Add(new TextBlock
            {
                Text = $"{name}  ·  {stamp:d MMM, HH:mm}".ToUpperInvariant(),
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = B("GoldBrush"),
                Margin = new Thickness(0, 20, 0, 6)
            });

            foreach (var tab in tabs)
            {
                var box = new StackPanel();
                box.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(tab.Title) ? tab.Url : tab.Title,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeights.Medium
                });
                box.Children.Add(new TextBlock
                {
                    Text = tab.Url, FontSize = 11,
                    Foreground = B("DimBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                var row = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 6, 10, 6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    Child = box
                };
                row.MouseEnter += (_, _) => row.Background = B("RaisedBrush");
                row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
                // Each iteration's tab is captured separately, so every row hands back its own
                // URL. Setting DialogResult closes the window opened with ShowDialog.
                row.MouseLeftButtonUp += (_, _) =>
                {
                    _picked = tab.Url;
                    DialogResult = true;
                };
                root.Children.Add(row);
            }
        }

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root
        };
        Content = scroll;
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = B("DimBrush"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0)
    };

    /// <summary>Returns the chosen tab URL, or null.</summary>
    public string? ShowAndPick()
    {
        // ShowDialog blocks until the window closes. Its result is ignored because _picked alone
        // tells whether a tab was chosen.
        base.ShowDialog();
        return _picked;
    }
}
