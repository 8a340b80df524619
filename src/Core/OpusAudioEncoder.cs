using Concentus;
using Concentus.Enums;

namespace Sellelix.Core;

/// <summary>One raw Opus packet and the stream time of its first sample.</summary>
public sealed record OpusEncodedFrame(byte[] Data, TimeSpan Timestamp);

/// <summary>
/// Encodes interleaved 16-bit PCM into raw Opus packets (no Ogg). Input of any length is buffered
/// and cut into 20 ms frames; a remainder waits for the next call.
/// </summary>
public sealed class OpusAudioEncoder : IDisposable
{
    private readonly IOpusEncoder _encoder;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly int _frameSamples;          // per channel
    private readonly short[] _pending;
    private int _pendingCount;                   // interleaved samples waiting in _pending
    private readonly byte[] _packet = new byte[1275];

    public OpusAudioEncoder(int bitrateBps, int sampleRate = 48000, int channels = 2)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _frameSamples = sampleRate / 50;
        _pending = new short[_frameSamples * channels];
        _encoder = OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrateBps;
    }

    /// <summary>
    /// Encodes whatever whole frames the buffered remainder plus <paramref name="pcm"/> make.
    /// <paramref name="timestamp"/> is the time of pcm's first sample.
    /// </summary>
    public IEnumerable<OpusEncodedFrame> EncodePcm(short[] pcm, TimeSpan timestamp)
    {
        var frames = new List<OpusEncodedFrame>();
        // The buffered samples came before pcm, so the first frame starts that much earlier.
        var start = timestamp - TimeSpan.FromSeconds((double)(_pendingCount / _channels) / _sampleRate);
        int offset = 0;
        while (offset < pcm.Length)
        {
            int n = Math.Min(_pending.Length - _pendingCount, pcm.Length - offset);
            Array.Copy(pcm, offset, _pending, _pendingCount, n);
            _pendingCount += n;
            offset += n;
            if (_pendingCount < _pending.Length) break;

            int len = _encoder.Encode(_pending, _frameSamples, _packet, _packet.Length);
            frames.Add(new OpusEncodedFrame(_packet[..len], start));
            start += TimeSpan.FromSeconds((double)_frameSamples / _sampleRate);
            _pendingCount = 0;
        }
        return frames;
    }

    public void Dispose() => _encoder.Dispose();
}
