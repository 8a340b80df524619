/*
 * Checks UrlHelper.FromInput: empty input opens the new-tab page, a bare domain gets https and a
 * slash, localhost with a port gets http, and text with spaces becomes a search with
 * percent-encoded UTF-8.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class UrlHelperTests
{
    const string Search = "https://yandex.ru/search/?text=";

    [Theory]
    [InlineData("", "https://sellelix.local/newtab.html")]
    [InlineData("example.com", "https://example.com/")]
    [InlineData("localhost:3000", "http://localhost:3000")]
    [InlineData("a b", Search + "a%20b")]
    [InlineData("что нового в x.15.0", Search + "%D1%87%D1%82%D0%BE%20%D0%BD%D0%BE%D0%B2%D0%BE%D0%B3%D0%BE%20%D0%B2%20x.15.0")]
    public void FromInput_TurnsTypedTextIntoAnAddressOrASearch(string input, string expected) =>
        Assert.Equal(expected, UrlHelper.FromInput(input, Search));
}
