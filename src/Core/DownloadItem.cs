/*
 * Wraps a WebView2 download as a bindable item for the overlay, exposing its file name, progress,
 * done and paused state and a localized status line. The operation's events and a one-second timer
 * both go through DispatchRefresh, which moves to the WPF UI thread and raises change
 * notifications for every displayed property. Completion is taken either from WebView2's state or
 * from checking the file on disk, and once seen it stays set in _diskCompleted. Pauses come from
 * the user's toggle or from a game hold, and _heldByGame marks only the pauses that
 * ReleaseFromGame may undo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>
/// One WebView2 download, mirrored into overlay UI state.
/// </summary>
public sealed class DownloadItem : ObservableObject
{
    private readonly CoreWebView2DownloadOperation _op;
    private bool _paused;
    /// <summary>
    /// True only while the pause came from HoldForGame; a user toggle clears it so that a game
    /// ending does not resume a pause the user chose.
    /// </summary>
    private bool _heldByGame;
    /// <summary>
    /// Once set this flag is never cleared, so IsDone stays true.
    /// </summary>
    private bool _diskCompleted;
    private DispatcherTimer? _timer;

    public DownloadItem(CoreWebView2DownloadOperation op)
    {
        _op = op;
        op.BytesReceivedChanged += (_, _) => DispatchRefresh();
        op.StateChanged += (_, _) => DispatchRefresh();

        // The timer stops itself once the download is done or interrupted; after that, updates
        // come only from the operation's events.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _timer.Tick += (_, _) =>
        {
            // The WebView2 State flag flips to "Completed" later than the file
            // rename, so poll the disk to notice the download finishing sooner.
            CheckDiskStatus();
            DispatchRefresh();
            if (IsDone || _op.State == CoreWebView2DownloadState.Interrupted)
            {
                _timer?.Stop();
                _timer = null;
            }
        };
        _timer.Start();
    }

    public string FileName
    {
        get
        {
            var p = _op.ResultFilePath;
            // A placeholder label is shown until WebView2 reports a result path.
            return string.IsNullOrWhiteSpace(p) ? "Загрузка…" : Path.GetFileName(p);
        }
    }

    public string FilePath => _op.ResultFilePath;

    private long Received => _op.BytesReceived;
    /// <summary>
    /// A null total means the size is unknown, which is kept as 0 and treated by callers as "no
    /// total".
    /// </summary>
    private long Total => _op.TotalBytesToReceive is null ? 0L : Convert.ToInt64(_op.TotalBytesToReceive);

    /// <summary>
    /// For example 512 of 2048 bytes gives 0.25; the clamp keeps the value within 0..1 if the
    /// received count passes the total.
    /// </summary>
    public double Progress => Total <= 0 ? 0 : Math.Clamp((double)Received / Total, 0, 1);

    public bool IsInProgress => !_diskCompleted && _op.State == CoreWebView2DownloadState.InProgress;
    public bool IsDone => _diskCompleted || _op.State == CoreWebView2DownloadState.Completed;
    /// <summary>
    /// _paused counts only while the download still runs or WebView2 reports a user-paused
    /// interrupt, so the flag cannot show a finished download as paused.
    /// </summary>
    public bool IsPaused => _paused && (IsInProgress || _op.InterruptReason == CoreWebView2DownloadInterruptReason.UserPaused);

    public string Status
    {
        get
        {
            if (IsDone)
            {
                var size = Received;
                // After a rename the progress counters can be stale until the
                // final StateChanged event, so fall back to the file on disk.
                try
                {
                    if (size <= 0 && !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
                    {
                        size = new FileInfo(FilePath).Length;
                    }
                }
                catch { }
                // Shows the larger of the received or on-disk size and the total; for example
                // received 0, a 3 MB file and an unknown total give "3.0 МБ".
                return $"Готово, {FormatSize(Math.Max(size, Total > 0 ? Total : 0))}";
            }
            // Check order matters: done comes first, then an interrupt that is not a pause, then a
            // game hold before a plain pause.
            if (_op.State == CoreWebView2DownloadState.Interrupted && !IsPaused) return "Прервана";
            if (_heldByGame && _paused) return $"Ждёт конца игры, {Progress:P0}";
            if (_paused) return $"На паузе, {Progress:P0}";
            if (Total <= 0) return FormatSize(Received);
            return $"{FormatSize(Received)} из {FormatSize(Total)}";
        }
    }

    /// <summary>
    /// WebView2's State flag can lag behind the rename; confirm completion via disk.
    /// </summary>
    private void CheckDiskStatus()
    {
        if (_diskCompleted) return;
        // If WebView2 itself reports Completed, trust it.
        if (_op.State == CoreWebView2DownloadState.Completed)
        {
            _diskCompleted = true;
            return;
        }
        try
        {
            var path = _op.ResultFilePath;
            if (string.IsNullOrWhiteSpace(path)) return;
            // Complete when the partial .crdownload file is gone and the final file is at least
            // Total bytes long, or at least Received when the total is unknown; e.g. Total 1000
            // with a 900-byte file is not yet done.
            if (!File.Exists(path + ".crdownload") && File.Exists(path))
            {
                var fi = new FileInfo(path);
                if (Total > 0 && fi.Length >= Total)
                {
                    _diskCompleted = true;
                }
                else if (Total <= 0 && fi.Length > 0 && Received > 0 && fi.Length >= Received)
                {
                    _diskCompleted = true;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Pause while a game needs the connection.
    /// </summary>
    public void HoldForGame()
    {
        if (!IsInProgress || _paused) return;
        // The flags are set only if Pause did not throw, so a failed pause leaves the item
        // running.
        try { _op.Pause(); _paused = true; _heldByGame = true; } catch { }
        Refresh();
    }

    public void ReleaseFromGame()
    {
        if (!_heldByGame) return;
        _heldByGame = false;
        Resume();
    }

    public void TogglePause()
    {
        // A user toggle takes over the pause, so a later ReleaseFromGame does nothing.
        _heldByGame = false;
        if (_paused) Resume();
        else if (IsInProgress)
        {
            try { _op.Pause(); _paused = true; } catch { }
            Refresh();
        }
    }

    private void Resume()
    {
        try
        {
            // If WebView2 cannot resume, _paused stays true and the item keeps showing as paused.
            if (_op.CanResume) { _op.Resume(); _paused = false; }
        }
        catch { }
        Refresh();
    }

    public void Cancel()
    {
        try { _op.Cancel(); } catch { }
    }

    public void Open()
    {
        if (!IsDone) return;
        try { Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true }); } catch { }
    }

    public void ShowInFolder()
    {
        // The quoted path after /select makes Explorer open the folder with the file highlighted.
        try { Process.Start("explorer.exe", $"/select,\"{FilePath}\""); } catch { }
    }

    private void DispatchRefresh()
    {
        // With no WPF application, or when already on the UI thread, the refresh runs directly on
        // the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(Refresh));
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        // The disk is checked first so the notifications below report a completion that WebView2
        // has not yet signalled.
        CheckDiskStatus();
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsInProgress));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FilePath));
    }

    /// <summary>
    /// Uses binary units with thresholds 1024, 1048576 and 1073741824; for example 5242880 bytes
    /// gives "5.0 МБ".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1 << 30 ? $"{bytes / 1073741824.0:0.0} ГБ"
        : bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.0} МБ"
        : bytes >= 1 << 10 ? $"{bytes / 1024.0:0} КБ"
        : $"{bytes} Б";
}
