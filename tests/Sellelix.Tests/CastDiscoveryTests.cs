/*
 * Builds mDNS packets by hand. It checks that DnsPacket.BuildQuery asks for the Cast service's
 * PTR. It also checks that CastDiscovery.ProcessPacket turns an announcement into one CastDevice,
 * taking the TXT fields, the SRV port and the A address. When SRV and A are absent, it must fall
 * back to the instance label, the sender address and port 8009.
 */
using System.Net;
using System.Text;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class CastDiscoveryTests
{
    static readonly IPEndPoint Sender = new(IPAddress.Parse("192.0.2.7"), 5353);

    /// <summary>
    /// Encodes a dotted name as DNS labels, each one its UTF-8 byte count and then its bytes,
    /// closed by a zero byte; "_googlecast._tcp.local" takes 24 bytes.
    /// </summary>
    static byte[] Name(string name) =>
        name.Split('.').SelectMany(l => new[] { (byte)Encoding.UTF8.GetByteCount(l) }.Concat(Encoding.UTF8.GetBytes(l)))
            .Append((byte)0).ToArray();

    /// <summary>
    /// Lays out one record: owner name, the type after a zero high byte, class 0x8001 (cache-flush
    /// bit plus IN), the TTL big-endian, then data length and data.
    /// </summary>
    static byte[] Record(byte[] owner, ushort type, uint ttl, byte[] data) =>
        owner.Concat(new byte[] { 0, (byte)type, 0x80, 1, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl,
            (byte)(data.Length >> 8), (byte)data.Length }).Concat(data).ToArray();

    static byte[] Txt(params string[] items) =>
        items.SelectMany(s => new[] { (byte)Encoding.UTF8.GetByteCount(s) }.Concat(Encoding.UTF8.GetBytes(s))).ToArray();

    /// <summary>
    /// A Cast device's answer: PTR _googlecast._tcp.local → instance (a compression pointer back to the
    /// service name at offset 12), then SRV and TXT named by a pointer to the instance (offset 46), and A.
    /// </summary>
    static byte[] Announcement(bool full)
    {
        var ptr = Record(Name("_googlecast._tcp.local"), 12, 120,
            new byte[] { 10 }.Concat(Encoding.ASCII.GetBytes("Kitchen-TV")).Concat(new byte[] { 0xC0, 12 }).ToArray());
        // Offset 46 is where the PTR data starts: 12 header bytes, 24 name bytes and 10 fixed
        // record bytes.
        var instance = new byte[] { 0xC0, 46 };
        // SRV data: priority and weight zero, then port 0x1F4A = 8010 and the target host.
        var srv = Record(instance, 33, 120, new byte[] { 0, 0, 0, 0, 0x1F, 0x4A }.Concat(Name("kitchen-tv.local")).ToArray());
        var txt = full
            ? Record(instance, 16, 4500, Txt("id=4d1f9e", "fn=Гостиная", "md=Chromecast", "ca=4101", "rs="))
            : Record(instance, 16, 4500, Txt("id=4d1f9e"));
        var a = Record(Name("kitchen-tv.local"), 1, 120, new byte[] { 127, 0, 0, 1 });
        var records = full ? new[] { ptr, srv, txt, a } : new[] { ptr, txt };
        // Flags 0x84 mark an authoritative response; the PTR is the one answer and the remaining
        // records are counted as additional.
        var header = new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, (byte)(records.Length - 1) };
        return header.Concat(records.SelectMany(r => r)).ToArray();
    }

    [Fact]
    public void BuildQuery_AsksForThePtrOfTheCastService()
    {
        var expected = new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }
            .Concat(Name("_googlecast._tcp.local")).Concat(new byte[] { 0, 12, 0, 1 });
        Assert.Equal(expected, DnsPacket.BuildQuery("_googlecast._tcp.local"));
    }

    [Fact]
    public void ProcessPacket_OfADeviceAnswer_ListsTheDevice()
    {
        var discovery = new CastDiscovery();
        IReadOnlyList<CastDevice>? raised = null;
        discovery.DevicesChanged += d => raised = d;
        // Two leading bytes shift the message, so the compression pointers (12 and 46) only
        // resolve if they are read relative to the given offset.
        var packet = new byte[] { 9, 9 }.Concat(Announcement(full: true)).ToArray();

        discovery.ProcessPacket(packet, 2, packet.Length - 2, Sender);

        var d = Assert.Single(discovery.Devices);
        Assert.Equal(("4d1f9e", "Гостиная", "Chromecast", "127.0.0.1", 8010, 4101),
            (d.Id, d.Name, d.Model, d.Address.ToString(), d.Port, d.Capabilities));
        Assert.Equal(d, Assert.Single(raised!));
    }

    [Fact]
    public void ProcessPacket_WithoutSrvAndA_UsesTheInstanceLabelTheSenderAndPort8009()
    {
        var discovery = new CastDiscovery();
        var packet = Announcement(full: false);

        discovery.ProcessPacket(packet, 0, packet.Length, Sender);

        var d = Assert.Single(discovery.Devices);
        Assert.Equal(("4d1f9e", "Kitchen-TV", "192.0.2.7", 8009), (d.Id, d.Name, d.Address.ToString(), d.Port));
    }
}
