/*
 * Checks CastStreamingProtocol's wire formats byte by byte: the JSON offer and answer, RTP packets
 * of an AES-CTR encrypted frame, and the RTCP sender report. Decryption uses BouncyCastle apart
 * from the code under test, rebuilding the receiver's nonce from the IV mask and the frame id.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class CastStreamingTests
{
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void CreateOffer_DescribesTheStreamsWithTheirKeys(bool audio, int streams)
    {
        var p = new CastStreamingProtocol();

        // 1920×1080 at 30 fps and 6 Mbit/s; the last argument adds the audio stream.
        var offer = p.CreateOffer(1920, 1080, 30, 6000000, audio);

        Assert.Equal("OFFER", (string?)offer["type"]);
        Assert.Equal("mirroring", (string?)offer["offer"]!["castMode"]);
        var list = offer["offer"]!["supportedStreams"]!.AsArray();
        Assert.Equal(streams, list.Count);
        var v = list[0]!;
        Assert.Equal(("video_source", "h264", 96, p.VideoSsrc, 6000000, 1920, 1080, "30/1"),
            ((string?)v["type"], (string?)v["codecName"], (int)v["rtpPayloadType"]!, (uint)v["ssrc"]!, (int)v["bitRate"]!,
             (int)v["resolutions"]![0]!["width"]!, (int)v["resolutions"]![0]!["height"]!, (string?)v["maxFrameRate"]));
        Assert.Equal(Convert.ToHexString(p.VideoAesKey).ToLowerInvariant(), (string?)v["aesKey"]);
        // 32 hex characters: a 16-byte mask.
        Assert.Equal(32, ((string?)v["aesIvMask"])!.Length);
        if (audio)
            Assert.Equal(("opus", 127, p.AudioSsrc, Convert.ToHexString(p.AudioAesIvMask).ToLowerInvariant()),
                ((string?)list[1]!["codecName"], (int)list[1]!["rtpPayloadType"]!, (uint)list[1]!["ssrc"]!,
                 (string?)list[1]!["aesIvMask"]));
    }

    /// <summary>
    /// The port and ssrcs may sit in the nested answer object or the port at the top level; an
    /// error answer yields port 0 and no ssrcs.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"ANSWER","answer":{"udpPort":50123,"ssrcs":[11,22]}}""", 50123, 2)]
    [InlineData("""{"type":"ANSWER","udpPort":50124}""", 50124, 0)]
    [InlineData("""{"type":"ANSWER","answer":{"result":"error"}}""", 0, 0)]
    public void ParseAnswer_ReadsTheUdpPortAndSsrcs(string json, int port, int ssrcs)
    {
        var (udpPort, list) = CastStreamingProtocol.ParseAnswer(JsonNode.Parse(json)!.AsObject());
        Assert.Equal((port, ssrcs), (udpPort, list.Count));
    }

    /// <summary>AES-128-CTR by BouncyCastle over the receiver's nonce: the mask with the frame id big-endian XORed into bytes 8-11.</summary>
    static byte[] ReceiverDecrypt(byte[] key, byte[] mask, uint frameId, byte[] data)
    {
        // Cloned so the caller's mask is left unchanged.
        var nonce = (byte[])mask.Clone();
        var id = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(id, frameId);
        for (int i = 0; i < 4; i++) nonce[8 + i] ^= id[i];
        var aes = CipherUtilities.GetCipher("AES/CTR/NoPadding");
        aes.Init(false, new ParametersWithIV(new KeyParameter(key), nonce));
        return aes.DoFinal(data);
    }

    [Fact]
    public void PacketizeFrame_SplitsTheEncryptedFrameIntoRtpPacketsTheReceiverDecrypts()
    {
        var p = new CastStreamingProtocol();
        var first = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var second = new byte[] { 1, 2, 3 };

        var packets = p.PacketizeFrame(first, 90000, isVideo: true, isKeyFrame: true);
        var next = Assert.Single(p.PacketizeFrame(second, 93000));

        // An 18-byte header plus at most 1350 payload bytes each: 1350 + 1350 + 300 = 3000.
        Assert.Equal(new[] { 1368, 1368, 318 }, packets.Select(x => x.Length));
        for (int i = 0; i < 3; i++)
        {
            var h = packets[i];
            // Per packet: 0x80, payload type 96 with the marker bit on the last, sequence i, RTP
            // time 90000, the SSRC, 0x80 at byte 12 for a key frame, frame id 1, packet index i,
            // and 2, the last index.
            Assert.Equal((0x80, i == 2 ? 0x80 | 96 : 96, i, 90000u, p.VideoSsrc, 0x80, 1, i, 2),
                (h[0], h[1], BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(4)),
                 BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(8)), h[12], h[13],
                 BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(14)), BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(16))));
        }
        // The payloads after the 18-byte headers, joined, decrypt back to the frame with frame id
        // 1 in the nonce.
        Assert.Equal(first, ReceiverDecrypt(p.VideoAesKey, p.VideoAesIvMask, 1, packets.SelectMany(x => x[18..]).ToArray()));
        // The next frame continues the sequence at 3, has no key-frame flag and takes frame id 2.
        Assert.Equal((3, 0, 2), (BinaryPrimitives.ReadUInt16BigEndian(next.AsSpan(2)), next[12], next[13]));
        Assert.Equal(second, ReceiverDecrypt(p.VideoAesKey, p.VideoAesIvMask, 2, next[18..]));
        // An empty frame yields no packets.
        Assert.Empty(p.PacketizeFrame(Array.Empty<byte>(), 0));
    }

    [Fact]
    public void CreateSenderReport_LaysOutTheNtpTimeSince1900()
    {
        var sr = CastStreamingProtocol.CreateSenderReport(0xA1B2C3D4, 90000, 7, 9000,
            new DateTime(2000, 1, 1, 0, 0, 0, 500, DateTimeKind.Utc));

        // Version 2, packet type 200, length 6 (seven 32-bit words minus one), then the SSRC.
        Assert.Equal(new byte[] { 0x80, 200, 0, 6, 0xA1, 0xB2, 0xC3, 0xD4 }, sr[..8]);
        // 2000-01-01 is 36524 days after 1900-01-01, 3155673600 seconds; 500 ms is half of 2^32,
        // 0x80000000; then RTP time, packet count and octet count.
        Assert.Equal((3155673600u, 0x80000000u, 90000u, 7u, 9000u),
            (BinaryPrimitives.ReadUInt32BigEndian(sr.AsSpan(8)), BinaryPrimitives.ReadUInt32BigEndian(sr.AsSpan(12)),
             BinaryPrimitives.ReadUInt32BigEndian(sr.AsSpan(16)), BinaryPrimitives.ReadUInt32BigEndian(sr.AsSpan(20)),
             BinaryPrimitives.ReadUInt32BigEndian(sr.AsSpan(24))));
    }
}
