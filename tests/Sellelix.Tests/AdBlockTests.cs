/*
 * Checks that AdBlock.Parse keeps only plain ||domain^ rules, with $third-party allowed, and drops
 * the header, comments, paths, wildcards, $image, exception and hiding rules.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class AdBlockTests
{
    [Fact]
    public void Parse_KeepsOnlyWholeDomainRules()
    {
        const string list = "[Adblock Plus 2.0]\n! comment\n||ads.example.com^\r\n||track.example.net^$third-party\n"
            + "||cdn.example.org/banner^\n||wild*.example.com^\n||img.example.com^$image\n@@||good.example.com^\n##.ad";
        Assert.Equal(new[] { "ads.example.com", "track.example.net" }, AdBlock.Parse(list));
    }
}
