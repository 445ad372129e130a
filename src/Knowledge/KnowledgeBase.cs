/*
 * Loads reply blocks either from a tab-separated table or from Markdown, chosen by file extension.
 * Each block gets its plain text, image paths and token frequencies, and the whole list goes to a
 * MatchEngine built with the same segmenter. Ids are assigned 0, 1, 2… in file order, counting
 * only blocks that are kept. The engine uses list positions as keys and Ids for tie-breaking, so
 * the two must stay equal. The file's directory is kept as the base for relative paths.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace MatchReply.Core.Knowledge;

/// <summary>以表格（*.md/.tsv/.txt）为准加载回复知识库并建立匹配索引（FR-2.1/FR-2.2）。
/// 列格式：第 1 列 = 快捷词（标题 / 关键词），第 2 列 = 整个回复块（图文混排 HTML，见 HtmlText）。
/// 也接受旧式 Markdown——按 "---" 分块而 # 标题行和首段正文自动识别。</summary>
public sealed class KnowledgeBase
{
    /// <summary>全部回复块。</summary>
    public IReadOnlyList<ReplyBlock> Blocks { get; }

    /// <summary>匹配引擎（TF‑IDF + 倒排 + 快捷词精确/前缀）。</summary>
    public MatchEngine Engine { get; }

    /// <summary>知识库文件所在目录（图片等相对路径的基准）。</summary>
    public string BaseDir { get; }

    private KnowledgeBase(IReadOnlyList<ReplyBlock> blocks, ISegmenter seg, string baseDir)
    {
        Blocks = blocks;
        BaseDir = baseDir;
        // The engine must use the same segmenter as block building, or query tokens would not
        // match indexed tokens.
        Engine = new MatchEngine(blocks, seg);
    }

    /// <summary>按优先级查找默认表格：base/knowledge/replies.tsv → replies.md（包括上级若干级目录）。</summary>
    public static string? LocateDefault()
    {
        var names = new[] { "replies.tsv", "replies.md" };
        // The current directory is searched before the application base directory. From each, the
        // search walks up to the root, and at every level replies.tsv is tried before replies.md
        // in a knowledge subfolder. The first existing file wins.
        foreach (var anchor in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            var d = new DirectoryInfo(anchor);
            while (d != null) { foreach (var n in names) { var p = Path.Combine(d.FullName, "knowledge", n); if (File.Exists(p)) return p; } d = d.Parent; }
        }
        return null;
    }

    /// <summary>从表格或 Markdown 加载知识库（按扩展名自动识别）。</summary>
    public static KnowledgeBase Load(string path, ISegmenter? segmenter = null)
    {
        segmenter ??= new SimpleSegmenter();
        var full = Path.GetFullPath(path);
        var baseDir = Path.GetDirectoryName(full) ?? ".";
        var ext = Path.GetExtension(full).ToLowerInvariant();
        // .txt and .csv also go to LoadTable, which splits only on tabs. Any other extension is
        // parsed as Markdown.
        var blocks = (ext == ".tsv" || ext == ".txt" || ext == ".csv") ? LoadTable(full, segmenter) : LoadMarkdown(full, segmenter);
        return new KnowledgeBase(blocks, segmenter, baseDir);
    }

    // ---------- TSV / 表格形式（优选）------------------------------------

    private static List<ReplyBlock> LoadTable(string path, ISegmenter seg)
    {
        var blocks = new List<ReplyBlock>();
        int id = 0;
        foreach (var rawLine in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Only the first tab splits the line, so later tabs stay inside the cell. A line with
            // no tab becomes a title with an empty cell.
            var tab = line.IndexOf('\t');
            var title = (tab < 0 ? line.Trim() : line[..tab].Trim());
            var cell = (tab < 0 ? "" : line[(tab + 1)..].Trim());
            // The header row is recognised only by its first-column text being exactly the header
            // word; an Id is spent only on rows that are kept.
            if (title.Length == 0 || title == "快捷词") continue;            // 空行/表头
            var (plain, urls) = HtmlText.Parse(cell);
            blocks.Add(BuildBlock(id++, title, cell, plain, urls, seg));
        }
        return blocks;
    }

    // ---------- Markdown 形式 ---------------------------------------------

    private static List<ReplyBlock> LoadMarkdown(string path, ISegmenter seg)
    {
        var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        var blocks = new List<ReplyBlock>();
        int id = 0;
        foreach (var piece in SplitMarkdownBlocks(text))
        {
            var raw = piece.Trim();
            if (raw.Length == 0) continue;
            var images = new List<string>();
            // Image paths are collected in order of appearance. The images are then replaced by a
            // space, so alt text never reaches the plain text or the tokens.
            foreach (Match m in ImageMdRx.Matches(raw)) images.Add(m.Groups["path"].Value.Trim());
            var plain = StripMarkdown(ImageMdRx.Replace(raw, " ")).Trim();
            var titleText = ExtractMdTitle(raw);
            blocks.Add(BuildBlock(id++, titleText, raw, plain, images, seg));
        }
        return blocks;
    }

    /// <summary>按 `---` 切分（不丢内部空行）。</summary>
    private static IEnumerable<string> SplitMarkdownBlocks(string text)
    {
        var sb = new System.Text.StringBuilder();
        // CRLF is normalised to LF so appended lines carry no stray CR characters.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // The separator line itself is dropped. A leading or doubled separator yields an empty
            // piece, which LoadMarkdown skips.
            if (line.Trim() == "---") { yield return sb.ToString(); sb.Clear(); }
            else sb.Append(line).Append('\n');
        }
        yield return sb.ToString();
    }

    /// <summary>`#` 标题 > 首段正文前 20 字 > 空。（Markdown 形式用）。</summary>
    private static string ExtractMdTitle(string raw)
    {
        foreach (var line in raw.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0) continue;
            // Only a level-one "# " heading is returned as the title. A "## x" line falls through
            // to the body path, where StripMarkdown removes the hashes and the text is truncated.
            if (t.StartsWith("# ")) return t[2..].Trim();
            var body = StripMarkdown(ImageMdRx.Replace(t, " ")).Trim();
            if (body.Length > 0) return Truncate(body);
        }
        return "";
    }

    private static string StripMarkdown(string s)
    {
        s = Regex.Replace(s, @"^#{1,6}\s*", "", RegexOptions.Multiline);
        // Asterisks, backticks and "> " are removed anywhere in the text, not only at line starts.
        return s.Replace("*", "").Replace("`", "").Replace("> ", "");
    }

    private static ReplyBlock BuildBlock(int id, string title, string raw, string plain,
                                         IReadOnlyList<string> images, ISegmenter seg)
    {
        // The title is prepended so its tokens enter TokenFreq, and therefore the index, even when
        // the body never repeats them.
        var tokenSource = title + " " + HtmlText.StripUrls(plain);   // URL 不是搜索词 → 剥掉
        var freq = new Dictionary<string, int>();
        foreach (var tok in seg.Cut(tokenSource)) freq[tok] = freq.GetValueOrDefault(tok) + 1;
        var titleToks = new HashSet<string>(seg.Cut(title));
        // An empty title falls back to the truncated plain text for display and shortcut lookup.
        // TitleTokens, however, was cut from the empty title, so such blocks never get the title
        // bonus.
        return new ReplyBlock { Id = id, Title = title.Length > 0 ? title : Truncate(plain), RawMarkdown = raw, PlainText = plain,
                                ImagePaths = images, TokenFreq = freq, TitleTokens = titleToks };
    }

    /// <summary>
    /// A 25-character string becomes its first 20 characters plus "…".
    /// </summary>
    private static string Truncate(string s, int max = 20) => s.Length <= max ? s : s[..max] + "…";

    private static readonly Regex ImageMdRx = new(@"!\[(?<alt>[^\]]*)\]\((?<path>[^)]*)\)", RegexOptions.Compiled);
}
