// Stands in for a Google Cast receiver (a Chromecast or a TV) on loopback, as shared/gaps/cast.md §5 describes it:
// the CASTV2 control channel over TLS with a certificate it makes itself (connection, heartbeat, receiver
// GET_STATUS/LAUNCH/STOP/SET_VOLUME, media LOAD, webrtc OFFER → ANSWER), the Cast Streaming UDP port where RTP
// packets are put together into frames and decrypted and RTCP sender reports counted, and the mDNS answer that
// announces it.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Sellelix.Stubs;

/// <summary>A Cast receiver with one screen: TLS control channel on <see cref="Port"/>, media on <see cref="UdpPort"/>.</summary>
public sealed class CastReceiver : IDisposable
{
    /// <summary>A frame put together from its RTP packets and decrypted.</summary>
    public sealed record Frame(uint Ssrc, uint FrameId, bool KeyFrame, uint RtpTimestamp, byte[] Data);

    private sealed class MediaStream(byte[] key, byte[] mask, int payloadType)
    {
        public byte[] Key { get; } = key;
        public byte[] Mask { get; } = mask;
        public int PayloadType { get; } = payloadType;
        public uint LastFrameId { get; set; }
        public Dictionary<byte, byte[]?[]> Partial { get; } = [];
    }

    private sealed record App(string AppId, string SessionId, string TransportId);

    private readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly X509Certificate2 _cert = MakeCertificate();
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<uint, MediaStream> _streams = new();
    private readonly object _lock = new();
    private App? _app;
    private int _launches, _mediaSessions, _reports;

    public string Id { get; } = "0123456789abcdef0123456789abcdef";
    public string FriendlyName { get; } = "Гостиная";
    public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;
    public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public double Volume { get; private set; } = 1.0;
    public bool Muted { get; private set; }
    public string? RunningAppId => _app?.AppId;
    /// <summary>Every message received, as "namespace:type", e.g. "connection:CLOSE" or "receiver:STOP".</summary>
    public ConcurrentQueue<string> Received { get; } = new();
    /// <summary>Frames in the order they were completed.</summary>
    public Channel<Frame> Frames { get; } = Channel.CreateUnbounded<Frame>();
    /// <summary>RTCP sender reports received for an offered stream.</summary>
    public int SenderReports => _reports;

    public CastReceiver()
    {
        _tcp.Start();
        _ = Task.Run(AcceptAsync);
        _ = Task.Run(ReceiveMediaAsync);
    }

    // ------------------------------------------------------------------ mDNS

    /// <summary>The mDNS response announcing this receiver: PTR, SRV (TLS port), TXT (id, fn, md, ca), A 127.0.0.1.</summary>
    public byte[] MdnsAnswer()
    {
        string service = "_googlecast._tcp.local", instance = "Chromecast-" + Id + "." + service, host = Id + ".local";
        using var ms = new MemoryStream();
        ms.Write([0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0]);
        Record(ms, service, 12, 120, Name(instance));
        Record(ms, instance, 33, 120, [0, 0, 0, 0, (byte)(Port >> 8), (byte)Port, .. Name(host)]);
        Record(ms, instance, 16, 4500, [.. new[] { "id=" + Id, "md=Stub Cast", "fn=" + FriendlyName, "ca=5", "rs=" }.SelectMany(Label)]);
        Record(ms, host, 1, 120, [127, 0, 0, 1]);
        return ms.ToArray();
    }

    private static byte[] Name(string name) => [.. name.Split('.').SelectMany(Label), 0];

    /// <summary>A length-prefixed string: a name's label or a TXT entry.</summary>
    private static byte[] Label(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        return [(byte)b.Length, .. b];
    }

