/*
 * Command-line entry point that exits with code 1 when no reply table is found; otherwise it
 * prints each match with its score, indented reply lines and image paths, and exits 0.
 */
using MatchReply.Core.Knowledge;

// 用户输入 = 参数以空格连接；找到默认表格、加载并按相关度打印回复。
var input = string.Join(' ', args);
var path = KnowledgeBase.LocateDefault();
if (path == null)
{
    Console.Error.WriteLine("No knowledge/replies.tsv or knowledge/replies.md found here or above.");
    return 1;
}
var kb = KnowledgeBase.Load(path);
Console.WriteLine($"{path}: {kb.Blocks.Count} replies");
foreach (var r in kb.Engine.Query(input))
{
    Console.WriteLine($"[{r.Score:0.00}] {r.Block.Title}");
    Console.WriteLine("  " + r.Block.PlainText.Replace("\n", "\n  "));
    // Image paths are relative to the table's folder, so each is joined with BaseDir before
    // printing.
    foreach (var img in r.Block.ImagePaths) Console.WriteLine("  image: " + Path.Combine(kb.BaseDir, img));
}
return 0;
