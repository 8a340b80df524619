/*
 * Keeps the signed-in account session: a refresh token, sync key and user profile stored in an
 * encrypted per-user file, plus an access token and its expiry held in memory. LoginAsync runs a
 * browser PKCE authorization through a loopback listener. It then exchanges the returned code for
 * tokens and unseals the sync key with a one-off device key pair. ApiAsync, DownloadAsync and
 * RefreshUserAsync all go through EnsureAccessAsync, which renews the access token from the
 * refresh token under a lock. Every change to the stored session is written by Save and announced
 * through Changed, and Forget clears it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sellelix.Core;

// Аккаунт SELLELIX: вход через LANLAVEX (OAuth PKCE). Сессия — долгоживущий
// refresh-токен плюс короткий access-токен. Обмен ключей (X25519) даёт
// ключ синхронизации.
public sealed class LanlavexAccount {
    /// <summary>
    /// The single instance; its constructor loads any saved session from disk when the type is
    /// first used.
    /// </summary>
    public static LanlavexAccount Instance { get; } = new();
    /// <summary>
    /// Settable base address that every request path, the authorize URL and the relative-avatar
    /// rewrite are built from, so changing it after sign-in sends refresh and API calls to a
    /// different server.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://web.lanlavex.ru";

    // Один общий долгоживущий HttpClient для всех запросов аккаунта.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; data protected with one value cannot be
    /// unprotected with another, so changing it makes Load discard existing sessions.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELLELIX.account.v1");

    /// <summary>
    /// Shape serialized into the protected file; properties absent from an older file deserialize
    /// to these defaults.
    /// </summary>
    private sealed class Stored {
        public string RefreshToken { get; set; } = "";
        public string SyncKey { get; set; } = "";
        public LanlavexUser User { get; set; } = new();
    }

    /// <summary>
    /// Result of one account call: status, parsed body (null when the body was empty or not JSON)
    /// and the body's code field; the caller owns it and disposes it to release the JsonDocument.
    /// </summary>
    public sealed class ApiResult: IDisposable {
        public HttpStatusCode Status { get; init; }
        /// <summary>
        /// Any 2xx counts, so a 204 with an empty body is Ok with a null Doc.
        /// </summary>
        public bool Ok => (int)Status is >= 200 and < 300;
        public JsonDocument? Doc { get; init; }
        /// <summary>
        /// Empty unless the body is a JSON object with a code property; ApiAsync checks it for the
        /// revoked case.
        /// </summary>
        public string Code { get; init; } = "";
        public void Dispose() => Doc?.Dispose();
    }

    private static string FilePath => Path.Combine(AppPaths.Root, "account.dat");

    /// <summary>
    /// Persisted session, null when signed out; the refresh path and RefreshUserAsync change it in
    /// place.
    /// </summary>
    private Stored? _data;
    /// <summary>
    /// Kept only in memory, so after a restart the first authenticated call always refreshes.
    /// </summary>
    private string _access = "";
    /// <summary>
    /// UTC moment after which the access token is treated as stale; MinValue means stale from the
    /// start.
    /// </summary>
    private DateTime _accessUntil = DateTime.MinValue;
    /// <summary>
    /// One holder at a time; only EnsureAccessAsync takes it.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    /// <summary>
    /// A loaded file with an empty refresh token counts as signed out.
    /// </summary>
    public bool SignedIn => _data is { RefreshToken.Length: > 0 };
    public LanlavexUser? User => _data?.User;
    public string SyncKey => _data?.SyncKey ?? "";
    public event EventHandler? Changed;

    private LanlavexAccount() => Load();

    /// <summary>
    /// Decrypts the session file for the current Windows user; any failure (unreadable file, wrong
    /// key, bad JSON) leaves the account signed out instead of throwing.
    /// </summary>
    private void Load() {
        try {
            if (!File.Exists(FilePath))
                return;
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                DataProtectionScope.CurrentUser);
            _data = JsonSerializer.Deserialize<Stored>(clear);
        }
        catch { _data = null; }
    }

    /// <summary>
    /// Writes the session, or deletes the file when there is none; errors are swallowed, so a
    /// failed write leaves the session in use in memory but not on disk.
    /// </summary>
    private void Save() {
        try {
            if (_data == null) {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
                return;
            }
            AppPaths.Ensure();
            byte[] clear = JsonSerializer.SerializeToUtf8Bytes(_data);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { }
    }

    /// <summary>
    /// Clears the session in memory and on disk and notifies listeners without contacting the
    /// server; SignOutAsync adds the server-side revoke.
    /// </summary>
    public void Forget() {
        _data = null;
        _access = "";
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // -------------------------------------------------------------- вход

    // Вход открывает страницу LANLAVEX, ждёт возврат с кодом и меняет его на
    // refresh-токен. Возвращает null при успехе, иначе — причина по-человечески.
    public async Task<string?> LoginAsync(Action<string> openPage, Action closePage, CancellationToken ct = default) {
        // PKCE verifier of 48 random bytes, which encode to 64 base64url characters; the challenge
        // is the base64url SHA-256 of its ASCII bytes.
        string verifier = LanlavexCrypto.ToB64Url(RandomNumberGenerator.GetBytes(48));
        string challenge = LanlavexCrypto.ToB64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // Random state ties the callback to this attempt; a callback carrying any other value is
        // rejected below.
        string state = LanlavexCrypto.ToB64Url(RandomNumberGenerator.GetBytes(24));
        // Fresh key pair per login: the public half goes into the authorize URL so the server can
        // seal the sync key to it, and the private half is wiped after use.
        var (devicePriv, devicePub) = LanlavexCrypto.NewKeyPair();

        // FreePort releases its socket before the listener binds, so a start failure, including
        // the port having been taken meanwhile, returns a readable message.
        int port = FreePort();
        string redirect = $"http://127.0.0.1:{port}/callback";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try { listener.Start(); }
        catch (Exception ex) { return "Не удалось подготовить вход: " + ex.Message; }

        // The device name is cut to at most 64 characters before being escaped into the URL.
        string machine = Environment.MachineName;
        if (machine.Length > 64)
            machine = machine[..64];
        string authorizeUrl = $"{BaseUrl}/oauth/sellelix" +
            $"?client_id=sellelix" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
            $"&code_challenge={challenge}" +
            $"&code_challenge_method=S256" +
            $"&state={state}" +
            $"&device_key={Uri.EscapeDataString(Convert.ToBase64String(devicePub))}" +
            $"&device_name={Uri.EscapeDataString(machine)}";
        // The page is opened only after the listener is running, so an immediate redirect finds it
        // listening.
        openPage(authorizeUrl);

        string? code = null;
        string? error = null;
        try {
            // The linked source fires on caller cancellation or after five minutes; the
            // registration stops the listener, which makes the pending GetContextAsync throw.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            using var stopOnCancel = timeout.Token.Register(() => { try { listener.Stop(); } catch { } });
            while (code == null && error == null) {
                HttpListenerContext ctx;
                // A throw here is reported as cancellation if the caller's token fired, otherwise
                // as the timeout.
                try { ctx = await listener.GetContextAsync(); }
                catch { return ct.IsCancellationRequested ? "Вход отменён." : "Время ожидания входа истекло."; }
                // Requests to any other path get 404 and the loop keeps waiting.
                if (ctx.Request.Url?.AbsolutePath != "/callback") {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    continue;
                }
                var q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query);
                // State is checked before error or code, so a callback with a foreign state never
                // supplies the code.
                if (q["state"] != state)
                    error = "Ответ не прошёл проверку (state). Попробуйте ещё раз.";
                else if (!string.IsNullOrEmpty(q["error"]))
                    error = q["error"] == "access_denied" ? "Вход отменён." : "LANLAVEX вернул ошибку: " + q["error"];
                else
                    code = q["code"];
                // A callback with neither error nor code also ends the loop, so exactly one
                // callback is processed.
                if (code == null && error == null)
                    error = "LANLAVEX не вернул код входа.";

                // The browser tab gets a short result page; the message is HTML-encoded because it
                // can contain the server's error value.
                string page = "<!doctype html><meta charset=utf-8><title>SELLELIX</title>" +
                    "<body style=\"font-family:Segoe UI,sans-serif;background:#11110D;color:#F5F0DF;text-align:center;padding-top:20vh\">" +
                    (error == null
                        ? "<h2>Готово</h2><p>Можно закрыть вкладку и вернуться в SELLELIX.</p>"
                        : "<h2>Не получилось</h2><p>" + WebUtility.HtmlEncode(error) + "</p>") +
                    "</body>";
                byte[] body = Encoding.UTF8.GetBytes(page);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }
        finally {
            // Stops the listener and closes the page however the loop ended, including the early
            // return on timeout.
            try { listener.Stop(); } catch { }
            closePage();
        }
        if (error != null)
            return error;

        ApiResult tok;
        try {
            // The code goes back with the verifier and the same redirect URI used in the authorize
            // request, so the server can match it to the challenge.
            tok = await PostAsync("/api/sellelix/oauth/token", new {
                grant_type = "authorization_code",
                code,
                verifier,
                redirect_uri = redirect,
            }, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            return "LANLAVEX недоступен. Проверьте подключение и попробуйте ещё раз.";
        }
        // The discard disposes the result on every return below.
        using var _ = tok;
        if (tok.Doc == null || !tok.Ok)
            return "LANLAVEX не принял код входа (" + (int)tok.Status + ").";
        var root = tok.Doc.RootElement;

        // GetProperty throws if refreshToken, sealedKey, its fields or user is missing, and that
        // exception reaches the caller rather than becoming a message.
        string refresh = root.GetProperty("refreshToken").GetString() ?? "";
        var seal = root.GetProperty("sealedKey");
        string? syncKey = LanlavexCrypto.Unseal(devicePriv,
            seal.GetProperty("ephemeralPublicKey").GetString() ?? "",
            seal.GetProperty("iv").GetString() ?? "",
            seal.GetProperty("ciphertext").GetString() ?? "");
        // The private key is cleared right after unsealing and is never stored.
        Array.Clear(devicePriv);
        if (syncKey == null)
            return "Не удалось получить ключ синхронизации.";

        // The session is committed only after the sync key is recovered, so a failed unseal leaves
        // any previous session untouched.
        _data = new Stored { RefreshToken = refresh, SyncKey = syncKey, User = ReadUser(root.GetProperty("user")) };
        SetAccess(root);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>
    /// Missing or non-string fields become empty strings, so a sparse user object does not throw.
    /// </summary>
    private static LanlavexUser ReadUser(JsonElement u) {
        string S(string n) => u.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
        string avatar = S("avatarUrl");
        // A relative avatar path is made absolute against BaseUrl so DownloadAsync can recognise
        // it as a LANLAVEX address.
        if (avatar.StartsWith('/'))
            avatar = BaseUrl + avatar;
        return new LanlavexUser { Id = S("id"), Login = S("login"), Nickname = S("nickname"), AvatarUrl = avatar };
    }

    private void SetAccess(JsonElement root) {
        _access = root.GetProperty("accessToken").GetString() ?? "";
        // expiresIn defaults to 900 seconds; 30 are subtracted with a floor of 30, so 900 gives
        // 870, while 20 and 45 both give 30.
        int seconds = root.TryGetProperty("expiresIn", out var e) && e.TryGetInt32(out int v) ? v : 900;
        _accessUntil = DateTime.UtcNow.AddSeconds(Math.Max(30, seconds - 30)); // запас до протухания
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port, which is read back and released
    /// for HttpListener to take.
    /// </summary>
    private static int FreePort() {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // -------------------------------------------------------------- токены

    // Один HTTP-вызов с JSON-телом. Тело ответа — обязательно Dispose у результата.
    private static async Task<ApiResult> PostAsync(string path, object body, string? bearer) {
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // Every call in this class passes null, because the token and revoke endpoints carry their
        // credential in the body.
        if (bearer != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // Network failures and the client timeout are thrown to the caller rather than turned into
        // a result.
        using var res = await Http.SendAsync(req);
        return await ReadAsync(res);
    }

    /// <summary>
    /// Reads the whole body as text and parses only a non-empty one; invalid JSON leaves Doc null
    /// while keeping the status.
    /// </summary>
    private static async Task<ApiResult> ReadAsync(HttpResponseMessage r) {
        JsonDocument? doc = null;
        string text = await r.Content.ReadAsStringAsync();
        try {
            if (text.Length > 0)
                doc = JsonDocument.Parse(text);
        }
        catch { }
        // The code is read only from an object root, so {"code":"revoked"} gives revoked while an
        // array body gives an empty code.
        string code = doc is { RootElement.ValueKind: JsonValueKind.Object } &&
            doc.RootElement.TryGetProperty("code", out var c)
                ? c.GetString() ?? ""
                : "";
        return new ApiResult { Status = r.StatusCode, Doc = doc, Code = code };
    }

    // Свежий access-токен; при необходимости сам обновляет его по сохранённому
    // refresh. Ответы 400/401 на обновлении означают, что вход утерян — выходим.
    // Один поток за раз: иначе два параллельных обновления израсходуют один refresh.
    private async Task<bool> EnsureAccessAsync(bool force) {
        // The unlocked check lets most calls return at once; force skips it so ApiAsync can demand
        // a new token after a 401.
        if (!SignedIn)
            return false;
        if (!force && _access.Length > 0 && DateTime.UtcNow < _accessUntil)
            return true;
        await _tokenLock.WaitAsync();
        try {
            // Checked again because another caller's refresh, failing with 400 or 401, may have
            // run Forget while this one waited.
            if (!SignedIn)
                return false;
            if (!force && _access.Length > 0 && DateTime.UtcNow < _accessUntil)
                return true; // другой поток только что обновил
            using var r = await PostAsync("/api/sellelix/oauth/token", new {
                grant_type = "refresh_token",
                refresh_token = _data!.RefreshToken,
            }, null);
            if (r is { Ok: true, Doc: not null }) {
                // The response may rotate the refresh token; a JSON null keeps the old one, but a
                // missing property throws out of this method, with the lock still released.
                _data!.RefreshToken = r.Doc.RootElement.GetProperty("refreshToken").GetString()
                    ?? _data.RefreshToken;
                if (r.Doc.RootElement.TryGetProperty("user", out var u))
                    _data.User = ReadUser(u);
                SetAccess(r.Doc.RootElement);
                Save();
                return true;
            }
            // Only 400 and 401 end the session; other statuses such as 500 keep it and report
            // failure, so a later call can try again.
            if (r.Status == HttpStatusCode.BadRequest || r.Status == HttpStatusCode.Unauthorized)
                Forget();
            return false;
        }
        finally {
            _tokenLock.Release();
        }
    }

    // Вызов аккаунта с одним автоматическим переобновлением токена при 401.
    public async Task<ApiResult?> ApiAsync(HttpMethod method, string path, object? body = null) {
        // At most two passes: the first uses the cached token, the second forces a refresh after a
        // 401.
        for (int attempt = 0; attempt < 2; attempt++) {
            if (!await EnsureAccessAsync(attempt > 0))
                return null;
            using var req = new HttpRequestMessage(method, BaseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _access);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            var result = await ReadAsync(res);
            // Any status other than 401, errors included, goes to the caller, who disposes it.
            if (result.Status != HttpStatusCode.Unauthorized)
                return result;
            result.Dispose();
            // A revoked code clears the session instead of retrying; Code is a plain string and
            // stays readable after Dispose. Two 401s in a row end with null.
            if (result.Code == "revoked") { Forget(); return null; }
        }
        return null;
    }

    // Свежие ник/аватар с сервера.
    public async Task RefreshUserAsync() {
        // A null from ApiAsync counts as nothing to update.
        using var r = await ApiAsync(HttpMethod.Get, "/api/sellelix/me");
        if (r is not { Ok: true, Doc: not null } || _data == null)
            return;
        if (!r.Doc.RootElement.TryGetProperty("user", out var u))
            return;
        var fresh = ReadUser(u);
        var old = _data.User;
        // Only login, nickname and avatar are compared, and save and notify happen only when one
        // of them differs.
        if (fresh.AvatarUrl == old.AvatarUrl && fresh.Nickname == old.Nickname && fresh.Login == old.Login)
            return;
        _data.User = fresh;
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Аватар: адрес LANLAVEX может требовать входа — тогда запрос повторяется с токеном.
    public async Task<byte[]?> DownloadAsync(string url) {
        // The first request carries no credentials; only a failed request to an address under
        // BaseUrl is retried with the access token.
        try {
            using var r = await Http.GetAsync(url);
            if (r.IsSuccessStatusCode)
                return await r.Content.ReadAsByteArrayAsync();
            if (url.StartsWith(BaseUrl + "/", StringComparison.OrdinalIgnoreCase) && await EnsureAccessAsync(false)) {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _access);
                using var rr = await Http.SendAsync(req);
                return rr.IsSuccessStatusCode ? await rr.Content.ReadAsByteArrayAsync() : null;
            }
        }
        catch { }
        // Any exception, including network errors and a failed token refresh, ends in null.
        return null;
    }

    // Выйти: отзыв на сервере (если получится) и очистка локального входа.
    public async Task SignOutAsync() {
        // The token is read before Forget clears it; a failed revoke is ignored and the local
        // session is removed regardless.
        string? refresh = _data?.RefreshToken;
        if (!string.IsNullOrEmpty(refresh)) {
            try {
                using var _ = await PostAsync("/api/sellelix/oauth/revoke", new { refresh_token = refresh }, null);
            }
            catch { }
        }
        Forget();
    }
}
