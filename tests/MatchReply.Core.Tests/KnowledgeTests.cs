/*
 * Tests cover loading replies from tables and Markdown, finding the default table by walking up
 * from the current directory, ranking query results, and segmenting text. Write puts each input
 * file in a fresh temp subdirectory, so files from different tests never collide.
 */
using MatchReply.Core.Knowledge;
using Xunit;

namespace MatchReply.Core.Tests;

/// <summary>One class, so tests that change the current directory never run beside the others.</summary>
public sealed class KnowledgeTests
{
    private static string Write(string name, string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mr").FullName, name);
        // Needed when name holds a folder, as in knowledge/replies.tsv; without it WriteAllText
        // would hit a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Theory]
    [InlineData("replies.tsv")]
    [InlineData("replies.txt")]
    [InlineData("replies.csv")]
    public void LoadTable_SkipsHeaderAndBlanks_SplitsOnFirstTab_ParsesHtml(string name)
    {
        // Rows cover each parsing case: header, CRLF ending, blank line, a reply with a second tab
        // that stays in the text, and a row with no tab, which gets empty text.
        var path = Write(name, "快捷词\t回复\n" +
            "退款\t您好<br/>3 天内到账 &amp; 原路返回<img src=\"img/a.png\"><br>详情 https://ex.com/r\r\n" +
            "\n" +
            "发货\t今天发货\t明天到\n" +
            "只有快捷词\n");
        var kb = KnowledgeBase.Load(path);

        // The skipped header and blank line take no id, so ids run 0, 1, 2.
        Assert.Equal(new[] { 0, 1, 2 }, kb.Blocks.Select(b => b.Id));
        Assert.Equal(new[] { "退款", "发货", "只有快捷词" }, kb.Blocks.Select(b => b.Title));
        Assert.Equal("您好\n3 天内到账 & 原路返回\n详情 https://ex.com/r", kb.Blocks[0].PlainText);
        Assert.Equal(new[] { "img/a.png" }, kb.Blocks[0].ImagePaths);
        Assert.Equal("今天发货\t明天到", kb.Blocks[1].PlainText);
        Assert.Equal("", kb.Blocks[2].PlainText);
        Assert.Equal(Path.GetDirectoryName(path), kb.BaseDir);
    }

    [Fact]
    public void LoadMarkdown_SplitsBlocks_TakesTitleAndImages()
    {
        var kb = KnowledgeBase.Load(Write("replies.md",
            "# 退款\n退款说明 ![图](img/r.png)\n---\n没有标题的一段正文内容超过二十个字的样子就会被截断\n---\n"));

        Assert.Equal(2, kb.Blocks.Count);
        Assert.Equal("退款", kb.Blocks[0].Title);
        Assert.Equal(new[] { "img/r.png" }, kb.Blocks[0].ImagePaths);
        // A block with no heading is titled by its first 20 characters plus an ellipsis, and the
        // trailing separator adds no empty block.
        Assert.Equal("没有标题的一段正文内容超过二十个字的样子…", kb.Blocks[1].Title);
    }

    [Fact]
    public void LocateDefault_WalksUp_PrefersTsvOverMd()
    {
        var tsv = Write("knowledge/replies.tsv", "退款\t好的\n");
        var root = Path.GetDirectoryName(Path.GetDirectoryName(tsv))!;
        File.WriteAllText(Path.Combine(root, "knowledge", "replies.md"), "# 退款\n");
        // Both files sit in root/knowledge, and the search starts two levels below root.
        var deep = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;
        var old = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(deep);
            Assert.Equal(tsv, KnowledgeBase.LocateDefault());
        }
        finally { Directory.SetCurrentDirectory(old); }
    }

    [Fact]
    public void Query_RanksExactThenPrefixThenTokens_TopNAndBlank()
    {
        var kb = KnowledgeBase.Load(Write("q.tsv",
            "发货\t发货时间，退款另议\n退款流程\t流程说明\n退款\t说明见 https://ex.com/shipping\n"));

        // Exact title first, title starting with the query second, then 发货, which matches only
        // through 退款 in its reply text.
        Assert.Equal(new[] { "退款", "退款流程", "发货" }, kb.Engine.Query("退款").Select(r => r.Block.Title));
        Assert.Equal(2, kb.Engine.Query("退款", topN: 2).Count);
        Assert.Empty(kb.Engine.Query("  "));
        Assert.Empty(kb.Engine.Query("shipping"));   // only inside a URL
    }

    [Fact]
    public void Query_EqualScoresKeepTableOrder()
    {
        var kb = KnowledgeBase.Load(Write("t.tsv", "x\t甲乙\ny\t丙丁\n"));
        // Each reply's text is half the query, so both blocks score the same.
        var results = kb.Engine.Query("丙丁甲乙");

        Assert.Equal(results[0].Score, results[1].Score);
        Assert.Equal(new[] { "x", "y" }, results.Select(r => r.Block.Title));
    }

    [Fact]
    public void SimpleSegmenter_DropsStopCharsAsSinglesOnly_AsciiRunIsOneToken_PunctuationGivesNothing()
    {
        var seg = new SimpleSegmenter();

        // 了 and 吗 are dropped as single tokens yet kept inside the bigrams 款了 and 了吗; an ASCII run
        // becomes one lowercased token.
        Assert.Equal(new[] { "退", "款", "退款", "款了", "了吗" }, seg.Cut("退款了吗"));
        Assert.Equal(new[] { "win11", "升", "级", "升级" }, seg.Cut("Win11 升级"));
        Assert.Empty(seg.Cut("，。!? "));
    }
}
