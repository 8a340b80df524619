using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sellelix.Core;

/// <summary>
/// Casting entry point: the shared discovery and streamer, the windows that can be cast, and the
/// second-screen (Miracast) helpers: screens, the Connect pane, extend mode, moving a window there
/// and back.
/// </summary>
public static class CastService
{
    /// <summary>A window that can be cast: its handle, title and process name.</summary>
    public sealed record WindowInfo(nint Handle, string Title, string Process);

    /// <summary>What <see cref="RestoreWindow"/> needs: the window and its placement before the move.</summary>
    public sealed class Placement
    {
        internal Placement(nint handle, WINDOWPLACEMENT saved) { Handle = handle; Saved = saved; }
        internal nint Handle { get; }
        internal WINDOWPLACEMENT Saved { get; }
    }

    public static CastDiscovery Discovery { get; } = new();
    public static CastStreamer Streamer { get; } = new();

    [StructLayout(LayoutKind.Sequential)]
    internal struct WINDOWPLACEMENT
    {
        public int length, flags, showCmd;
        public Native.POINT ptMinPosition, ptMaxPosition;
        public Native.RECT rcNormalPosition;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);
    [DllImport("user32.dll")] private static extern int SetDisplayConfig(uint pathCount, nint paths, uint modeCount, nint modes, uint flags);

    private const int SW_MAXIMIZE = 3, SW_RESTORE = 9, DWMWA_CLOAKED = 14;
    private const uint SWP_NOZORDER = 0x4;
    private const uint SDC_TOPOLOGY_EXTEND = 0x4, SDC_APPLY = 0x80;

    /// <summary>
    /// Visible top-level windows with a title, except this app's own and the desktop. Cloaked
    /// windows (suspended store apps, other virtual desktops) count as hidden.
    /// </summary>
    public static IEnumerable<WindowInfo> ListWindows()
    {
        var list = new List<WindowInfo>();
        int self = Environment.ProcessId;
        nint shell = Native.GetShellWindow();
        EnumWindows((hwnd, _) =>
        {
            if (hwnd == shell || !IsWindowVisible(hwnd)) return true;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            string title = Native.GetTitle(hwnd);
            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            if (title.Length == 0 || pid == self) return true;
            string name;
            try { using var p = System.Diagnostics.Process.GetProcessById((int)pid); name = p.ProcessName; }
            catch { name = ""; }
            list.Add(new WindowInfo(hwnd, title, name));
            return true;
        }, 0);
        return list;
    }

    /// <summary>Every screen but the primary one.</summary>
    public static IReadOnlyList<Screen> SecondaryScreens() => Screen.AllScreens.Where(s => !s.Primary).ToList();

    /// <summary>Opens the Windows Connect pane (Win+K), where a wireless display is picked.</summary>
    public static void OpenConnectPane()
    {
        try { System.Diagnostics.Process.Start(new ProcessStartInfo("ms-settings-connectabledevices:devicediscovery") { UseShellExecute = true })?.Dispose(); }
        catch { }
    }

    /// <summary>Switches the displays to extend mode, so a connected TV becomes a second screen.</summary>
    public static void ExtendDisplays() => SetDisplayConfig(0, 0, 0, 0, SDC_TOPOLOGY_EXTEND | SDC_APPLY);

    /// <summary>Moves the window to the screen and maximizes it there; the result restores it.</summary>
    public static Placement MoveWindowToScreen(nint hwnd, Screen screen)
    {
        var saved = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        GetWindowPlacement(hwnd, ref saved);
        var b = screen.Bounds;
        ShowWindow(hwnd, SW_RESTORE);
        Native.SetWindowPos(hwnd, 0, b.X, b.Y, b.Width, b.Height, SWP_NOZORDER | Native.SWP_NOACTIVATE);
        ShowWindow(hwnd, SW_MAXIMIZE);
        return new Placement(hwnd, saved);
    }

    /// <summary>Puts the window back where and how it was before the move.</summary>
    public static void RestoreWindow(Placement placement)
    {
        var saved = placement.Saved;
        SetWindowPlacement(placement.Handle, ref saved);
    }
}
