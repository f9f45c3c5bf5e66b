/*
 * Checks that the tab-separated config tables read as expected. TConfigList and
 * ConfigClientSettingList take a first row of column names and then one row per record, filling
 * each field from the column of the same name, while CSV reads single typed values. The cases
 * cover comment rows, quoted values, CRLF and LF line ends, a German current culture, missing
 * columns, and enum, bool and list columns.
 */
using System.Globalization;
using ALVELIA;
using Xunit;

public class ConfigTableTests
{
    [Fact]
    public void FileListGivesPathsMd5sAndSizes()
    {
        var list = new TConfigList<StandalonePkgInfo>();
        // The first row names the columns and the #comment row is not a record, so two records
        // come back in file order.
        list.LoadContent("yxlr", "localFilePath\tmd5\tsize\r\nbydr.exe\tabc123\t42\r\n#comment\r\ndata/a.bin\tdef456\t7\r\n");

        Assert.Equal(2, list.values.Count);
        Assert.Equal("bydr.exe", list.values[0].localFilePath);
        Assert.Equal("abc123", list.values[0].md5);
        Assert.Equal(42, list.values[0].size);
        Assert.Equal("data/a.bin", list.values[1].localFilePath);
        Assert.Equal(7, list.values[1].size);
    }

    [Fact]
    public void ValuesReadAsWrittenWhateverTheLineEndsAndTheLocale()
    {
        var list = new TConfigList<StandalonePkgInfo>();
        // The md5 cell is written in double quotes, and the assertion expects them stripped.
        list.LoadContent("yxlr", "localFilePath\tmd5\r\nbydr.exe\t\"abc123\"\r\n");
        Assert.Equal("abc123", list.values[0].md5);

        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so a parse that followed the current culture would
        // not give 1.5; the finally puts the culture back for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            new CSV("scale", "scale\n1.5\n", '\t').GetRowValue(0, "scale", out float scale);
            Assert.Equal(1.5f, scale);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void MissingColumnKeepsTheFieldDefault()
    {
        var list = new TConfigList<StandalonePkgInfo>();
        // With LF-only line ends and no size column, size stays at 0, the int default.
        list.LoadContent("yxlr", "localFilePath\tmd5\nbydr.exe\tabc123\n");

        Assert.Equal("abc123", list.values[0].md5);
        Assert.Equal(0, list.values[0].size);
    }

    [Fact]
    public void ClientSettingRowParsesEnumsBoolsAndLists()
    {
        var list = new ConfigClientSettingList();
        // Both TRUE and 0 are read as bools, and a|b splits into two list entries;
        // FindClientSetting looks a row up by its name column and gives null for an absent name.
        list.LoadContent("clientsetting", "name\tchannel\tdevice\tisRelease\tpaymentMethod\ndebug\tbydr\tpc\tTRUE\ta|b\nrelease\tx\tios\t0\t\n");

        ConfigClientSetting debug = list.FindClientSetting("debug");
        Assert.Equal("bydr", debug.channel);
        Assert.Equal(EPlatform.pc, debug.device);
        Assert.True(debug.isRelease);
        Assert.Equal(2, debug.paymentMethod.variables.Count);
        Assert.False(list.FindClientSetting("release").isRelease);
        Assert.Null(list.FindClientSetting("none"));
    }
}
