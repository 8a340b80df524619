using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sellelix.Core;

/// <summary>
/// Keeps SELLELIX fast when it runs in the background.
///
/// * Minimised or gaming → the tabs and the process are put in economy mode,
///   downloads are held back for the game and the memory budget is enforced.
/// * Back on screen → everything is released again.
/// * A shared budget: tabs are discarded (not closed – they are suspended) from
///   the bottom until memory fits.
/// </summary>
public sealed class ResourceGovernor : ObservableObject
{
    private readonly TabManager _tabs;
    private readonly SellelixSettings _settings;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    private bool _gaming;
    private bool _minimized;
    private bool _busy;
    private DateTime _busySince;
    private double _usedMb;
    private string? _gameName;
    private bool _appliedEco;
    private bool _trimmed;
    private ProcessPriorityClass _appliedPriority = ProcessPriorityClass.Normal;
    private DateTime _hiddenSince = DateTime.MaxValue;
    private DateTime _lastEviction = DateTime.MinValue;

    public ResourceGovernor(TabManager tabs, SellelixSettings settings)
    {
        _tabs = tabs;
        _settings = settings;
        // Background priority keeps ticks from competing with input and rendering.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        // TickAsync guards itself with _busy, so overlapping ticks return early.
        _timer.Tick += async (_, _) => await TickAsync();
    }

    /// <summary>Panels that are neither tabs nor workspaces.</summary>
    public Func<IEnumerable<WebView2>>? ExtraViews { get; set; }

    /// <summary>Frees everything that is no longer on screen.</summary>
    public Action? DiscardExtras { get; set; }

    /// <summary>Something plays even though the window is minimised (a radio).</summary>
    public Func<bool>? ExtraAudible { get; set; }

    public bool IsGaming => _gaming;
    public bool IsMinimized => _minimized;
    public bool IsEconomy => _gaming || _minimized;
    public string? GameName => _gameName;

    public double UsedMb
    {
        get => _usedMb;
        private set { if (Set(ref _usedMb, value)) { OnPropertyChanged(nameof(UsedText)); OnPropertyChanged(nameof(BudgetFraction)); OnPropertyChanged(nameof(IsOverBudget)); } }
    }

