/*
 * Installs the WebView2 runtime when WebEnvironment.IsRuntimeInstalled finds none: the
 * bootstrapper is downloaded into a fresh temporary folder, run silently with a four-minute limit,
 * and the runtime is then polled for up to five seconds. Each outcome, including cancellation and
 * exceptions, comes back as a (success, error, version) tuple rather than a thrown exception, and
 * progress climbs from 0.05 to 1.0 through the optional reporter. The temporary folder is removed
 * in the finally block once the try has been entered.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace Sellelix.Core;

/// <summary>
/// Устанавливает Microsoft Edge WebView2 runtime «из коробки», без ручных действий пользователя:
/// скачивает официальный bootstrapper, запускает его с /silent /install и проверяет
/// что WebView2 обнаружен после установки. Если установка не удалась — возвращает
/// понятную ошибку для UI.
/// </summary>
public static class WebView2Bootstrapper
{
    /// <summary>Официальный адрес загрузчика WebView2 (Evergreen bootstrapper).</summary>
    public const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Скачивает и запускает установщик WebView2 bootstrapper и проверяет успешность установки.
    /// </summary>
    /// <param name="progress">Опциональный прогресс (0.0 – 1.0) и текст статуса.</param>
    /// <param name="cancellationToken">Токен отмены загрузки/установки.</param>
    public static async Task<(bool success, string? error, string? version)> InstallAsync(
        IProgress<(double progress, string status)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // 1. Если уже установлен — сразу успех
        if (WebEnvironment.IsRuntimeInstalled(out var existingVersion))
            return (true, null, existingVersion);

        // 2. Подготовка временной директории
        var tempDir = Path.Combine(Path.GetTempPath(), "SELLELIX_Setup_" + Guid.NewGuid().ToString("N"));
        var setupPath = Path.Combine(tempDir, "MicrosoftEdgeWebview2Setup.exe");

        try
        {
            Directory.CreateDirectory(tempDir);
            progress?.Report((0.05, "Загрузка компонентов WebView2…"));

            // 3. Скачивание bootstrapper
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            using (var response = await http.GetAsync(BootstrapperUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the size is assumed to be 2,000,000 bytes for
                // progress only; the ratio is clamped so a larger real file stops at full.
                var totalBytes = response.Content.Headers.ContentLength ?? 2_000_000L;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var destination = File.Create(setupPath);

                var buffer = new byte[65536];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalRead += bytesRead;

                    var ratio = Math.Clamp((double)totalRead / totalBytes, 0.0, 1.0);
                    // The download fills the 0.05–0.60 span: 1,000,000 of 2,000,000 bytes gives
                    // 0.05 + 0.55 × 0.5 = 0.325, shown with the size in MiB.
                    progress?.Report((0.05 + (0.55 * ratio), $"Загрузка компонентов: {totalRead / 1048576.0:F1} МБ…"));
                }
            }

            progress?.Report((0.65, "Установка Microsoft Edge WebView2…"));

            // 4. Запуск установщика: /silent /install
            var startInfo = new ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = "/silent /install",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start returning null means no process was started; that is reported as a
            // failure without waiting.
            using var proc = Process.Start(startInfo);
            if (proc == null)
                return (false, "Не удалось запустить установщик компонентов.", null);

            // Task.WhenAny does not throw here; it returns whichever task finished first, and
            // anything other than the exit task is treated as a timeout and kills the installer.
            var waitTask = proc.WaitForExitAsync(cancellationToken);
            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(4), cancellationToken);

            var completedTask = await Task.WhenAny(waitTask, timeoutTask);
            if (completedTask != waitTask)
            {
                try { proc.Kill(); } catch { }
                return (false, "Превышено время ожидания установки компонентов (таймаут).", null);
            }

            // 5. Проверка набора WebView2 (даём системе до 5 секунд обновить кэш реестра)
            progress?.Report((0.92, "Проверка установленных компонентов…"));
            // The runtime is rechecked once per second for five seconds; success is judged only by
            // detection, and the exit code appears only in the failure message.
            for (var i = 0; i < 5; i++)
            {
                await Task.Delay(1000, cancellationToken);
                if (WebEnvironment.IsRuntimeInstalled(out var verAfter))
                {
                    progress?.Report((1.0, "Компоненты успешно установлены"));
                    return (true, null, verAfter);
                }
            }

            return (false, $"Установщик завершился с кодом {proc.ExitCode}, но среда WebView2 не была обнаружена.", null);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including one from a token-cancelled
            // delay.
            return (false, "Установка отменена пользователем.", null);
        }
        catch (HttpRequestException ex)
        {
            return (false, "Ошибка подключения к сети: " + ex.Message, null);
        }
        catch (Exception ex)
        {
            return (false, "Ошибка при установке компонентов: " + ex.Message, null);
        }
        finally
        {
            // Очистка временных файлов
            try
            {
                // Runs after every return inside try as well; errors while deleting are ignored,
                // so leftovers never change the result.
                if (File.Exists(setupPath)) File.Delete(setupPath);
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
            catch { }
        }
    }
}
