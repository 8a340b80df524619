/*
 * Runs CastSession against an in-process CastReceiver, found by feeding the receiver's own mDNS
 * answer through CastDiscovery. The tests cover several cases: launching mirroring and getting a
 * frame through, volume and stop, and a refused launch. They also cover reconnecting while the old
 * read loop is busy, and loading a URL into the default media receiver. xUnit builds a new class
 * instance per test, so each test gets its own receiver, disposed in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Sellelix.Core;
using Sellelix.Stubs;
using Xunit;

namespace Sellelix.Tests;

/// <summary>Casting against the Cast receiver stand-in, found through its own mDNS answer.</summary>
public sealed class CastSessionTests : IDisposable
{
    private readonly CastReceiver _receiver = new();
    private readonly CastDevice _device;

    public CastSessionTests()
    {
        using var discovery = new CastDiscovery();
        byte[] answer = _receiver.MdnsAnswer();
        discovery.ProcessPacket(answer, 0, answer.Length, new IPEndPoint(IPAddress.Loopback, 5353));
        _device = Assert.Single(discovery.Devices);
    }

    public void Dispose() => _receiver.Dispose();

    [Fact]
    public async Task Mirroring_LaunchesGetsTheAnswerAndAFrameArrivesDecrypted()
    {
        await using var session = new CastSession(_device);
        await session.ConnectAsync();
        await session.LaunchAppAsync(CastSession.AppIdMirroring);
        var protocol = new CastStreamingProtocol();
        var answer = new TaskCompletionSource<JsonObject>();
        // Subscribed before the offer is sent so the ANSWER cannot be missed.
        session.WebrtcMessageReceived += m => { if ((string?)m["type"] == "ANSWER") answer.TrySetResult(m); };
        await session.SendWebrtcMessageAsync(protocol.CreateOffer());
        var (udpPort, _) = CastStreamingProtocol.ParseAnswer(await answer.Task.WaitAsync(TimeSpan.FromSeconds(6)));

        // Sent as CastStreamer sends a key frame and its sender report: one UDP socket to the device.
        byte[] frame = RandomNumberGenerator.GetBytes(3000);
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var to = new IPEndPoint(_device.Address, udpPort);
        // A 3000-byte key frame goes out as three RTP packets of 1368, 1368 and 318 bytes.
        foreach (byte[] packet in protocol.PacketizeFrame(frame, 90000, isVideo: true, isKeyFrame: true))
            udp.SendTo(packet, to);
        // Packet count 3 and octet count 3054 match those packets: 3000 payload bytes plus three
        // 18-byte headers.
        udp.SendTo(CastStreamingProtocol.CreateSenderReport(protocol.VideoSsrc, 90000, 3, 3054), to);
        var got = await _receiver.Frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(CastSession.AppIdMirroring, _receiver.RunningAppId);
        Assert.Equal(_receiver.UdpPort, udpPort);
        // The first frame of a new protocol instance carries frame id 1, and the receiver must
        // return it decrypted and whole.
        Assert.Equal((protocol.VideoSsrc, 1u, true), (got.Ssrc, got.FrameId, got.KeyFrame));
        Assert.Equal(frame, got.Data);
    }

    [Fact]
    public async Task VolumeAndStop_ReachTheReceiver()
    {
        // No await using: the test disposes the session itself and then inspects it.
        var session = new CastSession(_device);
        await session.ConnectAsync();
        await session.LaunchAppAsync(CastSession.AppIdMirroring);
        double? echoed = null;
        session.VolumeChanged += (level, _) => echoed = level;

        await session.SetVolumeAsync(0.3);
        await session.DisposeAsync();

        // Receiver, session and VolumeChanged must all report 0.3, and disposing must stop the app
        // and close the connection.
        Assert.Equal((0.3, 0.3, 0.3), (_receiver.Volume, session.CurrentVolume, echoed!.Value));
        Assert.Null(_receiver.RunningAppId);
        Assert.Contains("connection:CLOSE", _receiver.Received);
        Assert.False(session.IsConnected);
    }

    [Fact]
    public async Task Launch_RefusedWhileAnotherAppRuns_Fails()
    {
        await using var session = new CastSession(_device);
        await session.ConnectAsync();
        await session.LaunchAppAsync(CastSession.AppIdMirroring);

        // Launching a different app while mirroring runs must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.LaunchAppAsync("00000000"));
    }

    [Fact]
    public async Task Reconnect_WhileTheOldReadLoopFinishes_KeepsTheNewChannel()
    {
        await using var session = new CastSession(_device);
        var inHandler = new TaskCompletionSource();
        using var release = new ManualResetEventSlim();
        // The first status holds the old read loop in its handler until the new channel is up.
        session.VolumeChanged += (_, _) => { if (inHandler.TrySetResult()) release.Wait(); };
        await session.ConnectAsync();
        await inHandler.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Second connect while the first channel's read loop is held inside the handler.
        await session.ConnectAsync();
        // Releasing lets the old loop finish; it must not close or replace the new channel, which
        // LaunchAppAsync then uses.
        release.Set();

        await session.LaunchAppAsync(CastSession.AppIdDefaultMedia);

        Assert.True(session.IsConnected);
    }

    [Fact]
    public async Task Fallback_LoadsTheStreamIntoTheDefaultMediaReceiver()
    {
        await using var session = new CastSession(_device);
        await session.ConnectAsync();
        await session.LaunchAppAsync(CastSession.AppIdDefaultMedia);

        await session.LoadMediaAsync("http://127.0.0.1:8080/stream.mjpeg", "multipart/x-mixed-replace", "Вкладка");

        // Expects the media session id after LOAD to be 1.
        Assert.Equal(1, session.CurrentMediaSessionId);
        Assert.Contains("media:LOAD", _receiver.Received);
    }
}
