/*
 * Integrates the browser with a per-user Windows setup. It copies the running EXE into a per-user
 * install folder and writes HKCU registry entries for autostart, browser capabilities, file and
 * link associations and the uninstall listing. It also creates shortcuts, and on uninstall removes
 * those entries and shortcuts and deletes the install folder when running from it. It zips and
 * restores the user's JSON data files. The self-update chain runs CheckUpdateAsync (signed
 * manifest), DownloadUpdateAsync (hash-checked binary) and LaunchUpdate; the downloaded copy runs
 * ApplyUpdate to overwrite the old EXE and relaunch it, which then calls CleanupUpdate. Most
 * public operations swallow exceptions, so a failing step does not stop the rest, while Backup and
 * Restore let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Sellelix.Core;

/// <summary>Регистрация в системе + автозапуск + установка + резервная копия + обновления.</summary>
public static class SystemIntegration
{
    /// <summary>
    /// Values under this HKCU key are started by Windows at user logon.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppKey = @"Software\Clients\StartMenuInternet\SELLELIX";

    /// <summary>
    /// ProcessPath can be null; the fallback assumes the EXE is named SELLELIX.exe in the base
    /// directory.
    /// </summary>
    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SELLELIX.exe");
    /// <summary>
    /// The folder sits under the user's LocalApplicationData, so installing needs no administrator
    /// rights.
    /// </summary>
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SELLELIX");
    public static string InstalledExe => Path.Combine(InstallDir, "SELLELIX.exe");
    /// <summary>
    /// True only while running from the installed copy; the comparison ignores case as Windows
    /// paths do.
    /// </summary>
    public static bool IsInstalled => string.Equals(ExePath, InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bare file names under AppPaths.Root that Backup stores and that Restore accepts; Restore
    /// ignores every other entry.
    /// </summary>
    private static readonly string[] BackupFiles = { "settings.json", "bookmarks.json", "history.json", "session.json" };

    /// <summary>Установка для мастера: копирует EXE, регистрируется, ярлыки, запуск.</summary>
    public static void InstallSelf(bool launch)
    {
        try
        {
            // The copy is skipped when already running from InstallDir, since the source and
            // destination would be the same file.
            if (!IsInstalled)
            {
                // Other running SELLELIX processes may hold the installed EXE open and block the
                // overwrite, so they are killed first. The current process is excluded by Id, and
                // each one gets up to 3 seconds to exit.
                foreach (var p in Process.GetProcessesByName("SELLELIX").Where(p => p.Id != Environment.ProcessId))
                {
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }

                Directory.CreateDirectory(InstallDir);
                File.Copy(ExePath, InstalledExe, true);
            }
        }
        catch { }

        // These steps run even if the copy failed; TargetExe then falls back to the current EXE
        // when no installed copy exists.
        RegisterAsBrowser();
        InstallShortcuts();
        // When this process already is the installed copy, nothing is started, so no second
        // instance appears.
        if (launch && !IsInstalled && File.Exists(InstalledExe))
            try { Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true }); } catch { }
    }

    // ----- Регистрация в Windows -----
    public static bool IsAutoStart()
    { try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("SELLELIX") != null; } catch { return false; } }

    /// <summary>
    /// DeleteValue with false does not throw when the value is already absent.
    /// </summary>
    public static void SetAutoStart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces survive, and --tray is passed as the only argument.
            if (on) k.SetValue("SELLELIX", "\"" + TargetExe + "\" --tray");
            else k.DeleteValue("SELLELIX", false);
        }
        catch { }
    }

    /// <summary>Путь запускаемого файла: установленная копия, если та существует, иначе текущий EXE.</summary>
    private static string TargetExe => File.Exists(InstalledExe) ? InstalledExe : ExePath;

    /// <summary>
    /// Everything is written under HKCU: two ProgIDs, the StartMenuInternet client with its
    /// Capabilities, and the RegisteredApplications pointer to them.
    /// </summary>
    public static void RegisterAsBrowser()
    {
        var exe = TargetExe;
        // Windows substitutes the file path or URL being opened for %1.
        var cmd = "\"" + exe + "\" \"%1\"";
        try
        {
            // классы для документов и ссылок
            foreach (var (progId, desc) in new[] { ("SellelixHTML", "SELLELIX HTML Document"), ("SellelixURL", "SELLELIX URL") })
            {
                using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId);
                k.SetValue("", desc);
                // The empty "URL Protocol" value marks SellelixURL as a link handler; SellelixHTML
                // stays a file-type class only.
                if (progId == "SellelixURL") k.SetValue("URL Protocol", "");
                // The ",0" suffix selects the first icon resource inside the EXE.
                using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", $"\"{exe}\",0");
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", cmd);
            }
            // профиль веб-браузера
            using var app = Registry.CurrentUser.CreateSubKey(AppKey);
            app.SetValue("", "SELLELIX");
            using (var i = app.CreateSubKey("DefaultIcon")) i.SetValue("", $"\"{exe}\",0");
            // Launching the client entry itself opens the browser without an argument.
            using (var oc = app.CreateSubKey(@"shell\open\command")) oc.SetValue("", "\"" + exe + "\"");
            using var cap = app.CreateSubKey("Capabilities");
            cap.SetValue("ApplicationName", "SELLELIX");
            cap.SetValue("ApplicationDescription", "Лёгкий браузер для игр и повседневных дел");
            // The values must match the ProgID names created in the loop above.
            using (var assoc = cap.CreateSubKey("URLAssociations"))
            { assoc.SetValue("http", "SellelixURL"); assoc.SetValue("https", "SellelixURL"); }
            using (var fa = cap.CreateSubKey("FileAssociations"))
                foreach (var ext in new[] { ".htm", ".html", ".xhtml" }) fa.SetValue(ext, "SellelixHTML");
            // This value must hold the path of the Capabilities key under AppKey; the Default Apps
            // settings find the app through it.
            using var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
            reg.SetValue("SELLELIX", @"Software\Clients\StartMenuInternet\SELLELIX\Capabilities");
        }
        catch { }
    }

    /// <summary>Открыть системный выбор браузера по умолчанию (Windows не разрешает назначить молча).</summary>
    public static void MakeDefaultBrowser()
    {
        // Registration runs first so the app is listed on the settings page opened next.
        RegisterAsBrowser();
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Passing false skips only the desktop shortcut; the Start menu shortcut is always attempted.
    /// Each shortcut fails independently.
    /// </summary>
    public static void InstallShortcuts(bool desktopShortcut = true)
    {
        var exe = TargetExe;
        var dirs = new List<string>();
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        if (desktopShortcut) dirs.Add(desktop);
        dirs.Add(programs);
        foreach (var dir in dirs)
        {
            try { MakeShortcut(Path.Combine(dir, "SELLELIX.lnk"), exe); } catch { }
        }

        // запись в «Установка и удаление программ»
        try
        {
            // UninstallString starts the target with --uninstall; NoModify and NoRepair set to 1
            // hide those buttons in the programs list.
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SELLELIX");
            k.SetValue("DisplayName", "SELLELIX");
            k.SetValue("DisplayVersion", App.Version);
            k.SetValue("Publisher", "SELLELIX");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", Path.GetDirectoryName(exe) ?? "");
            k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
        }
        catch { }
    }

    /// <summary>
    /// Creates the shortcut through the WScript.Shell COM object with late binding. It returns
    /// without a shortcut when that ProgID is not registered, and lets other exceptions reach the
    /// caller, which catches them per shortcut.
    /// </summary>
    private static void MakeShortcut(string path, string target)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.IconLocation = target + ",0";
        link.Description = "SELLELIX";
        link.Save();
    }

    // ----- Удаление -----
    public static void Uninstall()
    {
        // Undoes the steps of SetAutoStart, RegisterAsBrowser and InstallShortcuts.
        SetAutoStart(false);
        try
        {
            // The false argument keeps missing keys from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SellelixHTML", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SellelixURL", false);
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SELLELIX", false);
            // Opened writable; it is null when the key does not exist, hence the null-conditional
            // call.
            using var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
            reg?.DeleteValue("SELLELIX", false);
        }
        catch { }
        foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                    Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            try { File.Delete(Path.Combine(dir, "SELLELIX.lnk")); } catch { }

        var exeDir = Path.GetDirectoryName(ExePath);
        // Self-deletion runs only when the EXE sits in InstallDir itself; the ping
        // waits about two seconds so this process can exit and release its files before rd removes
        // the folder.
        if (!string.IsNullOrEmpty(exeDir) && string.Equals(exeDir, InstallDir, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The hidden cmd process outlives this one, which is what lets the folder be
                // removed after exit.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping 127.0.0.1 -n 3 >nul & rd /s /q \"{exeDir}\"") { CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }
    }

    // ----- Резервная копия -----
    public static void Backup(string zipPath)
    {
        // ZipArchiveMode.Create needs a file that does not yet exist, so an old archive is deleted
        // first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var f in BackupFiles)
        {
            var src = Path.Combine(AppPaths.Root, f);
            // Missing files are skipped, so the archive holds between zero and four entries, each
            // stored under its bare name.
            if (File.Exists(src)) zip.CreateEntryFromFile(src, f);
        }
    }

    public static void Restore(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // Matching is on the entry's file name only, so a listed name inside a subfolder is also
        // extracted to the root. Existing files are overwritten.
        foreach (var e in zip.Entries.Where(e => BackupFiles.Contains(e.Name)))
            e.ExtractToFile(Path.Combine(AppPaths.Root, e.Name), true);
    }

    // ----- Обновления -----
    public sealed record UpdateInfo(string Version, string Location, string Sha256, long Size);

    /// <summary>Проверяет подписанный манифест обновлений (локальный путь или http).</summary>
    public static async Task<UpdateInfo?> CheckUpdateAsync()
    {
        // A blank UpdateUrl disables update checks.
        var src = App.Settings.UpdateUrl;
        if (string.IsNullOrWhiteSpace(src)) return null;
        try
        {
            var json = await ReadTextAsync(src);
            using var doc = JsonDocument.Parse(json);
            var version = doc.RootElement.GetProperty("version").GetString() ?? "";
            var url = doc.RootElement.GetProperty("url").GetString() ?? "";
            var sha = doc.RootElement.GetProperty("sha256").GetString() ?? "";
            // GetProperty throws when a field is missing; the catch turns that into a null result.
            var size = doc.RootElement.GetProperty("size").GetInt64();
            var signature = doc.RootElement.GetProperty("signature").GetString() ?? "";
            // The check time is recorded once the manifest parses, before the signature is
            // verified, so rejected manifests still count as a check.
            App.Settings.LastUpdateCheck = DateTime.Now;
            if (!VerifySignature(version, url, sha, size, signature))
                return null;
            // Only a strictly newer version with a non-empty url is returned. Remote "1.4.0"
            // against local "1.3.9" yields an update; equal or unparsable versions yield null.
            if (Version.TryParse(version, out var remote) && Version.TryParse(App.Version, out var local)
                && remote > local && url.Length > 0)
                return new UpdateInfo(version, url, sha, size);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The signed message is the four fields joined by '|' in the order version, url, sha, size,
    /// encoded as UTF-8. For version 2.0.1 and size 1048576 it reads
    /// "2.0.1|&lt;url&gt;|&lt;sha&gt;|1048576". It is verified with SHA-256 and PKCS#1 v1.5
    /// padding, and a malformed base64 signature lands in the catch and returns false.
    /// </summary>
    private static bool VerifySignature(string version, string url, string sha, long size, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            // Only public key parameters are loaded, so this code can verify signatures but not
            // create them.
            rsa.FromXmlString("<RSAKeyValue><Modulus>wcwN5j1jTWBPxkSbcH3XjsAhxBZpIWNA/tM+N7yrOGHxpzpQSmdfrmFvnjiJq5AV0ail+QrwLJYn6YqrIvCzKpOraW3zd8R25v39O0soGQd6FfAGR1GIjp56OO2XS3YX8gUBSxk/Do/56zTG7xFWGoZob/xSHhEsBoe9mY7UkvCfaZ5+ap5cZdoHBUecuTEl0SasWIPWrnEUmk87KUvua70M9lR8qkJ3lLvcFZRm4S4kj91scqdt5u144iv7hJSy3YK1n63X8dcV7NNoQ2FFezc/qnPcyU2CEWysi72sMJ8rX0LSMT9SKku7ldhDfoRfF7+Aju7edcIvqQ+Ayivj8804cKJQZy8DjnA2BttOIc0/706At4tJDICDLjnxRhapOAqm2MY8Yd3OGD6nkNn6WnbtYIYIfu5mbNAM4mkC/QF9aV7ilY9vrx0ZKV/LmC/Qmr/Ml8v43KhhiyI2Vsv0otbkyp2RFfVM3magegBbdctiifynlguqFFWC7hxuYlY1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            var data = Encoding.UTF8.GetBytes($"{version}|{url}|{sha}|{size}");
            return rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static async Task<string> ReadTextAsync(string location)
    {
        // Any location starting with "http", which covers https, is fetched with a 15-second
        // timeout; everything else is read from disk.
        if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            return await http.GetStringAsync(location);
        }
        // file: URIs become local paths through Uri.LocalPath; any other string is used as a path
        // directly.
        var path = location.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? new Uri(location).LocalPath : location;
        return await File.ReadAllTextAsync(path);
    }

    /// <summary>Скачивает новую версию рядом с EXE (или во временную папку) с проверкой SHA-256.</summary>
    public static async Task<string?> DownloadUpdateAsync(UpdateInfo info, IProgress<(long, long)>? progress = null,
        System.Threading.CancellationToken ct = default)
    {
        // Declared outside the try so both catch blocks can delete a partial file.
        string? target = null;
        try
        {
            var dir = Path.GetDirectoryName(ExePath)!;
            target = Path.Combine(dir, "SELLELIX.update.exe");
            // Writing an empty file probes whether the EXE folder is writable; on failure the temp
            // folder is used instead. The probe file is overwritten by the download.
            try { File.WriteAllBytes(target, Array.Empty<byte>()); }
            catch { target = Path.Combine(Path.GetTempPath(), "SELLELIX.update.exe"); }

            if (info.Location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                using var resp = await http.GetAsync(info.Location, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // Uses Content-Length, then the manifest size, and otherwise -1 to tell the
                // progress consumer the total is unknown.
                var total = resp.Content.Headers.ContentLength ?? (info.Size > 0 ? info.Size : -1);
                await using var s = await resp.Content.ReadAsStreamAsync(ct);
                await using var f = File.Create(target);
                // Progress is reported after each chunk of up to 81920 bytes as (downloaded,
                // total).
                var buffer = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await s.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await f.WriteAsync(buffer.AsMemory(0, read), ct);
                    downloaded += read;
                    progress?.Report((downloaded, total));
                }
            }
            else
            {
                var src = info.Location.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(info.Location).LocalPath : info.Location;
                File.Copy(src, target, true);
                // A local copy reports completion once, since File.Copy gives no intermediate
                // progress.
                progress?.Report((info.Size, info.Size));
            }

            // Checked again after the transfer so a cancelled local copy is not hashed.
            ct.ThrowIfCancellationRequested();
            // сверка SHA-256
            using var check = File.OpenRead(target!);
            var hash = Convert.ToHexString(SHA256.HashData(check)).ToLowerInvariant();
            // Both the byte length and the hash must match the manifest. The stream is closed
            // before deleting because an open handle would block the delete.
            if (check.Length != info.Size || !string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                check.Close();
                try { File.Delete(target!); } catch { }
                return null;
            }
            return target;
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial file and rethrows so the caller sees it; any other
            // failure deletes the file and returns null.
            if (target != null) { try { File.Delete(target); } catch { } }
            throw;
        }
        catch { if (target != null) { try { File.Delete(target); } catch { } } return null; }
    }

    /// <summary>Запускает замену: новая версия сама заменит текущий EXE и перезапустит.</summary>
    public static bool LaunchUpdate(string newExe)
    {
        try
        {
            // Passes the current EXE path, quoted, after --apply-update. The result only reports
            // whether the process started, and this process is not ended here.
            Process.Start(new ProcessStartInfo(newExe, $"--apply-update \"{ExePath}\"")
            { UseShellExecute = false });
            return true;
        }
        catch { return false; }
    }

    // вызывается запущенной ново-скачанной копией
    public static void ApplyUpdate(string target)
    {
        // Runs in the downloaded copy, so ExePath is the new file and target is the old EXE, which
        // stays locked until the old process exits. Up to 60 attempts 500 ms apart give about 30
        // seconds, after which it gives up silently. If starting fails after a successful copy,
        // the copy is retried as well.
        for (var i = 0; i < 60; i++)
        {
            try
            {
                File.Copy(ExePath, target, true);
                Process.Start(new ProcessStartInfo(target, "--updated") { UseShellExecute = false });
                break;
            }
            catch { System.Threading.Thread.Sleep(500); }
        }
    }

    /// <summary>
    /// Removes SELLELIX.update.exe next to the current EXE, unless the current process is that
    /// file; a copy downloaded to the temp folder is not touched here.
    /// </summary>
    public static void CleanupUpdate()
    {
        try
        {
            var leftover = Path.Combine(Path.GetDirectoryName(ExePath)!, "SELLELIX.update.exe");
            if (File.Exists(leftover) && !string.Equals(leftover, ExePath, StringComparison.OrdinalIgnoreCase))
                File.Delete(leftover);
        }
        catch { }
    }
}
