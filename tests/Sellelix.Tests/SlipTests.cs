using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

/// <summary>Slips that gave wrong results (issue 7).</summary>
[Collection("AppPaths")] // LoginAsync_GivesAReasonWhenTheServerIsUnreachable moves LanlavexAccount.BaseUrl
public sealed class SlipTests
{
    [Theory]
    [InlineData("https://www.example.com/a", "example.com")]
    [InlineData("https://awww.example.com/", "awww.example.com")]
    public void Host_DropsOnlyALeadingWww(string url, string host) => Assert.Equal(host, UrlHelper.Host(url));

    [Fact]
    public async Task LoginAsync_GivesAReasonWhenTheServerIsUnreachable()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var baseUrl = LanlavexAccount.BaseUrl;
        // The port is read while the listener is open, then the listener is stopped, so
        // connections to that port are refused.
        LanlavexAccount.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        using var http = new HttpClient();
        try
        {
            // The browser's part: LANLAVEX sends it back to the callback with a code.
            var reason = await LanlavexAccount.Instance.LoginAsync(url =>
            {
                // The callback reads redirect_uri and state from the sign-in URL and calls the
                // app's redirect with code "c", as the service would; the code exchange that
                // follows then reaches the closed port.
                var q = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
                _ = http.GetAsync($"{q["redirect_uri"]}?code=c&state={Uri.EscapeDataString(q["state"]!)}");
            }, () => { }, CancellationToken.None);
            // The reason begins with a Russian message saying LANLAVEX is unavailable.
            Assert.StartsWith("LANLAVEX недоступен", reason);
        }
        finally { LanlavexAccount.BaseUrl = baseUrl; }
    }
}
