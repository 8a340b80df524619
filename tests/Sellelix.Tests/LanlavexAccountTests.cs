/*
 * Exercises the LanlavexAccount singleton against a local LanlavexServer: sign-in, access-token
 * refresh, sign-out with revocation, avatar downloads from another host, and the games catalog
 * download. LanlavexFixture starts one server for each test class and points
 * LanlavexAccount.BaseUrl at it. Every test signs in through the fixture itself before doing
 * anything else. TempAppRoot gives each test its own AppPaths.Root, so the catalog file is written
 * to a throwaway folder. When the fixture is disposed, it signs the account out before stopping
 * the server.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Sellelix.Core;
using Sellelix.Stubs;
using Xunit;

namespace Sellelix.Tests;

/// <summary>
/// The LANLAVEX stand-in for one test class, with LanlavexAccount.BaseUrl pointed at it. LanlavexAccount.Instance
/// is one per process and GameCatalog reads it, so the classes using this run in the "AppPaths" collection and
/// the account is signed out again when they end.
/// </summary>
public sealed class LanlavexFixture : IDisposable
{
    /// <summary>
    /// The client is static, so every fixture instance shares it; it only issues GETs to the
    /// sign-in URLs that LoginAsync hands it.
    /// </summary>
    private static readonly HttpClient Browser = new();
    public LanlavexServer Server { get; } = new();

    /// <summary>
    /// BaseUrl is set in the constructor, so it already points at this server before any test in
    /// the class runs.
    /// </summary>
    public LanlavexFixture() => LanlavexAccount.BaseUrl = Server.BaseUrl;

    /// <summary>Signs in as the app does; the "tab" is a GET that follows the sign-in page's redirect.</summary>
    public Task<string?> SignInAsync() =>
        LanlavexAccount.Instance.LoginAsync(url => _ = Browser.GetAsync(url), () => { }, CancellationToken.None);

    /// <summary>
    /// Forget runs before the server is disposed, so the process-wide account carries no session
    /// into the next class that uses it.
    /// </summary>
    public void Dispose()
    {
        LanlavexAccount.Instance.Forget();
        Server.Dispose();
    }
}

[Collection("AppPaths")]
public sealed class LanlavexAccountTests(LanlavexFixture f) : TempAppRoot, IClassFixture<LanlavexFixture>
{
    private static LanlavexAccount Account => LanlavexAccount.Instance;

    [Fact]
    public async Task SignIn_EndsWithTheSyncKeyTheServerSealed()
    {
        // A null result from LoginAsync means success; a failure comes back as a reason string, as
        // in SlipTests.
        Assert.Null(await f.SignInAsync());

        Assert.True(Account.SignedIn);
        // Sign-in must end with exactly the key the server sealed for this device, in its
        // base64url form.
        Assert.Equal(LanlavexCrypto.ToB64Url(f.Server.SyncKey), Account.SyncKey);
        Assert.Equal("tester", Account.User!.Login);
        Assert.Equal(f.Server.BaseUrl + "/avatars/tester.png", Account.User.AvatarUrl);
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRefreshedOnceAndTheProfileComesDown()
    {
        Assert.Null(await f.SignInAsync());
        // The count is read first so the later assertion counts only the refresh caused here,
        // whatever earlier tests did.
        int refreshes = f.Server.Refreshes;
        f.Server.ExpireAccessTokens();
        // A new nickname shows that the profile really came down again after the refresh.
        f.Server.Nickname = "Новый ник";
        int changed = 0;
        EventHandler count = (_, _) => changed++;
        Account.Changed += count;
        // The handler is removed and the nickname restored in finally, because the account and the
        // server outlive this test.
        try { await Account.RefreshUserAsync(); }
        finally { Account.Changed -= count; f.Server.Nickname = "Тестер"; }

        Assert.Equal(refreshes + 1, f.Server.Refreshes);
        // The whole refresh-and-fetch must raise Changed exactly once.
        Assert.Equal(1, changed);
        Assert.Equal("Новый ник", Account.User!.Nickname);
        Assert.True(Account.SignedIn);
    }

    [Fact]
    public async Task SignOut_RevokesTheRefreshTokenAndForgetsTheSession()
    {
        Assert.Null(await f.SignInAsync());
        int revoked = f.Server.Revoked.Count;

        await Account.SignOutAsync();

        Assert.Equal(revoked + 1, f.Server.Revoked.Count);
        Assert.False(Account.SignedIn);
        // After sign-out the sync key reads as an empty string.
        Assert.Equal("", Account.SyncKey);
    }

    [Fact]
    public async Task Avatar_OnAHostThatOnlyBeginsWithTheServiceHost_GetsNoToken()
    {
        Assert.Null(await f.SignInAsync());
        var probe = new TcpListener(IPAddress.Parse("127.0.0.10"), 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var outside = new HttpListener();
        outside.Prefixes.Add($"http://127.0.0.10:{port}/");
        outside.Start();
        var auth = new ConcurrentQueue<string>();
        // The loop records each request's Authorization header, or "" when it is absent, and
        // answers 404; it returns when GetContextAsync throws after the listener goes away.
        _ = Task.Run(async () =>
        {
            while (outside.IsListening)
            {
                try { var ctx = await outside.GetContextAsync(); auth.Enqueue(ctx.Request.Headers["Authorization"] ?? ""); ctx.Response.StatusCode = 404; ctx.Response.Close(); }
                catch { return; }
            }
        });

        LanlavexAccount.BaseUrl = "http://127.0.0.1";
        // The 404 reply makes DownloadAsync give null.
        try { Assert.Null(await Account.DownloadAsync($"http://127.0.0.10:{port}/tester.png")); }
        finally { LanlavexAccount.BaseUrl = f.Server.BaseUrl; }

        // Exactly one request arrived, and it carried no Authorization header.
        Assert.Equal(new[] { "" }, auth);
    }

    [Fact]
    public async Task GamesCatalog_ComesDownAndIsCached()
    {
        // The catalog is set before sign-in so the server serves this single entry.
        f.Server.Games = [new JsonObject { ["name"] = "Мир танков", ["exes"] = new JsonArray("WorldOfTanks.exe"), ["pathHints"] = new JsonArray() }];
        Assert.Null(await f.SignInAsync());

        await GameCatalog.RefreshAsync();

        // The process name without ".exe" still finds the entry listed as WorldOfTanks.exe, even
        // though pathHints is empty.
        Assert.Equal("Мир танков", GameCatalog.Find("WorldOfTanks", @"D:\Games\WoT\WorldOfTanks.exe"));
        // RefreshAsync also writes the catalog under AppPaths.Root, which here is the test's temp
        // folder.
        Assert.True(File.Exists(Path.Combine(AppPaths.Root, "games-catalog.json")));
    }
}
