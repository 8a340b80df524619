/*
 * Round-trips a Library through its save and load methods under a temp AppPaths.Root. Bookmarks
 * must survive, visits come back newest first, and the new-tab page stays out of history.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

[Collection("AppPaths")]
public sealed class LibraryTests : TempAppRoot
{
    [Fact]
    public void BookmarksAndHistory_AreSavedAndReadBack_NewestVisitFirst()
    {
        var lib = new Library();
        lib.Bookmarks.Add(new PageEntry { Title = "Пример", Url = "https://example.com/" });
        lib.AddVisit("A", "https://a.example/");
        lib.AddVisit("Новая вкладка", UrlHelper.NewTabUrl);   // slip M6: the app's own pages stay out
        lib.AddVisit("B", "https://b.example/");
        lib.SaveBookmarks();
        lib.SaveHistory();

        var back = new Library();
        back.Load();

        Assert.Equal("Пример", Assert.Single(back.Bookmarks).Title);
        Assert.Equal(new[] { "https://b.example/", "https://a.example/" }, back.History.Select(h => h.Url));
        Assert.True(back.IsBookmarked("https://example.com/"));
        // Without the trailing slash the URL does not match, so IsBookmarked compares the exact
        // text.
        Assert.False(back.IsBookmarked("https://example.com"));
    }
}
