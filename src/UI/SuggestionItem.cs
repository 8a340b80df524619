namespace Sellelix.UI;

/// <summary>An address-bar suggestion; the list that holds them is not filled yet.</summary>
public sealed record SuggestionItem;
