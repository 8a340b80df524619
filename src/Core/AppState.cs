namespace Sellelix.Core;

/// <summary>UI state the extension installer reads; the interface is Russian only.</summary>
public sealed class AppState
{
    public string Language { get; init; } = "ru";
    public static AppState Load() => new();
}
