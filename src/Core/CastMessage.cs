/*
 * Encodes and decodes the Cast channel message as protobuf fields 1 to 7 by hand, and frames it on
 * a stream with a four-byte big-endian length. Senders use CreateString or CreateBinary, then
 * ToFramedBytes, which calls ToProtoBytes and adds the prefix. Receivers call ReadFramedAsync: it
 * reads the length, then exactly that many bytes, and passes them to Parse. Parse reads each tag
 * varint, fills known fields that have the expected wire type and hands everything else to
 * SkipField, so unknown fields do not stop decoding. The helpers share a position passed by ref
 * and stop at the given end.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Sellelix.Core
{
    /// <summary>
    /// Представление Cast-сообщения (тип `cast.framework.CastMessage` из cast_channel.proto).
    /// Собрано вручную, без Google.Protobuf.
    /// Кадрирование — длина (4 байта big-endian) + сам protobuf.
    /// </summary>
    public sealed class CastMessage
    {
        /// <summary>
        /// The default of 0 is equal to ProtocolVersionCastV2.
        /// </summary>
        public int ProtocolVersion { get; set; }
        public string SourceId { get; set; } = "sender-0";
        public string DestinationId { get; set; } = "receiver-0";
        public string Namespace { get; set; } = "";
        public CastPayloadType PayloadType { get; set; }
        public string? PayloadUtf8 { get; set; }
        /// <summary>
        /// Only the payload field that matches PayloadType is written. A Binary message with an
        /// empty array writes no field 7.
        /// </summary>
        public byte[]? PayloadBinary { get; set; }

        public const int ProtocolVersionCastV2 = 0;

        public const CastPayloadType PayloadTypeString = CastPayloadType.String;

        public static CastMessage CreateString(string sourceId, string destinationId,
                                                string ns, string jsonPayload) =>
            new()
            {
                ProtocolVersion = ProtocolVersionCastV2,
                SourceId = sourceId,
                DestinationId = destinationId,
                Namespace = ns,
                PayloadType = CastPayloadType.String,
                PayloadUtf8 = jsonPayload,
            };

        public static CastMessage CreateBinary(string sourceId, string destinationId,
                                                string ns, byte[] binaryPayload) =>
            new()
            {
                ProtocolVersion = ProtocolVersionCastV2,
                SourceId = sourceId,
                DestinationId = destinationId,
                Namespace = ns,
                PayloadType = CastPayloadType.Binary,
                PayloadBinary = binaryPayload,
            };

        /// <summary>Сериализовать в wire-format (protobuf без кадрирования).</summary>
        public byte[] ToProtoBytes()
        {
            // Fields are written in number order. Fields 1 and 5 are always written, even when
            // zero, and fields 2 to 4 are always written, even when empty. For example, SourceId
            // "sender-0" becomes 0x12, 0x08 and then its eight UTF-8 bytes.
            using var ms = new MemoryStream();
            // field 1 (int32 protocol_version), varint, wire type 0 → тег = (1 << 3) | 0 = 1 byte 0x08
            WriteVarint(ms, (1 << 3) | 0);
            WriteVarint(ms, ProtocolVersion);
            // field 2 (string source_id), wire type 2 → тег = (2 << 3) | 2 = 0x12
            WriteStringField(ms, 2, SourceId);
            // field 3 (string destination_id)
            WriteStringField(ms, 3, DestinationId);
            // field 4 (string namespace)
            WriteStringField(ms, 4, Namespace);
            // field 5 (int32 payload_type): тег = (5 << 3) | 0 = 0x28
            WriteVarint(ms, (5 << 3) | 0);
            // The enum is written as its int value. Any value outside the named members is encoded
            // just the same.
            WriteVarint(ms, (int)PayloadType);
            // field 6 (string payload_utf8) — 0x32
            if (PayloadType == CastPayloadType.String && PayloadUtf8 is not null)
                WriteStringField(ms, 6, PayloadUtf8);
            // field 7 (bytes payload_binary) — 0x3a
            if (PayloadType == CastPayloadType.Binary &&
                PayloadBinary is not null && PayloadBinary.Length > 0)
                WriteBytesField(ms, 7, PayloadBinary);
            // Returns bytes without a length prefix. ToFramedBytes adds it.
            return ms.ToArray();
        }

        /// <summary>Сформировать кадрированные данные (4-байтовый префикс длины + protobuf).</summary>
        public byte[] ToFramedBytes()
        {
            // For example, a 300-byte body gives the prefix 00 00 01 2C, followed by the 300
            // bytes.
            var proto = ToProtoBytes();
            var frame = new byte[4 + proto.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), (uint)proto.Length);
            Buffer.BlockCopy(proto, 0, frame, 4, proto.Length);
            return frame;
        }

        /// <summary>Декодировать protobuf-payload (вне кадрирования).</summary>
        public static CastMessage Parse(byte[] bytes, int offset, int length)
        {
            var msg = new CastMessage();
            int end = offset + length;
            int pos = offset;

            while (pos < end)
            {
                // The low three bits of the tag are the wire type and the rest is the field
                // number. Tag 0x22 gives field 4 with wire type 2.
                long tagHex = ReadVarint(bytes, ref pos, end);
                long fieldNum = tagHex >> 3;
                long wireType = tagHex & 0x07;

                switch (fieldNum)
                {
                    case 1: // int32 protocol_version
                        // Each case uses continue when it has consumed its value. break is used
                        // only when the wire type does not match, and falls through to SkipField.
                        if (wireType == 0) { msg.ProtocolVersion = (int)ReadVarint(bytes, ref pos, end); continue; }
                        break;
                    case 2: // string source_id
                        if (wireType == 2) { msg.SourceId = ReadString(bytes, ref pos, end); continue; }
                        break;
                    case 3: // string destination_id
                        if (wireType == 2) { msg.DestinationId = ReadString(bytes, ref pos, end); continue; }
                        break;
                    case 4: // string namespace
                        if (wireType == 2) { msg.Namespace = ReadString(bytes, ref pos, end); continue; }
                        break;
                    case 5: // enum payload_type
                        if (wireType == 0) { msg.PayloadType = (CastPayloadType)(int)ReadVarint(bytes, ref pos, end); continue; }
                        break;
                    case 6: // string payload_utf8
                        if (wireType == 2) { msg.PayloadUtf8 = ReadString(bytes, ref pos, end); continue; }
                        break;
                    case 7: // bytes payload_binary
                        if (wireType == 2) { msg.PayloadBinary = ReadBytes(bytes, ref pos, end); continue; }
                        break;
                    default:
                        break;
                }
                // Неизвестное поле или неожиданный wire type — пропускаем.
                SkipField(bytes, ref pos, end, (int)wireType);
            }
            // Fields missing from the input keep the defaults set on a new message, such as
            // "sender-0" and "receiver-0".
            return msg;
        }

        /// <summary>Прочитать ровно одно cast-сообщение из потока (с префиксом длины).</summary>
        public static async Task<CastMessage?> ReadFramedAsync(Stream stream, CancellationToken ct)
        {
            byte[] lenBuf = new byte[4];
            // Returns null when the stream ends before a full frame arrives. A bad length throws
            // instead.
            if (!await ReadExactAsync(stream, lenBuf, 0, 4, ct).ConfigureAwait(false))
                return null;
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(lenBuf);
            // Zero and anything over 10 MiB are rejected. A prefix above int.MaxValue turns
            // negative after the cast and fails the <= 0 test.
            if (length <= 0 || length > 10 * 1024 * 1024)
                throw new InvalidDataException($"Недопустимая длина CastMessage: {length}");

            var payload = new byte[length];
            if (!await ReadExactAsync(stream, payload, 0, length, ct).ConfigureAwait(false))
                return null;
            return Parse(payload, 0, length);
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked for. A read of 0 means the
        /// stream ended, and the method returns false.
        /// </summary>
        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            int total = 0;
            while (total < count)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total), ct).ConfigureAwait(false);
                if (read == 0) return false;
                total += read;
            }
            return true;
        }

        // ─── Низкоуровневые помощники protobuf ────────────────────────

        /// <summary>Записать тэг "поле N, wire-type 2", затем длину и байты.</summary>
        private static void WriteStringField(Stream stream, int fieldNum, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            // строковые поля имеют wire type 2; номера 2,3,4 → теги 0x12,0x1a,0x22
            WriteBytesField(stream, fieldNum, bytes);
        }

        private static void WriteBytesField(Stream stream, int fieldNum, byte[] bytes)
        {
            // The tag is the field number shifted left three bits, with wire type 2 in the low
            // bits. Field 6 gives 0x32.
            WriteVarint(stream, (fieldNum << 3) | 2);
            WriteVarint(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteVarint(Stream stream, long val)
        {
            // Writes seven bits per byte, lowest bits first, and sets the high bit on every byte
            // except the last. 300 becomes 0xAC 0x02. A negative value cast to ulong takes ten
            // bytes.
            ulong u = (ulong)val;
            while (u >= 0x80)
            {
                stream.WriteByte((byte)((u & 0x7F) | 0x80));
                u >>= 7;
            }
            stream.WriteByte((byte)u);
        }

        private static long ReadVarint(byte[] bytes, ref int pos, int end)
        {
            long result = 0;
            int shift = 0;
            while (pos < end)
            {
                byte b = bytes[pos++];
                // Puts each seven-bit group back at its place. 0xAC 0x02 gives 0x2C plus 2 shifted
                // left 7, which is 300. If end comes first, the partial value read so far is
                // returned.
                result |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return result;
                shift += 7;
                if (shift > 64) break;
            }
            return result;
        }

        private static string ReadString(byte[] bytes, ref int pos, int end)
        {
            int len = (int)ReadVarint(bytes, ref pos, end);
            // A length that is negative or runs past end is clamped to the bytes that remain, so a
            // truncated field still yields its available bytes.
            if (pos + len > end || len < 0) len = Math.Max(0, end - pos);
            string s = Encoding.UTF8.GetString(bytes, pos, len);
            pos += len;
            return s;
        }

        private static byte[] ReadBytes(byte[] bytes, ref int pos, int end)
        {
            int len = (int)ReadVarint(bytes, ref pos, end);
            if (pos + len > end || len < 0) len = Math.Max(0, end - pos);
            // Copies the bytes into a new array, so the result does not share storage with the
            // input buffer.
            var result = new byte[len];
            Buffer.BlockCopy(bytes, pos, result, 0, len);
            pos += len;
            return result;
        }

        private static void SkipField(byte[] bytes, ref int pos, int end, int wireType)
        {
            // Wire types 1 and 5 are fixed 8-byte and 4-byte values. Type 2 skips its
            // length-prefixed bytes. Any other type advances nothing beyond the tag already read.
            switch (wireType)
            {
                case 0:
                    ReadVarint(bytes, ref pos, end);
                    break;
                case 1:
                    pos = Math.Min(end, pos + 8);
                    break;
                case 2:
                    int len = (int)ReadVarint(bytes, ref pos, end);
                    pos = Math.Min(end, pos + Math.Max(0, len));
                    break;
                case 5:
                    pos = Math.Min(end, pos + 4);
                    break;
                default:
                    break;
            }
        }
    }
}
