/*
 * Drives a small borderless badge that shows SystemMonitor.Instance data over a game. It changes
 * the window's extended styles once the handle exists, so the badge never takes focus and stays
 * out of Alt+Tab. Its pin state and its dragged position are written to the shared settings and
 * saved straight away. PinChanged tells the owner about pin changes. The owner calls PlaceFor to
 * put the badge at its saved spot, or in a corner of the game's screen.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>Плашка системного монитора поверх игры.</summary>
public partial class MonitorWindow
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    public MonitorWindow(SellelixSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        DataContext = SystemMonitor.Instance;
        PinButton.IsChecked = settings.MonitorPinned;
        // Плашка не забирает фокус у игры (NOACTIVATE) и не попадает в Alt+Tab (TOOLWINDOW).
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized on, so the style bits are ORed in here
            // and the existing ones are kept.
            IntPtr h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            Native.RoundCorners(h);  // скруглённые углы
        };
    }
    private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;

    private readonly SellelixSettings _settings;

    public bool IsPinned => PinButton.IsChecked == true;

    public event EventHandler? PinChanged;

    private void Pin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _settings.MonitorPinned = IsPinned;
        App.SaveSettings();
        PinChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Drag_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press that starts on the pin toggle must stay a click, so it is not turned into a
        // drag.
        if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton) return;
        try
        {
            // DragMove blocks until the mouse is released and throws if the left button is not
            // down, so the position is saved only after a drag that went through.
            DragMove();
            _settings.MonitorLeft = Left;
            _settings.MonitorTop = Top;
            App.SaveSettings();
        }
        catch { }
    }

    public void PlaceFor(IntPtr gameWindow)
    {
        IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
        // GetDpiForWindow gives 96 at 100% scaling, so the factor is 1.0 there and 1.5 at 144 DPI.
        // A zero result falls back to 1.
        double dpi = Native.GetDpiForWindow(hwnd) / 96.0;
        if (dpi <= 0) dpi = 1;
        // SetWindowPos works in physical pixels, so the DIP size is scaled. For example, a width
        // of 300 at factor 1.5 becomes 450.
        int w = (int)Math.Round(Width * dpi), h = (int)Math.Round(Height * dpi);

        int x, y;
        // The saved corner is used only when it is set and at least 50 DIPs inside the left and
        // top part of the virtual desktop. A spot left on a monitor that has since been removed
        // falls through to the default.
        bool onScreen = !double.IsNaN(_settings.MonitorLeft) && !double.IsNaN(_settings.MonitorTop)
            && _settings.MonitorLeft > SystemParameters.VirtualScreenLeft - 50
            && _settings.MonitorLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
            && _settings.MonitorTop > SystemParameters.VirtualScreenTop - 50
            && _settings.MonitorTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50;
        if (onScreen)
        {
            x = (int)Math.Round(_settings.MonitorLeft * dpi);
            y = (int)Math.Round(_settings.MonitorTop * dpi);
        }
        else
        {
            // Default spot: the bottom-left corner of the game's monitor, 16 DIPs in. With the
            // monitor's bottom at 1080, factor 1.5 and h 150, m is 24, x is Left + 24 and y is
            // 906.
            var r = Native.MonitorFor(gameWindow).rcMonitor;   // угол игрового экрана
            int m = (int)(16 * dpi);
            x = r.Left + m;
            y = r.Bottom - h - m;
        }
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, w, h, Native.SWP_NOACTIVATE);
    }
}
