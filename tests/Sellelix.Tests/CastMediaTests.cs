/*
 * Round-trips a tone through OpusAudioEncoder and checks LocalMediaServer's MJPEG stream over a
 * raw TCP connection. The audio test decodes the frames with Concentus and measures the tone by
 * Goertzel. The server test writes an HTTP request by hand and reads the multipart response one
 * part at a time, expecting each part to carry the latest frame.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Concentus;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class CastMediaTests
{
    /// <summary>Power of one frequency in a mono signal (Goertzel).</summary>
    static double Power(short[] mono, double hz)
    {
        // Goertzel recurrence at 48 kHz: k = 2cos(2πf/48000), and the returned expression is the
        // squared magnitude at f.
        double k = 2 * Math.Cos(2 * Math.PI * hz / 48000), s1 = 0, s2 = 0;
        foreach (var x in mono) { var s = x + k * s1 - s2; s2 = s1; s1 = s; }
        return s1 * s1 + s2 * s2 - k * s1 * s2;
    }

    [Fact]
    public void OpusPackets_DecodeBackToTheTone()
    {
        // 0.5 s of a 440 Hz stereo tone, fed in blocks that don't match the 20 ms frame size.
        var pcm = new short[24000 * 2];
        // Interleaved left/right samples, both channels equal, amplitude 8000.
        for (int i = 0; i < 24000; i++)
            pcm[2 * i] = pcm[2 * i + 1] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 48000));
        using var encoder = new OpusAudioEncoder(bitrateBps: 96000);
        var frames = new List<OpusEncodedFrame>();
        // Blocks of 1400 shorts are 700 stereo samples, not a multiple of a 960-sample frame; each
        // timestamp is the block's first stereo sample over 48000.
        for (int at = 0; at < pcm.Length; at += 1400)
            frames.AddRange(encoder.EncodePcm(pcm[at..Math.Min(at + 1400, pcm.Length)], TimeSpan.FromSeconds(at / 2 / 48000.0)));

        // 24000 samples make exactly 25 frames of 960, the last starting at 24 × 20 ms = 480 ms.
        Assert.Equal(25, frames.Count);
        Assert.Equal(TimeSpan.FromMilliseconds(480), frames[^1].Timestamp);
        var decoder = OpusCodecFactory.CreateDecoder(48000, 2);
        var left = new List<short>();
        var buf = new short[960 * 2];
        foreach (var f in frames)
        {
            Assert.Equal(960, decoder.Decode(f.Data, buf, 960, false));
            for (int i = 0; i < 960; i++) left.Add(buf[2 * i]);
        }
        var tail = left.Skip(4800).ToArray(); // past the codec's start-up
        // The 440 Hz power must beat an unrelated 1000 Hz bin a hundredfold.
        Assert.True(Power(tail, 440) > 100 * Power(tail, 1000));
        double rms = Math.Sqrt(tail.Average(x => (double)x * x));
        // A sine's RMS is its amplitude over √2, about 5657, allowed ±20%.
        Assert.InRange(rms, 8000 / Math.Sqrt(2) * 0.8, 8000 / Math.Sqrt(2) * 1.2);
    }

    [Fact]
    public async Task MediaServer_SendsEachClientTheLatestJpegAsAPart()
    {
        await using var server = new LocalMediaServer();
        await server.StartAsync(IPAddress.Loopback, CancellationToken.None);
        Assert.StartsWith("http://127.0.0.1:", server.StreamUrl);
        // Two frames before any client connects: only the second should be sent.
        server.UpdateJpegFrame([0xFF, 0xD8, 1, 0xFF, 0xD9]);
        server.UpdateJpegFrame([0xFF, 0xD8, 2, 2, 0xFF, 0xD9]);

        var uri = new Uri(server.StreamUrl);
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await client.ConnectAsync(uri.Host, uri.Port, cts.Token);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n\r\n"), cts.Token);

        var head = await ReadHeadAsync(stream, cts.Token);
        Assert.StartsWith("HTTP/1.1 200", head);
        string boundary = head.Split("boundary=")[1].Split("\r\n")[0];
        Assert.Equal([0xFF, 0xD8, 2, 2, 0xFF, 0xD9], await ReadPartAsync(stream, boundary, cts.Token));

        // A frame set after connecting must arrive as the next part of the same response.
        server.UpdateJpegFrame([0xFF, 0xD8, 3, 0xFF, 0xD9]);
        Assert.Equal([0xFF, 0xD8, 3, 0xFF, 0xD9], await ReadPartAsync(stream, boundary, cts.Token));
    }

    static async Task<string> ReadHeadAsync(Stream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time until a blank line, so nothing past the head is consumed; bytes
        // cast to char suit the ASCII headers.
        while (!sb.ToString().EndsWith("\r\n\r\n"))
        {
            await stream.ReadExactlyAsync(one, ct);
            sb.Append((char)one[0]);
        }
        return sb.ToString();
    }

    static async Task<byte[]> ReadPartAsync(Stream stream, string boundary, CancellationToken ct)
    {
        var head = await ReadHeadAsync(stream, ct);
        Assert.StartsWith("--" + boundary + "\r\n", head);
        Assert.Contains("Content-Type: image/jpeg\r\n", head);
        int length = int.Parse(head.Split("Content-Length: ")[1].Split("\r\n")[0]);
        // Each part body is followed by CRLF before the next boundary, hence the two extra bytes.
        var body = new byte[length + 2];
        await stream.ReadExactlyAsync(body, ct);
        Assert.Equal("\r\n"u8.ToArray(), body[length..]);
        return body[..length];
    }
}
