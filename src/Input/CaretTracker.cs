/*
 * Reads the caret of the foreground window's GUI thread through user32 and returns it as a
 * rectangle in screen coordinates, or null as soon as any step fails. The chain runs from the
 * foreground window to its owning thread id, then to GUITHREADINFO, which holds the caret's window
 * and its client-space rectangle. Only the top-left corner goes through ClientToScreen; width and
 * height are taken from the client rectangle unchanged.
 */
using System.Runtime.InteropServices;

namespace MatchReply.Core.Input;

/// <summary>用户正在输入句子。取当前前台窗口最靠近用户正在输入的光标位置 + 文本框屏幕矩形
/// （屏幕坐标 = 顶部区域如何“跟随输入”的基础）。读取不到时由 UI 回退。
/// 已知限制：终端/Electron/某些 Web 输入框不支持，UIA 路径补洞。</summary>
public static class CaretTracker
{
    /// <summary>若前台线程暴露插入光标（Win32 编辑控件 / 旧式 GUI 线程），返回光标矩形的屏幕坐标。
    /// 浏览器/Electron 输入框看不到光标 → null（由 UIA 来解）。</summary>
    public static System.Windows.Rect? TryGetCaretRect()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        // GetGUIThreadInfo works per thread, so only the thread id is kept and the process id is
        // discarded.
        uint tid = GetWindowThreadProcessId(hwnd, out _);

        // cbSize must hold the struct size before the call, otherwise GetGUIThreadInfo rejects the
        // structure.
        var gti = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        // A zero hwndCaret means the thread owns no caret, which is the usual result for inputs
        // that draw their own cursor.
        if (!GetGUIThreadInfo(tid, ref gti) || gti.hwndCaret == IntPtr.Zero) return null;

        var pt = new POINT { x = gti.rcCaret.left, y = gti.rcCaret.top };
        if (!ClientToScreen(gti.hwndCaret, ref pt)) return null;

        // Width and height are clamped to at least 1, so a caret with left 100 and right 100 still
        // yields a rectangle 1 wide.
        double w = Math.Max(1, gti.rcCaret.right - gti.rcCaret.left);
        double h = Math.Max(1, gti.rcCaret.bottom - gti.rcCaret.top);
        return new System.Windows.Rect(pt.x, pt.y, w, h);
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", SetLastError = true)] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        /// <summary>
        /// Field order must match the native GUITHREADINFO layout, because Sequential layout
        /// marshals the fields in declaration order.
        /// </summary>
        public int cbSize; public uint flags; public IntPtr hwndActive, hwndFocus,
            hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret;
    }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }
}
