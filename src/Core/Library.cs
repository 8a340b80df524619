/*
 * Keeps bookmarks and visit history in observable collections that are read from and written to
 * two JSON files under the app data root. Load refills the existing collection objects instead of
 * replacing them. Changes reach disk only when SaveBookmarks or SaveHistory is called.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace Sellelix.Core;

/// <summary>Bookmarks and history, kept in bookmarks.json and history.json.</summary>
public sealed class Library
{
    private static string BookmarksFile => Path.Combine(AppPaths.Root, "bookmarks.json");
    private static string HistoryFile => Path.Combine(AppPaths.Root, "history.json");

    public ObservableCollection<PageEntry> Bookmarks { get; } = new();

    /// <summary>Newest first.</summary>
    public ObservableCollection<PageEntry> History { get; } = new();

    public void Load()
    {
        Fill(Bookmarks, JsonStore.Load<List<PageEntry>>(BookmarksFile));
        Fill(History, JsonStore.Load<List<PageEntry>>(HistoryFile));
    }

    /// <summary>
    /// Clears and refills in place, so anything bound to the collection keeps the same instance; a
    /// missing or unreadable file gives an empty list.
    /// </summary>
    private static void Fill(ObservableCollection<PageEntry> target, List<PageEntry> items)
    {
        target.Clear();
        foreach (var e in items) target.Add(e);
    }

    public void SaveBookmarks() => JsonStore.Save(BookmarksFile, Bookmarks.ToList());
    public void SaveHistory() => JsonStore.Save(HistoryFile, History.ToList());

    public bool IsBookmarked(string url) => Bookmarks.Any(b => b.Url == url);

    /// <summary>Puts the visit at the top of the history; the app's own pages are left out.</summary>
    public void AddVisit(string title, string url)
    {
        if (UrlHelper.IsInternal(url)) return;
        // Only memory changes here; the visit reaches history.json at the next SaveHistory.
        History.Insert(0, new PageEntry { Title = title, Url = url, Time = DateTime.Now });
    }
}
