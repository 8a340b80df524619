/*
 * Finds Cast receivers on the local network over IPv4 multicast DNS. Start opens the sockets and
 * starts two background loops. One loop sends a query for the Cast service over every socket every
 * four seconds. The other waits on all sockets with Select, hands each datagram to ProcessPacket
 * and then prunes stale entries. ProcessPacket merges PTR, SRV, TXT and A records into one entry
 * per instance name and raises DevicesChanged with a sorted snapshot when entries change or are
 * removed. Start, Stop, QueryNow and the listen loop share the socket list under one lock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sellelix.Core
{
    /// <summary>
    /// UDP-multicast DNS-SD дискавери Cast-устройств (mDNS, port 5353).
    /// Слушает сообщения от Chromecast/Cast-TV, парсит PTR/SRV/TXT/A-записи
    /// и поддерживает список живых устройств; запросы шлются каждые ~4 секунды.
    /// Не требует Win32-зависимостей и работает внутри широковещательной подсети
    /// пользователя (LAN).
    /// </summary>
    public sealed class CastDiscovery : IDisposable
    {
        /// <summary>
        /// PTR records must name this service before ProcessPacket creates an entry, and QueryNow
        /// passes the same name to the query builder.
        /// </summary>
        private const string CastServiceName = "_googlecast._tcp.local";
        private const int MulticastPort = 5353;
        /// <summary>
        /// The IPv4 mDNS group: each interface address joins it, and every query is sent to it on
        /// MulticastPort.
        /// </summary>
        private static readonly IPAddress MulticastAddressV4 = IPAddress.Parse("224.0.0.251");

        /// <summary>Записи одного устройства, агрегируем по instance-name.</summary>
        private sealed class DeviceEntry
        {
            /// <summary>
            /// Records for one instance arrive as separate records, sometimes in separate packets,
            /// so this entry fills in over time. It only becomes a visible device once Address
            /// holds a real address.
            /// </summary>
            public DeviceEntry(string instanceName) { InstanceName = instanceName; }
            public string InstanceName { get; }
            public string Id { get; set; } = "";
            public string FriendlyName { get; set; } = "";
            public string Model { get; set; } = "";
            public string StatusText { get; set; } = "";
            public string IconPath { get; set; } = "";
            /// <summary>
            /// IPAddress.None marks "no address yet". ToDevice tests for it, and so does the
            /// sender-address fallback in ProcessPacket.
            /// </summary>
            public IPAddress Address { get; set; } = IPAddress.None;
            /// <summary>
            /// Used until an SRV record supplies the real port.
            /// </summary>
            public int Port { get; set; } = 8009;
            public int Capabilities { get; set; }
            public string TargetHost { get; set; } = "";
            public DateTime LastSeen { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// Set when a PTR arrives with TTL zero. PruneExpired then removes the entry on its
            /// next pass, whatever LastSeen says.
            /// </summary>
            public bool Expired { get; set; }

            /// <summary>
            /// Only keys that are present are copied, so a partial TXT record never blanks a field
            /// set earlier. If "ca" does not parse as an int, the previous Capabilities value is
            /// kept.
            /// </summary>
            public void ApplyTxt(IReadOnlyDictionary<string, string> dict)
            {
                if (dict.TryGetValue("id", out string? id)) Id = id;
                if (dict.TryGetValue("fn", out string? fn)) FriendlyName = fn;
                if (dict.TryGetValue("md", out string? md)) Model = md;
                if (dict.TryGetValue("rs", out string? rs)) StatusText = rs;
                if (dict.TryGetValue("ic", out string? ic)) IconPath = ic;
                if (dict.TryGetValue("ca", out string? ca) && int.TryParse(ca, out int caVal))
                    Capabilities = caVal;
            }

            /// <summary>
            /// Returns null until an address is known. Id falls back to the instance name. Name
            /// falls back to the first dot-separated label: an instance
            /// "Kitchen-1._googlecast._tcp.local" with no fn becomes "Kitchen-1".
            /// </summary>
            public CastDevice? ToDevice()
            {
                // IPv6None is checked too, although only IPv4 addresses are ever assigned in this
                // class.
                if (Address.Equals(IPAddress.None) || Address.Equals(IPAddress.IPv6None)) return null;
                string idStr = string.IsNullOrWhiteSpace(Id) ? InstanceName : Id;
                string nameStr = string.IsNullOrWhiteSpace(FriendlyName)
                    ? InstanceName.Split('.')[0]
                    : FriendlyName;
                return new CastDevice
                {
                    Id = idStr,
                    Name = nameStr,
                    Model = Model,
                    Address = Address,
                    Port = Port > 0 ? Port : 8009,
                    Capabilities = Capabilities,
                    StatusText = StatusText,
                    IconPath = IconPath,
                    LastSeen = LastSeen,
                };
            }
        }

        /// <summary>
        /// Keyed by PTR target, with case-insensitive comparison to match DNS name matching.
        /// ConcurrentDictionary lets Devices enumerate the entries from other threads while the
        /// listen loop adds and removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Always read or changed under _lock, because Stop clears the list while the listen and
        /// query loops are using it.
        /// </summary>
        private readonly List<Socket> _sockets = new();
        private readonly object _lock = new();
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private Task? _queryTask;
        public event Action<IReadOnlyList<CastDevice>>? DevicesChanged;
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Builds a new list on every read. It keeps entries seen in the last 30 seconds that have
        /// an address, sorted by DisplayName. PruneExpired removes entries only after 35 seconds,
        /// so an entry aged 30 to 35 seconds is hidden but still kept and can reappear if it is
        /// refreshed.
        /// </summary>
        public IReadOnlyList<CastDevice> Devices
        {
            get
            {
                var now = DateTime.UtcNow;
                return _entries.Values
                               .Where(e => (now - e.LastSeen).TotalSeconds < 30 && e.ToDevice() is not null)
                               .Select(e => e.ToDevice()!)
                               .OrderBy(d => d.DisplayName)
                               .ToList();
            }
        }

        /// <summary>Запустить дискавери: открыть multicast-сокеты, начать слушать и слать запросы.</summary>
        public void Start()
        {
            // The lock plus the IsRunning check make a repeated Start a no-op. Clearing the
            // entries drops any devices from an earlier run. If InitSockets opens no socket, the
            // listen loop exits at once while the query loop keeps running with nothing to send
            // on.
            lock (_lock)
            {
                if (IsRunning) return;
                IsRunning = true;
                _cts = new CancellationTokenSource();
                _entries.Clear();
                InitSockets();
                // Both loops share one token, so a single Cancel in Stop ends both.
                _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
                _queryTask  = Task.Run(() => QueryLoopAsync(_cts.Token));
            }
        }

        /// <summary>Остановить дискавери.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                // Stop cancels first, then closes the sockets. A Select or ReceiveFrom that is
                // still running on a closed socket throws, and the listen loop swallows that and
                // sees the cancellation. Stop does not wait for either task to finish.
                if (!IsRunning) return;
                IsRunning = false;
                _cts?.Cancel();
                foreach (var s in _sockets)
                {
                    try { s.Close(); s.Dispose(); } catch { }
                }
                _sockets.Clear();
            }
        }

        /// <summary>Отправить multicast-запрос «кто в сети» на 224.0.0.251:5353.</summary>
        public void QueryNow()
        {
            // The packet is built outside the lock. Only the send loop holds the lock, so it
            // cannot race with Stop clearing the list. A failure on one socket is ignored so the
            // others still send.
            byte[] packet = DnsPacket.BuildQuery(CastServiceName);
            var mcastEndPoint = new IPEndPoint(MulticastAddressV4, MulticastPort);
            lock (_lock)
            {
                foreach (var s in _sockets)
                {
                    try { s.SendTo(packet, mcastEndPoint); } catch { }
                }
            }
        }

        /// <summary>
        /// Открыть сокеты для multicast на каждом LAN-интерфейсе.
        /// Основной сокет привязан к INADDR_ANY:5353 с join на все интерфейсы.
        /// </summary>
        private void InitSockets()
        {
            // Opens two kinds of socket. One listens on port 5353 on all addresses and joins the
            // group once per interface address. The others are bound to a single interface address
            // with a system-chosen port, which fixes the source interface of queries sent through
            // them.
            _sockets.Clear();

            // Only interfaces that are up, not loopback and multicast-capable are used. Each of
            // their IPv4 unicast addresses is handled separately below.
            var ifaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                              nic.SupportsMulticast)
                .ToList();

            // Один основной сокет: привязка к INADDR_ANY + join на все LAN-адреса.
            Socket? mainSock = null;
            try
            {
                var sock = mainSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // ReuseAddress has to be set before Bind for the bind to share port 5353 with
                // other sockets already bound to it.
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sock.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));

                foreach (var nic in ifaces)
                {
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        // A failed join on one address is skipped, so the socket still joins on
                        // the remaining addresses.
                        try
                        {
                            sock.SetSocketOption(SocketOptionLevel.IP,
                                SocketOptionName.AddMembership,
                                new MulticastOption(MulticastAddressV4, ua.Address));
                        }
                        catch { }
                    }
                }
                _sockets.Add(sock);
            }
            // A socket that could not take port 5353 is closed, not left open.
            catch { mainSock?.Dispose(); }

            // Дополнительные сокеты для каждого адреса интерфейса.
            foreach (var nic in ifaces)
            {
                foreach (var ua in nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    try
                    {
                        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        // Port 0 lets the system pick a free port, so these sockets never compete
                        // for 5353.
                        sock.Bind(new IPEndPoint(ua.Address, 0));
                        try
                        {
                            sock.SetSocketOption(SocketOptionLevel.IP,
                                SocketOptionName.AddMembership,
                                new MulticastOption(MulticastAddressV4, ua.Address));
                        }
                        catch { }
                        // TTL исходящих multicast-пакетов.
                        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                        // Adding the socket only after every option is set means a failed setup
                        // leaves nothing half-configured in the list.
                        _sockets.Add(sock);
                    }
                    catch { }
                }
            }
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            // A single buffer is reused for every receive. That works because ProcessPacket runs
            // synchronously and is done with the bytes before the next ReceiveFrom.
            var buffer = new byte[8192];
            while (!ct.IsCancellationRequested)
            {
                Socket[] sockets;
                // Takes a copy under the lock so that Stop can clear the shared list while Select
                // is using the copy.
                lock (_lock) { sockets = _sockets.ToArray(); }
                if (sockets.Length == 0) break;

                // ReceiveFrom — синхронный, поэтому сначала ждём готовые сокеты через Select.
                var readList = new List<Socket>(sockets);
                int selected = 0;
                try
                {
                    // Select trims readList down to sockets that have data, or empties it after
                    // the one-second timeout. The loop therefore wakes at least once a second to
                    // check for cancellation and prune.
                    Socket.Select(readList, null, null, 1_000_000); // 1 сек
                }
                catch { selected = 1; }

                if (selected == 1)
                {
                    // Ошибка Select — короткая задержка перед следующим циклом.
                    if (ct.IsCancellationRequested) break;
                    // If cancellation happens during this delay, the loop ends with an exception
                    // instead of through the while check.
                    await Task.Delay(500, ct);
                    continue;
                }

                foreach (var sock in readList)
                {
                    try
                    {
                        EndPoint senderEp = new IPEndPoint(IPAddress.Any, 0);
                        // Reads one datagram per ready socket on each pass. Any further datagrams
                        // wait for the next Select.
                        int received = sock.ReceiveFrom(buffer, ref senderEp);
                        if (received > 0 && senderEp is IPEndPoint ipEp)
                            ProcessPacket(buffer, 0, received, ipEp);
                    }
                    catch { }
                }

                // Истечение устройств, от которых давно нет сигнала.
                PruneExpired();
            }
        }

        private async Task QueryLoopAsync(CancellationToken ct)
        {
            // Первый запрос сразу, затем каждые 4 сек.
            while (!ct.IsCancellationRequested)
            {
                // Sends the first query right away, then one every four seconds until cancelled.
                QueryNow();
                try { await Task.Delay(4000, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>Разобрать входящий пакет и обновить состояние устройств.</summary>
        public void ProcessPacket(byte[] buffer, int offset, int length, IPEndPoint senderEp)
        {
            // Works in two passes. The first pass creates entries from PTR records, so the second
            // pass finds them whatever the record order. SRV and TXT records only update instances
            // already created by a PTR. An A record only matches once an SRV has set TargetHost,
            // either earlier in this packet or in an earlier packet.
            var records = DnsPacket.ParseResponse(buffer, offset, length);
            if (records.Count == 0) return;

            bool changed = false;
            var now = DateTime.UtcNow;

            // Сначала PTR → создадим/продлим устройства.
            foreach (var rec in records)
            {
                // A PTR alone does not set changed, so a newly seen instance causes no
                // notification until one of its other records arrives.
                if (rec is DnsPtrRecord ptr && ptr.Name.Equals(CastServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    var entry = _entries.GetOrAdd(ptr.Target, name => new DeviceEntry(name));
                    entry.LastSeen = now;
                    if (ptr.Ttl == 0) entry.Expired = true;
                }
            }

            // Затем SRV/TXT/A.
            foreach (var rec in records)
            {
                // This is a linear search by name, done for every record including A records,
                // which do not use it.
                var entry = _entries.Values.FirstOrDefault(e =>
                    e.InstanceName.Equals(rec.Name, StringComparison.OrdinalIgnoreCase));

                if (rec is DnsSrvRecord srv)
                {
                    if (entry is not null)
                    {
                        entry.Port = srv.Port;
                        entry.TargetHost = srv.Target;
                        entry.LastSeen = now;
                        changed = true;
                    }
                }
                else if (rec is DnsTxtRecord txt)
                {
                    if (entry is not null)
                    {
                        entry.ApplyTxt(txt.Attributes);
                        entry.LastSeen = now;
                        changed = true;
                    }
                }
                else if (rec is DnsARecord arec)
                {
                    // A-запись: если её имя совпадает с целевым хостом из SRV — привяжемся.
                    foreach (var e in _entries.Values.Where(e =>
                        !string.IsNullOrEmpty(e.TargetHost) && e.TargetHost.Equals(rec.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // One A record can update several entries that share the same target host.
                        // It replaces any address set earlier, including one taken from a sender.
                        e.Address = arec.Address;
                        e.LastSeen = now;
                        changed = true;
                    }
                }
            }

            // Устройствам без адреса назначаем адрес отправителя пакета.
            foreach (var e in _entries.Values.Where(e =>
                e.Address.Equals(IPAddress.None) &&
                senderEp.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                // Отправитель — LAN-хост, подключим его как кандидата.
                e.Address = senderEp.Address;
                // Only IPv4 senders are used here. Entries that already have an address are left
                // unchanged.
                changed = true;
            }

            // Raised on the listen thread when packets come from the listen loop, so handlers must
            // not block it.
            if (changed) NotifyChanged();
        }

        private void PruneExpired()
        {
            var now = DateTime.UtcNow;
            bool changed = false;
            foreach (var kvp in _entries)
            {
                // Removing items while enumerating is allowed on ConcurrentDictionary. TryRemove
                // only reports a change for entries that were still there.
                if (kvp.Value.Expired || (now - kvp.Value.LastSeen).TotalSeconds > 35)
                {
                    if (_entries.TryRemove(kvp.Key, out _))
                        changed = true;
                }
            }
            if (changed) NotifyChanged();
        }

        private void NotifyChanged()
        {
            // The snapshot applies the same 30-second and address filters as Devices.
            var snapshot = Devices;
            DevicesChanged?.Invoke(snapshot);
        }

        /// <summary>
        /// Calling Dispose twice does no harm, because Stop returns early once IsRunning is false.
        /// </summary>
        public void Dispose() => Stop();
    }
}
