using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellelix.Core;

/// <summary>
/// A new instance is made for each mirroring session. Its SSRCs and AES keys and IV masks are fixed
/// when it is created, advertised in the OFFER, and used for every packet afterwards.
/// </summary>
public sealed class CastStreamingProtocol
{
    public const int DefaultVideoPayloadType = 96;
    public const int DefaultAudioPayloadType = 127;
    public const int MaxRtpPayloadSize = 1350; // В пакете 1350 байт + 18 байт заголовка = 1368 байт (в пределах 1400 MTU)

    /// <summary>
    /// Next(1, int.MaxValue) never returns 0, so an SSRC is always non-zero.
    /// </summary>
    public uint VideoSsrc { get; } = (uint)Random.Shared.Next(1, int.MaxValue);
    public uint AudioSsrc { get; } = (uint)Random.Shared.Next(1, int.MaxValue);

    public byte[] VideoAesKey { get; } = CastCrypto.GenerateRandomKey(16);
    public byte[] VideoAesIvMask { get; } = CastCrypto.GenerateRandomKey(16);

    public byte[] AudioAesKey { get; } = CastCrypto.GenerateRandomKey(16);
    public byte[] AudioAesIvMask { get; } = CastCrypto.GenerateRandomKey(16);

    /// <summary>
    /// Sequence numbers are ushort and wrap from 65535 to 0, one step per packet.
    /// </summary>
    private ushort _videoSeqNum;
    private ushort _audioSeqNum;

    /// <summary>
    /// Counters start at 0, and Interlocked.Increment means the first frame uses 1.
    /// </summary>
    private uint _videoFrameCounter;
    private uint _audioFrameCounter;

    /// <summary>
    /// Создает OFFER сообщение для Cast стриминга.
    /// </summary>
    public JsonObject CreateOffer(int width = 1280, int height = 720, int fps = 30, int bitrateBps = 4000000, bool includeAudio = true)
    {
        // The video stream is always index 0; audio, when offered, is index 1.
        var streams = new JsonArray();

        // Video Stream (Video Stream #0)
        streams.Add(new JsonObject
        {
            ["index"] = 0,
            ["type"] = "video_source",
            ["codecName"] = "h264",
            ["rtpProfile"] = "cast",
            ["rtpPayloadType"] = DefaultVideoPayloadType,
            ["ssrc"] = VideoSsrc,
            ["bitRate"] = bitrateBps,
            ["timeBase"] = "1/90000", // Видеоклок 90kHz
            ["maxDelay"] = 400,
            ["targetDelay"] = 400,
            ["aesKey"] = CastCrypto.ToHexString(VideoAesKey),
            ["aesIvMask"] = CastCrypto.ToHexString(VideoAesIvMask),
            ["resolutions"] = new JsonArray
            {
                new JsonObject
                {
                    ["width"] = width,
                    ["height"] = height
                }
            },
            ["maxFrameRate"] = $"{fps}/1"
        });

        // Audio Stream (Audio Stream #1)
        if (includeAudio)
        {
            streams.Add(new JsonObject
            {
                ["index"] = 1,
                ["type"] = "audio_source",
                ["codecName"] = "opus",
                ["rtpProfile"] = "cast",
                ["rtpPayloadType"] = DefaultAudioPayloadType,
                ["ssrc"] = AudioSsrc,
                ["bitRate"] = 128000,
                ["timeBase"] = "1/48000", // Аудиоклок 48kHz
                ["channels"] = 2,
                ["targetDelay"] = 400,
                ["aesKey"] = CastCrypto.ToHexString(AudioAesKey),
                ["aesIvMask"] = CastCrypto.ToHexString(AudioAesIvMask)
            });
        }

        return new JsonObject
        {
            ["type"] = "OFFER",
            ["seqNum"] = 1,
            ["offer"] = new JsonObject
            {
                ["castMode"] = "mirroring",
                ["receiverGetStatus"] = true,
                ["supportedStreams"] = streams
            }
        };
    }

    /// <summary>
    /// Извлекает UDP порт и SSRC из сообщения ANSWER от приемника.
    /// </summary>
    public static (int udpPort, List<uint> ssrcs) ParseAnswer(JsonObject answerMsg)
    {
        // The answer is read whether it sits under an "answer" object or at the top level.
        var answer = answerMsg["answer"]?.AsObject() ?? answerMsg;
        // A missing port yields 0, while a non-integer value throws.
        int udpPort = answer["udpPort"]?.GetValue<int>() ?? 0;
        var ssrcs = new List<uint>();

        if (answer["ssrcs"] is JsonArray ssrcArray)
        {
            foreach (var node in ssrcArray)
            {
                // Entries that are not numbers fitting a uint are skipped. An object or array
                // entry makes AsValue throw.
                if (node != null && node.AsValue().TryGetValue<uint>(out var ssrc))
                {
                    ssrcs.Add(ssrc);
                }
            }
        }

        return (udpPort, ssrcs);
    }

    public static JsonObject CreatePresent(int seqNum = 2)
    {
        return new JsonObject
        {
            ["type"] = "PRESENT",
            ["seqNum"] = seqNum
        };
    }

