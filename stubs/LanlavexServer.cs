// Stands in for the LANLAVEX server (https://web.lanlavex.ru) on loopback: the SELLELIX sign-in page, the OAuth
// token and revoke endpoints, the sync key sealed to the device key, /me, the versioned sync blob and the games
// catalog, as shared/gaps/data.md §5 describes them. Tests point LanlavexAccount.BaseUrl at BaseUrl.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Sellelix.Stubs;

/// <summary>A LANLAVEX server with one account, served over HTTP on 127.0.0.1.</summary>
public sealed class LanlavexServer : IDisposable
{
    private sealed record Grant(string Challenge, string RedirectUri, byte[] DeviceKey);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, bool> _refresh = new();
    private readonly ConcurrentDictionary<string, DateTime> _access = new();
    private readonly object _syncLock = new();
    private long _version;
    private string? _blob;

    public string BaseUrl { get; }
    /// <summary>The account's 32-byte sync key, sealed to the device key at every sign-in.</summary>
    public byte[] SyncKey { get; } = RandomNumberGenerator.GetBytes(32);
    public string Nickname { get; set; } = "Тестер";
    /// <summary>Seconds an access token lives (the token reply's expiresIn).</summary>
    public int ExpiresIn { get; } = 900;
    /// <summary>The games catalog as served: {name, exes[], pathHints[]} objects.</summary>
    public JsonArray Games { get; set; } = [];
    /// <summary>Refresh tokens the client sent to the revoke endpoint.</summary>
    public ConcurrentQueue<string> Revoked { get; } = new();
    public int Refreshes => _refreshes;
    private int _refreshes;

