/*
 * Keeps saved logins per host in a JSON file, with each password encrypted by Windows data
 * protection for the current user and stored as Base64. Load must run first: it replaces Items
 * from disk and rebuilds the never-save host set from application settings. Remember, MarkUsed,
 * Remove and Clear change Items and then call Save, which writes the whole list and raises
 * Changed. ImportCsv parses a CSV export, finds its columns by header name and passes each row to
 * Remember, while ExportCsv decrypts every entry back to plain text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sellelix.Core;

public sealed class PasswordVault
{
    private static string FilePath => Path.Combine(AppPaths.Root, "passwords.json");
    private sealed class Store { public List<VaultEntry> Items { get; set; } = []; }
    /// <summary>
    /// Unprotect only succeeds on data that the same Windows user protected with these same extra
    /// bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELLELIX.vault.v1");

    public List<VaultEntry> Items { get; private set; } = [];
    public HashSet<string> NeverHosts { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public void Load()
    {
        var data = JsonStore.Load<Store>(FilePath);
        Items = data.Items;
        NeverHosts = new HashSet<string>(App.Settings.PasswordNeverHosts, StringComparer.OrdinalIgnoreCase);
    }

    public event EventHandler? Changed;

    private void Save()
    {
        JsonStore.Save(FilePath, new Store { Items = Items });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Any failure, such as bad Base64 or data protected by another user, returns an empty string
    /// instead of throwing, so a failed decrypt compares the same as an empty password.
    /// </summary>
    public static string Unprotect(string secret)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(secret), Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    public string Reveal(VaultEntry e) => Unprotect(e.Secret);

    /// <summary>
    /// The most recently used entries come first.
    /// </summary>
    public List<VaultEntry> ForHost(string host)
    {
        host = host.ToLowerInvariant();
        return Items.Where(e => string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.LastUsed).ToList();
    }

    public enum SaveResult { Added, Updated, Same }

    /// <summary>
    /// Hosts are stored lower-cased, and usernames are matched ignoring case. For example, saving
    /// example.com with Bob when example.com with bob already exists under a different password
    /// re-encrypts that entry and returns Updated. Saving the same password returns Same and writes
    /// nothing.
    /// </summary>
    public SaveResult Remember(string host, string username, string password)
    {
        host = host.ToLowerInvariant();
        var existing = Items.FirstOrDefault(e => e.Host == host && string.Equals(e.Username, username, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (Unprotect(existing.Secret) == password) return SaveResult.Same;
            existing.Secret = Protect(password);
            Save();
            return SaveResult.Updated;
        }
        Items.Add(new VaultEntry { Host = host, Username = username, Secret = Protect(password) });
        Save();
        return SaveResult.Added;
    }

    /// <summary>
    /// Returns false for hosts in NeverHosts. Otherwise it returns true when no entry matches the
    /// host and username, or when the stored password differs.
    /// </summary>
    public bool NeedsPrompt(string host, string username, string password)
    {
        if (NeverHosts.Contains(host)) return false;
        var existing = Items.FirstOrDefault(e => e.Host == host.ToLowerInvariant()
                                              && string.Equals(e.Username, username, StringComparison.OrdinalIgnoreCase));
        return existing == null || Unprotect(existing.Secret) != password;
    }

    public void MarkUsed(VaultEntry e) { e.LastUsed = DateTime.Now; Save(); }

    public void Remove(VaultEntry e) { Items.Remove(e); Save(); }
    public void Clear() { Items.Clear(); Save(); }

    /// <summary>
    /// The set is saved through the application settings, not the vault file.
    /// </summary>
    public void Never(string host)
    {
        NeverHosts.Add(host);
        App.Settings.PasswordNeverHosts = [.. NeverHosts];
        App.SaveSettings();
    }

    // Chrome / Bitwarden export ──────────────────────────────────────────────

    public int ImportCsv(string path)
    {
        int added = 0;
        var lines = ParseCsv(File.ReadAllText(path));
        // Needs a header plus at least one data row.
        if (lines.Count < 2) return 0;
        var header = lines[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Each column is found under any of its accepted header names. If any of the three is
        // missing, nothing is imported.
        int iUrl = header.FindIndex(h => h is "url" or "origin_url" or "login_uri");
        int iUser = header.FindIndex(h => h is "username" or "login" or "login_username");
        int iPass = header.FindIndex(h => h is "password" or "login_password");
        if (iUrl < 0 || iUser < 0 || iPass < 0) return 0;
        foreach (var row in lines.Skip(1))
        {
            // Rows too short to hold all three columns, rows whose URL is not absolute and rows
            // with an empty password are skipped. Only newly added logins are counted.
            if (row.Count <= Math.Max(iUrl, Math.Max(iUser, iPass))) continue;
            if (!Uri.TryCreate(row[iUrl], UriKind.Absolute, out var uri) || string.IsNullOrEmpty(row[iPass])) continue;
            if (Remember(uri.Host, row[iUser], row[iPass]) == SaveResult.Added) added++;
        }
        return added;
    }

    public void ExportCsv(string path)
    {
        // Every field is quoted, the host serves as the name, the URL is an https root and the
        // file has no byte-order mark.
        var sb = new StringBuilder("name,url,username,password\n");
        foreach (var e in Items)
            sb.Append(Csv(e.Host)).Append(',').Append(Csv("https://" + e.Host + "/")).Append(',')
              .Append(Csv(e.Username)).Append(',').Append(Csv(Unprotect(e.Secret))).Append('\n');
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// A doubled quote inside a quoted field becomes one quote, and commas and line breaks inside
    /// quotes stay in the field. CRLF counts as a single break. Lines that yield only one empty
    /// field are dropped, and a last line without a trailing break is still kept.
    /// </summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
                row = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    public static string Json(object o) => JsonSerializer.Serialize(o);
}
