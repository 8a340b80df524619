using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellelix.Core;

/// <summary>Reads and writes the app's JSON files.</summary>
public static class JsonStore
{
    /// <summary>Indented (settings.json is edited by hand); NaN is allowed for the unset window positions.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>The saved object, or a new one when the file is missing, unreadable or holds null.</summary>
    public static T Load<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch { }
        return new T();
    }

    /// <summary>Best effort; writes a temporary file first, so a crash never leaves half a file.</summary>
    public static void Save<T>(string path, T value)
    {
        try
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, true);
        }
        catch { }
    }

    /// <summary>Compact JSON of the runtime type, for the page messages.</summary>
    public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType());
}
