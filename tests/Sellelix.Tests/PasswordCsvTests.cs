using System.IO;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

/// <summary>The CSV paths of the password manager that reach no DPAPI call (off Windows a secret reads as "").</summary>
public sealed class PasswordCsvTests
{
    [Fact]
    public void Export_QuotesEveryField_AndRowsWithoutAPasswordAreNotImported()
    {
        var vault = new PasswordVault();
        vault.Items.Add(new VaultEntry { Host = "mail.ru", Username = "ivan \"v\", petrov" });
        string file = Path.GetTempFileName();

        vault.ExportCsv(file);
        int added = vault.ImportCsv(file);

        Assert.Equal("name,url,username,password\n\"mail.ru\",\"https://mail.ru/\",\"ivan \"\"v\"\", petrov\",\"\"\n",
            File.ReadAllText(file));
        Assert.NotEqual(0xEF, File.ReadAllBytes(file)[0]);
        Assert.Equal(0, added);
        Assert.Single(vault.Items);
    }
}
