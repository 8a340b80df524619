/*
 * Writes a catalog file into the app root, starts GameCatalog and checks Find against it. Matching
 * ignores case and an .exe ending. An entry with path hints matches only a path containing a hint,
 * with either slash, and then beats an earlier hint-free entry. Nameless entries and unknown
 * processes give null, and Stop runs even when an assertion fails.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

[Collection("AppPaths")]
public sealed class GameCatalogTests : TempAppRoot
{
    const string Catalog = """
        {"games":[
          {"name":"Any Game","exes":["Game.exe"]},
          {"name":"Steam Game","exes":["game.exe"],"pathHints":["steamapps\\common\\steamgame"]},
          {"name":"","exes":["nameless.exe"]},
          {"name":"Epic Game","exes":["epic.exe"],"pathHints":["epic games\\epicgame"]}
        ]}
        """;

    [Theory]
    [InlineData("game", @"C:\Steam\steamapps\common\SteamGame\game.exe", "Steam Game")] // a matching hint beats an earlier hint-free entry
    [InlineData("GAME.EXE", "D:/Steam/steamapps/common/steamgame/game.exe", "Steam Game")]
    [InlineData("game", @"C:\Games\game.exe", "Any Game")]
    [InlineData("game", null, "Any Game")]
    [InlineData("epic", @"C:\Games\epic.exe", null)]
    [InlineData("epic", null, null)]
    [InlineData("nameless", null, null)]
    [InlineData("notepad", null, null)]
    public async Task Find_MatchesAGameFromTheCachedCatalog(string process, string? path, string? expected)
    {
        File.WriteAllText(Path.Combine(AppPaths.Root, "games-catalog.json"), Catalog);
        GameCatalog.Start();
        try
        {
            await GameCatalog.RefreshAsync(); // signed out: keeps the cache
            Assert.Equal(expected, GameCatalog.Find(process, path));
        }
        finally { GameCatalog.Stop(); }
    }
}
