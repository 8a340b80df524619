using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>Downloads an update with progress and cancel; on success DownloadedFilePath is set and DialogResult is true.</summary>
public sealed class UpdateProgressDialog : Window
{
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);

    private readonly SystemIntegration.UpdateInfo _info;
    private readonly CancellationTokenSource _cts = new();
    private readonly ProgressBar _progress = new() { Height = 4, Maximum = 1, Foreground = B("GoldBrush"), Background = B("LineBrush"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _cancel = new() { Content = "Отмена", MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
    private bool _closed;

    public string? DownloadedFilePath { get; private set; }

    public UpdateProgressDialog(Window owner, SystemIntegration.UpdateInfo info)
    {
        _info = info;
        Owner = owner;
        Title = "Обновление SELLELIX";
        Width = 440; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Dialogs.Dress(this);

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = "Загрузка SELLELIX " + info.Version, FontSize = 18, FontWeight = FontWeights.Bold,
            FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"),
        });
        root.Children.Add(_progress);
        root.Children.Add(_status);
        _status.Foreground = B("DimBrush");
        _cancel.Style = (Style)Application.Current.FindResource("PillButton");
        _cancel.Click += (_, _) => Close();
        root.Children.Add(_cancel);
        Content = root;

        Loaded += (_, _) => Download();
        // Closing cancels the download, which deletes the partial file.
        Closing += (_, _) => _cts.Cancel();
        Closed += (_, _) => _closed = true;
    }

    private async void Download()
    {
        string? path;
        try
        {
            path = await SystemIntegration.DownloadUpdateAsync(_info, new Progress<(long done, long total)>(p =>
            {
                // The total is -1 when neither the server nor the manifest gives a size.
                _progress.IsIndeterminate = p.total <= 0;
                if (p.total > 0) _progress.Value = (double)p.done / p.total;
                _status.Text = p.total > 0 ? $"{p.done / 1048576.0:F1} из {p.total / 1048576.0:F1} МБ" : $"{p.done / 1048576.0:F1} МБ";
            }), _cts.Token);
        }
        catch (OperationCanceledException) { return; }
        if (_closed) return;
        if (path is null)
        {
            _progress.Visibility = Visibility.Collapsed;
            _status.Text = "Не удалось скачать обновление: файл недоступен или не совпал с подписанным. Попробуйте позже.";
            _cancel.Content = "Закрыть";
            return;
        }
        DownloadedFilePath = path;
        DialogResult = true;
    }
}
