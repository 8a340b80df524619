/*
 * Accepts server certificates that WebView2 flags as invalid when they chain to an embedded root
 * whose SHA-256 fingerprint is pinned. Attach subscribes OnError. The first check makes the Lazy
 * load the root and intermediate from embedded resources. Verify then matches the host name and
 * builds a chain that has that root as its only trust anchor.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>
/// The Russian trusted root and sub CA are embedded so sites signed by them verify OFFLINE against our pinned root and
/// chain properly.
/// </summary>
public static class RussianCa
{
    private const string RootSha256 = "D26D2D0231B7C39F92CC738512BA54103519E4405D68B5BD703E9788CA8ECF31";
    /// <summary>
    /// Loads on first use and caches the pair, so a failed load is never retried.
    /// </summary>
    private static readonly Lazy<(X509Certificate2? root, X509Certificate2Collection subs)> Loaded = new(Load);

    private static (X509Certificate2?, X509Certificate2Collection) Load()
    {
        X509Certificate2? root = null;
        var subs = new X509Certificate2Collection();
        foreach (var name in new[] { "Certs/russian_trusted_root_ca.crt", "Certs/russian_trusted_sub_ca.crt" })
        {
            try
            {
                using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                if (s == null) continue;
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                var c = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(ms.ToArray()));
                if (name.Contains("root"))
                {
                    // A root whose fingerprint differs is skipped, which leaves root null so
                    // Verify rejects every certificate.
                    if (!c.GetCertHashString(HashAlgorithmName.SHA256).Equals(RootSha256, StringComparison.OrdinalIgnoreCase)) continue;
                    root = c;
                }
                else subs.Add(c);
            }
            catch { }
        }
        return (root, subs);
    }

    public static void Attach(CoreWebView2 core) =>
        core.ServerCertificateErrorDetected += OnError;

    private static void OnError(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        if (!App.Settings.TrustRussianCa) return;
        // Other error statuses return without touching Action.
        if (e.ErrorStatus != CoreWebView2WebErrorStatus.CertificateIsInvalid) return;
        try
        {
            // Action changes only on success; any exception leaves WebView2's default handling in
            // place.
            if (Verify(e.ServerCertificate, new Uri(e.RequestUri).Host)) e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        }
        catch { }
    }

    private static bool Verify(CoreWebView2Certificate cert, string host)
    {
        var (root, subs) = Loaded.Value;
        if (root == null) return false;
        using X509Certificate2 leaf = new(Convert.FromBase64String(StripPem(cert.ToPemEncoding())));
        if (!leaf.MatchesHostname(host, allowWildcards: true)) return false;
        using var chain = new X509Chain();
        var p = chain.ChainPolicy;
        p.TrustMode = X509ChainTrustMode.CustomRootTrust;
        p.CustomTrustStore.Add(root);
        p.RevocationMode = X509RevocationMode.NoCheck;
        p.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        p.ExtraStore.AddRange(subs);
        foreach (var c in cert.PemEncodedIssuerCertificateChain)
        {
            // Intermediates sent by the server join the extra store, and any that fail to parse
            // are skipped.
            try { p.ExtraStore.Add(new X509Certificate2(Convert.FromBase64String(StripPem(c)))); } catch { }
        }
        // Besides Build succeeding, the last chain element must be the pinned root itself.
        return chain.Build(leaf) && chain.ChainElements[^1].Certificate.Thumbprint == root.Thumbprint;
    }

    /// <summary>
    /// Drops the lines that start with dashes and trims each remaining line, which also removes the
    /// CR of CRLF endings, so '-----BEGIN...\r\nAB\r\nCD\r\n-----END...' becomes 'ABCD'.
    /// </summary>
    private static string StripPem(string pem) =>
        string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)).Select(l => l.Trim()));
}
