/*
 * Contract for a startable, stoppable, async-disposable source that pushes raw video frames
 * through an event.
 */
namespace Sellelix.Core;

public interface IFrameSource : IAsyncDisposable
{
    event Action<RawVideoFrame> FrameArrived;
    int Width { get; }
    int Height { get; }
    bool IsRunning { get; }
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
}
