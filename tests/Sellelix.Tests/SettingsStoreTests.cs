/*
 * Checks JsonStore.Save and Load with SellelixSettings in a temp folder that is deleted on
 * dispose. Unset window and monitor positions must come back as NaN, and a saved game list
 * replaces the defaults. A missing, truncated or literal "null" file must load as the defaults.
 */
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("sellelix-").FullName;
    string Path_ => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Save_ThenLoad_GivesTheSettingsBackWithUnsetPositionsStillNaN()
    {
        JsonStore.Save(Path_, new SellelixSettings
        {
            WindowLeft = 12.5, BudgetMb = 600, SearchUrl = "https://example.com/?q=",
            Games = new() { new() { Process = "game", Name = "Игра" } },
        });

        var back = JsonStore.Load<SellelixSettings>(Path_);

        Assert.Equal(12.5, back.WindowLeft);
        Assert.True(double.IsNaN(back.WindowTop));
        Assert.True(double.IsNaN(back.MonitorLeft));
        Assert.Equal(600, back.BudgetMb);
        Assert.Equal("https://example.com/?q=", back.SearchUrl);
        Assert.Equal("Игра", Assert.Single(back.Games).Name); // the saved list replaces the 17 defaults
        // Save must leave no .tmp file beside settings.json.
        Assert.False(File.Exists(Path_ + ".tmp"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"BudgetMb\": ")]
    [InlineData("null")]
    public void Load_OfAMissingCorruptOrNullFile_GivesTheDefaults(string? text)
    {
        // The null case writes no file, so it tests the missing-file path.
        if (text != null) File.WriteAllText(Path_, text);

        var s = JsonStore.Load<SellelixSettings>(Path_);

        // 400 and 17 games are the defaults, and they differ from the 600 and single game saved in
        // the other test.
        Assert.Equal(400, s.BudgetMb);
        Assert.True(double.IsNaN(s.WindowLeft));
        Assert.Equal(17, s.Games.Count);
    }
}
