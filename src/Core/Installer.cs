/*
 * Installs the running executable into the install folder and sets up the system around it,
 * reporting progress as a fraction from 0 to 1 together with a stage label. The copy step runs
 * only when the current exe is not already the installed one, and WebView2 setup runs only when
 * the runtime is missing. Shortcut creation and browser registration run after those steps on
 * every successful path. Any exception ends the install and its message is returned, while null
 * means success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sellelix.Core
{
    /// <summary>
    /// Установка SELLELIX «по-взрослому»: копирование самого себя в папку установки, при
    /// отсутствии — настройка компонентов WebView2, ярлыки (меню «Пуск», по желанию —
    /// рабочий стол), регистрация браузером в Windows, по желанию — автозапуск.
    /// </summary>
    public static class Installer
    {
        public sealed record Options(bool DesktopShortcut, bool DefaultBrowser, bool AutoStart, bool Launch);

        public static async Task<string?> InstallAsync(Options o, IProgress<(double fraction, string stage)> progress)
        {
            try
            {
                var src = SystemIntegration.ExePath;
                var dst = SystemIntegration.InstalledExe;
                if (!string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                {
                    // Уже запущенную копию SELLELIX закрываем до перезаписи файла
                    progress.Report((0.02, "Закрываю запущенную SELLELIX…"));
                    // Other SELLELIX processes are killed and awaited so that the target file is
                    // not locked; a failure for any single process is ignored.
                    foreach (var proc in Process.GetProcessesByName("SELLELIX")
                                 .Where(p => p.Id != Environment.ProcessId))
                    {
                        try { proc.Kill(); await proc.WaitForExitAsync(); } catch { }
                    }

                    Directory.CreateDirectory(SystemIntegration.InstallDir);
                    progress.Report((0.05, "Копирую файлы…"));
                    // Copying into a .part file and then moving it over the target means a failed
                    // copy never leaves a partial exe under the final name.
                    var tmp = dst + ".part";
                    await using (var input = File.OpenRead(src))
                    await using (var output = File.Create(tmp))
                    {
                        var buf = new byte[1 << 20];
                        long done = 0;
                        int n;
                        while ((n = await input.ReadAsync(buf)) > 0)
                        {
                            await output.WriteAsync(buf.AsMemory(0, n));
                            done += n;
                            // Copying fills the 0.05–0.5 span of the bar, and Math.Max guards
                            // against an empty source. For example, halfway through the copy the
                            // value is 0.05 + 0.45 × 0.5 = 0.275.
                            progress.Report((0.05 + 0.45 * done / Math.Max(1, input.Length), "Копирую файлы…"));
                        }
                    }
                    File.Move(tmp, dst, overwrite: true);
                }

                if (!WebEnvironment.IsRuntimeInstalled(out _))
                {
                    progress.Report((0.55, "Настройка браузерных компонентов…"));
                    // The bootstrapper's own 0–1 progress is mapped into the 0.55–0.87 span.
                    var (ok, error, _) = await WebView2Bootstrapper.InstallAsync(
                        new Progress<(double Fraction, string Stage)>(p =>
                            progress.Report((0.55 + 0.32 * p.Fraction, p.Stage))));
                    if (!ok) return "Не удалось настроить компоненты WebView2: " + error;
                }

                progress.Report((0.9, "Создаю ярлыки…"));
                SystemIntegration.InstallShortcuts(o.DesktopShortcut);
                progress.Report((0.95, "Регистрирую браузер в Windows…"));
                SystemIntegration.RegisterAsBrowser();
                if (o.AutoStart) SystemIntegration.SetAutoStart(true);
                progress.Report((1, "Готово"));
                return null;
            }
            catch (Exception ex)
            {
                // Returning the message instead of throwing lets the caller display it; a WebView2
                // failure returns its own prefixed text.
                return ex.Message;
            }
        }

        public static void Launch()
        {
            try
            {
                Process.Start(new ProcessStartInfo(SystemIntegration.InstalledExe) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
