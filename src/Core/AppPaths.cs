using System.IO;
using System.Reflection;

namespace Sellelix.Core;

/// <summary>Where the app keeps its data: one per-user folder shared by every running copy.</summary>
public static class AppPaths
{
    /// <summary>%LOCALAPPDATA%\SELLELIX; tests point it elsewhere.</summary>
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELLELIX");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string SessionFile => Path.Combine(Root, "session.json");
    public static string Profile => Path.Combine(Root, "profile");
    public static string FaviconsDir => Path.Combine(Root, "favicons");
    private static string WebDir => Path.Combine(Root, "web");

    private const string WebPrefix = "web/";

    /// <summary>Creates the folders; never throws.</summary>
    public static void Ensure()
    {
        try
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Profile);
            Directory.CreateDirectory(FaviconsDir);
        }
        catch { }
    }

    /// <summary>The internal pages embedded under web/, by their path below it.</summary>
    private static IEnumerable<string> WebPages() =>
        typeof(AppPaths).Assembly.GetManifestResourceNames()
            .Select(n => n.Replace('\\', '/'))
            .Where(n => n.StartsWith(WebPrefix, StringComparison.Ordinal))
            .Select(n => n[WebPrefix.Length..]);

    private static byte[]? ReadResource(string page)
    {
        var asm = typeof(AppPaths).Assembly;
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == WebPrefix + page);
        if (name is null) return null;
        using var s = asm.GetManifestResourceStream(name)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Writes the embedded pages out to Root/web at every launch; best effort.</summary>
    public static void ExtractWeb()
    {
        foreach (var page in WebPages())
        {
            try
            {
                var file = Path.Combine(WebDir, page);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, ReadResource(page)!);
            }
            catch { }
        }
    }

    /// <summary>
    /// One embedded page by its percent-encoded path, or null. Only the embedded pages are served,
    /// so no path reaches anything outside them.
    /// </summary>
    public static byte[]? ReadWeb(string path)
    {
        try { return ReadResource(Uri.UnescapeDataString(path)); }
        catch { return null; }
    }
}
