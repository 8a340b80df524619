/*
 * Holds one lazily created WebView2 environment that all browser views share, and sets up each
 * view's core once it exists. InitAsync awaits that environment, attaches the view (in InPrivate
 * mode when asked), then Configure applies settings, attaches the page helpers and registers two
 * static handlers. Requests to the internal host are answered from the program's web files or from
 * the wallpaper file named in settings. Permission prompts are checked against trusted hosts, then
 * remembered choices, then a dialog whose answer may be stored. IsRuntimeInstalled lets setup code
 * check for a runtime before any environment is built.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sellelix.Core;

/// <summary>
/// Общая среда WebView2: один рантайм и один профиль для всех окон.
/// </summary>
public static class WebEnvironment
{
    /// <summary>
    /// Cached creation task; once set it is returned to every caller, so a faulted task keeps being
    /// handed out with the same exception.
    /// </summary>
    static Task<CoreWebView2Environment>? _task;

    /// <summary>Окружение создано и готово — новое окно мгновенное, без ожидания.</summary>
    public static bool IsCreated => _task is { IsCompletedSuccessfully: true };

    /// <summary>
    /// The first call starts CreateAsync and stores its task; later calls, even those made before
    /// it finishes, await that same task, so every view ends up in one environment and one profile.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync() => _task ??= CreateAsync();

    // Папка со встроенным WebView2-рантаймом — чтобы установщик не зависел от сети и EdgeUpdate.
    public static string? FindLocalRuntimeFolder()
    {
        // Candidates are tried in this order and the first folder holding a runtime wins, so a
        // copy next to the executable beats one under AppPaths.Root.
        foreach (var folder in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "runtime"),
            Path.Combine(AppContext.BaseDirectory, "runtimes", "webview2"),
            Path.Combine(AppContext.BaseDirectory, "WebView2"),
            Path.Combine(AppPaths.Root, "runtime")
        })
        {
            if (!Directory.Exists(folder)) continue;
            // A folder counts as a runtime when it holds msedgewebview2.exe at its top or the
            // embedded browser DLL under EBWebView\x64; an existing but empty folder is skipped.
            if (File.Exists(Path.Combine(folder, "msedgewebview2.exe")) ||
                File.Exists(Path.Combine(folder, "EBWebView", "x64", "EmbeddedBrowserWebView.dll")))
                return folder;
        }
        return null;
    }

    /// <summary>
    /// Reports a runtime when either the bundled folder or the system install yields a non-empty
    /// version string, preferring the bundled one; any exception from the version query gives false
    /// with version set to null.
    /// </summary>
    public static bool IsRuntimeInstalled(out string? version)
    {
        try
        {
            var local = FindLocalRuntimeFolder();
            if (local != null)
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString(local);
                if (!string.IsNullOrEmpty(version)) return true;
            }
            version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrEmpty(version);
        }
        catch { version = null; return false; }
    }

    static async Task<CoreWebView2Environment> CreateAsync()
    {
        var runtimeFolder = FindLocalRuntimeFolder();

        // Switches form one space-separated string, so each appended piece starts with a space;
        // the disk cache size is in bytes, e.g. DiskCacheMb 50 is raised to 100 and becomes 100 ×
        // 1,048,576 = 104,857,600.
        var arguments =
            "--disable-features=msSmartScreenProtection,msWebOOUI,msPdfOOUI,msEdgeShoppingAssistant,Translate,OptimizationHints,MediaRouter " +
            "--disable-background-networking --disable-component-update --disable-sync " +
            "--renderer-process-limit=6";

        // Потолок дискового кэша из настроек (DiskCacheMb, не меньше 100 МБ) и папка кэша, если задана.
        var diskArgs = $" --disk-cache-size={Math.Max(100, App.Settings.DiskCacheMb) * 1_048_576L}";
        var cacheDir = CacheFolder();
        // The folder is quoted for paths with spaces; since CacheFolder strips the trailing
        // separator, the closing quote never follows a backslash, which Windows command-line
        // parsing would read as an escaped quote.
        var dirArg = cacheDir != null ? $" --disk-cache-dir=\"{cacheDir}\"" : "";

        var options = new CoreWebView2EnvironmentOptions(arguments + diskArgs + dirArg, "ru-RU")
        {
            AreBrowserExtensionsEnabled = true
        };
        return await CoreWebView2Environment.CreateAsync(runtimeFolder, AppPaths.Profile, options);
    }

    // null — настройка не задана (WebView2 кэширует сам); иначе папка из настроек
    // без разделителя на конце.
    static string? CacheFolder()
    {
        var dir = App.Settings.CacheDir;
        if (string.IsNullOrWhiteSpace(dir)) return null;
        try
        {
            Directory.CreateDirectory(dir);
            return dir.TrimEnd(Path.DirectorySeparatorChar);
        }
        catch { return null; } // папка недоступна — WebView2 кэширует в профиле сам
    }

    /// <summary>Создаёт ядро WebView2 для представления в общей среде и настраивает его.</summary>
    public static async Task InitAsync(WebView2 view, bool isPrivate = false)
    {
        // Private and ordinary views attach to the same shared environment; privacy comes only
        // from the controller options below.
        var env = await GetAsync();
        if (isPrivate)
        {
            // Приватное окно: инкогнито-контекст WebView2 — в профиль ничего не пишется
            // (куки, кэш, localStorage, история самого рантайма).
            var options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(env, options);
        }
        else
            await view.EnsureCoreWebView2Async(env);
        Configure(view.CoreWebView2, isPrivate);
    }

    static void Configure(CoreWebView2 core, bool isPrivate)
    {
        var s = core.Settings;
        s.IsStatusBarEnabled = true;
        s.AreDefaultContextMenusEnabled = true;
        s.IsZoomControlEnabled = true;
        s.IsPasswordAutosaveEnabled = false;          // свой менеджер паролей
        s.IsGeneralAutofillEnabled = !isPrivate;
        s.AreDevToolsEnabled = true;
        s.AreBrowserAcceleratorKeysEnabled = false;   // переопределяем горячие клавиши сами
        s.IsBuiltInErrorPageEnabled = false;          // наши страницы ошибок
        try { core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark; } catch { }
        // These settings are read once per core, so toggling BlockAds or SavePasswords later
        // affects only views created afterwards; password saving is never attached in private
        // views.
        if (App.Settings.BlockAds) AdBlock.Attach(core);
        if (App.Settings.SavePasswords && !isPrivate) PasswordScript.Attach(core);
        RussianCa.Attach(core);
        LayoutHost.Attach(core);
        SmartTabs.Attach(core);

        core.PermissionRequested += OnPermissionRequested;

        // Внутренние страницы SELLELIX отдаются программой по запросам к sellelix.local.
        core.AddWebResourceRequestedFilter($"https://{UrlHelper.InternalHost}/*", CoreWebView2WebResourceContext.All);
        // The filter above is what makes this event fire for sellelix.local, and it fires only for
        // matching addresses. Both handlers are static and get their core through sender.
        core.WebResourceRequested += OnInternalRequest;
    }

    /// <summary>
    /// The type is chosen by extension, case-insensitively, so logo.SVG gets image/svg+xml; text
    /// types carry utf-8 and unknown extensions fall back to application/octet-stream.
    /// </summary>
    static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".ico" => "image/x-icon",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".ttf" => "font/ttf",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream"
    };

    static void OnInternalRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            if (sender is not CoreWebView2 core) return;
            var uri = new Uri(e.Request.Uri);
            if (!uri.Host.Equals(UrlHelper.InternalHost, StringComparison.OrdinalIgnoreCase)) return;
            var path = uri.AbsolutePath.TrimStart('/');
            if (path.Length == 0) path = "newtab.html";

            byte[]? data;
            if (path == "wallpaper")
            {
                // Пользовательский фон новой вкладки — файл из настроек.
                var file = string.IsNullOrEmpty(App.Settings.NewTabWallpaper)
                    ? "" : Path.Combine(AppPaths.Root, App.Settings.NewTabWallpaper);
                data = file.Length > 0 && File.Exists(file) ? File.ReadAllBytes(file) : null;
                // The request path is swapped for the real file name so MimeOf picks the image
                // type from its extension, e.g. bg.jpg gives image/jpeg; the bare path wallpaper
                // has no extension and would map to application/octet-stream.
                if (data != null) path = App.Settings.NewTabWallpaper;
            }
            else
                data = AppPaths.ReadWeb(path);
            if (data is null)
            {
                e.Response = core.Environment.CreateWebResourceResponse(
                    null, 404, "Not Found", "Content-Type: text/plain");
                return;
            }
            // no-store makes each load come back through this handler, so a changed wallpaper or
            // page file is served on the next request.
            e.Response = core.Environment.CreateWebResourceResponse(
                new MemoryStream(data), 200, "OK",
                "Content-Type: " + MimeOf(path) + "\r\nCache-Control: no-store");
        }
        catch { }
    }

    // Названия разрешений для запроса (только те, где спрашиваем пользователя).
    static string? KindText(CoreWebView2PermissionKind kind) => kind switch
    {
        CoreWebView2PermissionKind.Microphone => "использовать микрофон",
        CoreWebView2PermissionKind.Camera => "использовать камеру",
        CoreWebView2PermissionKind.Geolocation => "узнать, где вы находитесь",
        CoreWebView2PermissionKind.Notifications => "показывать уведомления",
        CoreWebView2PermissionKind.ClipboardRead => "читать буфер обмена",
        CoreWebView2PermissionKind.MidiSystemExclusiveMessages => "управлять MIDI-устройствами",
        _ => null // прочие разрешения Chromium обрабатывает сам
    };

    /// <summary>Разрешение из запроса спрашивает человека (с запоминанием выбора) или пропускает по доверенным хостам.</summary>
    static void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only the kinds named in KindText are decided here; for the rest the handler returns
        // without touching e.State.
        var kind = KindText(e.PermissionKind);
        if (kind is null) return;
        string host;
        try { host = new Uri(e.Uri).Host; } catch { return; }

        var settings = App.Settings;
        // Choices are remembered per host and permission kind, e.g. mail.example.com|Camera, so
        // allowing the camera does not allow the microphone.
        var key = $"{host}|{e.PermissionKind}";
        // A trusted entry covers the host and its subdomains: example.com matches example.com and
        // mail.example.com but not myexample.com, because the suffix must start with a dot.
        if (settings.TrustedHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase)))
        {
            e.State = CoreWebView2PermissionState.Allow;
            return;
        }
        if (settings.PermissionDecisions.TryGetValue(key, out var decision))
        {
            e.State = decision ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }
        // The deferral keeps the request pending while the dialog is open, and the finally block
        // completes it even if the dialog throws.
        var deferral = e.GetDeferral();
        try
        {
            var window = System.Windows.Application.Current.MainWindow;
            var (allow, remember) = UI.Dialogs.Permission(
                window is { IsVisible: true } ? window : null, host, kind);
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            if (remember)
            {
                settings.PermissionDecisions[key] = allow;
                App.SaveSettings();
            }
        }
        finally { deferral.Complete(); }
    }
}
