namespace MatchReply.Core.Knowledge;

/// <summary>内置轻量分词（可被 jieba.NET 替换）：
/// <list type="bullet">
///   <item>CJK 连续段：按字切分 + 二元组（字符级匹配达"仅差一字"的模糊效果）</item>
///   <item>ASCII/数字连续段：整体作一个 token（小写）</item>
///   <item>常见助词/语气词（“的/吗/了”…）单字过滤掉</item>
/// </list>
/// 其余噪声靠 TF-IDF 自然降低——主题词的 idf 高、高频字 idf 低。</summary>
public sealed class SimpleSegmenter : ISegmenter
{
    // ---------- 停用字（助词/语气词/代词/连词/副词，单字不参与检索/评分）----------
    // 目的：避免"我/是/了/的/不/吗…"这类口水字影响命中卡片的排序，同时减少倒排索引体积。
    // 非停用（保留）：名词/动词/专名由 TF-IDF 自然降权。
    // 设计：停用字只在单字 token 中剔除；二元组照常保留，评分由 TF-IDF(idf) 完成。

    /// <summary>剔除的常字（助词/代词/副词/从属连词/介词）。</summary>
    private static readonly HashSet<char> StopChars = new("的了么吗呢啊呀哦嗯吧是我您他她它们在和与及就都还把被给为对这那有没不一下个");

    public IReadOnlyList<string> Cut(string text)
    {
        // Order is single characters then bigrams for each CJK run. Duplicates can occur; Query
        // deduplicates them, while BuildBlock counts them.
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text)) return tokens;

        int i = 0, n = text.Length;
        while (i < n)
        {
            char c = text[i];
            if (IsCjk(c))
            {
                int start = i;
                while (i < n && IsCjk(text[i])) i++;               // 取连续 CJK 段
                AddCjkRun(text, start, i, tokens);
            }
            else if (IsAsciiWordChar(c))
            {
                int start = i;
                while (i < n && IsAsciiWordChar(text[i])) i++;
                // Letters and digits form one token, e.g. "Win11" → "win11". Non-ASCII letters
                // outside the CJK range produce nothing.
                tokens.Add(text[start..i].ToLowerInvariant());     // 整体 ASCII 词
            }
            else
            {
                i++;                                                // 标点/空白等不产生 token
            }
        }
        return tokens;
    }

    /// <summary>按字切分 + 相邻二元组；单字中的停用字被过滤。</summary>
    private static void AddCjkRun(string text, int start, int end, List<string> tokens)
    {
        // 单字：StopChars 中的字（"我/了/的/是/不/…"共 37 个）剔除；二元组全部保留。
        for (int i = start; i < end; i++)
        {
            var ch = text[i];
            if (StopChars.Contains(ch)) continue;                  // 剔除助词/代词/副词，减小索引体积
            tokens.Add(ch.ToString());                             // 标题命中加分需要单字词
        }
        // A run of length L gives L−1 bigrams, stop characters included. Example: "退款了" → 退, 款,
        // 退款, 款了.
        for (int i = start; i + 1 < end; i++)
            tokens.Add(text.Substring(i, 2));                      // 二元组（主要索引单位）
    }

    /// <summary>
    /// Only the basic CJK Unified Ideographs block counts; extension ideographs and full-width
    /// forms are skipped like punctuation.
    /// </summary>
    private static bool IsCjk(char c) => c >= '\u4E00' && c <= '\u9FFF';

    private static bool IsAsciiWordChar(char c) =>
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
}
