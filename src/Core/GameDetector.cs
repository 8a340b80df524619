using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;

namespace Sellelix.Core
{
    /// <summary>
    /// Детектор запуска игр. Не трогает игру ничем внедрённым (никакой инжекции и DLL в её
    /// процесс) — лишь раз в несколько секунд смотрит активное окно и его процесс. Игра
    /// опознаётся тремя способами: по явному списку процессов из настроек, по встроенному
    /// каталогу игр (имя процесса или путь к exe) и по фуллскрин-окну. Пользовательский
    /// список побеждает: процесс из списка «не игр» детектор никогда не принимает за игру.
    /// </summary>
    public sealed class GameDetector
    {
        private readonly SellelixSettings _settings;
        private readonly DispatcherTimer _timer;
        private GameInfo? _current;

        public GameDetector(SellelixSettings settings)
        {
            _settings = settings;
            // Runs on the UI dispatcher at background priority, so Poll and both events fire on
            // the thread that created the detector; a poll every 3 seconds means start and end are
            // noticed up to about 3 s late.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += (_, _) => Poll();
        }

        public GameInfo? Current => _current;

        public event EventHandler<GameInfo>? GameStarted;
        public event EventHandler<GameInfo>? GameEnded;

        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();

        private void Poll()
        {
            try
            {
                // While a game is tracked, no new detection happens: only its death clears
                // _current, so switching to another game is not reported until the first one
                // exits.
                if (_current is not null)
                {
                    // Пока игра «в фокусе» — следим, что процесс ещё жив и окно ещё то же.
                    if (!IsAlive(_current.ProcessId))
                    {
                        var ended = _current;
                        _current = null;
                        GameEnded?.Invoke(this, ended);
                    }
                    else
                    {
                        var fg = Native.GetForegroundWindow();
                        Native.GetWindowThreadProcessId(fg, out var p);
                        // Follows the game to a new top-level window of the same process, e.g.
                        // after it swaps a launcher window for the game window; focus on another
                        // process leaves the game current.
                        if (p == _current.ProcessId && fg != _current.Window)
                            _current = _current with { Window = fg };
                    }
                    return;
                }

                var hwnd = Native.GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return;
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                // Ignores the desktop's pid 0 and this browser's own windows.
                if (pid == 0 || pid == (uint)Environment.ProcessId) return;

                string procName;
                try
                {
                    using var proc = Process.GetProcessById((int)pid);
                    procName = proc.ProcessName;
                }
                catch { return; }

                // Свои же компоненты браузера (движок страниц, и т. п.) — не игры
                var self = procName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)
                           || procName.Equals("SELLELIX", StringComparison.OrdinalIgnoreCase)
                           || _settings.NotGames.Contains(procName, StringComparer.OrdinalIgnoreCase);

                // Сопоставляем с игрой тремя способами, начиная с самого явного.
                var profile = FindProfile(procName);
                string? catalogName = null;
                // The path lookup opens the process a second time and is skipped when a settings
                // profile already matched; MainModule can throw for elevated or 64/32-bit
                // mismatched processes, and then the catalog is searched by name alone.
                if (!self && profile is null)
                {
                    string? path = null;
                    try
                    {
                        using var pr = Process.GetProcessById((int)pid);
                        path = pr.MainModule?.FileName;
                    }
                    catch { }
                    catalogName = GameCatalog.Find(procName, path);
                }

                // A process marked as not a game never counts, even if it matches a profile, the
                // catalog or fullscreen.
                var isGame = !self && (profile is not null || catalogName is not null ||
                             (_settings.AutoDetectFullscreen && IsFullscreen(hwnd)));
                if (!isGame) return;

                // Name priority: user profile, then catalog, then file description, window title,
                // process name.
                _current = new GameInfo((int)pid, procName,
                    profile?.Name ?? catalogName ?? FriendlyName((int)pid, procName, hwnd), hwnd, DateTime.Now);
                GameStarted?.Invoke(this, _current);
            }
            catch { }
        }

        /// <summary>
        /// Пометить текущую игру как «не игра» и забыть её.
        /// </summary>
        public bool ExcludeCurrent()
        {
            var game = _current;
            if (game is null) return false;
            // The check keeps the list free of duplicates when the same game is excluded twice;
            // the event still fires so listeners treat it as ended.
            if (!_settings.NotGames.Contains(game.ProcessName, StringComparer.OrdinalIgnoreCase))
                _settings.NotGames.Add(game.ProcessName);
            App.SaveSettings();
            _current = null;
            GameEnded?.Invoke(this, game);
            return true;
        }

        public GameProfile? FindProfile(string processName) =>
            _settings.Games.FirstOrDefault(g =>
                string.Equals(g.Process, processName, StringComparison.OrdinalIgnoreCase));

        public GameProfile GetOrCreateProfile(GameInfo game)
        {
            var profile = FindProfile(game.ProcessName);
            if (profile is not null) return profile;
            profile = new GameProfile { Process = game.ProcessName, Name = game.Name };
            _settings.Games.Add(profile);
            return profile;
        }

        /// <summary>
        /// ArgumentException means no process has that pid, so it ended; any other failure counts
        /// as alive, to avoid a false end.
        /// </summary>
        private static bool IsAlive(int pid)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                try { return !p.HasExited; }
                catch (Win32Exception) { return true; } // нет прав на чтение — считаем, что жив
            }
            catch (ArgumentException) { return false; }
            catch { return true; }
        }

        /// <summary>Окно покрывает весь монитор целиком — «полноэкранный режим».</summary>
        private static bool IsFullscreen(IntPtr hwnd)
        {
            if (hwnd == Native.GetDesktopWindow() || hwnd == Native.GetShellWindow()) return false;
            if (!Native.GetWindowRect(hwnd, out var r)) return false;
            var m = Native.MonitorFor(hwnd).rcMonitor;
            // Borders may extend past the monitor, so only coverage is required, not equality.
            return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
        }

        private static string FriendlyName(int pid, string procName, IntPtr hwnd)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                var desc = proc.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();
            }
            catch { }
            var title = Native.GetTitle(hwnd);
            if (!string.IsNullOrWhiteSpace(title)) return title.Trim();
            return procName;
        }
    }
}
