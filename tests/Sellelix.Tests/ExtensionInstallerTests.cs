/*
 * Checks ExtensionInstaller on packages built in memory: store-link parsing, CRX header stripping
 * and its rejections, unzipping with a path check, and reading a manifest's localized name. The
 * class is in the "AppPaths" xUnit collection, so it doesn't run in parallel with other classes
 * there.
 */
using System.IO.Compression;
using System.Text;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

[Collection("AppPaths")]
public sealed class ExtensionInstallerTests : TempAppRoot
{
    static byte[] Zip(params (string Path, string Text)[] files)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable; the archive must be disposed before ToArray so
        // its central directory is written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (path, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(path).Open())) w.Write(text);
        return ms.ToArray();
    }

    /// <summary>"Cr24", the version, then the header lengths (little-endian), the header bytes and the ZIP.</summary>
    static byte[] Crx(uint version, uint[] lengths, byte[] zip) =>
        Encoding.ASCII.GetBytes("Cr24").Concat(BitConverter.GetBytes(version))
            .Concat(lengths.SelectMany(BitConverter.GetBytes)).Concat(new byte[lengths.Sum(l => (int)l)]).Concat(zip).ToArray();

    /// <summary>
    /// A Chrome store link yields the 32-letter id and an Opera link the slug; a bare id parses but
    /// isn't a store page, and a 33-letter segment on another site matches nothing.
    /// </summary>
    [Theory]
    [InlineData("https://chromewebstore.google.com/detail/ublock-origin/cjpalhdlnbpafiamejdnhcphjbkeiagm?hl=ru",
        "cjpalhdlnbpafiamejdnhcphjbkeiagm", null, true)]
    [InlineData("https://chrome.google.com/webstore/detail/cjpalhdlnbpafiamejdnhcphjbkeiagm", "cjpalhdlnbpafiamejdnhcphjbkeiagm", null, true)]
    [InlineData("https://addons.opera.com/ru/extensions/details/ublock/", null, "ublock", true)]
    [InlineData("cjpalhdlnbpafiamejdnhcphjbkeiagm", "cjpalhdlnbpafiamejdnhcphjbkeiagm", null, false)]
    [InlineData("https://chromewebstore.google.com/", null, null, false)]
    [InlineData("https://example.com/acjpalhdlnbpafiamejdnhcphjbkeiagm", null, null, false)]
    public void Parse_TakesTheIdOrSlugFromAStoreLink(string input, string? chromeId, string? slug, bool storePage)
    {
        Assert.Equal(new ExtensionInstaller.Source(chromeId, slug), ExtensionInstaller.Parse(input));
        Assert.Equal(storePage, ExtensionInstaller.IsStorePage(input));
    }

    [Fact]
    public void APackage_IsUnpackedAndItsManifestReadWithTheLocalizedName()
    {
        // The manifest has a comment and a trailing comma, which the reader must accept; the ru
        // message key differs from the placeholder only in case.
        var zip = Zip(
            ("manifest.json", """
                { // comments are allowed
                  "manifest_version": 3, "name": "__MSG_appName__", "version": "1.2.3", "default_locale": "en",
                  "action": { "default_popup": "popup.html" }, "options_ui": { "page": "options.html" },
                }
                """),
            ("_locales/en/messages.json", """{ "appName": { "message": "Blocker" } }"""),
            ("_locales/ru/messages.json", """{ "APPNAME": { "message": "Блокировщик" } }"""),
            ("js/popup.js", "// popup"));
        var folder = Path.Combine(ExtensionInstaller.Root, "cjpalhdlnbpafiamejdnhcphjbkeiagm");

        // A version 3 CRX with a 40-byte header is stripped back to the ZIP and unpacked into the
        // folder.
        ExtensionInstaller.Unzip(ExtensionInstaller.StripCrxHeader(Crx(3, new[] { 40u }, zip)), folder);

        Assert.True(File.Exists(Path.Combine(folder, "js", "popup.js")));
        Assert.Equal(new ExtensionInstaller.Manifest("Блокировщик", "1.2.3", "popup.html", "options.html"),
            ExtensionInstaller.ReadManifest(folder));
        // FindByName matches the localized name regardless of case; the English name from the en
        // locale isn't found.
        Assert.Equal(folder, ExtensionInstaller.FindByName("блокировщик")?.Folder);
        Assert.Null(ExtensionInstaller.FindByName("Blocker"));
    }

    [Theory]
    [InlineData(0u, new uint[0])]
    [InlineData(2u, new[] { 5u, 7u })]
    [InlineData(3u, new[] { 9u })]
    public void StripCrxHeader_LeavesTheZip(uint version, uint[] lengths)
    {
        var zip = Zip(("manifest.json", "{}"));
        // Version 0 means the bare ZIP is passed, which must come back unchanged.
        Assert.Equal(zip, ExtensionInstaller.StripCrxHeader(version == 0 ? zip : Crx(version, lengths, zip)));
    }

    [Theory]
    [InlineData("magic", 0u)]
    [InlineData("version", 4u)]
    [InlineData("header length", 0xFFFFFFF0u)] // wraps negative as int
    [InlineData("header length", 100000u)]
    public void StripCrxHeader_RejectsWhatIsNotAnExtension(string field, uint value)
    {
        var data = Crx(3, new[] { 4u }, Zip(("a", "b")));
        // Overwrites the magic at offset 0, the version at 4, or the first header length at 8;
        // 100000 runs past the end of the data.
        BitConverter.GetBytes(value).CopyTo(data, field == "magic" ? 0 : field == "version" ? 4 : 8);
        Assert.Throws<InvalidDataException>(() => ExtensionInstaller.StripCrxHeader(data));
    }

    [Fact]
    public void Unzip_RefusesAPathOutsideTheFolder()
    {
        var folder = Path.Combine(ExtensionInstaller.Root, "x");

        // An entry named ../x-evil.txt must be refused and nothing written beside the folder.
        Assert.Throws<InvalidDataException>(() => ExtensionInstaller.Unzip(Zip(("../x-evil.txt", "pwned")), folder));
        Assert.False(File.Exists(Path.Combine(ExtensionInstaller.Root, "x-evil.txt")));
    }
}
