/*
 * Checks that AppPaths.ReadWeb returns bytes only for the three embedded pages, and nothing for an
 * encoded or plain parent-directory path or an unknown page.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class AppPathsTests
{
    [Theory]
    [InlineData("newtab.html", true)]
    [InlineData("settings.html", true)]
    [InlineData("error.html", true)]
    [InlineData("..%2fsettings.json", false)]
    [InlineData("../web/newtab.html", false)]
    [InlineData("missing.html", false)]
    public void ReadWeb_ServesTheEmbeddedPagesAndNothingElse(string path, bool served) =>
        Assert.Equal(served, AppPaths.ReadWeb(path) is { Length: > 0 });
}
