/*
 * Maps DNS resource record type names to their numeric wire codes.
 */
using System.Buffers.Binary;

namespace Sellelix.Core;

public enum DnsRecordType : ushort
{
    A = 1, PTR = 12, TXT = 16, AAAA = 28, SRV = 33
}
