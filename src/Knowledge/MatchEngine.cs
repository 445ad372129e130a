/*
 * Ranks reply blocks against one input string. Each distinct query token found in the index adds a
 * length weight times a smoothed idf, plus a title bonus when the block's title contains that
 * token. Large fixed bonuses are then added when a title equals the whole input or is
 * prefix-related to it. The constructor builds the inverted index, idf table and title lookup
 * once; Query only reads them. Block list positions serve as keys, and results are ordered by
 * score, then Id.
 */
namespace MatchReply.Core.Knowledge;

/// <summary>给定用户输入，返回按相关度排序的前 N 个回复块（离线、确定性，FR-2.2）。</summary>
public sealed class MatchEngine
{
    private readonly IReadOnlyList<ReplyBlock> _blocks;
    private readonly ISegmenter _segmenter;
    private readonly Dictionary<string, List<int>> _index = new();   // token → 含该 token 的块 id（去重）
    private readonly Dictionary<string, double> _idf = new();        // 100 多个块的小语料 → 平滑的 idf
    private readonly Dictionary<string, List<int>> _shortcut = new(); // 快捷词(标题) → 块 id（精确匹配专用）

    public MatchEngine(IReadOnlyList<ReplyBlock> blocks, ISegmenter segmenter)
    {
        _blocks = blocks; _segmenter = segmenter;

        var docFreq = new Dictionary<string, int>();   // token → 语料频率（用于 idf）
        for (int i = 0; i < blocks.Count; i++)
            foreach (var tok in blocks[i].TokenFreq.Keys)
            {
                // TokenFreq keys are unique per block, so each posting list gets a block at most
                // once, and docFreq counts the blocks containing the token.
                if (!_index.TryGetValue(tok, out var list)) _index[tok] = list = new List<int>();
                list.Add(i);
                docFreq[tok] = docFreq.GetValueOrDefault(tok) + 1;
            }
        var n = Math.Max(1, blocks.Count);
        // With N = 100, a token in 1 block gets log(101/1.5)+1 ≈ 5.21, and a token in all 100 gets
        // ≈ 1.005. Since df never exceeds N, idf stays above 1.
        foreach (var kv in docFreq)   // 平滑 idf：log((N+1)/(df+0.5))+1 → 区分度更好的小语料
            _idf[kv.Key] = Math.Log((n + 1.0) / (kv.Value + 0.5)) + 1.0;

        for (int i = 0; i < blocks.Count; i++)   // 回复块标题是快捷词 → 输入完全相同时取精确匹配
        {
            // Keys are trimmed and lowercased the same way Query normalises the input. Duplicate
            // titles share one list, so every such block receives the bonus.
            var key = blocks[i].Title.Trim().ToLowerInvariant();
            if (key.Length == 0) continue;
            if (!_shortcut.TryGetValue(key, out var list)) _shortcut[key] = list = new List<int>();
            list.Add(i);
        }
    }

    public IReadOnlyList<MatchResult> Query(string input, int topN = 5)
    {
        var results = new List<MatchResult>();
        if (string.IsNullOrWhiteSpace(input)) return results;

        var scores = new Dictionary<int, double>();
        var qTokens = new HashSet<string>();
        foreach (var tok in _segmenter.Cut(input))
        {
            // Each query token counts once. Scoring uses only whether a block contains the token,
            // never the counts in TokenFreq.
            if (!qTokens.Add(tok)) continue;                       // 由二元组+单字拆分产生的重复 query token
            if (!_index.TryGetValue(tok, out var docs)) continue;
            double idf = _idf.GetValueOrDefault(tok, 1.0);
            // For a bigram with idf 3 in a block whose title contains it, the score is 2·3 + 3·3 =
            // 15; a single character with the same idf gets 0.4·3 + 9 = 10.2.
            double charWeight = tok.Length >= 2 ? 2.0 : 0.4;      // 二元组 > 单字（单字仅作支撑）
            foreach (var blockId in docs)
            {
                double tfidf = charWeight * idf;
                if (_blocks[blockId].TitleTokens.Contains(tok)) tfidf += TitleBonus * idf;  // 标题命中加分
                scores[blockId] = scores.GetValueOrDefault(blockId) + tfidf;
            }
        }

        // The whole trimmed input is compared with titles, independent of tokenisation.
        var qLow = input.Trim().ToLowerInvariant();
        if (qLow.Length > 0)
        {
            // 快捷词(标题)完全相同优先匹配，绝对优先展示
            if (_shortcut.TryGetValue(qLow, out var hit))
                foreach (var blockId in hit) scores[blockId] = scores.GetValueOrDefault(blockId) + ExactBonus;
            // 快捷词为部分字符匹配：快捷词以输入开头，或输入以快捷词开头
            foreach (var (key, list) in _shortcut)
            {
                // Titles shorter than 2 characters are skipped. The exact key is skipped so an
                // exact hit does not also collect PrefixBonus. A one-character input still adds
                // the bonus to every title starting with it.
                if (key.Length < 2 || key == qLow) continue;
                if (key.StartsWith(qLow) || qLow.StartsWith(key))
                    foreach (var blockId in list) scores[blockId] = scores.GetValueOrDefault(blockId) + PrefixBonus;
            }
        }

        // Only blocks that gained some score appear, so input with no indexed token and no title
        // hit returns an empty list.
        foreach (var (id, s) in scores) results.Add(new MatchResult(_blocks[id], s));
        results.Sort((a, b) =>                              // 分数降序；分数相同时按表内顺序（Id）排列
        {
            int cmp = b.Score.CompareTo(a.Score);
            return cmp != 0 ? cmp : a.Block.Id.CompareTo(b.Block.Id);
        });
        int take = Math.Min(topN, results.Count);
        // With topN at least as large as the count, the sorted list itself is returned; otherwise
        // its first topN entries are.
        return take == results.Count ? results : results.GetRange(0, take);
    }

    private const double TitleBonus = 3.0;      // 标题命中加分（文档权重的"标题字段"）
    /// <summary>
    /// The exact-title bonus is far above typical per-token sums, placing exact title matches
    /// first.
    /// </summary>
    private const double ExactBonus = 1000.0;   // 快捷词完全相同 → 绝对优先
    private const double PrefixBonus = 30.0;    // 快捷词为部分匹配（包含关系）→ 优先于普通命中
}

/// <summary>匹配结果：回复块 + 相关度分数。</summary>
public sealed record MatchResult(ReplyBlock Block, double Score);

/// <summary>知识块：标题（快捷词）+ 完整回复。</summary>
public sealed class ReplyBlock
{
    /// <summary>表内顺序序号（TSV 行 / MD 块，0 起）；评分相同时排列顺序 = 表内 = Id 顺序。</summary>
    public required int Id { get; init; }
    /// <summary>第 1 列/标题。</summary>
    public required string Title { get; init; }
    /// <summary>完整回复（表格块 = 单元格 HTML；MD = Markdown 文本）。</summary>
    public required string RawMarkdown { get; init; }
    /// <summary>纯文本（含 URL）。</summary>
    public required string PlainText { get; init; }
    /// <summary>文中/行中自带的图片路径（相对知识库目录）。</summary>
    public required IReadOnlyList<string> ImagePaths { get; init; }
    /// <summary>分词 → 词频（TF-IDF 用）。</summary>
    public required IReadOnlyDictionary<string, int> TokenFreq { get; init; }
    /// <summary>标题的分词集合（标题命中加分）。</summary>
    public required IReadOnlySet<string> TitleTokens { get; init; }
}