    private static void Record(MemoryStream ms, string name, ushort type, uint ttl, byte[] data)
    {
        ms.Write(Name(name));
        byte[] h = new byte[10];
        BinaryPrimitives.WriteUInt16BigEndian(h, type);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)(type == 12 ? 1 : 0x8001));
        BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(4), ttl);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(8), (ushort)data.Length);
        ms.Write(h);
        ms.Write(data);
    }

    // ------------------------------------------------------------------ control channel

    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=Stub Cast receiver", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _tcp.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>Reads length-prefixed CastMessages and answers each in turn until the sender closes.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        using var ssl = new SslStream(client.GetStream());
        try
        {
            await ssl.AuthenticateAsServerAsync(_cert);
            byte[] len = new byte[4];
            while (true)
            {
                await ssl.ReadExactlyAsync(len, _cts.Token);
                byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
                await ssl.ReadExactlyAsync(body, _cts.Token);
                var (src, dst, ns, json) = Parse(body);
                if (json == null || JsonNode.Parse(json) is not JsonObject msg)
                    continue;
                foreach (var (from, replyNs, reply) in Handle(dst, ns, msg))
                    await ssl.WriteAsync(Message(from, src, replyNs, reply.ToJsonString()), _cts.Token);
            }
        }
        catch { } // the sender closed the channel, or the receiver is shutting down
    }

    private IEnumerable<(string From, string Ns, JsonObject Reply)> Handle(string dst, string ns, JsonObject m)
    {
        string area = ns[(ns.LastIndexOf('.') + 1)..], type = (string?)m["type"] ?? "";
        Received.Enqueue(area + ":" + type);
        JsonNode? id = m["requestId"]?.DeepClone();
        lock (_lock)
        {
            var app = _app;
            switch (area, type)
            {
                case ("heartbeat", "PING"):
                    return [(dst, ns, new JsonObject { ["type"] = "PONG" })];
                case ("receiver", "GET_STATUS"):
                    break;
                // As a real receiver does, an app id it does not run is refused.
                case ("receiver", "LAUNCH") when (string?)m["appId"] is not ("0F5096E8" or "CC1AD845" or "674A0243"):
                    return [("receiver-0", ns, new JsonObject { ["type"] = "LAUNCH_ERROR", ["reason"] = "NOT_FOUND", ["requestId"] = id })];
                case ("receiver", "LAUNCH"):
                    int n = ++_launches;
                    _app = new App((string?)m["appId"] ?? "", Guid.NewGuid().ToString(), "web-" + n);
                    break;
                case ("receiver", "STOP"):
                    if ((string?)m["sessionId"] == app?.SessionId)
                        _app = null;
                    break;
                case ("receiver", "SET_VOLUME"):
                    if (m["volume"]?["level"] is JsonNode level)
                        Volume = Math.Clamp((double)level, 0, 1);
                    if (m["volume"]?["muted"] is JsonNode muted)
                        Muted = (bool)muted;
                    break;
                // Media and webrtc messages reach the running app only through its transport id.
                case ("media", "LOAD") when dst == app?.TransportId:
                    return [(dst, ns, new JsonObject
                    {
                        ["type"] = "MEDIA_STATUS", ["requestId"] = id,
                        ["status"] = new JsonArray(new JsonObject
                        {
                            ["mediaSessionId"] = ++_mediaSessions, ["playerState"] = "BUFFERING", ["media"] = m["media"]?.DeepClone(),
                        }),
                    })];
                case ("webrtc", "OFFER") when dst == app?.TransportId:
                    return [(dst, ns, Answer(m))];
                default:
                    return [];
            }
            return [("receiver-0", ns, Status(id))];
        }
    }

    private JsonObject Status(JsonNode? requestId)
    {
        var app = _app is { } a
            ? new JsonObject
            {
                ["appId"] = a.AppId, ["sessionId"] = a.SessionId, ["transportId"] = a.TransportId,
                ["isIdleScreen"] = false, ["statusText"] = "Приложение " + a.AppId,
            }
            : new JsonObject
            {
                ["appId"] = "E8C28D3C", ["sessionId"] = "idle", ["transportId"] = "idle",
                ["isIdleScreen"] = true, ["statusText"] = "",
            };
        return new JsonObject
        {
            ["type"] = "RECEIVER_STATUS", ["requestId"] = requestId,
            ["status"] = new JsonObject
            {
                ["volume"] = new JsonObject { ["level"] = Volume, ["muted"] = Muted },
                ["applications"] = new JsonArray(app),
            },
        };
    }

    /// <summary>Takes the offered streams (SSRC, AES key and IV mask) and answers with the media UDP port.</summary>
    private JsonObject Answer(JsonObject offer)
    {
        var indexes = new JsonArray();
        var ssrcs = new JsonArray();
        foreach (var s in offer["offer"]?["supportedStreams"]?.AsArray() ?? new JsonArray())
        {
            uint ssrc = (uint)s!["ssrc"]!;
            _streams[ssrc] = new MediaStream(Convert.FromHexString((string)s["aesKey"]!), Convert.FromHexString((string)s["aesIvMask"]!),
                (int)s["rtpPayloadType"]!);
            indexes.Add((int)s["index"]!);
            ssrcs.Add(ssrc + 1);
        }
        return new JsonObject
        {
            ["type"] = "ANSWER", ["seqNum"] = offer["seqNum"]?.DeepClone(), ["result"] = "ok",
            ["answer"] = new JsonObject { ["udpPort"] = UdpPort, ["sendIndexes"] = indexes, ["ssrcs"] = ssrcs },
        };
    }

    /// <summary>CastMessage fields 2-4 and 6 (strings); varint and fixed fields are skipped.</summary>
    private static (string Src, string Dst, string Ns, string? Json) Parse(byte[] b)
    {
        string src = "", dst = "", ns = "";
        string? json = null;
        for (int i = 0; i < b.Length;)
        {
            ulong tag = Varint(b, ref i);
            switch (tag & 7)
            {
                case 0: Varint(b, ref i); continue;
                case 1: i += 8; continue;
                case 5: i += 4; continue;
            }
            int len = (int)Varint(b, ref i);
            string s = Encoding.UTF8.GetString(b, i, len);
            i += len;
            switch (tag >> 3)
            {
                case 2: src = s; break;
                case 3: dst = s; break;
                case 4: ns = s; break;
                case 6: json = s; break;
            }
        }
        return (src, dst, ns, json);
    }

    private static ulong Varint(byte[] b, ref int i)
    {
        ulong v = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte x = b[i++];
            v |= (ulong)(x & 0x7F) << shift;
            if (x < 0x80) return v;
        }
    }

    /// <summary>A framed STRING CastMessage: 4-byte big-endian length, then the protobuf body.</summary>
    private static byte[] Message(string src, string dst, string ns, string json)
    {
        using var ms = new MemoryStream();
        ms.Write([0, 0, 0, 0, 0x08, 0x00]);
        foreach (var (field, s) in new[] { (2, src), (3, dst), (4, ns) })
            Field(ms, field, s);
        ms.Write([0x28, 0x00]);
        Field(ms, 6, json);
        byte[] frame = ms.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        return frame;
    }

    private static void Field(MemoryStream ms, int field, string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        ms.WriteByte((byte)(field << 3 | 2));
        uint v = (uint)b.Length;
        for (; v >= 0x80; v >>= 7)
            ms.WriteByte((byte)(v | 0x80));
        ms.WriteByte((byte)v);
        ms.Write(b);
    }

    // ------------------------------------------------------------------ media

    private async Task ReceiveMediaAsync()
    {
        while (true)
        {
            byte[] p;
            try { p = (await _udp.ReceiveAsync(_cts.Token)).Buffer; }
            catch { return; }
            if (p.Length < 8)
                continue;
            uint ssrc = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(4));
            if (p[1] == 0xC8)
            {
                // RTCP sender report: 28 bytes, length field 6, from an offered stream.
                if (p.Length == 28 && p[0] == 0x80 && BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2)) == 6 && _streams.ContainsKey(ssrc))
                    Interlocked.Increment(ref _reports);
                continue;
            }
            ssrc = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(8));
            if (p.Length < 18 || p[0] != 0x80 || !_streams.TryGetValue(ssrc, out var s) || (p[1] & 0x7F) != s.PayloadType)
                continue;
            int packetId = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(14)), max = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(16));
            if (packetId > max)
                continue;
            if (!s.Partial.TryGetValue(p[13], out var parts) || parts.Length != max + 1)
                s.Partial[p[13]] = parts = new byte[max + 1][];
            parts[packetId] = p[18..];
            if (parts.Any(x => x == null))
                continue;
            s.Partial.Remove(p[13]);
            // The packet carries the low 8 bits of the frame id; the full id is the one nearest the last.
            uint frameId = (uint)(s.LastFrameId + (sbyte)(byte)(p[13] - (byte)s.LastFrameId));
            s.LastFrameId = frameId;
            byte[] data = Decrypt(s, frameId, [.. parts.SelectMany(x => x!)]);
            Frames.Writer.TryWrite(new Frame(ssrc, frameId, (p[12] & 0x80) != 0, BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(4)), data));
        }
    }

    /// <summary>
    /// AES-128-CTR over the whole frame; the first counter block is the IV mask with the frame id XORed in
    /// big-endian at bytes 8-11, and the counter counts up as one 128-bit big-endian number.
    /// </summary>
    private static byte[] Decrypt(MediaStream s, uint frameId, byte[] data)
    {
        UInt128 nonce = BinaryPrimitives.ReadUInt128BigEndian(s.Mask) ^ ((UInt128)frameId << 32);
        byte[] counters = new byte[(data.Length + 15) / 16 * 16];
        for (int i = 0; i < counters.Length / 16; i++)
            BinaryPrimitives.WriteUInt128BigEndian(counters.AsSpan(i * 16), nonce + (UInt128)i);
        using var aes = Aes.Create();
        aes.Key = s.Key;
        byte[] keystream = aes.EncryptEcb(counters, PaddingMode.None);
        return [.. data.Select((b, i) => (byte)(b ^ keystream[i]))];
    }

    public void Dispose()
    {
        _cts.Cancel();
        _tcp.Stop();
        _udp.Dispose();
        _cert.Dispose();
        Frames.Writer.TryComplete();
    }
}
