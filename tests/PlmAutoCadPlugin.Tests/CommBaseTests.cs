/*
 * Checks how CommBase.ConvertToKey turns edited parts-list captions into setting keys and rejects
 * bad values, and how IsLikeString matches a prefix.
 */
using System.Collections.Generic;
using Kingdee.K3.PLM.Integration.AutoCAD.Common;
using Xunit;

public class CommBaseTests
{
    [Fact]
    public void ConvertToKey_TurnsGoodCaptionsIntoKeysAndDropsUnknownOnes()
    {
        var dic = new Dictionary<string, string>
        {
            ["明细表行高(*)"] = " 6 ",
            ["明细表行宽(*)"] = "120",
            ["第二列起始行"] = "",
            ["第二列插入点"] = "300,60",
            ["第五列起始行"] = "40",
            ["备注"] = "x"
        };

        Assert.True(CommBase.ConvertToKey(ref dic));

        // Values are trimmed (" 6 " becomes "6"), an empty starting row is accepted, and 备注, which
        // has no key, is removed.
        Assert.Equal(new Dictionary<string, string> { ["BOMHEIGHT"] = "6", ["BOMWIDTH"] = "120", ["BOMSECONDLINE"] = "", ["BOMSTARTPOS2"] = "300,60", ["BOMFIVELINE"] = "40" }, dic);
    }

    [Fact]
    public void ConvertToKey_ReportsEveryBadValueAndLeavesTheDictionary()
    {
        TestDrawing.OpenStandard();
        var dic = new Dictionary<string, string> { ["明细表行高(*)"] = "0", ["第二列起始行"] = "2.5", ["第三列插入点"] = "300", ["明细表行宽(*)"] = "" };
        var given = dic;
        bool converted = true;

        string output = TestDrawing.CommandLineOutput(() => converted = CommBase.ConvertToKey(ref dic));

        Assert.False(converted);
        Assert.Same(given, dic);
        // Each bad value adds its caption, 输入错误 and a semicolon to one command-line line, and dic
        // still refers to the given dictionary.
        Assert.Equal("明细表行高输入错误;第二列起始行输入错误;第三列插入点输入错误;明细表行宽输入错误;\n", output);
    }

    [Theory]
    [InlineData("*Paper_Space1", "*PAPER_SPACE", true)]
    [InlineData("*Model_Space", "*Paper_Space", false)]
    [InlineData("*Paper", "*Paper_Space", false)]
    [InlineData("", "*Paper_Space", false)]
    [InlineData("*Paper_Space", "", false)]
    public void IsLikeString_MatchesAPrefixIgnoringCase(string text, string prefix, bool like)
    {
        // An empty text or an empty prefix gives false.
        Assert.Equal(like, CommBase.IsLikeString(text, prefix));
    }
}
