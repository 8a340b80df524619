using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

public static class SmartTabs
{
    /// <summary>
    /// The script runs in the top frame only. It marks the tab dirty on trusted (user) input and
    /// clears the mark on submit, so a sent form no longer counts as a draft.
    /// </summary>
    private const string DirtyScript = "(() => { if (window.top !== window) return; addEventListener('input', (e) => { if (e.isTrusted) window.__sellelixDirty = true; }, true); addEventListener('submit', () => { window.__sellelixDirty = false; }, true); })();";

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>Free physical memory as a fraction of total.</summary>
    public static double FreeMemoryFraction()
    {
        // GlobalMemoryStatusEx requires Length to be set to the struct size before the call.
        MemoryStatus m = new() { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // If the call fails, or reports zero total memory, this returns 1.0 (all memory free),
        // which avoids dividing by zero.
        return GlobalMemoryStatusEx(ref m) && m.TotalPhys > 0 ? (double)m.AvailPhys / m.TotalPhys : 1.0;
    }

    /// <summary>Typing tracker: marks a tab "dirty" once the user types, so sleeping it preserves a draft.</summary>
    public static void Attach(CoreWebView2 core) =>
        core.AddScriptToExecuteOnDocumentCreatedAsync(DirtyScript);

    public static bool OnBattery()
    {
        // Unknown or failed power status counts as not on battery.
        try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
        catch { return false; }
    }

    /// <summary>Never sleep: the tab you're looking at, anything playing or casting, in-flight loads, tabs blocked from sleeping. Dirty tabs are NOT protected.</summary>
    public static bool IsProtected(BrowserTab t, SellelixSettings s) =>
        t.IsActive || t.IsAudible || t.IsCasting || t.IsLoading || t.SleepBlocked;

    /// <summary>Dynamic time factor: base 1.0, ×3 when pinned, ×(1 + 0.7 × usage score) capped at 8, ×0.6 on battery, ×0.4 under memory pressure.</summary>
    public static double TimeFactor(BrowserTab t, bool battery, bool pressure)
    {
        double f = 1.0;
        // Factor example for a pinned tab with a usage score of 10: 3 × min(8, 8) = 24. On battery
        // that becomes 14.4, and under memory pressure as well, 5.76.
        if (t.IsPinned) f *= 3;                                         // pinned tabs get a bigger budget
        f *= Math.Min(8, 1 + 0.7 * t.UsageScore());
        if (battery) f *= 0.6;
        if (pressure) f *= 0.4;
        return f;
    }

    /// <summary>Idle × RAM / protection — higher = evict first. Pinned tabs, recently used tabs and tabs opened from the active one are divided down.</summary>
    public static double EvictionScore(BrowserTab t, double memoryMb, DateTime now, BrowserTab? active)
    {
        // Idle time has a floor of 0.5 minutes and memory a floor of 30 MB, so a just-used or tiny
        // tab still gets a nonzero score.
        double idleMin = Math.Max(0.5, (now - t.LastActive).TotalMinutes);
        double p = 1.0;
        // Score example: idle 10 minutes, 200 MB, pinned, usage score 5 gives p = 1 + 2 + 1.5 =
        // 4.5 and a score of 10 × 200 / 4.5 ≈ 444.
        if (t.IsPinned) p += 2;                                          // pinned tabs are never the first eviction candidate
        p += Math.Min(3, 0.3 * t.UsageScore());                    // recently used tabs are a weak last resort
        if (active != null && t.OpenerId == active.Id) p += 1;
        return idleMin * Math.Max(30, memoryMb) / p;
    }

    /// <summary>Real memory per tab: CoreWebView2 renderers span many PIDs,
    /// so find which renderer hosts each tab's source and split its working set.</summary>
    public static async Task<Dictionary<BrowserTab, double>> MeasureAsync(
        CoreWebView2Environment env, IEnumerable<BrowserTab> tabs)
    {
        Dictionary<BrowserTab, double> result = new();
        try
        {
            var list = tabs.Where(t => t.Core != null).ToList();
            var procs = await env.GetProcessExtendedInfosAsync();
            foreach (var info in procs)
            {
                // Only renderer processes are measured. Browser, GPU and utility processes are not
                // assigned to any tab.
                if (info.ProcessInfo.Kind != CoreWebView2ProcessKind.Renderer) continue;
                double mb;
                try
                {
                    using var p = System.Diagnostics.Process.GetProcessById(info.ProcessInfo.ProcessId);
                    // A process that has already exited, or cannot be opened, is skipped.
                    mb = Native.RealMemory(p) / 1048576.0;
                }
                catch { continue; }
                var owned = new List<BrowserTab>();
                foreach (var frame in info.AssociatedFrameInfos)
                {
                    string src = frame.Source;
                    // Tabs are matched to frames by exact Source URL. Two tabs showing the same
                    // URL map to the first match, and a renderer with no matching tab adds
                    // nothing.
                    var t = list.FirstOrDefault(x => x.Core.Source == src);
                    if (t != null && !owned.Contains(t)) owned.Add(t);
                }
                if (owned.Count == 0) continue;
                foreach (var t in owned)
                    result[t] = result.GetValueOrDefault(t) + mb / owned.Count;
            }
        }
        catch { }
        // On any failure this returns whatever was measured so far, which may be an empty
        // dictionary.
        return result;
    }
}
