/*
 * Wraps one browser tab around a lazily created WebView2 control and exposes its state as
 * observable properties for the tab strip: title, URL, favicon, loading, audio and sleep.
 * EnsureCreatedAsync builds the view, and InitAsync wires the core's events so that title, source,
 * history, audio and favicon changes flow back into those properties before the first navigation
 * starts. A tab moves between Active, Warm, Sleeping (renderer suspended by SleepAsync) and
 * Discarded (view disposed by Discard). Discard keeps the URL and scroll offset so the next
 * EnsureCreatedAsync can rebuild the page. A shared _epoch counter lets SetVisible(true) cancel a
 * SleepAsync that is still in flight.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sellelix.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sellelix.Core;

/// <summary>
/// Derived properties such as ShowSleep, StateText, HasFavicon and Letter have no setter of their
/// own, so they are raised by hand when Set reports that a backing field changed.
/// </summary>
public sealed class BrowserTab : ObservableObject, IDisposable
{
    private static int _nextId;
    /// <summary>
    /// Ids come from one static counter shared by all tabs, incremented atomically, so each tab
    /// created in the process gets a distinct value starting at 1.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref _nextId);
    /// <summary>Id of the space this tab is pinned to; empty for regular tabs.</summary>
    public string SpaceId { get; set; } = "";
    /// <summary>Source tab id when this one was opened from a page link.</summary>
    public int OpenerId { get; set; }
    /// <summary>Most recent activation.</summary>
    public DateTime LastActive { get; set; } = DateTime.Now;

    private string _title;
    private string _url;
    private ImageSource? _favicon;
    private bool _isAudible, _isMuted, _isSleeping, _isLoading, _isActive;
    private bool _canBack, _canForward;
    private Task? _initTask;
    private bool _isPinned;
    private bool _isDragging;
    private double _usage;
    /// <summary>
    /// Time at which _usage was last brought up to date; the decay in UsageScore is measured from
    /// here.
    /// </summary>
    private DateTime _usageAt = DateTime.Now;     // last decay checkpoint
    private const double UsageHalfLifeHours = 24;
    private double _savedScroll;                 // last known scroll offset
    /// <summary>
    /// Consumed once by OnNavigationCompleted, which clears it, so only the first successful load
    /// after RestoreScroll or Discard scrolls the page.
    /// </summary>
    private double _pendingScroll;               // applied after the next navigation

    /// <summary>
    /// A restored tab starts with _isSleeping set but no view, so Lifecycle reports Discarded until
    /// EnsureCreatedAsync runs.
    /// </summary>
    public BrowserTab(string url, string? title = null, bool restored = false)
    {
        _url = UrlHelper.Normalize(url);
        // With no usable title, a new-tab page gets the fixed new-tab caption and any other URL
        // shows its host.
        _title = string.IsNullOrWhiteSpace(title) ? (UrlHelper.IsNewTab(_url) ? "Новая вкладка" : UrlHelper.Host(_url)) : title!;
        _isSleeping = restored;
        if (!IsNewTab)
        {
            _favicon = FaviconDiskCache.Get(_url);
            if (_favicon == null && !UrlHelper.IsInternal(_url))
            {
                FaviconDiskCache.FetchAsync(_url, icon =>
                {
                    // The callback may arrive after the tab has navigated or after another icon
                    // was loaded. It therefore only applies when no favicon is set yet and the
                    // tab's host still matches the host of the URL it was constructed with.
                    if (icon != null && _favicon == null && string.Equals(UrlHelper.Host(_url), UrlHelper.Host(url), StringComparison.OrdinalIgnoreCase))
                        Favicon = icon;
                });
            }
        }
    }
    private double _displayWidth = 160;
    public bool IsPrivate { get; set; }
    private int _zoomPercent = 100;
    public int ZoomPercent { get => _zoomPercent; private set => Set(ref _zoomPercent, value); }
    public bool IsPinned { get => _isPinned; set => Set(ref _isPinned, value); }
    public bool IsDragging { get => _isDragging; set => Set(ref _isDragging, value); }
    public double DisplayWidth { get => _displayWidth; set => Set(ref _displayWidth, value); }
    public WebView2? View { get; private set; }
    public CoreWebView2? Core => View?.CoreWebView2;
    public bool IsCreated => Core != null;
    /// <summary>Pinned against discarding regardless of other heuristics.</summary>
    public bool KeepAwake { get; set; }
    /// <summary>Suppresses discard/sleep while the tab streams to a TV.</summary>
    public bool IsCasting { get; set; }
    public int UseCount { get; set; }
    /// <summary>
    /// Exponential decay with a 24-hour half-life. For example, a score of 3 read 48 hours after
    /// the checkpoint gives 3 × 0.5² = 0.75. A negative elapsed time, for instance after the clock
    /// moves back, is clamped to 0, so the score never grows by itself.
    /// </summary>
    public double UsageScore(DateTime? at = null)
    {
        var now = at ?? DateTime.Now;
        var hours = Math.Max(0, (now - _usageAt).TotalHours);
        return _usage * Math.Pow(0.5, hours / UsageHalfLifeHours);
    }

    /// <summary>
    /// Decays the score up to now before adding one use, then moves the checkpoint. For example, a
    /// score of 2 that is 24 hours old becomes 1 + 1 = 2 again.
    /// </summary>
    public void RegisterUse()
    {
        var now = DateTime.Now;
        _usage = UsageScore(now) + 1;
        _usageAt = now;
        UseCount++;
    }

    /// <summary>
    /// The value is taken as current at restore time, so decay starts from now rather than from
    /// when it was saved.
    /// </summary>
    public void RestoreUsage(double uses)
    {
        _usage = uses;
        _usageAt = DateTime.Now;
    }

    /// <summary>
    /// Host matching against the configured list ignores case; KeepAwake blocks sleep for any host.
    /// </summary>
    public bool SleepBlocked => KeepAwake || App.Settings.NeverSleepHosts.Contains(UrlHelper.Host(Url), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in order, so an active tab reports Active even without a view. A tab with no
    /// view is Discarded whatever its sleep flag says.
    /// </summary>
    public TabLifecycle Lifecycle =>
        _isActive ? TabLifecycle.Active : View == null ? TabLifecycle.Discarded : _isSleeping ? TabLifecycle.Sleeping : TabLifecycle.Warm;

    /// <summary>Scroll offset to apply after (re)activation.</summary>
    public double ScrollY => _savedScroll;

    /// <summary>
    /// Setting both fields makes ScrollY report the offset at once and makes the next successful
    /// navigation scroll to it.
    /// </summary>
    public void RestoreScroll(double y)
    {
        _savedScroll = y;
        _pendingScroll = y;
    }

    /// <summary>True when the page reports an unsent form (interacted inputs);
    /// checked before closing or sleeping so work isn't lost.</summary>
    public async Task<bool> HasUnsavedInputAsync()
    {
        try
        {
            // ExecuteScriptAsync returns the result as JSON text, so a true flag comes back as the
            // string "true". A missing core or any script error counts as no unsaved input.
            return Core != null && await Core.ExecuteScriptAsync("window.__sellelixDirty===true") == "true";
        }
        catch { return false; }
    }

    /// <summary>Reads the page's current vertical scroll offset.</summary>
    public async Task CaptureScrollAsync()
    {
        try
        {
            if (Core == null) return;
            // The script result is JSON number text, so it is parsed with the invariant culture;
            // anything unparsable leaves the last saved offset unchanged.
            var raw = await Core.ExecuteScriptAsync("Math.round(window.scrollY||0)");
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                _savedScroll = y;
        }
        catch { /* page gone/navigating away — keep last known */ }
    }

    public string Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    public string Url
    {
        get => _url;
        // The favicon is reloaded from the disk cache only when the host changes. Get may return
        // null, which clears the previous host's icon rather than leaving it shown.
        private set
        {
            var before = UrlHelper.Host(_url);
            if (Set(ref _url, value))
            {
                OnPropertyChanged(nameof(IsNewTab));
                OnPropertyChanged(nameof(IsSecure));
                var after = UrlHelper.Host(value);
                if (!string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                    Favicon = FaviconDiskCache.Get(value);
            }
        }
    }

    public bool IsNewTab => UrlHelper.IsNewTab(_url);
    public bool IsSecure => UrlHelper.IsSecure(_url);
    /// <summary>
    /// Uses the first non-blank character of the title, upper-cased; a blank title shows a bullet.
    /// </summary>
    public string Letter => string.IsNullOrWhiteSpace(Title) ? "•" : char.ToUpper(Title.TrimStart()[0]).ToString();
    public ImageSource? Favicon { get => _favicon; private set { if (Set(ref _favicon, value)) OnPropertyChanged(nameof(HasFavicon)); } }
    public bool HasFavicon => _favicon != null;

    public bool IsAudible
    {
        get => _isAudible;
        private set { if (Set(ref _isAudible, value)) OnPropertyChanged(nameof(StateText)); }
    }

    public bool IsMuted
    {
        get => _isMuted;
        private set => Set(ref _isMuted, value);
    }

    /// <summary>True while the tab is suspended or its view was discarded.</summary>
    public bool IsSleeping
    {
        get => _isSleeping;
        private set
        {
            if (Set(ref _isSleeping, value))
            {
                OnPropertyChanged(nameof(ShowSleep));
                OnPropertyChanged(nameof(StateText));
            }
        }
    }

    public bool IsActive
    {
        get => _isActive;
        // Activation changes both the sleep badge and the state text, so both derived properties
        // are raised with it.
        set { if (Set(ref _isActive, value)) { OnPropertyChanged(nameof(ShowSleep)); OnPropertyChanged(nameof(StateText)); } }
    }

    public bool ShowSleep => _isSleeping && !_isActive;

    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    public bool CanGoBack
    {
        get => _canBack;
        private set => Set(ref _canBack, value);
    }

    public bool CanGoForward
    {
        get => _canForward;
        private set => Set(ref _canForward, value);
    }

    /// <summary>
    /// The checks run in priority order: active, then audible, then discarded (sleeping with no
    /// view), then suspended, and otherwise background.
    /// </summary>
    public string StateText => _isActive ? "открыта" : _isAudible ? "со звуком" : (_isSleeping && View == null) ? "выгружена" : _isSleeping ? "спит" : "в фоне";

    public event EventHandler<string>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadOperation>? DownloadStarted;
    public event EventHandler? Navigated;
    /// <summary>Message posted by the page (window.chrome.webview.postMessage).</summary>
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessage;

    /// <summary>
    /// Stored in UTC and compared in OnNavigationCompleted to tell a download-triggered navigation
    /// failure from a real one.
    /// </summary>
    private DateTime _lastDownloadStarted = DateTime.MinValue;
    public event EventHandler<bool>? FullScreenChanged;

    /// <summary>
    /// default means no creation timing is pending; OnNavigationCompleted logs the elapsed time
    /// once and resets it.
    /// </summary>
    private DateTime _createStarted;

    public Task EnsureCreatedAsync(Panel host)
    {
        // The creation task is cached, so repeated calls share one view. DisposeView clears it, so
        // a discarded tab builds a new view on the next call; a view whose start failed is
        // disposed here the same way, so the next call tries again.
        if (_initTask is { IsFaulted: true }) DisposeView();
        if (_initTask != null) return _initTask;
        // The view starts collapsed; SetVisible decides when it appears.
        View = new WebView2
        {
            Visibility = Visibility.Collapsed,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 26, 29, 34)
        };
        host.Children.Add(View);   // host attached to visual tree first (WPF requirement)
        _createStarted = DateTime.Now;
        Diag.ViewCreated();
        // A tab that is still marked sleeping when a view is built is being rebuilt after Discard
        // or a session restore.
        if (_isSleeping) Diag.ViewRestored();  // re-created from a sleeping snapshot
        _initTask = InitAsync(View);
        return _initTask;
    }

    /// <summary>
    /// Every continuation compares View with the view it was started for. This is because
    /// DisposeView can run while WebEnvironment.InitAsync is awaited, and a stale view must not get
    /// handlers or navigate.
    /// </summary>
    private async Task InitAsync(WebView2 view)
    {
        try { await WebEnvironment.InitAsync(view, IsPrivate); }
        catch
        {
            // Startup errors of a view that was already dropped are swallowed; errors for the
            // current view propagate and fault _initTask, which EnsureCreatedAsync then retries.
            if (View != view) return;  // disposed while starting; nothing to finish
            throw;
        }
        if (View != view || view.CoreWebView2 == null) return;
        var core = view.CoreWebView2;
        // Keeps ZoomPercent in step with the control; for example, a zoom factor of 1.25 becomes
        // 125.
        view.ZoomFactorChanged += (_, _) => ZoomPercent = (int)Math.Round(view.ZoomFactor * 100);
        // A page without a document title falls back to its host, and Letter is raised because it
        // derives from Title.
        core.DocumentTitleChanged += (_, _) => { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? UrlHelper.Host(core.Source) : core.DocumentTitle; OnPropertyChanged(nameof(Letter)); };
        core.SourceChanged += (_, _) => { Url = core.Source; UpdateNavState(); };
        core.HistoryChanged += (_, _) => UpdateNavState();
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.IsDocumentPlayingAudioChanged += (_, _) => IsAudible = core.IsDocumentPlayingAudio;
        core.IsMutedChanged += (_, _) => IsMuted = core.IsMuted;
        core.FaviconChanged += async (_, _) => await LoadFaviconAsync();
        core.NewWindowRequested += OnNewWindowRequested;
        core.DownloadStarting += (_, e) => { _lastDownloadStarted = DateTime.UtcNow; DownloadStarted?.Invoke(this, e.DownloadOperation); };
        core.WebMessageReceived += (_, e) => WebMessage?.Invoke(this, e);
        core.ContainsFullScreenElementChanged += (_, _) => FullScreenChanged?.Invoke(this, core.ContainsFullScreenElement);
        // Navigation starts only after every handler is attached, so the first title, source and
        // completion events are not missed.
        core.Navigate(_url);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Non-web schemes (mailto:, tg:, ...) go to the system handler once the user confirms.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
            target.Scheme is not ("http" or "https" or "about" or "data" or "blob" or "javascript" or "file" or "chrome-extension"))
        {
            // The navigation is cancelled first, and the confirmation dialog is queued on the
            // dispatcher so it is not shown inside the WebView2 event callback.
            e.Cancel = true;
            var external = e.Uri;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null) _ = dispatcher.InvokeAsync(() => OpenExternal(external));
            else OpenExternal(external);
            return;
        }
        // Loading is flagged only for schemes that stay in the view; OnNavigationCompleted clears
        // it.
        IsLoading = true;
    }

    /// <summary>
    /// The dialog defaults to No, and only an explicit Yes hands the URI to the shell; a launch
    /// failure is ignored.
    /// </summary>
    private static void OpenExternal(string uri)
    {
        var owner = Application.Current?.MainWindow;
        var text = "Открыть ссылку во внешнем приложении?\n\n" + uri;
        const string caption = "Внешняя ссылка";
        var answer = owner != null
            ? MessageBox.Show(owner, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (sender is not CoreWebView2 core) return;
        if (_createStarted != default)
        {
            if (Diag.Enabled) Diag.Log($"tab {Id} ready in {(DateTime.Now - _createStarted).TotalMilliseconds:0} ms ({UrlHelper.Host(core.Source)})");
            _createStarted = default;
        }
        IsLoading = false;
        UpdateNavState();
        // The scroll is applied only after a successful load with a positive offset. It is delayed
        // 400 ms in the page so content has time to lay out, and the value is cleared first so
        // later navigations do not jump.
        if (e.IsSuccess && _pendingScroll > 0)
        {
            var y = _pendingScroll;
            _pendingScroll = 0;
            _ = core.ExecuteScriptAsync("setTimeout(()=>window.scrollTo(0," + y.ToString(CultureInfo.InvariantCulture) + "),400)");
        }
        if (e.IsSuccess)
        {
            Navigated?.Invoke(this, EventArgs.Empty);
            return;
        }
        // A failed navigation right after a download start is the download itself.
        var downloadJustStarted = (DateTime.UtcNow - _lastDownloadStarted).TotalSeconds < 6;
        // Aborted or cancelled loads show no error page, nor do failures on internal pages, which
        // prevents error pages for the error page itself.
        var aborted = e.WebErrorStatus is CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.OperationCanceled;
        if (!downloadJustStarted && !aborted && !UrlHelper.IsInternal(core.Source))
            ShowError(core.Source, e.WebErrorStatus);
    }

    /// <summary>
    /// Requests that ask for a sized window, a hidden toolbar or menu bar, or that look like
    /// sign-in flows open in a PopupWindow whose core becomes the new window, so window.opener
    /// links keep working. Everything else, including popups that fail, is raised as
    /// NewWindowRequested for the owner to open as a tab.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var uri = e.Uri;
        var features = e.WindowFeatures;
        if ((features != null && (features.HasSize || !features.ShouldDisplayToolbar || !features.ShouldDisplayMenuBar)) || IsAuthOrPopupUrl(uri))
        {
            var deferral = e.GetDeferral();
            // Handled is set before the deferral can complete, so a popup that fails opens no
            // default WebView2 window besides the tab below.
            e.Handled = true;
            PopupWindow? popup = null;
            try
            {
                var owner = Application.Current?.MainWindow;
                popup = new PopupWindow(owner, features, IsPrivate);
                // The WebView2 control creates its core only once its window has a handle, so the
                // popup is shown before InitAsync is awaited.
                popup.Show();
                await popup.InitAsync(IsPrivate);
                if (popup.Core != null)
                {
                    e.NewWindow = popup.Core;
                    e.Handled = true;
                    // The finally block completes the deferral again, and any exception from that
                    // second call is swallowed.
                    deferral.Complete();
                    return;
                }
            }
            catch (Exception ex)
            {
                if (Diag.Enabled) Diag.Log("Popup open error (" + uri + "): " + ex.Message);
            }
            finally
            {
                try { deferral.Complete(); } catch { }
            }
            // A popup that got no core, or failed, is closed before the link falls through.
            popup?.Close();
        }
        // Marking the request handled stops WebView2 from opening its own window, so the link is
        // only raised to the owner.
        e.Handled = true;
        NewWindowRequested?.Invoke(this, e.Uri);
    }

    /// <summary>
    /// Skips new-tab pages, hostless sources and internal pages. Otherwise it reads the page icon
    /// as PNG, stores it in the disk cache under the page host, and shows whatever image the cache
    /// returns; failures are only logged.
    /// </summary>
    private async Task LoadFaviconAsync()
    {
        try
        {
            if (Core == null || IsNewTab) return;
            var pageHost = UrlHelper.Host(Core.Source);
            if (string.IsNullOrEmpty(pageHost) || UrlHelper.IsInternal(Core.Source)) return;
            using var stream = await Core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            if (stream == null) return;
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            if (ms.Length == 0) return;
            var bytes = ms.ToArray();
            var icon = FaviconDiskCache.Save(pageHost, bytes);
            if (icon != null) Favicon = icon;
        }
        catch (Exception ex)
        {
            if (Diag.Enabled) Diag.Log($"LoadFavicon failed ({UrlHelper.Host(Url)}): {ex.Message}");
        }
    }

    /// <summary>
    /// Toggle Picture-in-Picture for the tab's primary video, preferring a playing,
    /// larger video. Returns one of "opened", "closed", "none", or "error:..." for diagnostics.
    /// </summary>
    public async Task<string> TogglePictureInPictureAsync()
    {
        // The script sorts playing videos before paused ones, since false minus true is negative,
        // and then sorts larger pixel areas first.
        if (Core == null) return "none";
        const string script = """
(async () => {
    try {
        if (document.pictureInPictureElement) { await document.exitPictureInPicture(); return 'closed'; }
        const list = [...document.querySelectorAll('video')].filter(v => v.readyState > 0 && v.videoWidth > 0);
        list.sort((a, b) => (a.paused - b.paused) || ((b.videoWidth * b.videoHeight) - (a.videoWidth * a.videoHeight)));
        const v = list[0];
        if (!v) return 'none';
        v.disablePictureInPicture = false;
        await v.requestPictureInPicture();
        return 'opened';
    } catch (e) { return 'error:' + e.message; }
})()
""";
        try
        {
            // Evaluated through DevTools and awaited; the result comes back as result.value.
            var msg = JsonSerializer.Serialize(new { expression = script, returnByValue = true, awaitPromise = true, userGesture = true });
            using var doc = JsonDocument.Parse(await Core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", msg));
            // A reply without result.value throws and is reported through the catch as an error
            // string; a null value reads as "none".
            return doc.RootElement.GetProperty("result").GetProperty("value").GetString() ?? "none";
        }
        catch (Exception ex) { return "error:" + ex.Message; }
    }

    private void UpdateNavState()
    {
        if (Core == null) return;
        CanGoBack = Core.CanGoBack;
        CanGoForward = Core.CanGoForward;
    }

    /// <summary>Original target when a navigation failed and the view shows the error wrapper.</summary>
    public string? FailedUrl { get; private set; }

    /// <summary>
    /// The wrapper page lives under a fixed internal host, so matching its URL prefix
    /// case-insensitively identifies it.
    /// </summary>
    public bool IsErrorPage => _url.StartsWith("https://sellelix.local/error.html", StringComparison.OrdinalIgnoreCase);

    /// <summary>Real target URL to store in sessions/recents (never the error wrapper).</summary>
    public string PersistUrl
    {
        // Order matters: the failed target wins on the error page, then the live core source
        // unless it is internal, then the last stored URL.
        get
        {
            if (IsErrorPage && !string.IsNullOrEmpty(FailedUrl)) return FailedUrl;
            if (Core != null && !string.IsNullOrEmpty(Core.Source) && !UrlHelper.IsInternal(Core.Source)) return Core.Source;
            return _url;
        }
    }

    public string AddressText
    {
        get
        {
            // On the error page the address bar shows the failed target instead of the wrapper
            // URL, or an empty string when none is known.
            if (!IsErrorPage) return UrlHelper.Display(_url);
            return FailedUrl ?? "";
        }
    }

    private void ShowError(string failedUrl, CoreWebView2WebErrorStatus status)
    {
        // FailedUrl is set before navigating, so IsErrorPage, PersistUrl, AddressText and Reload
        // all resolve to the real target once the wrapper loads.
        FailedUrl = failedUrl;
        var errHost = "sellelix.local";
        // The error status name and the escaped failed URL are passed to the wrapper page in its
        // query string.
        Core?.Navigate($"https://{errHost}/error.html?c={status}&u={System.Uri.EscapeDataString(failedUrl)}");
    }

    public void Navigate(string url)
    {
        // Without a core this only records the URL; InitAsync navigates to it once the view is
        // created.
        var normalized = UrlHelper.Normalize(url);
        if (Core != null) Core.Navigate(normalized);
        else Url = normalized;
    }

    public void GoBack()
    {
        if (Core?.CanGoBack == true) Core.GoBack();
    }

    public void GoForward()
    {
        if (Core?.CanGoForward == true) Core.GoForward();
    }

    public void Reload(bool ignoreCache = false)
    {
        // Reloading the error wrapper would just redraw the error, so the original target is
        // retried instead.
        if (IsErrorPage && !string.IsNullOrEmpty(FailedUrl))
        {
            Core?.Navigate(FailedUrl);
            return;
        }
        if (ignoreCache && Core != null)
        {
            try { Core.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}"); }
            catch { Core.Reload(); }
        }
        else Core?.Reload();
    }

    /// <summary>
    /// Zoom moves in steps of 0.1, rounded to one decimal to avoid drift, and is clamped to 0.25–5.
    /// For example, 1.2 becomes 1.3, and 4.95 becomes 5.0. ZoomPercent follows through the
    /// ZoomFactorChanged handler.
    /// </summary>
    public void ZoomIn() { if (View != null) View.ZoomFactor = Math.Min(5, Math.Round(View.ZoomFactor + 0.1, 1)); }
    public void ZoomOut() { if (View != null) View.ZoomFactor = Math.Max(0.25, Math.Round(View.ZoomFactor - 0.1, 1)); }
    public void ZoomReset() { if (View != null) View.ZoomFactor = 1.0; }
    public void Stop() => Core?.Stop();
    public void ToggleMute()
    {
        if (Core != null) Core.IsMuted = !Core.IsMuted;
    }

    private static bool IsAuthOrPopupUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        var host = u.Host.ToLowerInvariant();
        var path = u.AbsolutePath.ToLowerInvariant();
        var query = u.Query.ToLowerInvariant();

        // Common OAuth / SSO / account-linking hosts and path hints.
        if (host.Contains("accounts.google.com") || host.Contains("id.yandex.ru") ||
            host.Contains("oauth.vk.com") || host.Contains("appleid.apple.com") ||
            (host.Contains("discord.com") && path.Contains("oauth")) ||
            (host.Contains("github.com") && path.Contains("login/oauth")) ||
            (host.Contains("telegram.org") && path.Contains("auth")) ||
            (host.Contains("steamcommunity.com") && path.Contains("openid")))
            return true;

        // Generic OAuth pattern detection (any provider): path hints + response/client params.
        if (path.Contains("/oauth") || path.Contains("/authorize") || path.Contains("/auth/") ||
            query.Contains("response_type=") || query.Contains("client_id="))
            return true;

        return false;
    }

    public void FocusPage() => View?.Focus();

    /// <summary>Asks the renderer to use less memory when <paramref name="low"/> is set.</summary>
    public void SetMemoryTarget(bool low)
    {
        // Lowering the target is a hint to the renderer; runtimes that reject the property are
        // ignored.
        try { if (Core != null) Core.MemoryUsageTargetLevel = low ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal; }
        catch { /* unsupported on this runtime */ }
    }

    public void SetVisible(bool visible)
    {
        // A casting tab always stays visible.
        if (IsCasting) visible = true;
        // Every show bumps the epoch, and SleepAsync compares its snapshot against it to notice
        // that the tab came back while suspending.
        if (visible) Interlocked.Increment(ref _epoch);
        if (View != null) View.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private int _epoch;   // bumped on activate so an in-flight sleep aborts

    /// <summary>Suspends the renderer of a background tab; the page stays loaded.</summary>
    public async Task<bool> SleepAsync(bool allowActive = false, bool force = false)
    {
        // Audible, casting, already-sleeping or viewless tabs are never suspended; force only
        // overrides SleepBlocked, and allowActive only overrides the active check.
        if (Core == null || _isSleeping || _isAudible || IsCasting) return false;
        if (!force && SleepBlocked) return false;
        if (_isActive && !allowActive) return false;
        try
        {
            // The epoch is taken before the tab is hidden, so any SetVisible(true) after this
            // point is detected below.
            var epoch = Volatile.Read(ref _epoch);
            SetVisible(false);
            SetMemoryTarget(true);
            var suspend = Core.TrySuspendAsync();
            // Give up after a timeout; if the suspend finishes later on a tab
            // that was not marked sleeping, resume it again.
            var completed = await Task.WhenAny(suspend, Task.Delay(8000)) == suspend;
            if (!completed)
            {
                // When a late suspend finishes, the continuation resumes the renderer on the UI
                // thread if the tab was never marked sleeping, so it does not stay frozen while
                // reported as awake.
                _ = suspend.ContinueWith(_ =>
                    Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            if (!_isSleeping && (Core?.IsSuspended ?? false)) Core.Resume();
                        }
                        catch { }
                    }), TaskScheduler.Default);
            }
            // Success requires the suspend to finish within the timeout and report true.
            var ok = completed && await suspend;
            if (!ok && Diag.Enabled) Diag.Log($"sleep tab {Id} failed or timed out ({UrlHelper.Host(Url)})");
            // The tab was shown during the suspend, so the renderer is resumed and the sleep is
            // reported as not done.
            if (Volatile.Read(ref _epoch) != epoch)
            {
                try { if (Core?.IsSuspended ?? false) Core.Resume(); } catch { }
                return false; // activated while sleeping — abort
            }
            if (ok) IsSleeping = true;
            return ok;
        }
        catch { return false; }
    }

    /// <summary>Disposes the WebView2 control, keeping the URL and scroll offset to restore later.</summary>
    public bool Discard(bool force = false)
    {
        // Audible or casting tabs are kept; force only overrides SleepBlocked.
        if (View == null || _isAudible || IsCasting) return false;
        if (!force && SleepBlocked) return false;
        // The live source is preferred so the rebuilt view reopens where the page actually was;
        // the error wrapper is replaced by its failed target.
        if (Core != null && !string.IsNullOrEmpty(Core.Source) && !UrlHelper.IsInternal(Core.Source)) _url = Core.Source;
        else if (IsErrorPage && !string.IsNullOrEmpty(FailedUrl)) _url = FailedUrl;
        // The last captured offset becomes pending, so the first successful load of the rebuilt
        // view scrolls back to it.
        _pendingScroll = _savedScroll;
        DisposeView();
        // With View now null, this makes Lifecycle report Discarded and StateText report the
        // unloaded state.
        IsSleeping = true;
        OnPropertyChanged(nameof(StateText));
        return true;
    }

    /// <summary>
    /// Resuming a renderer that is not suspended, or that has no core, is skipped, and runtime
    /// errors are ignored. The sleep flag is cleared either way.
    /// </summary>
    public void Wake()
    {
        try { if (Core?.IsSuspended ?? false) Core.Resume(); } catch { /* not supported / already awake */ }
        if (_isSleeping) IsSleeping = false;
    }

    /// <summary>
    /// View and _initTask are cleared before the control is disposed. This lets a running InitAsync
    /// see the mismatch and stop, and lets the next EnsureCreatedAsync build a fresh view.
    /// </summary>
    private void DisposeView()
    {
        if (View == null) return;
        var v = View;
        View = null;
        _initTask = null;
        (v.Parent as Panel)?.Children.Remove(v);
        Diag.ViewDisposed();
        try { v.Dispose(); } catch { }
    }

    /// <summary>
    /// Disposing only drops the view, and the tab stays usable: a later EnsureCreatedAsync would
    /// create a new control.
    /// </summary>
    public void Dispose() => DisposeView();
}
