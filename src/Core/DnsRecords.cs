/*
 * Immutable PTR, SRV and TXT resource records produced by DnsPacket.ParseResponse, each passing
 * its fixed record type and TTL to DnsRecord.
 */
using System.Collections.Generic;

namespace Sellelix.Core;

public sealed record DnsPtrRecord(string Name, uint Ttl, string Target)
    : DnsRecord(Name, DnsRecordType.PTR, Ttl);

public sealed record DnsSrvRecord(string Name, uint Ttl, ushort Priority, ushort Weight, ushort Port, string Target)
    : DnsRecord(Name, DnsRecordType.SRV, Ttl);

public sealed record DnsTxtRecord(string Name, uint Ttl, IReadOnlyDictionary<string, string> Attributes)
    : DnsRecord(Name, DnsRecordType.TXT, Ttl);
