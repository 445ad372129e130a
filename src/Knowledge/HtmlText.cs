using System.Net;
using System.Text.RegularExpressions;

namespace MatchReply.Core.Knowledge;

/// <summary>表格回复单元格（单行图文混排 HTML，换行写作 &lt;br&gt;）→ 纯文本 + 图片路径。</summary>
public static class HtmlText
{
    /// <summary>
    /// Returns the cell's plain text (tags removed, &lt;br&gt; as line breaks, entities decoded,
    /// URLs kept) and the src of each &lt;img&gt; in order.
    /// </summary>
    public static (string Plain, List<string> Urls) Parse(string html)
    {
        var urls = new List<string>();
        foreach (Match m in ImgSrcRx.Matches(html)) urls.Add(WebUtility.HtmlDecode(m.Groups["src"].Value).Trim());
        var text = BrRx.Replace(html, "\n");                       // <br> → 换行
        text = WebUtility.HtmlDecode(TagRx.Replace(text, ""));      // 去标签，再解实体（&lt; 不被当作标签）
        var lines = text.Split('\n').Select(l => l.Trim());
        return (string.Join("\n", lines).Trim(), urls);
    }

    /// <summary>去掉 http/https URL（URL 不是搜索词）。A URL ends at whitespace or at the first non-ASCII character.</summary>
    public static string StripUrls(string text) => UrlRx.Replace(text, " ");

    private static readonly Regex BrRx = new(@"<br\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex TagRx = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex ImgSrcRx = new(@"<img\b[^>]*?\bsrc\s*=\s*(?:""(?<src>[^""]*)""|'(?<src>[^']*)'|(?<src>[^\s>]+))",
                                                 RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex UrlRx = new(@"https?://[!-~]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