    /// <summary>Effective tab budget (auto-adaptive by default).</summary>
    public int TabBudgetMb => _settings.TabBudgetMb > 0
        ? Math.Max(300, _settings.TabBudgetMb)
        : (int)Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0 / 5, 1024, 2560);
    public int BudgetMb => _settings.BudgetMb;
    public string UsedText => $"{UsedMb:0} МБ";
    public double BudgetFraction => BudgetMb > 0 ? Math.Clamp(UsedMb / BudgetMb, 0, 1) : 0;
    public bool IsOverBudget => UsedMb > BudgetMb;

    public void Start()
    {
        _timer.Start();
        _ = TickAsync();
    }

    public void BudgetChanged()
    {
        OnPropertyChanged(nameof(BudgetMb));
        OnPropertyChanged(nameof(BudgetFraction));
        OnPropertyChanged(nameof(IsOverBudget));
        // Only economy mode enforces BudgetMb, so a change is applied at once only there.
        if (IsEconomy) _ = TickAsync();
    }

    public async Task SetGamingAsync(bool on, string gameName)
    {
        // The name is updated even when the state is unchanged, so a switch between games is
        // shown.
        _gameName = on ? gameName : null;
        if (_gaming == on) { OnPropertyChanged(nameof(GameName)); return; }
        _gaming = on;
        OnPropertyChanged(nameof(IsGaming));
        OnPropertyChanged(nameof(IsEconomy));
        OnPropertyChanged(nameof(GameName));
        await ApplyAsync();
    }

    public async Task SetMinimizedAsync(bool on)
    {
        if (_minimized == on) return;
        _minimized = on;
        // MaxValue means not hidden, so elapsed-time checks on it stay negative.
        _hiddenSince = on ? DateTime.Now : DateTime.MaxValue;
        // Each minimise earns one fresh working-set trim.
        _trimmed = false;
        OnPropertyChanged(nameof(IsMinimized));
        OnPropertyChanged(nameof(IsEconomy));
        await ApplyAsync();
    }

    private async Task ApplyAsync()
    {
        bool eco = IsEconomy;

        // WebView2: with memory target = Low the JS heap is returned to the OS.
        foreach (var t in _tabs.Tabs) t.SetMemoryTarget(eco || !t.IsActive);
        foreach (var w in ExtraViews?.Invoke() ?? Enumerable.Empty<WebView2>())
            try { if (w.CoreWebView2 != null) w.CoreWebView2.MemoryUsageTargetLevel = eco ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal; } catch { }

        // Economy: tabs go to sleep while gaming, or when minimised if the setting allows it.
        if (eco && (_gaming || _settings.SleepWhenMinimized))
            foreach (var t in _tabs.Tabs.ToList()) await t.SleepAsync(_minimized, false);

        // Efficiency mode is the most aggressive lever: it parks the process on efficiency cores.
        bool efficiency = eco && _settings.EfficiencyMode;
        await SetProcessModeAsync(DesiredPriority(), efficiency);

        // Downloads: give CPU and network back to the game.
        foreach (var d in _tabs.Downloads)
        {
            if (_gaming && _settings.HoldDownloadsInGame) d.HoldForGame();
            else d.ReleaseFromGame();
        }

        // Back on screen: wake the tab the user was looking at.
        if (!_minimized) _tabs.EnsureActiveAwake();

        // While hidden we inspect memory only every 30 s, on screen every 15 s.
        _timer.Interval = _minimized ? TimeSpan.FromSeconds(30) : eco ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(15);
        // Runs a tick at once so budget and trim rules apply without waiting for the timer.
        await TickAsync();
    }

    private ProcessPriorityClass DesiredPriority()
    {
        // Minimized: freeing the CPU matters, but music must not scratch –
        // with a radio playing, we stop at BelowNormal (it stays smooth).
        if (_minimized && _settings.GamePriority)
            return AnythingAudible() ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Idle;
        if (_gaming && _settings.GamePriority) return ProcessPriorityClass.BelowNormal;
        return ProcessPriorityClass.Normal;
    }

    private bool AnythingAudible() =>
        _tabs.Tabs.Any(t => t.IsAudible) || (ExtraAudible?.Invoke() ?? false);

    private async Task DeepSleepAsync()
    {
        foreach (var t in _tabs.Tabs.ToList())
            if (t.IsCreated && !t.IsAudible) _tabs.Discard(t);
        DiscardExtras?.Invoke();
        // Gives the discarded renderers time to exit before trimming, so their pages are not
        // trimmed in vain.
        await Task.Delay(800);
        await TrimMemoryAsync();
    }

    /// <summary>
    /// Runs a full collection, then pushes the memory of the browser processes
    /// out of their working sets (pages come back on demand).
    /// </summary>
    public static async Task TrimMemoryAsync()
    {
        var ids = BrowserProcessIds();
        await Task.Run(() =>
        {
            // Full blocking, compacting collection releases the managed heap to the OS.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            foreach (int pid in ids)
            {
                // Processes may have exited between listing and opening; failures are skipped.
                try { using var p = Process.GetProcessById(pid); Native.TrimWorkingSet(p); } catch { }
            }
        });
    }

    private async Task TickAsync()
    {
        // Drops a tick while another runs, but a tick stuck longer than 90 s no longer blocks new
        // ones.
        if (_busy && DateTime.Now - _busySince < TimeSpan.FromSeconds(90)) return;
        _busy = true; _busySince = DateTime.Now;
        try
        {
            UsedMb = await MeasureAsync();
            var now = DateTime.Now;
            if (!_minimized) _tabs.EnsureActiveAwake();

            if (Diag.Enabled) Diag.Log(Diag.Format(await Diag.TakeAsync(_tabs.Tabs)));

            if (!IsEconomy) { await SmartPassAsync(now); return; }

            // Re-apply the process mode on every tick so that browser processes
            // started in the meantime are covered as well.
            await SetProcessModeAsync(DesiredPriority(), _settings.EfficiencyMode, force: true);

            // Minimised for a long time and silent → deep sleep: discard
            // everything that is no longer visible, then trim the working set once.
            if (_minimized && now - _hiddenSince > TimeSpan.FromMinutes(Math.Max(1, _settings.HiddenDiscardMinutes))
                && !AnythingAudible())
            {
                await DeepSleepAsync();
                // Deep sleep runs once per minimise; MaxValue stops it repeating until the next
                // minimise.
                _hiddenSince = DateTime.MaxValue;
                return;
            }

            // Working-set trim once after a while minimised (cheap way to free RAM).
            if (!_trimmed && (now - (_minimized ? _hiddenSince : now.AddMinutes(-1)))
                > TimeSpan.FromSeconds(20))
            {
                _trimmed = true;
                await TrimMemoryAsync();
            }

            // Economy mode measures against BudgetMb, while SmartPassAsync uses TabBudgetMb.
            if (UsedMb <= BudgetMb) return;

            // Discard from the bottom: hidden first, then the oldest.
            var victims = _tabs.Tabs
                .Where(t => t.IsCreated && !t.IsAudible && (!t.IsActive || _minimized))
                .OrderBy(t => t.IsActive)            // active tab last
                .ThenBy(t => t.LastActive)
                .ToList();
            foreach (var v in victims)
            {
                _tabs.Discard(v);
                // Each discard is measured after a pause so no more tabs are dropped than needed.
                await Task.Delay(700);
                UsedMb = await MeasureAsync();
                if (UsedMb <= BudgetMb) return;
            }
        }
        catch { }
        finally { _busy = false; }
    }

    private async Task DiscardAsync(BrowserTab t, string reason)
    {
        // Tab is on screen again – do not kill it now.
        if (t.IsActive || !t.IsCreated) return;
        double before = Diag.Enabled ? UsedMb : 0;
        await t.CaptureScrollAsync();
        // CaptureScrollAsync awaits, so the user may have switched to this tab meanwhile; checked
        // again.
        if (t.IsActive) return;
        if (!_tabs.Discard(t)) return;
        if (Diag.Enabled)
        {
            await Task.Delay(1500);
            double after = await MeasureAsync();
            Diag.Log($"discard tab {t.Id} ({UrlHelper.Host(t.Url)}) reason={reason} idle={(DateTime.Now - t.LastActive).TotalMinutes:0.0}min mem {before:0}->{after:0} MB");
        }
    }

    /// <summary>
    /// Smart strategy. Instead of a memory cliff every tab goes through a graduated
    /// life: Active → Warm (full state in RAM, renderer suspended) →
    /// Sleeping (screenshot on screen, address kept) → Skeleton (nothing but a line in the strip).
    /// Idle time before each step depends on the tab value.
    /// </summary>
    private async Task SmartPassAsync(DateTime now)
    {
        var active = _tabs.Active;
        if (active != null && (active.Core?.IsSuspended ?? false)) active.Wake();

        bool smart = _settings.SmartTabs;
        bool battery = smart && SmartTabs.OnBattery();
        int limit = TabBudgetMb;
        double freeFraction = SmartTabs.FreeMemoryFraction();
        // Pressure means over the tab budget or under 15% free system memory; it shortens idle
        // timers in smart mode.
        bool pressure = smart && (UsedMb > limit || freeFraction < 0.15);
        bool Protected(BrowserTab t)
            => !smart ? (t.IsActive || t.IsAudible)
                      : SmartTabs.IsProtected(t, _settings);
        int baseSleep = Math.Max(1, _settings.SleepAfterMinutes);
        // Discarding always comes at least one minute after sleeping.
        int baseDiscard = Math.Max(baseSleep + 1, _settings.DiscardAfterMinutes);

        if (Diag.Enabled)
            Diag.Log("policy: " + string.Join(", ", _tabs.Tabs.Select(t =>
                $"{t.Id}:{t.Lifecycle}{(Protected(t) ? "[P" + (t.IsActive ? "act" : t.IsAudible ? "aud" : t.IsLoading ? "load" : t.KeepAwake ? "keep" : "host") + "]" : "")}/{(now - t.LastActive).TotalMinutes:0.0}m")));

        // Step 1 – idle tabs cool down: Warm → Sleeping → (Skeleton).
        foreach (var t in _tabs.Tabs.ToList())
        {
            if (!t.IsCreated || Protected(t)) continue;
            double factor = smart ? SmartTabs.TimeFactor(t, battery, pressure) : 1.0;
            var idle = now - t.LastActive;
            if (!t.IsSleeping && idle.TotalMinutes > baseSleep * factor)
            {
                await t.SleepAsync(false, false);
                continue;
            }
            // Only already sleeping tabs are discarded, so every tab passes through sleep first.
            if (t.IsSleeping && idle.TotalMinutes > baseDiscard * factor
                && !(t.IsPinned && _settings.PinnedNeverDiscard)
                && !(smart && await t.HasUnsavedInputAsync()))
                await DiscardAsync(t, "idle");
        }

        // Would like to keep that many tabs warm, the rest go to sleep.
        if (smart)
        {
            var warmTooMany = _tabs.Tabs
                .Where(t => t.Lifecycle == TabLifecycle.Warm && !Protected(t))
                .OrderByDescending(t => t.LastActive)
                .Skip(Math.Max(0, _settings.MaxWarmTabs))
                .ToList();
            foreach (var t in warmTooMany)
                if (now - t.LastActive > TimeSpan.FromMinutes(1)) await t.SleepAsync(false, false);
        }

        bool low = smart && freeFraction < 0.15;
        if (UsedMb <= limit && !low) return;
        // Evict at most once every 20 s.
        if (now - _lastEviction < TimeSpan.FromSeconds(20)) return;
        _lastEviction = now;

        // Step 2 – evicts from the bottom until it fits. In smart mode, the tabs that
        // release the most RAM go first, measured per process.
        var candidates = _tabs.Tabs.Where(t => t.IsCreated && !Protected(t)
                                               && !(t.IsPinned && _settings.PinnedNeverDiscard)
                                               && now - t.LastActive > TimeSpan.FromSeconds(30)).ToList();
        Dictionary<BrowserTab, double> mem = new();
        if (smart && WebEnvironment.IsCreated)
            mem = await SmartTabs.MeasureAsync(await WebEnvironment.GetAsync(), _tabs.Tabs);

        var victims = smart
            ? candidates.OrderByDescending(t => SmartTabs.EvictionScore(
                t, mem.GetValueOrDefault(t), now, _tabs.Active)).ToList()
            : candidates.OrderBy(t => t.LastActive).ToList();

        foreach (var t in victims)
        {
            // Tabs with unsaved form input are skipped, so the pass may end still over budget.
            if (smart && await t.HasUnsavedInputAsync()) continue;
            await DiscardAsync(t, low ? "system-memory" : "budget");
            await Task.Delay(700);
            UsedMb = await MeasureAsync();
            // Stops once the tab budget is met and, in smart mode, 15% free system memory too.
            if (UsedMb <= limit && (!smart || SmartTabs.FreeMemoryFraction() >= 0.15)) break;
        }

        // Step 3 – if skeletonising tabs didn't help, browser processes keep the pages:
        // the memory manager pushes the excess out (the tabs page back in on demand).
        if (UsedMb > limit) await TrimMemoryAsync();
    }

    /// <summary>Browser process ids: the host itself plus the WebView2 processes.</summary>
    private static List<int> BrowserProcessIds()
    {
        var ids = new List<int> { Environment.ProcessId };
        if (!WebEnvironment.IsCreated) return ids;
        try
        {
            // Blocks on the environment task; it is only reached once IsCreated says it exists.
            var env = WebEnvironment.GetAsync().Result;
            ids.AddRange(env.GetProcessInfos().Select(p => p.ProcessId));
        }
        catch { }
        return ids;
    }

    /// <summary>SELLELIX + WebView2 processes, measured on real memory.</summary>
    public static async Task<double> MeasureAsync()
    {
        var ids = BrowserProcessIds();
        return await Task.Run(() =>
        {
            long total = 0;
            foreach (int pid in ids)
            {
                try
                {
                    using var p = Process.GetProcessById(pid);
                    total += Native.RealMemory(p);
                }
                catch { }
            }
            // Bytes to MiB, e.g. 524288000 bytes gives 500.
            return total / 1048576.0;
        });
    }

    private async Task SetProcessModeAsync(ProcessPriorityClass priority, bool efficiency, bool force = false)
    {
        // Unforced calls skip the per-process work when nothing changed; forced ticks reach
        // processes started since.
        if (!force && priority == _appliedPriority && efficiency == _appliedEco) return;
        _appliedPriority = priority;
        _appliedEco = efficiency;
        var ids = BrowserProcessIds();
        await Task.Run(() =>
        {
            foreach (int pid in ids)
            {
                try
                {
                    using var p = Process.GetProcessById(pid);
                    p.PriorityClass = priority;
                    Native.SetEfficiencyMode(p, efficiency);
                }
                catch { }
            }
        });
    }
}
