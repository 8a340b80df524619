using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Sellelix.Core;

/// <summary>The Win32 calls the app makes.</summary>
public static class Native
{
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    public const uint SWP_NOACTIVATE = 0x10;
    public const uint MOD_NOREPEAT = 0x4000;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessMemoryCountersEx2
    {
        public uint cb, PageFaultCount;
        public UIntPtr PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage,
            PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hwnd);
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("psapi.dll")]
    private static extern bool GetProcessMemoryInfo(IntPtr process, ref ProcessMemoryCountersEx2 counters, uint size);
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, uint size);
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("user32.dll")] public static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] public static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    public static void SetAppId(string id) { try { SetCurrentProcessExplicitAppUserModelID(id); } catch { } }

    private static void DwmSet(IntPtr hwnd, int attr, int value)
    {
        try { DwmSetWindowAttribute(hwnd, attr, ref value, sizeof(int)); } catch { }
    }

    /// <summary>Dark title bar (DWMWA_USE_IMMERSIVE_DARK_MODE).</summary>
    public static void DarkTitleBar(IntPtr hwnd) => DwmSet(hwnd, 20, 1);

    /// <summary>Rounded corners (DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND).</summary>
    public static void RoundCorners(IntPtr hwnd) => DwmSet(hwnd, 33, 2);

    /// <summary>The monitor nearest to the window.</summary>
    public static MONITORINFO MonitorFor(IntPtr hwnd)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */), ref info);
        return info;
    }

    public static string GetTitle(IntPtr hwnd)
    {
        var sb = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>Private working set of the process, in bytes.</summary>
    public static long RealMemory(Process p)
    {
        var c = new ProcessMemoryCountersEx2 { cb = (uint)Marshal.SizeOf<ProcessMemoryCountersEx2>() };
        return GetProcessMemoryInfo(p.Handle, ref c, c.cb) ? (long)c.PrivateWorkingSetSize : p.WorkingSet64;
    }

    public static void TrimWorkingSet(Process p) => EmptyWorkingSet(p.Handle);

    /// <summary>EcoQoS on or off (PROCESS_POWER_THROTTLING_EXECUTION_SPEED).</summary>
    public static void SetEfficiencyMode(Process p, bool on)
    {
        var s = new PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = on ? 1u : 0 };
        SetProcessInformation(p.Handle, 4 /* ProcessPowerThrottling */, ref s, (uint)Marshal.SizeOf<PowerThrottlingState>());
    }

    /// <summary>System idle and busy time since boot; total is kernel (which includes idle) plus user.</summary>
    public static bool CpuTimes(out ulong idle, out ulong total)
    {
        bool ok = GetSystemTimes(out var i, out var k, out var u);
        idle = (ulong)i;
        total = (ulong)(k + u);
        return ok;
    }

    /// <summary>Memory load 0..1, and used and total physical memory in bytes.</summary>
    public static bool Memory(out double load, out ulong used, out ulong total)
    {
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        bool ok = GlobalMemoryStatusEx(ref m) && m.TotalPhys > 0;
        total = m.TotalPhys;
        used = m.TotalPhys - m.AvailPhys;
        load = ok ? (double)used / total : 0;
        return ok;
    }
}
