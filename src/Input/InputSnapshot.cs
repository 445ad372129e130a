using System.Windows;

namespace MatchReply.Core.Input;

/// <summary>对话底栏输入区的一帧快照：文本 + 光标/输入矩形（屏幕坐标）。</summary>
public sealed record InputSnapshot(string Text, Rect InputRect, Rect? CaretRect);
