using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Sellelix.Core;

/// <summary>
/// Captures what the default output device plays (WASAPI loopback) and hands it on as 48 kHz
/// stereo 16-bit PCM, whatever the device's mix format. The timestamp of each block is the time of
/// its first sample since Start; it never goes back.
/// </summary>
public sealed class AudioLoopbackCapture : IDisposable
{
    private const int Rate = 48000;
    private readonly WasapiLoopbackCapture _capture = new();
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _output;
    private readonly float[] _floats = new float[Rate / 5 * 2];
    private readonly Stopwatch _clock = new();
    private TimeSpan _next;

    /// <summary>Interleaved stereo samples and the time of the first one.</summary>
    public event Action<short[], TimeSpan>? SamplesReady;

    public AudioLoopbackCapture()
    {
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
        var samples = _buffer.ToSampleProvider();
        int channels = samples.WaveFormat.Channels;
        if (channels != 2)
        {
            // Mono is copied to both sides; more channels keep front left and right.
            var stereo = new MultiplexingSampleProvider([samples], 2);
            stereo.ConnectInputToOutput(0, 0);
            stereo.ConnectInputToOutput(Math.Min(1, channels - 1), 1);
            samples = stereo;
        }
        _output = samples.WaveFormat.SampleRate == Rate ? samples : new WdlResamplingSampleProvider(samples, Rate);
        _capture.DataAvailable += OnDataAvailable;
    }

    public void Start()
    {
        _clock.Start();
        _capture.StartRecording();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        int n;
        while ((n = _output.Read(_floats, 0, _floats.Length)) > 0)
        {
            var pcm = new short[n];
            for (int i = 0; i < n; i++)
                pcm[i] = (short)(Math.Clamp(_floats[i], -1f, 1f) * short.MaxValue);
            var duration = TimeSpan.FromSeconds(n / 2.0 / Rate);
            // Loopback delivers nothing while nothing plays, so the block is placed by the clock,
            // but never before the end of the previous one.
            var ts = _clock.Elapsed - duration;
            if (ts < _next) ts = _next;
            _next = ts + duration;
            SamplesReady?.Invoke(pcm, ts);
        }
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnDataAvailable;
        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
    }
}
