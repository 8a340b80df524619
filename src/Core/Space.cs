/*
 * A named tab group whose Name, Icon and IsCurrent setters go through the inherited Set. Id gets a
 * fresh GUID in compact 32-hex-digit form, and IsCurrent is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Sellelix.Core;

/// <summary>Profile space: its own tab set.</summary>
public sealed class Space : ObservableObject
{
    private string _name = "";
    private string _icon = "⭐";
    private bool _isCurrent;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Icon { get => _icon; set => Set(ref _icon, value); }
    public bool IsPrivate { get; set; }

    [JsonIgnore]
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
}