    public LanlavexServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Ends every access token now, as their lifetime running out would.</summary>
    public void ExpireAccessTokens() => _access.Clear();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(ctx); }
                catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            });
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath;
        JsonNode? body = null;
        if (req.HasEntityBody)
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(await reader.ReadToEndAsync());
        }
        var (status, reply) = (req.HttpMethod, path) switch
        {
            ("GET", "/oauth/sellelix") => Authorize(ctx),
            ("POST", "/api/sellelix/oauth/token") => Token(body!),
            ("POST", "/api/sellelix/oauth/revoke") => Revoke(body!),
            _ when !Authorized(req) => (401, new JsonObject { ["code"] = "invalid_token" }),
            ("GET", "/api/sellelix/me") => (200, new JsonObject { ["user"] = User() }),
            ("GET", "/api/sellelix/sync") => SyncGet(req.QueryString["since"]),
            ("PUT", "/api/sellelix/sync") => SyncPut(body!),
            ("GET", "/api/sellelix/games/catalog") => (200, new JsonObject { ["games"] = Games.DeepClone() }),
            _ => (404, null),
        };
        ctx.Response.StatusCode = status;
        if (reply != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
        }
    }

    /// <summary>The sign-in page of a user who is signed in and allows access: back to the app with a code.</summary>
    private (int, JsonNode?) Authorize(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        string redirect = q["redirect_uri"] ?? "";
        if (q["client_id"] != "sellelix" || q["code_challenge_method"] != "S256" ||
            !Uri.TryCreate(redirect, UriKind.Absolute, out var back) || !back.IsLoopback)
            return (400, new JsonObject { ["code"] = "invalid_request" });
        string code = Token64();
        _codes[code] = new Grant(q["code_challenge"] ?? "", redirect, Convert.FromBase64String(q["device_key"] ?? ""));
        ctx.Response.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"] ?? "")}");
        return (302, null);
    }

    private (int, JsonNode?) Token(JsonNode body)
    {
        string grant = (string?)body["grant_type"] ?? "";
        var reply = new JsonObject();
        if (grant == "authorization_code")
        {
            // A code is good once, for the redirect it was issued to, and only with the verifier
            // whose SHA-256 is the challenge.
            if (!_codes.TryRemove((string?)body["code"] ?? "", out var g) || g.RedirectUri != (string?)body["redirect_uri"] ||
                B64Url(SHA256.HashData(Encoding.ASCII.GetBytes((string?)body["verifier"] ?? ""))) != g.Challenge)
                return (400, new JsonObject { ["code"] = "invalid_grant" });
            reply["sealedKey"] = Seal(g.DeviceKey);
            reply["user"] = User();
        }
        else if (grant == "refresh_token")
        {
            // Refresh tokens rotate: the one used is spent.
            if (!_refresh.TryRemove((string?)body["refresh_token"] ?? "", out _))
                return (400, new JsonObject { ["code"] = "invalid_grant" });
            Interlocked.Increment(ref _refreshes);
        }
        else return (400, new JsonObject { ["code"] = "unsupported_grant_type" });

        string refresh = Token64(), access = Token64();
        _refresh[refresh] = true;
        _access[access] = DateTime.UtcNow.AddSeconds(ExpiresIn);
        reply["refreshToken"] = refresh;
        reply["accessToken"] = access;
        reply["expiresIn"] = ExpiresIn;
        return (200, reply);
    }

    private (int, JsonNode?) Revoke(JsonNode body)
    {
        string token = (string?)body["refresh_token"] ?? "";
        if (_refresh.TryRemove(token, out _))
            Revoked.Enqueue(token);
        return (200, new JsonObject());
    }

    private bool Authorized(HttpListenerRequest req)
    {
        string auth = req.Headers["Authorization"] ?? "";
        return auth.StartsWith("Bearer ") && _access.TryGetValue(auth[7..], out var until) && DateTime.UtcNow < until;
    }

    private JsonObject User() => new()
    {
        ["id"] = "1", ["login"] = "tester", ["nickname"] = Nickname, ["avatarUrl"] = "/avatars/tester.png",
    };

    /// <summary>
    /// Seals the sync key to the device's X25519 key: ephemeral X25519, HKDF-SHA256 (no salt, info
    /// "lanlavex-e2ee-escrow-v1"), AES-256-GCM with a random 12-byte iv, ciphertext ‖ tag.
    /// </summary>
    private JsonObject Seal(byte[] devicePublic)
    {
        var eph = new X25519PrivateKeyParameters(new SecureRandom());
        var agree = new X25519Agreement();
        agree.Init(eph);
        byte[] shared = new byte[32];
        agree.CalculateAgreement(new X25519PublicKeyParameters(devicePublic, 0), shared, 0);
        byte[] k = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, [], Encoding.UTF8.GetBytes("lanlavex-e2ee-escrow-v1"));
        byte[] iv = RandomNumberGenerator.GetBytes(12), ct = new byte[32], tag = new byte[16];
        using (var gcm = new AesGcm(k, 16))
            gcm.Encrypt(iv, SyncKey, ct, tag);
        return new JsonObject
        {
            ["ephemeralPublicKey"] = B64Url(eph.GeneratePublicKey().GetEncoded()),
            ["iv"] = Convert.ToBase64String(iv),
            ["ciphertext"] = Convert.ToBase64String([.. ct, .. tag]),
        };
    }

    private (int, JsonNode?) SyncGet(string? since)
    {
        lock (_syncLock)
            return since != null && long.TryParse(since, out long v) && v == _version
                ? (304, null)
                : (200, new JsonObject { ["version"] = _version, ["blob"] = _blob });
    }

    private (int, JsonNode?) SyncPut(JsonNode body)
    {
        string blob = (string?)body["blob"] ?? "";
        if (Convert.FromBase64String(blob).Length > 5 * 1024 * 1024)
            return (413, null);
        lock (_syncLock)
        {
            // Only a writer that saw the current version may write; others get the current data.
            if ((long?)body["ifVersion"] != _version)
                return (409, new JsonObject { ["version"] = _version, ["blob"] = _blob });
            _blob = blob;
            return (200, new JsonObject { ["version"] = ++_version });
        }
    }

    private static string Token64() => B64Url(RandomNumberGenerator.GetBytes(32));

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose() => _listener.Close();
}
