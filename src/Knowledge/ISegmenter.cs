namespace MatchReply.Core.Knowledge;

/// <summary>分词器：把文本切成检索 token（建索引与查询用同一个）。默认实现见 SimpleSegmenter。</summary>
public interface ISegmenter
{
    /// <summary>Cuts text into the tokens that are indexed and queried.</summary>
    IReadOnlyList<string> Cut(string text);
}