    /// <summary>
    /// Фрагментирует и шифрует закодированный кадр (или сэмпл аудио), превращая его в список RTP-пакетов.
    /// </summary>
    /// <param name="frameData">Закодированный H.264/Opus кадр.</param>
    /// <param name="timestamp">Временная метка (в тиках тактовой частоты потока: 90kHz для видео, 48kHz для аудио).</param>
    /// <param name="isVideo">Видеокадр или аудиопакет.</param>
    /// <param name="isKeyFrame">Является ли видеокадр ключевым (I-frame).</param>
    public List<byte[]> PacketizeFrame(byte[] frameData, uint timestamp, bool isVideo = true, bool isKeyFrame = false)
    {
        var packets = new List<byte[]>();
        // An empty frame produces no packets and does not advance the IV counter.
        if (frameData.Length == 0) return packets;

        // Счетчик кадров для IV
        uint ivCounter = isVideo ? Interlocked.Increment(ref _videoFrameCounter) : Interlocked.Increment(ref _audioFrameCounter);

        var key = isVideo ? VideoAesKey : AudioAesKey;
        var mask = isVideo ? VideoAesIvMask : AudioAesIvMask;
        var ssrc = isVideo ? VideoSsrc : AudioSsrc;
        byte payloadType = (byte)(isVideo ? DefaultVideoPayloadType : DefaultAudioPayloadType);

        // Шифруем кадр
        var iv = CastCrypto.ComputeFrameIv(mask, ivCounter);
        // The whole frame is encrypted before it is split, so the receiver must put the chunks
        // back together before decrypting.
        var encryptedData = CastCrypto.ProcessAesCtr(key, iv, frameData);

        int totalLength = encryptedData.Length;
        
        // Кол-во фрагментов RTP (из заголовка кадра 16-18 байт), начинается с 0
        ushort numberOfChunks = (ushort)(Math.Max(1, (totalLength + MaxRtpPayloadSize - 1) / MaxRtpPayloadSize) - 1);

        int bytesSent = 0;
        ushort subRtpOffset = 0; // Смещение пакетов в кадре

        while (bytesSent < totalLength)
        {
            int currentChunkSize = Math.Min(MaxRtpPayloadSize, totalLength - bytesSent);
            // Only the final chunk of a frame gets the RTP marker bit.
            bool isLastChunk = (bytesSent + currentChunkSize) >= totalLength;

            // Размер пакета = 12 (Заголовок RTP) + 6 (Заголовок кадра) + размер данных
            byte[] rtpPacket = new byte[18 + currentChunkSize];

            // --- RTP Заголовок ---
            rtpPacket[0] = 0x80; // V=2, P=0, X=0, CC=0
            rtpPacket[1] = (byte)((isLastChunk ? 0x80 : 0) | (payloadType & 0x7F)); // M=1 на последнем куске

            BinaryPrimitives.WriteUInt16BigEndian(rtpPacket.AsSpan(2, 2), isVideo ? _videoSeqNum++ : _audioSeqNum++);
            BinaryPrimitives.WriteUInt32BigEndian(rtpPacket.AsSpan(4, 4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(rtpPacket.AsSpan(8, 4), ssrc);

            // --- Заголовок кадра ---
            rtpPacket[12] = (byte)(isKeyFrame ? 0x80 : 0x00);
            // Only the low 8 bits of the counter go on the wire, so 257 is written as 1.
            rtpPacket[13] = (byte)(ivCounter & 0xFF);
            // The chunk index runs from 0 up to numberOfChunks.
            BinaryPrimitives.WriteUInt16BigEndian(rtpPacket.AsSpan(14, 2), subRtpOffset);
            BinaryPrimitives.WriteUInt16BigEndian(rtpPacket.AsSpan(16, 2), numberOfChunks);

            // --- Payload ---
            Buffer.BlockCopy(encryptedData, bytesSent, rtpPacket, 18, currentChunkSize);

            packets.Add(rtpPacket);

            bytesSent += currentChunkSize;
            subRtpOffset++;
        }

        return packets;
    }

    /// <summary>
    /// Создает RTCP Sender Report (SR) пакет размером 28 байт для указанного потока.
    /// </summary>
    /// <param name="ssrc">SSRC отправителя (видео или аудио).</param>
    /// <param name="rtpTimestamp">Текущий медиа-таймстамп потока в тактах (90kHz или 48kHz).</param>
    /// <param name="packetCount">Общее число переданных RTP пакетов.</param>
    /// <param name="octetCount">Общее число переданных данных (октеты).</param>
    public static byte[] CreateSenderReport(uint ssrc, uint rtpTimestamp, uint packetCount, uint octetCount, DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        var ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // NTP time counts seconds from the start of 1900.
        var totalSeconds = (now - ntpEpoch).TotalSeconds;

        uint ntpSeconds = (uint)totalSeconds;
        // Преобразуем остаток секунд в долю (NTP Fraction: 1/2^32)
        uint ntpFraction = (uint)((totalSeconds - ntpSeconds) * 4294967296.0);

        // The report has no report blocks: an 8-byte header plus 20 bytes of sender info.
        byte[] sr = new byte[28];
        sr[0] = 0x80; // V=2, P=0, RC=0
        sr[1] = 200;  // PT=200 (Sender Report)
        // RTCP length is counted in 32-bit words minus one: 28/4-1=6.
        BinaryPrimitives.WriteUInt16BigEndian(sr.AsSpan(2, 2), 6); // length=6 (28 октетов всего)

        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(4, 4), ssrc);
        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(8, 4), ntpSeconds);
        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(12, 4), ntpFraction);
        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(16, 4), rtpTimestamp);
        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(20, 4), packetCount);
        BinaryPrimitives.WriteUInt32BigEndian(sr.AsSpan(24, 4), octetCount);

        return sr;
    }
}
