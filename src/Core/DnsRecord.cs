using System.Net;

namespace Sellelix.Core;

/// <summary>
/// Registro DNS: nome, tipo e TTL; os tipos A e AAAA carregam o endereço.
/// </summary>
public abstract record DnsRecord(string Name, DnsRecordType Type, uint Ttl);

/// <summary>
/// The type is fixed to A here, so it cannot disagree with the record's shape.
/// </summary>
public sealed record DnsARecord(string Name, uint Ttl, IPAddress Address)
    : DnsRecord(Name, DnsRecordType.A, Ttl);

/// <summary>
/// Same pattern as A, with the type fixed to AAAA.
/// </summary>
public sealed record DnsAaaaRecord(string Name, uint Ttl, IPAddress Address)
    : DnsRecord(Name, DnsRecordType.AAAA, Ttl);
