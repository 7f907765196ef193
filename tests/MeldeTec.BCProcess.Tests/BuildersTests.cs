/*
 * Checks builder argument rules and QXLib helpers without a full posting run: GL description
 * filling, a group no worker handles, item limits, SQL quoting, a config round-trip and a repeated
 * column in an update.
 */
using MeldeTec;
using QXLib;
using QXLib.Extensions;

namespace MeldeTec.Tests;

public class BuildersTests
{
    [Fact]
    public void GetGLDesc_FillsBillDescriptionAndCutsAt1500()
    {
        // The filled description keeps a trailing space after "May", and 1600 characters are cut
        // to 1500.
        Assert.Equal("Pay for May ", GLProcess.GetGLDesc("Pay for &BILLDESC&", "", "May"));
        Assert.Equal(1500, GLProcess.GetGLDesc(new string('x', 1600), "", "").Length);
    }

    [Fact]
    public async Task StartProcessAsync_OnAGroupNoWorkerHandles_Throws()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() => new GLProcess().GLGroup(3).StartProcessAsync(null));
    }

    [Fact]
    public void Builders_RefuseMoreThan300ItemsAndARangeAfterAList()
    {
        // 300 codes reach the limit exactly. One more code, or a range after a list, throws
        // ArgumentException.
        var codes = Enumerable.Range(1, 300).Select(i => $"D{i}").ToList();
        var gl = new GLProcess().Documents(codes);
        Assert.Throws<ArgumentException>(() => gl.Documents("D301"));
        var bc = new BCProcess().Conditions(codes);
        Assert.Throws<ArgumentException>(() => bc.Conditions("D301"));
        Assert.Throws<ArgumentException>(() => bc.ConditionRange("D1", "D9"));
    }

    [Fact]
    public void QXLibRules_QuoteValues_ShareSettings()
    {
        Assert.Equal("code = 'O''Brien'", new List<string> { "O'Brien" }.MakeInOrEqSQL("code"));
        Assert.Equal("upper(code) in ('A1','B''2')", new List<string> { "a1", "b'2" }.MakeInOrEqSQL("code", true));
        // A value written through one QXConfigFile instance is read back through a new one.
        new QXConfigFile().UpdateConfigValue("RunningMode", "champ");
        Assert.Equal("champ", new QXConfigFile().GetConfigValue<string>("RunningMode"));
    }

    [Fact]
    public async Task QXMakeSQL_ColumnAddedTwice_KeepsTheLastValue()
    {
        TestDatabase.Create("insert into bcar (code, name1) values ('AR01', 'Old');");
        using (var db = TestDatabase.Open())
        {
            var table = db.GetMakeSQL("bcar");
            // name1 and NAME1 count as the same column, and the later value wins.
            table.Add("name1", "First");
            table.Add("NAME1", "Second");
            await table.ExecUpdateAsync("code = 'AR01'");
        }
        Assert.Equal("Second", TestDatabase.Query("select name1 from bcar").Single());
    }
}
