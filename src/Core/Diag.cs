/*
 * Collects diagnostics about the WebView2 tabs. Log stamps each message with the time and queues
 * it, but only while the Diagnostics setting is on. The first Log after a flush schedules one
 * delayed Flush, which drains the queue into diag.log. The counters for created, disposed and
 * restored views are bumped even when the setting is off. TakeAsync reads WebView2 process kinds
 * on the calling thread, then on a pool thread sums per-process memory into buckets and counts
 * tabs by lifecycle. Format turns that snapshot and the counters into a single log line.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;
using CoreProcess = Microsoft.Web.WebView2.Core.CoreWebView2ProcessKind;

namespace Sellelix.Core;

/// <summary>
/// Diagnóstico controlado por flag (<see cref="AppSettings.Diagnostics"/>): com a flag
/// desligada, Log() é um no-op — zero I/O. Tudo escreve em diag.log dentro de
/// <see cref="AppPaths.Root"/> (<see cref="Flush"/> agrupa por ~3 s).
/// </summary>
public static class Diag
{
    private static readonly ConcurrentQueue<string> Queue = new();
    // Contadores de vida de WebView2/página. Interlocked,
    // sempre ativos: leitura lock-free, sem efeito visível para o usuário.
    private static int _created, _disposed, _restored, _flushScheduled;
    public static int Created    { get => Volatile.Read(ref _created); }
    public static int Disposed   { get => Volatile.Read(ref _disposed); }
    /// <summary>
    /// Derived from two separate reads. For example, 12 created and 9 disposed gives 3 views still
    /// alive.
    /// </summary>
    public static int Alive      => Created - Disposed;
    public static int Restored   { get => Volatile.Read(ref _restored); }
    public static bool Enabled   => App.Settings.Diagnostics;

    private static string LogPath => Path.Combine(AppPaths.Root, "diag.log");

    public static void ViewCreated()  => Interlocked.Increment(ref _created);
    public static void ViewDisposed() => Interlocked.Increment(ref _disposed);
    public static void ViewRestored() => Interlocked.Increment(ref _restored);

    public static void Log(string message)
    {
        if (!Enabled) return;
        Queue.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {message}");
        // Exchange returns the previous flag value, so only the call that flips it from 0 to 1
        // schedules a flush. A burst of 50 Log calls within 3 s therefore ends up in one append.
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 0)
            _ = Task.Delay(3000).ContinueWith(_ => Flush());
    }

    /// <summary>Grava as entradas pendentes num único append.
    /// <b>Sempre</b> libera <c>_flushScheduled</c>, para que o próximo Log agende outro flush.</summary>
    private static void Flush()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            while (Queue.TryDequeue(out var line)) sb.AppendLine(line);
            // Creates the root folder before the file is touched, since the append and the move
            // both need it to exist.
            AppPaths.Ensure();
            FileInfo info = new(LogPath);
            // The limit is 4,194,304 bytes. Past it, the current log replaces any earlier
            // diag.log.old, and the append below starts a new diag.log, so at most two log files
            // exist.
            if (info.Exists && info.Length > 4 * 1024 * 1024)
                File.Move(LogPath, LogPath + ".old", overwrite: true);
            File.AppendAllText(LogPath, sb.ToString());
        }
        catch { } // nunca derruba o app pelo log
        finally { Volatile.Write(ref _flushScheduled, 0); }
    }

    public sealed record Snapshot(
        double AppMb, double BrowserMb, double RendererMb, double GpuMb, double UtilityMb, double OtherMb,
        double TotalPrivateWsMb, double TotalPrivateBytesMb,
        int Processes, int Renderers,
        int Active, int Warm, int Sleeping, int Discarded, int Views);

    /// <summary>Árvore do WebView2 por processo, para medir antes/depois de cada decisão.</summary>
    public static async Task<Snapshot> TakeAsync(IEnumerable<BrowserTab> tabs)
    {
        Dictionary<int, CoreProcess> kinds = new();
        // When the environment has not been created yet, kinds stays empty and the snapshot
        // measures only this process. Processes then reports 1.
        if (WebEnvironment.IsCreated)
            try
            {
                foreach (CoreWebView2ProcessInfo info in (await WebEnvironment.GetAsync()).GetProcessInfos())
                    kinds[info.ProcessId] = info.Kind;
            }
            catch { }

        // The tabs are copied here so they are enumerated on the calling thread, not inside the
        // Task.Run below.
        var tabList = tabs.ToList();

        return await Task.Run(() =>
        {
            double app = 0, browser = 0, renderer = 0, gpu = 0, utility = 0, other = 0, priv = 0;
            int renderers = 0;

            // The host process is always counted, into the app bucket and the private-bytes total.
            using (Process self = Process.GetCurrentProcess()) { Add(self, ref app, ref priv); }

            foreach ((int pid, CoreProcess kind) in kinds)
            {
                try
                {
                    using Process p = Process.GetProcessById(pid);
                    switch (kind)
                    {
                        case CoreProcess.Browser: Add(p, ref browser, ref priv); break;
                        case CoreProcess.Renderer: Add(p, ref renderer, ref priv); renderers++; break;
                        case CoreProcess.Utility: Add(p, ref utility, ref priv); break;
                        case CoreProcess.Gpu: Add(p, ref gpu, ref priv); break;
                        default: Add(p, ref other, ref priv); break;
                    }
                }
                catch { } // processo pode ter morrido entre a lista e o exame
            }

            // Memory Usage MB da ÁRVORE medida — rollup real, não ilustrativo.
            double total = app + browser + renderer + gpu + utility + other;
            // Processes is the number of listed WebView2 IDs plus the host. It still includes IDs
            // that were skipped because their process had exited. The working-set total adds up
            // the six buckets, while the private-bytes total comes from PrivateMemorySize64.
            return new Snapshot(app, browser, renderer, gpu, utility, other,
                TotalPrivateWsMb: total, TotalPrivateBytesMb: priv,
                Processes: kinds.Count + 1, Renderers: renderers,
                Active: tabList.Count(t => t.Lifecycle == TabLifecycle.Active),
                Warm: tabList.Count(t => t.Lifecycle == TabLifecycle.Warm),
                Sleeping: tabList.Count(t => t.Lifecycle == TabLifecycle.Sleeping),
                Discarded: tabList.Count(t => t.Lifecycle == TabLifecycle.Discarded),
                Views: Alive);
        });
    }

    public static string Format(Snapshot s) =>
        $"mem app={s.AppMb:0} browser={s.BrowserMb:0} renderer={s.RendererMb:0} gpu={s.GpuMb:0} utility={s.UtilityMb:0} other={s.OtherMb:0} | "
        + $"total(privateWS)={s.TotalPrivateWsMb:0} privateBytes={s.TotalPrivateBytesMb:0} | proc={s.Processes} renderers={s.Renderers} | "
        + $"tabs active={s.Active} warm={s.Warm} sleeping={s.Sleeping} discarded={s.Discarded} | webviews alive={s.Views} created={Created} disposed={Disposed} restored={Restored}";

    /// <summary>Tamanho de uma pasta, em MB.</summary>
    public static double FolderMb(string path)
    {
        try
        {
            // Sums the sizes of all files in every subfolder, then divides by 1,048,576. A missing
            // folder, or any error while enumerating, gives 0.
            return Directory.Exists(path)
                ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / (1024.0 * 1024.0)
                : 0;
        }
        catch { return 0; }
    }

    private static void Add(Process p, ref double bucket, ref double priv)
    {
        // Both values are converted from bytes to MB. For example, 52,428,800 bytes adds 50 to the
        // bucket.
        bucket += Native.RealMemory(p) / (1024.0 * 1024.0);
        priv += p.PrivateMemorySize64 / (1024.0 * 1024.0);
    }
}
