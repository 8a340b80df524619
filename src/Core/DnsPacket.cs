/*
 * Encodes a one-question DNS query for PTR records of a given name, and decodes a response buffer
 * into typed record objects. BuildQuery writes a 12-byte header with a zero ID and flags and a
 * question count of one, then the dotted name as length-prefixed labels, then the PTR type and IN
 * class. ParseResponse reads the header through the private DnsReader cursor, skips the questions,
 * and then walks the answer, authority and additional sections as one run. It keeps PTR, A, AAAA,
 * SRV and TXT records and skips other types by their RDLENGTH. DnsReader bounds its reads to the
 * window given by offset and length, returning zero or fewer bytes instead of reading past it, and
 * resolves name compression pointers relative to the window start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Sellelix.Core;

/// <summary>
/// Build minimal DNS PTR query and parse responses.
/// </summary>
public static class DnsPacket
{
    /// <summary>
    /// Header fields are written byte by byte so they come out big-endian, since BinaryWriter
    /// writes a ushort little-endian; the ID is zero, so its byte order does not matter.
    /// </summary>
    public static byte[] BuildQuery(string serviceName)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        // Transaction ID
        w.Write((ushort)0);
        // Flags: Standard query (0x0000)
        w.Write((byte)0x00);
        w.Write((byte)0x00);
        // QDCOUNT=1
        w.Write((byte)0x00);
        w.Write((byte)0x01);
        // ANCOUNT=0
        w.Write((byte)0x00);
        w.Write((byte)0x00);
        // NSCOUNT=0
        w.Write((byte)0x00);
        w.Write((byte)0x00);
        // ARCOUNT=0
        w.Write((byte)0x00);
        w.Write((byte)0x00);

        // QNAME: encode domain name
        WriteDomainName(w, serviceName);

        // QTYPE: PTR=12, QCLASS: IN=1
        w.Write((byte)0x00);
        w.Write((byte)0x0C);
        w.Write((byte)0x00);
        w.Write((byte)0x01);

        return ms.ToArray();
    }

    /// <summary>
    /// Leading and trailing dots are trimmed, so "a.local." and "a.local" encode the same way: 0x01
    /// 'a' 0x05 'local' 0x00.
    /// </summary>
    private static void WriteDomainName(BinaryWriter writer, string name)
    {
        var labels = name.Trim('.').Split('.');
        foreach (var label in labels)
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }
        writer.Write((byte)0x00);
    }

    /// <summary>
    /// Offset and length select the message inside buffer. Anything shorter than the 12-byte header
    /// yields an empty list, and a failure partway through returns the records parsed so far.
    /// </summary>
    public static List<DnsRecord> ParseResponse(byte[] buffer, int offset, int length)
    {
        var records = new List<DnsRecord>();
        if (length < 12) return records;

        var reader = new DnsReader(buffer, offset, length);

        // All six header fields are read in order to move the cursor past the header; only the
        // four counts are used.
        var id = reader.ReadUInt16();
        var flags = reader.ReadUInt16();
        var qdCount = reader.ReadUInt16();
        var anCount = reader.ReadUInt16();
        var nsCount = reader.ReadUInt16();
        var arCount = reader.ReadUInt16();

        // skip questions
        for (int i = 0; i < qdCount; i++)
        {
            // ReadName moves past the question name whether it is written out in full or
            // compressed to a pointer.
            reader.ReadName();
            reader.Skip(4); // QTYPE + QCLASS
        }

        // Sections are not told apart, so answers and additional records land in one list; for
        // example anCount 1 plus arCount 3 gives 4 records to read.
        var totalRecords = (int)(anCount + nsCount + arCount);
        // IsEof ends the loop early when the counts promise more records than the data holds.
        for (int i = 0; i < totalRecords && !reader.IsEof; i++)
        {
            try
            {
                var name = reader.ReadName();
                var type = (DnsRecordType)reader.ReadUInt16();
                var cls = reader.ReadUInt16();
                var ttl = reader.ReadUInt32();
                var rdLength = (int)reader.ReadUInt16();
                // RDATA start is saved so the padding step below can land exactly at its end,
                // however much each case read.
                var rdPosition = reader.Position;

                switch (type)
                {
                    case DnsRecordType.PTR:
                        {
                            // The target may be a compression pointer back into earlier data,
                            // which ReadName follows.
                            var target = reader.ReadName();
                            records.Add(new DnsPtrRecord(name, ttl, target));
                            break;
                        }
                    case DnsRecordType.A:
                        // RDATA shorter than 4 bytes produces no record; the padding step still
                        // skips it.
                        if (rdLength >= 4)
                        {
                            var bytes = reader.ReadBytes(4);
                            records.Add(new DnsARecord(name, ttl, new IPAddress(bytes)));
                        }
                        break;
                    case DnsRecordType.AAAA:
                        if (rdLength >= 16)
                        {
                            var bytes = reader.ReadBytes(16);
                            records.Add(new DnsAaaaRecord(name, ttl, new IPAddress(bytes)));
                        }
                        break;
                    // SRV RDATA is three fixed 16-bit fields (6 bytes) followed by the target
                    // name.
                    case DnsRecordType.SRV:
                        if (rdLength >= 6)
                        {
                            var priority = reader.ReadUInt16();
                            var weight = reader.ReadUInt16();
                            var port = reader.ReadUInt16();
                            var target = reader.ReadName();
                            records.Add(new DnsSrvRecord(name, ttl, priority, weight, port, target));
                        }
                        break;
                    case DnsRecordType.TXT:
                        {
                            // TXT RDATA is a run of length-prefixed strings. "path=/x" maps path
                            // to "/x", "flag" maps flag to "", "=v" is dropped, and a repeated key
                            // keeps its last value, matched case-insensitively.
                            var txtEnd = rdPosition + rdLength;
                            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            while (reader.Position < txtEnd && !reader.IsEof)
                            {
                                var segLen = reader.ReadByte();
                                // A zero-length segment or one that would run past the RDATA end
                                // stops the TXT scan.
                                if (segLen == 0 || reader.Position + segLen > txtEnd)
                                {
                                    break;
                                }
                                var segment = Encoding.UTF8.GetString(reader.ReadBytes(segLen));
                                var eq = segment.IndexOf('=');
                                if (eq > 0)
                                {
                                    attrs[segment[..eq]] = segment[(eq + 1)..];
                                }
                                else if (eq < 0 && segment.Length > 0)
                                {
                                    attrs[segment] = "";
                                }
                            }
                            records.Add(new DnsTxtRecord(name, ttl, attrs));
                            break;
                        }
                }

                // Pad to RDLENGTH if we didn't consume the full record
                var consumed = reader.Position - rdPosition;
                // For example an A record with RDLENGTH 6 reads 4 bytes and skips 2, and an
                // unhandled type reads nothing and skips all of its RDATA.
                if (consumed < rdLength)
                {
                    reader.Skip(rdLength - consumed);
                }
            }
            catch
            {
                // Any exception ends parsing, keeping the records already added.
                break;
            }
        }

        return records;
    }

    /// <summary>
    /// Forward-only cursor over buf within [_start, _end); _start is kept because compression
    /// offsets count from the start of the message.
    /// </summary>
    private sealed class DnsReader
    {
        private readonly byte[] _buf;
        private readonly int _start;
        private readonly int _end;
        private int _pos;

        public DnsReader(byte[] buf, int offset, int length)
        {
            _buf = buf;
            _start = offset;
            _end = offset + length;
            _pos = offset;
        }

        public int Position => _pos;
        public bool IsEof => _pos >= _end;

        /// <summary>
        /// Past the end this returns 0 without moving, rather than throwing.
        /// </summary>
        public byte ReadByte() => _pos < _end ? _buf[_pos++] : (byte)0;

        public ushort ReadUInt16()
        {
            // Needs two bytes left; with only one (_pos == _end - 1) it returns 0 and leaves the
            // cursor where it is.
            if (_pos + 1 >= _end) return 0;
            var value = (ushort)((_buf[_pos] << 8) | _buf[_pos + 1]);
            _pos += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            if (_pos + 3 >= _end) return 0;
            var value = (uint)((_buf[_pos] << 24) | (_buf[_pos + 1] << 16)
                             | (_buf[_pos + 2] << 8) | _buf[_pos + 3]);
            _pos += 4;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            // The count is cut down to the bytes remaining, so the result can be shorter than
            // asked for.
            var actual = Math.Min(count, _end - _pos);
            var result = new byte[actual];
            Buffer.BlockCopy(_buf, _pos, result, 0, actual);
            _pos += actual;
            return result;
        }

        public void Skip(int count) => _pos = Math.Min(_end, _pos + count);

        /// <summary>
        /// Reads labels and joins them with dots. A length byte whose top two bits are set is a
        /// pointer whose lower 14 bits with the next byte give an offset, e.g. C0 0C means offset
        /// 12. Reading continues at that offset while _pos stays just after the first pointer, and
        /// more than 20 jumps ends the name, which stops pointer loops.
        /// </summary>
        public string ReadName()
        {
            var sb = new StringBuilder();
            int jumps = 0;
            int pos = _pos;
            bool jumped = false;

            while (pos < _end)
            {
                var len = _buf[pos++];
                if (len == 0) break;

                if ((len & 0xC0) == 0xC0)
                {
                    if (pos >= _end) break;
                    var offset = ((len & 0x3F) << 8) | _buf[pos++];
                    if (!jumped)
                    {
                        _pos = pos;
                        jumped = true;
                    }
                    // The pointer offset is relative to the message start, not to the buffer.
                    pos = _start + offset;
                    if (++jumps > 20) break;
                    if (pos >= _end) break;
                    continue;
                }

                // A label that would run past the window ends the name with what was read so far.
                if (pos + len > _end) break;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(_buf, pos, len));
                pos += len;
            }

            // Without a pointer the cursor lands just after the terminating zero byte.
            if (!jumped) _pos = pos;
            return sb.ToString();
        }
    }
}
