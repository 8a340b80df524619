namespace Sellelix.Core;

/// <summary>A bookmark or a history entry.</summary>
public sealed class PageEntry : ObservableObject
{
    private string _title = "";

    public string Title { get => _title; set => Set(ref _title, value); }
    public string Url { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
}
