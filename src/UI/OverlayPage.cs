/*
 * Wraps one overlay tab around a WebView2 control that is created only on first demand and stays
 * hidden until shown. EnsureCreatedAsync adds the control to a host panel and starts InitAsync,
 * whose handlers keep Title, Url and IsAudible in step with the browser. Show resumes and reveals
 * the view, and SleepAsync hides and suspends it unless it plays audio. The three flags, together
 * with whether a view exists, drive StateText. Dispose tears the view down and clears the cached
 * task, so the next EnsureCreatedAsync builds a fresh one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Sellelix.Core;

namespace Sellelix.UI;

// Одна страница оверлея: WebView2 создаётся лениво, скрытая страница засыпает.
public sealed class OverlayPage : ObservableObject, IDisposable
{
    private string _title;
    private string _url;
    private bool _isActive;
    private bool _isAudible;
    private bool _isSaved;
    /// <summary>
    /// Cached initialization task, set once a view is created, so repeated EnsureCreatedAsync calls
    /// share one WebView2 instead of adding another to the host.
    /// </summary>
    private Task? _init;

    public OverlayPage(string url, bool saved)
    {
        _url = url;
        _isSaved = saved;
        // Until the document reports a title, the tab is labelled by the URL's host.
        _title = UrlHelper.Host(url);
    }

    public WebView2? View { get; private set; }

    public string Title
    {
        get => _title;
        private set => Set(ref _title, value, nameof(Title));
    }

    public string Url
    {
        get => _url;
        private set => Set(ref _url, value, nameof(Url));
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (Set(ref _isActive, value, nameof(IsActive)))
                OnPropertyChanged(nameof(StateText));
        }
    }

    public bool IsAudible
    {
        get => _isAudible;
        private set
        {
            if (Set(ref _isAudible, value, nameof(IsAudible)))
                OnPropertyChanged(nameof(StateText));
        }
    }

    public bool IsSaved
    {
        get => _isSaved;
        set
        {
            if (Set(ref _isSaved, value, nameof(IsSaved)))
                OnPropertyChanged(nameof(StateText));
        }
    }

    /// <summary>
    /// Chosen by priority: active beats audible, and audible beats unsaved. An inactive, silent,
    /// saved page reads "спит" once it has a view, and "ждёт" before creation or after Dispose.
    /// </summary>
    public string StateText
    {
        get
        {
            if (_isActive) return "открыта";
            if (_isAudible) return "со звуком";
            if (!_isSaved) return "не сохранена";
            return View != null ? "спит" : "ждёт";
        }
    }

    public Task EnsureCreatedAsync(Panel host)
    {
        if (_init != null) return _init;

        // Collapsed when created, so the page stays invisible until Show makes it visible.
        View = new WebView2
        {
            Visibility = Visibility.Collapsed,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 26, 29, 34),
        };
        host.Children.Add(View);
        _init = InitAsync(View);
        return _init;
    }

    private async Task InitAsync(WebView2 view)
    {
        // CoreWebView2 is read only after the environment setup completes, because the handlers
        // below attach to it.
        await WebEnvironment.InitAsync(view, false);
        var core = view.CoreWebView2;

        // An empty or whitespace title falls back to the host of the current source.
        core.DocumentTitleChanged += (_, _) =>
            Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? UrlHelper.Host(core.Source) : core.DocumentTitle;
        core.SourceChanged += (_, _) => Url = core.Source;
        core.IsDocumentPlayingAudioChanged += (_, _) => IsAudible = core.IsDocumentPlayingAudio;
        // Новые окна открываются в этой же странице.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening its own popup window, and
            // the target is loaded here instead.
            e.Handled = true;
            core.Navigate(e.Uri);
        };

        // _url is read at this point, so a Navigate call made while initialization was still
        // pending is honoured.
        core.Navigate(_url);
    }

    public void Navigate(string url)
    {
        if (View?.CoreWebView2 != null)
        {
            View.CoreWebView2.Navigate(url);
            return;
        }
        // With no core yet, only the stored URL changes, and InitAsync navigates to it when it
        // runs.
        Url = url;
    }

    public void Show()
    {
        if (View == null) return;
        try
        {
            // Errors from resuming are swallowed, so the view is still made visible and focused.
            if (View.CoreWebView2?.IsSuspended == true)
                View.CoreWebView2.Resume();
        }
        catch
        {
        }
        View.Visibility = Visibility.Visible;
        View.Focus();
    }

    public void HideView()
    {
        if (View != null)
            View.Visibility = Visibility.Collapsed;
    }

    // Страницу со звуком не усыпляем.
    public async Task SleepAsync()
    {
        // Also returns early for a page that was never created or has already been disposed.
        if (View?.CoreWebView2 == null || _isAudible) return;
        try
        {
            // The view is hidden first, because WebView2 suspends only a view that is not visible.
            // A failure here leaves the page awake without reporting it.
            HideView();
            View.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
            await View.CoreWebView2.TrySuspendAsync();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (View == null) return;
        (View.Parent as Panel)?.Children.Remove(View);
        try
        {
            View.Dispose();
        }
        catch
        {
        }
        // Clearing both lets StateText report the not-created state and lets EnsureCreatedAsync
        // start over.
        View = null;
        _init = null;
    }
}
