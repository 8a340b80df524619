/*
 * Hosts a WebView2 page in a dark-themed window owned by another window, sized and placed from
 * requested window features but kept within the primary screen. The constructor builds the window
 * and the view, and InitAsync must then be awaited to create the browser core and attach its
 * handlers. Once attached, the window title follows the page, window.close() closes the window,
 * links with non-web schemes go to the system only after a Yes, and a full-screen element makes
 * the window borderless and maximized. Closing the window disposes the view.
 */
using System; using System.Diagnostics; using System.Drawing; using System.Text.Json; using System.Windows; using System.Windows.Input; using System.Windows.Interop; using Sellelix.Core; using Microsoft.Web.WebView2.Core;
namespace Sellelix.UI;

/// <summary>
/// Popup-окно для OAuth и window.open. Использует полный WebView2.
/// </summary>
public sealed class PopupWindow : Window
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _view;
    public Microsoft.Web.WebView2.Wpf.WebView2 View => _view;
    public CoreWebView2? Core => _view.CoreWebView2;

    public PopupWindow(Window owner, CoreWebView2WindowFeatures? features = null, bool isPrivate = false)
    {
        Owner = owner;
        Title = "Авторизация — SELLELIX";
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("BgBrush")!;
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush")!;
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("UiFont")!;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // Размер: из features или разумный дефолт.
        var screenW = SystemParameters.PrimaryScreenWidth;
        var screenH = SystemParameters.PrimaryScreenHeight;
        // A missing size or a zero width falls back to 520; for example, null features give w =
        // 520.
        uint w = features != null && features.HasSize && features.Width > 0 ? (uint)features.Width : 520;
        uint h = features != null && features.HasSize && features.Height > 0 ? (uint)features.Height : 660;
        // The upper bound is at least 400, so it never drops below the lower bound of 360 and
        // Math.Clamp cannot throw. On a 1920-wide screen a requested width of 300 becomes 360.
        Width = Math.Clamp((double)w, 360, Math.Max(400, screenW * 0.95));
        Height = Math.Clamp((double)h, 400, Math.Max(480, screenH * 0.95));
        MinWidth = 340; MinHeight = 380;

        // Negative coordinates are ignored, and the window is then centered on its owner.
        if (features != null && features.HasPosition && features.Left >= 0 && features.Top >= 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // This keeps the window inside the screen. Max(0, …) stops the upper bound from going
            // negative when the window is wider than the screen.
            Left = Math.Clamp(features.Left, 0, Math.Max(0, screenW - Width));
            Top = Math.Clamp(features.Top, 0, Math.Max(0, screenH - Height));
        }
        else WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _view = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = Color.FromArgb(255, 17, 17, 13) };
        Content = _view;

        // The native handle exists only after SourceInitialized, so the title bar and corner
        // styling are applied here.
        SourceInitialized += (_, _) =>
        {
            IntPtr h2 = new WindowInteropHelper(this).Handle;
            Native.DarkTitleBar(h2); Native.RoundCorners(h2);
        };
        Closed += (_, _) => { try { _view.Dispose(); } catch { } };
    }

    public async System.Threading.Tasks.Task InitAsync(bool isPrivate = false)
    {
        await WebEnvironment.InitAsync(_view, isPrivate);
        var core = _view.CoreWebView2;
        // If the core was not created, no handlers are attached.
        if (core is null) return;

        // Заголовок окна = заголовок веб-страницы.
        core.DocumentTitleChanged += (_, _) => { if (!string.IsNullOrWhiteSpace(core.DocumentTitle)) Title = core.DocumentTitle + " — SELLELIX"; };

        // window.close() из страницы.
        core.WindowCloseRequested += (_, _) => Close();

        // Ссылки с нестандартной схемой → внешний обработчик системы (после подтверждения пользователем).
        core.NavigationStarting += (_, e) =>
        {
            // For example, mailto: is cancelled while https: proceeds. Relative or unparseable
            // URIs pass through unchanged.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Scheme is not ("http" or "https" or "about" or "data" or "javascript" or "file")))
            {
                e.Cancel = true;
                var target = e.Uri;
                var scheme = u.Scheme;
                // The prompt is queued on the dispatcher, so this handler returns before the modal
                // box appears.
                Dispatcher.InvokeAsync(() =>
                {
                    var answer = MessageBox.Show(this,
                        "Страница хочет открыть внешнее приложение (" + scheme + ":).\n\n" + target + "\n\nОткрыть?",
                        "SELLELIX", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (answer != MessageBoxResult.Yes) return;
                    // If the launch fails, the error is ignored.
                    try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
                });
            }
        };

        core.NavigationCompleted += (_, e) => { /* no-op */ };

        // Полноэкранный режим видео: окно без рамки на весь экран.
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            if (core.ContainsFullScreenElement)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                Topmost = true;
                WindowState = WindowState.Maximized;
            }
            else { Topmost = false; ResizeMode = ResizeMode.CanResize; WindowStyle = WindowStyle.SingleBorderWindow; WindowState = WindowState.Normal; }
        };
    }
}
