/*
 * Starts the application and, based on the command line, either runs a one-shot mode (applying an
 * update, installing, registering, uninstalling or showing the installer) or becomes the single
 * running browser instance. Only one instance may own the named mutex. A later launch writes its
 * URL to a hand-off file and signals the named event. The owning instance waits on that event on a
 * pool thread and forwards the URL to an open browser window through the dispatcher. Settings are
 * loaded and migrated before any window is built, and saved again on session end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Sellelix.Core;
using Sellelix.UI;

namespace Sellelix;

public partial class App : Application
{
    public static string Version => "0.9.14";
    /// <summary>
    /// Assigned in OnStartup after the single-instance check, so code that runs earlier must not
    /// read it.
    /// </summary>
    public static SellelixSettings Settings { get; private set; } = null!;

    const string MutexName = "SELLELIX.SingleInstance.v1";
    const string ActivateEventName = "SELLELIX.Activate.v1";

    Mutex? _mutex;
    EventWaitHandle? _activate;
    RegisteredWaitHandle? _wait;

    /// <summary>
    /// Holds the URL a second launch passes to the running instance; empty text means "just come
    /// forward".
    /// </summary>
    static string HandoffFile => Path.Combine(AppPaths.Root, "open.txt");

    /// Saves settings immediately.
    public static void SaveSettings() => JsonStore.Save(AppPaths.SettingsFile, Settings);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUnhandledException;
        Native.SetAppId("SELLELIX.Browser");

        AppPaths.Ensure();
        AppPaths.ExtractWeb();

        // ---- update step 2: launched by the staging copy to swap the files in
        var apply = Array.IndexOf(e.Args, "--apply-update");
        if (apply >= 0 && apply + 1 < e.Args.Length)
        {
            // The path is the argument right after the flag, so "--apply-update X" gives index 0
            // and 1 < 2 passes; a trailing flag with no path is ignored.
            SystemIntegration.ApplyUpdate(e.Args[apply + 1]);
            Shutdown();
            return;
        }

        // `--setup`, or an executable whose name contains "setup", opens the installer.
        var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (e.Args.Contains("--setup")
            || name.Contains("setup", StringComparison.OrdinalIgnoreCase))
        {
            new InstallerWindow().Show();
            return;
        }

        // command-line modes
        if (e.Args.Contains("--install"))
        {
            SystemIntegration.InstallSelf(launch: false);
            Shutdown();
            return;
        }
        if (e.Args.Contains("--register"))
        {
            SystemIntegration.RegisterAsBrowser();
            Shutdown();
            return;
        }
        if (e.Args.Contains("--uninstall"))
        {
            SystemIntegration.Uninstall();
            Shutdown();
            return;
        }

        var tray = e.Args.Contains("--tray");
        // The first argument not starting with '-' is taken as the URL to open, so a flag like
        // "--tray" is never mistaken for one.
        var url = e.Args.FirstOrDefault(a => !a.StartsWith('-'));

        // ---- single instance: hand off to a running copy ----
        _mutex = new Mutex(true, MutexName, out var created);
        // Auto-reset, so each Set wakes the waiting callback once and the event resets by itself
        // for the next launch.
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

        if (!created)
        {
            // The file is written before the event is set so the running copy finds the URL when
            // it wakes; a failed write still brings that window forward.
            try { File.WriteAllText(HandoffFile, url ?? ""); } catch { }
            _activate.Set();
            Shutdown();
            return;
        }

        SystemIntegration.CleanupUpdate();

        // Loaded only after the single-instance check, so a second launch never reads or writes
        // settings.
        Settings = JsonStore.Load<SellelixSettings>(AppPaths.SettingsFile);
        MigrateSettings();

        if (Settings.BlockAds)
        {
            AdBlock.Load();
        }

        // The setup dialog may be the only window: closing it must not end the app before the main window shows.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!WebEnvironment.IsRuntimeInstalled(out _))
        {
            var setup = new WebView2SetupWindow();
            if (setup.ShowDialog() != true || !WebEnvironment.IsRuntimeInstalled(out _))
            {
                Shutdown();
                return;
            }
        }

        var win = new MainWindow(url, startHidden: tray);
        MainWindow = win;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        win.Show();

        // a second launch sends us its url and asks us to come forward
        _wait = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) =>
        {
            string? handoff = null;
            try
            {
                if (File.Exists(HandoffFile))
                {
                    handoff = File.ReadAllText(HandoffFile).Trim();
                    File.Delete(HandoffFile);
                }
            }
            catch { }

            // The window made at start may have closed while another one lives on, so the hand-off
            // goes to a browser window open at that moment.
            Dispatcher.BeginInvoke(() => Windows.OfType<UI.MainWindow>().FirstOrDefault()?.ShowFromTray(string.IsNullOrEmpty(handoff) ? null : handoff));
        }, null, -1, false);
    }

    static void MigrateSettings()
    {
        if (!Settings.QuickSitesReset)
        {
            Settings.QuickSites.Clear();
            Settings.QuickSitesReset = true;
        }
        if (!Settings.SmartSleepV2)
        {
            Settings.SleepAfterMinutes = 2;
            Settings.SmartSleepV2 = true;
            // Setting MemoryTuned here makes the next block skip, so the sleep time stays at 2
            // rather than being capped at 5.
            Settings.MemoryTuned = true;
        }
        if (!Settings.MemoryTuned)
        {
            // Caps an older value, e.g. 10 minutes becomes 5 and 3 stays 3.
            Settings.SleepAfterMinutes = Math.Min(Settings.SleepAfterMinutes, 5);
            Settings.MemoryTuned = true;
        }
        var chat0 = Settings.SidePanels.FirstOrDefault(p => p.Id == "chat");
        if (chat0 != null && !Settings.ChatKeepAliveMigrated)
        {
            chat0.KeepAlive = true;
            Settings.ChatKeepAliveMigrated = true;
        }
        // Fills a blank update address with the built-in default; a non-blank address the user set
        // is kept.
        if (string.IsNullOrWhiteSpace(Settings.UpdateUrl))
            Settings.UpdateUrl = "http://203.0.113.10/update/latest.json";

        // Unlike the flag-guarded steps above, this check runs on every start, so any chat panel
        // whose address is blank or contains "telegram" is reset to the fixed title and address
        // each launch.
        var chat = Settings.SidePanels.FirstOrDefault(p => p.Id == "chat");
        if (chat != null
            && (string.IsNullOrWhiteSpace(chat.Url)
                || chat.Url.Contains("telegram", StringComparison.OrdinalIgnoreCase)))
        {
            chat.Title = "LANLAVEX";
            chat.Url = "https://web.lanlavex.ru/";
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Errors while saving are swallowed so logoff or shutdown is never held up.
        base.OnSessionEnding(e); // never cancel — let Windows shut down
        try
        {
            UI.MainWindow.SaveAllSessions();
            SaveSettings();
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _wait?.Unregister(null);
        // ReleaseMutex throws when this thread does not own the mutex, as in a second launch that
        // only handed off; the catch covers that case.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// Writes the exception to error.log so a crash in the field leaves evidence.
    static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppPaths.Root, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        }
        catch { }
        // Marking it handled keeps the app running after the error is logged instead of letting it
        // terminate.
        e.Handled = true;
    }
}
