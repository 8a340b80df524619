using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Sellelix.Core;

/// <summary>Сэмплер ресурсов ПК для редактируемого сниппета «Прогресс-бар»: CPU/ОЗУ всегда, GPU — если получится.
/// Один экземпляр на приложение, чтобы дорогие PerformanceCounter'ы не плодились; значения отдаются через свойства с уведомлениями.
/// Сэмплирование идёт, пока есть подписчики: когда последний отпускает сэмплер, таймер останавливается до следующего <see cref="Acquire"/>.</summary>
public sealed class SystemMonitor : ObservableObject
{
    public static SystemMonitor Instance { get; } = new();

    private readonly DispatcherTimer _timer;
    private int _users;
    private ulong _prevIdle, _prevTotal;
    // GPU — «Utilization Percentage» счётчиков WDDM (категория «GPU Engine»); по инстансу на обработчик движка.
    // Систему опрашиваем раз в секунду, а вот перечисление счётчиков (категорию/инстансы) — раз в ~10с (_gpuBusy —
    // чтобы медленный опрос не наслаивался); между перечислениями данные берутся по уже открытым счётчикам.
    private bool _gpuBusy;
    private int _ticks;
    private List<PerformanceCounter> _gpuCounters = [];

    // _gpu < 0 — GPU ещё не опрошен или опрос не удался.
    private double _cpu, _ram;
    private double _gpu = -1;
    private string _ramText = "";

    public double Cpu { get => _cpu; private set { if (Set(ref _cpu, value)) OnPropertyChanged(nameof(CpuText)); } }
    /// <summary>Занятая доля ОЗУ, 0…1.</summary>
    public double Ram { get => _ram; private set { if (Set(ref _ram, value)) OnPropertyChanged(nameof(RamPercentText)); } }
    /// <summary>0…1, либо &lt; 0 до первого или после неудачного опроса счётчиков GPU.</summary>
    public double Gpu { get => _gpu; private set { if (Set(ref _gpu, value)) { OnPropertyChanged(nameof(GpuText)); OnPropertyChanged(nameof(GpuFraction)); } } }
    /// <summary>Готовая строка для всплывающей подсказки: «занято ГБ из всех ГБ».</summary>
    public string RamText { get => _ramText; private set => Set(ref _ramText, value); }
    /// <summary>0 до первого неотрицательного сэмпла GPU; значение для полосы прогресса.</summary>
    public double GpuFraction => Math.Max(0, _gpu);
    public string CpuText => $"{Cpu * 100:0}%";
    public string RamPercentText => $"{Ram * 100:0}%";
    public string GpuText => _gpu < 0 ? "—" : $"{_gpu * 100:0}%";

    private SystemMonitor()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Одна копия сниппета = один подписчик. Первый запускает таймер и сбрасывает окно разностей,
    /// чтобы первый сэмпл был осмысленным, а не «с момента старта ПК».</summary>
    public void Acquire()
    {
        // Only the first subscriber starts sampling. Later ones just raise the count.
        if (_users++ > 0) return;
        // Seeds the baseline so the first CPU delta covers only the time since Acquire, not the
        // whole uptime.
        _ = Native.CpuTimes(out _prevIdle, out _prevTotal);
        _ticks = 0;
        // Samples at once so bound widgets have values before the first one-second tick.
        Tick();
        _timer.Start();
    }

    /// <summary>Последняя копия отпустила сэмплер: таймер останавливается, счётчики GPU закрываются.</summary>
    public void Release()
    {
        if (--_users > 0) return;
        // Extra Release calls can push the count below zero. Resetting to 0 makes the next Acquire
        // count as the first again.
        _users = 0;
        _timer.Stop();
        // A GPU sample still running uses the counters; its continuation releases them when it ends.
        if (_gpuBusy) return;
        foreach (var c in _gpuCounters)
            c.Dispose();
        _gpuCounters = [];
    }

    private void Tick()
    {
        // Requiring total to grow avoids dividing by zero. On failure the old baseline stays, so
        // the next delta simply spans a longer window.
        if (Native.CpuTimes(out var idle, out var total) && total > _prevTotal)
        {
            var dt = total - _prevTotal;
            var di = idle - _prevIdle;
            // Busy share is one minus the idle share. For example, dt = 1000 and di = 250 give
            // 0.75.
            Cpu = Math.Clamp(1 - (double)di / dt, 0, 1);
            _prevIdle = idle;
            _prevTotal = total;
        }

        if (Native.Memory(out var load, out var used, out var totalMem))
        {
            Ram = load;
            // 1 << 30 bytes is one GiB, so 8589934592 bytes used shows as "8.0".
            RamText = $"{(double)used / (1 << 30):0.0} из {(double)totalMem / (1 << 30):0} ГБ";
        }

        // Skips this second while the previous GPU query is still running, so slow queries never
        // overlap.
        if (_gpuBusy) return;
        _gpuBusy = true;
        // Enumeration runs on ticks 0, 10, 20 and so on. Acquire resets _ticks, so the first
        // sample after a restart always enumerates.
        var refresh = _ticks++ % 10 == 0;
        // The continuation runs on the dispatcher context, so _gpuBusy and the Gpu setter are only
        // touched on the UI thread.
        _ = Task.Run(() => SampleGpu(refresh)).ContinueWith(t =>
        {
            _gpuBusy = false;
            if (_users == 0) { Release(); return; }
            // Drops a result that arrives after the last subscriber has released the sampler.
            if (t.IsCompletedSuccessfully && _users > 0)
                Gpu = t.Result;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Суммарная занятость 3D-движков всех GPU, 0…1; при ошибке −1 (в тексте «—»).</summary>
    private double SampleGpu(bool refresh)
    {
        try
        {
            if (refresh || _gpuCounters.Count == 0)
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                // Берём только 3D-движки: копирование (Copy), декодирование и т.п.
                // нагружают адаптер заведомо слабее отрисовки.
                var names = cat.GetInstanceNames().Where(n => n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)).ToHashSet();
                // Keeps open counters whose instance still exists and disposes the rest, so each
                // rebuild avoids reopening existing counters.
                var alive = _gpuCounters.Where(c => names.Contains(c.InstanceName)).ToList();
                foreach (var dead in _gpuCounters.Except(alive))
                    dead.Dispose();
                var have = alive.Select(c => c.InstanceName).ToHashSet();
                foreach (var n in names.Where(n => !have.Contains(n)))
                    try { alive.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", n, readOnly: true)); }
                    catch { /* движок исчез между перечислениями — следующий пересбор попробует снова */ }
                _gpuCounters = alive;
            }
            double sum = 0;
            foreach (var c in _gpuCounters)
                try { sum += c.NextValue(); } catch { /* инстанс умер — следующий пересбор уберёт */ }
            // Engine percentages are summed, then scaled to 0…1. Engines at 40 and 30 give 0.7,
            // and any sum above 100 is capped at 1.
            return Math.Clamp(sum / 100, 0, 1);
        }
        catch { return -1; }
    }
}
