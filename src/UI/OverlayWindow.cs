/*
 * Code-behind for the overlay window: it takes an OverlayController as its data context and passes
 * its buttons, keys and page clicks to that controller, which does the work. The only local logic
 * is the left-edge grip, which turns cursor travel into a new window width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

public partial class OverlayWindow : Window
{
    private readonly OverlayController _controller;
    private double _gripStartWidth;
    private int _gripStartX;

    public OverlayWindow(OverlayController controller)
    {
        InitializeComponent();
        _controller = controller;
        DataContext = controller;
        // The window handle exists only once the source is initialized, so the native styling is
        // applied here and not in the constructor.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            Native.RoundCorners(handle);
            Native.DarkTitleBar(handle);
        };
        // Preview handling sees Escape before focused child controls do, so Escape hides the
        // overlay from anywhere in the window.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _controller.Hide();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The grid is a Panel, the type OverlayPage.EnsureCreatedAsync accepts as the parent for its
    /// WebView2.
    /// </summary>
    public Grid Host => PageHost;

    public void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter submits, and the box is cleared after its text goes to the controller.
        if (e.Key != Key.Enter) return;
        _controller.Navigate(SearchBox.Text);
        SearchBox.Clear();
        e.Handled = true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Page_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is OverlayPage page)
            _controller.ActivateAsync(page);
    }

    private void RemovePage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is OverlayPage page)
            _controller.Remove(page);
        // The event is marked handled even when the Tag is not a page, so the click goes no
        // further up the tree.
        e.Handled = true;
    }

    // Ручка слева: тянем влево — окно шире.
    private void Grip_DragStarted(object sender, DragStartedEventArgs e)
    {
        // The start width and cursor X are captured once, so each delta is measured from the drag
        // origin instead of being accumulated.
        _gripStartWidth = ActualWidth;
        Native.GetCursorPos(out Native.POINT point);
        _gripStartX = point.X;
    }

    private void Grip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        Native.GetCursorPos(out Native.POINT point);
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Moving the cursor left widens the window, with pixel travel divided by the DPI scale.
        // For example, a start width of 400 and a cursor moving from 1000 to 900 at scale 1.25
        // gives 400 + 100 / 1.25 = 480.
        _controller.ResizeWidth(_gripStartWidth + (_gripStartX - point.X) / scale);
    }

    private void Grip_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // The width is persisted only when the drag ends, not on every delta.
        _controller.SaveWidth();
    }

    private void NotGame_Click(object sender, RoutedEventArgs e)
    {
        _controller.NotAGame();
    }

    private void SavePage_Click(object sender, RoutedEventArgs e)
    {
        _controller.SaveActive();
    }

    private void AddPage_Click(object sender, RoutedEventArgs e)
    {
        _controller.AddBlank();
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        _controller.OpenActiveInBrowser();
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        _controller.Hide();
    }
}
