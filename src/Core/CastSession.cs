/*
 * Keeps one connection to a Cast receiver and speaks its JSON control protocol over a CastChannel.
 * ConnectAsync opens the channel, sends CONNECT to receiver-0, starts a heartbeat loop and asks
 * for status. Each request carries an increasing requestId and waits in a locked dictionary until
 * OnMessageReceived finds a reply with the same id. RECEIVER_STATUS and MEDIA_STATUS messages also
 * update the app, session, transport, volume and media session state. LaunchAppAsync has to run
 * after ConnectAsync and before LoadMediaAsync or SendWebrtcMessageAsync, because those need the
 * transport id that a parsed status sets. A lost channel fails every pending request and cancels
 * the heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Sellelix.Core
{
    /// <summary>
    /// Owns its CastChannel from construction until DisposeAsync: the constructor subscribes to the
    /// channel's events and DisposeAsync disposes it last.
    /// </summary>
    public sealed class CastSession : IAsyncDisposable
    {
        /// <summary>
        /// Namespaces that route each JSON message. OnMessageReceived handles heartbeat messages
        /// itself, raises WebrtcMessageReceived for webrtc messages, and reads status and requestId
        /// from all the others.
        /// </summary>
        public const string NsConnection = "urn:x-cast:com.google.cast.tp.connection";
        public const string NsHeartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
        public const string NsReceiver = "urn:x-cast:com.google.cast.receiver";
        public const string NsMedia = "urn:x-cast:com.google.cast.media";
        public const string NsWebrtc = "urn:x-cast:com.google.cast.webrtc";

        /// <summary>
        /// Application ids handed to LaunchAppAsync, which compares them as plain strings with the
        /// appId fields of receiver status.
        /// </summary>
        public const string AppIdMirroring = "0F5096E8";
        public const string AppIdAudioMirroring = "674A0243";
        public const string AppIdDefaultMedia = "CC1AD845";

        public CastDevice Device { get; }
        public bool IsConnected => _channel.IsConnected;

        public string? CurrentAppId { get; private set; }
        public string? SessionId { get; private set; }
        public string? TransportId { get; private set; }

        /// <summary>
        /// Starts at full volume until the first parsed RECEIVER_STATUS that has a volume object
        /// replaces it.
        /// </summary>
        public double CurrentVolume { get; private set; } = 1.0;
        public bool IsMuted { get; private set; }
        /// <summary>
        /// Set from a LOAD reply or from any MEDIA_STATUS whose first status entry has a
        /// mediaSessionId. Only StopAppAsync clears it.
        /// </summary>
        public int? CurrentMediaSessionId { get; private set; }

        public event Action<string>? StatusChanged;
        public event Action<double, bool>? VolumeChanged;
        public event Action<string?>? Disconnected;
        public event Action<JsonObject>? WebrtcMessageReceived;

        private readonly CastChannel _channel = new();
        /// <summary>
        /// Source id put on every outgoing message: "sender-" plus the first 8 hex digits of a new
        /// GUID, for example sender-3f2a9c1b.
        /// </summary>
        private readonly string _senderId = "sender-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Interlocked.Increment runs before the id is used, so the first request gets id 2.
        /// </summary>
        private int _requestId = 1;

        private CancellationTokenSource? _heartbeatCts;
        private Task? _heartbeatTask;
        /// <summary>
        /// Time of the last PONG. HeartbeatLoopAsync closes the channel once this is more than 18
        /// seconds old. ConnectAsync resets it so that a stale value cannot trip the check straight
        /// away.
        /// </summary>
        private DateTime _lastPong = DateTime.UtcNow;

        /// <summary>
        /// Requests still waiting for a reply, keyed by requestId. Every access holds _reqLock,
        /// because replies, cancellations, timeouts and disconnects all remove entries from
        /// separate code paths.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _pendingRequests = new();
        private readonly object _reqLock = new();

        public CastSession(CastDevice device)
        {
            Device = device;
            // Subscribing in the constructor, before ConnectAsync, means replies and disconnects
            // are handled from the first message on.
            _channel.MessageReceived += OnMessageReceived;
            _channel.Disconnected += OnChannelDisconnected;
        }

        public async Task ConnectAsync(int timeoutMs = 8000, CancellationToken ct = default)
        {
            await _channel.ConnectAsync(Device.Address, Device.Port, timeoutMs, ct).ConfigureAwait(false);

            // Opens the virtual connection to receiver-0 before any heartbeat or request is sent
            // to it.
            await SendJsonAsync("receiver-0", NsConnection, new { type = "CONNECT" }, ct).ConfigureAwait(false);
            _lastPong = DateTime.UtcNow;
            _heartbeatCts = new CancellationTokenSource();
            // The loop runs on the thread pool. It is stopped through _heartbeatCts, which
            // OnChannelDisconnected and DisposeAsync both cancel.
            _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(_heartbeatCts.Token));

            // Get initial receiver status
            _ = RequestAsync("receiver-0", NsReceiver, new { type = "GET_STATUS" }, ct);
        }

        public async Task<string> LaunchAppAsync(string appId, CancellationToken ct = default)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Сессия не подключена.");

            StatusChanged?.Invoke($"Запуск приложения {appId} на {Device.DisplayName}…");
            // OnMessageReceived parses a RECEIVER_STATUS before it completes the matching request.
            // So when the LAUNCH reply is a status, CurrentAppId and TransportId may already be
            // set by the time this await returns.
            JsonObject reply = await RequestAsync("receiver-0", NsReceiver, new { type = "LAUNCH", appId = appId }, ct).ConfigureAwait(false);

            JsonNode? status = reply["status"];
            JsonArray? apps = status?["applications"]?.AsArray();
            JsonNode? app = apps?.FirstOrDefault(a => a?["appId"]?.ToString() == appId);

            // If the reply does not list the app yet, the loop below waits up to 20 × 250 ms = 5 s
            // for a later RECEIVER_STATUS to set CurrentAppId to appId with a transport id.
            if (app == null)
            {
                // Poll for up to 5 seconds for the app to appear
                for (int i = 0; i < 20 && app == null; i++)
                {
                    await Task.Delay(250, ct).ConfigureAwait(false);
                    if (CurrentAppId == appId && TransportId != null)
                    {
                        break;
                    }
                }
            }

            // The transport must belong to the requested app. One left over from another app's
            // earlier status means the launch failed.
            if (CurrentAppId != appId || TransportId == null)
                throw new InvalidOperationException($"Приложение {appId} не запустилось или устройство отклонило запуск.");

            // Connecting to the transport is required so media control messages are routed correctly
            await SendJsonAsync(TransportId, NsConnection, new { type = "CONNECT" }, ct).ConfigureAwait(false);

            CurrentAppId = appId;
            StatusChanged?.Invoke($"Приложение запущено: {appId}");
            // The caller uses this transport id as the destination for media or webrtc messages.
            return TransportId;
        }

        /// <summary>
        /// Does nothing without a connection or a session id. Errors from CLOSE or STOP are
        /// swallowed, and the finally block clears the app, session, transport and media ids
        /// regardless, so local state always ends in the stopped state.
        /// </summary>
        public async Task StopAppAsync(CancellationToken ct = default)
        {
            if (!IsConnected || SessionId == null) return;
            try
            {
                if (TransportId != null)
                {
                    await SendJsonAsync(TransportId, NsConnection, new { type = "CLOSE" }, ct).ConfigureAwait(false);
                }
                await RequestAsync("receiver-0", NsReceiver, new { type = "STOP", sessionId = SessionId }, ct).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                CurrentAppId = null;
                SessionId = null;
                TransportId = null;
                CurrentMediaSessionId = null;
                StatusChanged?.Invoke("Трансляция остановлена.");
            }
        }

        /// <summary>
        /// Clamps level to the range 0..1, so 1.4 becomes 1.0 and -0.2 becomes 0.0. The muted field
        /// is added only when a value is given; with null it is left out of the message.
        /// </summary>
        public async Task SetVolumeAsync(double level, bool? muted = null, CancellationToken ct = default)
        {
            if (!IsConnected) return;
            level = Math.Clamp(level, 0.0, 1.0);
            var extra = new JsonObject { ["level"] = level };
            if (muted != null)
            {
                extra["muted"] = muted.Value;
            }
            // CurrentVolume is not changed here. It changes only when a RECEIVER_STATUS is parsed.
            await RequestAsync("receiver-0", NsReceiver, new { type = "SET_VOLUME", volume = extra }, ct).ConfigureAwait(false);
        }

        public async Task LoadMediaAsync(string contentUrl, string contentType, string title, string streamType = "LIVE", CancellationToken ct = default)
        {
            if (TransportId == null)
                throw new InvalidOperationException("Трансляция не запущена.");

            // Sends metadataType 0, and a null streamType falls back to LIVE, the same as the
            // default.
            var payload = new JsonObject
            {
                ["contentId"] = contentUrl,
                ["contentType"] = contentType,
                ["streamType"] = streamType ?? "LIVE",
                ["metadata"] = new JsonObject
                {
                    ["metadataType"] = 0,
                    ["title"] = title
                }
            };

            JsonObject reply = await RequestAsync(TransportId, NsMedia, new
            {
                type = "LOAD",
                media = payload,
                autoplay = true,
                currentTime = 0
            }, ct).ConfigureAwait(false);

            // Reads status[0].mediaSessionId. If the reply lacks it, the previous
            // CurrentMediaSessionId stays.
            int? mediaSessionId = reply["status"]?[0]?["mediaSessionId"]?.GetValue<int>();
            if (mediaSessionId.HasValue)
            {
                CurrentMediaSessionId = mediaSessionId.Value;
            }
        }

        /// <summary>
        /// Sends without a requestId and does not wait. Answers arrive through
        /// WebrtcMessageReceived.
        /// </summary>
        public async Task SendWebrtcMessageAsync(JsonObject message, CancellationToken ct = default)
        {
            if (TransportId == null)
                throw new InvalidOperationException("Приложение зеркалирования не запущено.");
            await SendJsonAsync(TransportId, NsWebrtc, message, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Serializes the payload to a JSON object, stamps the next requestId, registers a
        /// TaskCompletionSource, sends, then waits for the matching reply, for cancellation, or for
        /// a 10 second timeout. A payload that serializes to null becomes an empty object.
        /// </summary>
        public async Task<JsonObject> RequestAsync(string destinationId, string ns, object payload, CancellationToken ct = default)
        {
            int id = Interlocked.Increment(ref _requestId);
            JsonObject payloadObj = System.Text.Json.JsonSerializer.SerializeToNode(payload)?.AsObject() ?? new JsonObject();
            payloadObj["requestId"] = id;

            // RunContinuationsAsynchronously keeps the awaiting caller from running inline on the
            // thread that calls TrySetResult in OnMessageReceived.
            var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_reqLock)
            {
                _pendingRequests[id] = tcs;
            }

            // On cancellation the entry is dropped and the task cancelled. The using disposes this
            // registration when the method returns.
            using var registration = ct.Register(() =>
            {
                lock (_reqLock)
                {
                    _pendingRequests.Remove(id);
                }
                tcs.TrySetCanceled(ct);
            });

            // A request that could not be sent leaves no pending entry behind.
            try { await SendJsonAsync(destinationId, ns, payloadObj, ct).ConfigureAwait(false); }
            catch { lock (_reqLock) { _pendingRequests.Remove(id); } throw; }

            // Serves as the 10000 ms reply timeout. It shares ct, so a cancellation ends it early.
            var sendTask = Task.Delay(10000, ct);
            var completedTask = await Task.WhenAny(tcs.Task, sendTask).ConfigureAwait(false);
            if (completedTask == sendTask)
            {
                lock (_reqLock)
                {
                    _pendingRequests.Remove(id);
                }
                // The delay also ends when the caller cancels; that is a cancellation, not a timeout.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException($"Таймаут запроса к {destinationId} ({ns})");
            }

            // tcs may hold a reply, a cancellation, or the IOException set by
            // OnChannelDisconnected. Awaiting it rethrows the last two.
            return await tcs.Task.ConfigureAwait(false);
        }

        public async Task SendJsonAsync(string destinationId, string ns, object payload, CancellationToken ct = default)
        {
            // A string payload is sent as-is, as JSON that is already serialized; anything else is
            // serialized with default options.
            string json = payload is string s ? s : System.Text.Json.JsonSerializer.Serialize(payload);
            var msg = CastMessage.CreateString(_senderId, destinationId, ns, json);
            await _channel.SendMessageAsync(msg, ct).ConfigureAwait(false);
        }

        private void OnMessageReceived(CastMessage msg)
        {
            // Binary payloads and empty payloads are ignored.
            if (msg.PayloadType != CastMessage.PayloadTypeString || string.IsNullOrEmpty(msg.PayloadUtf8)) return;

            try
            {
                JsonObject? node = JsonNode.Parse(msg.PayloadUtf8!)?.AsObject();
                if (node == null) return;

                string? type = node["type"]?.ToString();

                // Heartbeat messages return early and never reach request matching. A PING is
                // answered with a PONG to its sender without awaiting, and a PONG refreshes
                // _lastPong.
                if (msg.Namespace == NsHeartbeat)
                {
                    if (type == "PING")
                    {
                        _ = SendJsonAsync(msg.SourceId, NsHeartbeat, new { type = "PONG" });
                    }
                    else if (type == "PONG")
                    {
                        _lastPong = DateTime.UtcNow;
                    }
                    return;
                }

                // After the event is raised, webrtc messages still go through the status and
                // requestId handling below.
                if (msg.Namespace == NsWebrtc)
                {
                    WebrtcMessageReceived?.Invoke(node);
                }

                if (type == "RECEIVER_STATUS")
                {
                    ParseReceiverStatus(node);
                }
                else if (type == "MEDIA_STATUS")
                {
                    int? mediaSessionId = node["status"]?[0]?["mediaSessionId"]?.GetValue<int>();
                    if (mediaSessionId.HasValue)
                    {
                        CurrentMediaSessionId = mediaSessionId.Value;
                    }
                }

                // A requestId with no pending entry, for example after a timeout or cancellation,
                // finds nothing and the message is dropped.
                int? reqId = node["requestId"]?.GetValue<int>();
                if (reqId.HasValue)
                {
                    TaskCompletionSource<JsonObject>? tcs;
                    lock (_reqLock)
                    {
                        _pendingRequests.Remove(reqId.Value, out tcs);
                    }
                    tcs?.TrySetResult(node);
                }
            }
            catch (Exception ex)
            {
                // Parse failures, such as a non-object payload or a non-integer requestId, are
                // logged and the message is dropped. A request waiting on that message then runs
                // until its timeout.
                Diag.Log($"[CastSession] Ошибка парсинга сообщения {msg.Namespace}: {ex.Message}");
            }
        }

        private void ParseReceiverStatus(JsonObject node)
        {
            JsonObject? status = node["status"]?.AsObject();
            if (status == null) return;

            // Volume
            if (status["volume"] is JsonObject volObj)
            {
                // A missing level or muted field keeps the old value, but VolumeChanged still
                // fires with the current pair.
                double? level = volObj["level"]?.GetValue<double>();
                if (level.HasValue) CurrentVolume = level.Value;
                bool? muted = volObj["muted"]?.GetValue<bool>();
                if (muted.HasValue) IsMuted = muted.Value;
                VolumeChanged?.Invoke(CurrentVolume, IsMuted);
            }

            // Application info
            if (status["applications"] is JsonArray apps)
            {
                // The first application that is not the idle screen is taken as the active one.
                // When only the idle screen runs, the stored app, session and transport ids are
                // cleared, since the app they belonged to has stopped.
                JsonNode? app = apps.FirstOrDefault(a => a?["isIdleScreen"]?.GetValue<bool>() != true);
                if (app != null)
                {
                    // Fields missing from the app entry become null. An app without transportId,
                    // for example, clears TransportId.
                    CurrentAppId = app["appId"]?.ToString();
                    SessionId = app["sessionId"]?.ToString();
                    TransportId = app["transportId"]?.ToString();

                    string? statusText = app["statusText"]?.ToString();
                    if (!string.IsNullOrEmpty(statusText))
                    {
                        StatusChanged?.Invoke(statusText);
                    }
                }
                else
                {
                    CurrentAppId = null;
                    SessionId = null;
                    TransportId = null;
                }
            }
        }

        /// <summary>
        /// Every 5 seconds: stop if the channel is down, close it if no PONG has come within 18
        /// seconds, otherwise send a PING. Any error ends the loop, and it is not restarted.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                    if (!IsConnected) break;

                    if ((DateTime.UtcNow - _lastPong).TotalSeconds > 18)
                    {
                        Diag.Log("[CastSession] Устройство не отвечает на PING (таймаут). Закрываем сессию.");
                        // After closing, the loop raises Disconnected itself with a timeout
                        // reason.
                        _channel.Close();
                        Disconnected?.Invoke("Устройство перестало отвечать на запросы.");
                        break;
                    }

                    await SendJsonAsync("receiver-0", NsHeartbeat, new { type = "PING" }, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Diag.Log("[CastSession] Ошибка в цикле Heartbeat: " + ex.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Cancels the heartbeat and fails every pending request with an IOException, so no
        /// RequestAsync caller waits for its timeout. It then passes on the channel's error
        /// message, or null when there is none.
        /// </summary>
        private void OnChannelDisconnected(Exception? ex)
        {
            try { _heartbeatCts?.Cancel(); } catch { }

            lock (_reqLock)
            {
                foreach (TaskCompletionSource<JsonObject> pending in _pendingRequests.Values)
                {
                    pending.TrySetException(new System.IO.IOException("Соединение с устройством потеряно."));
                }
                _pendingRequests.Clear();
            }

            Disconnected?.Invoke(ex?.Message);
        }

        /// <summary>
        /// Stops the running app while the channel is still open, then cancels and awaits the
        /// heartbeat, and disposes the channel last. Errors in the first two steps are ignored.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await StopAppAsync().ConfigureAwait(false);
            }
            catch { }

            try
            {
                _heartbeatCts?.Cancel();
            }
            catch { }

            if (_heartbeatTask != null)
            {
                try { await _heartbeatTask.ConfigureAwait(false); } catch { }
            }

            await _channel.DisposeAsync().ConfigureAwait(false);
        }
    }
}
