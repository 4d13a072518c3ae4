/*
 * Swallows chosen key-downs while the given document is active and focus is in AutoCAD's main
 * window, and passes each key's name to a callback. When the callback returns true, the key is
 * stored in Pending and an Esc press and release are posted to the main window. The static
 * CanRouteKeys gate is shared with CharacterFilter. Hooking starts in the constructor and ends in
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;

namespace App.Cabinet.Ui;

/// <summary>按键路由：焦点在 AutoCAD 主窗口时吞掉目标键交给回调，回调处理后合成 Esc 取消当前命令。</summary>
sealed class KeyInterceptor : IDisposable
{
    readonly Document _doc;
    readonly string _keys;            // 目标键，大写
    readonly Func<string, bool> _onKey;  // true=已处理

    /// <summary>
    /// Returns false when nothing has focus, when focus lies outside the main window, when a text
    /// box, combo box or password box is focused, or while an input method is composing.
    /// </summary>
    internal static bool CanRouteKeys()
    {
        var f = GetFocus();
        if (f == IntPtr.Zero) return false;
        // 焦点不在 AutoCAD 主窗口内时不拦
        var top = GetAncestor(f, 2);  // GA_ROOT
        if (top != Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle) return false;
        // 文本框/组合框聚焦时必须放行，否则输入受影响
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or
            System.Windows.Controls.ComboBox or System.Windows.Controls.PasswordBox) return false;
        var cx = ImmGetContext(f);
        if (cx != IntPtr.Zero)
        {
            try
            {
                // 输入法正在组字时放行
                if (ImmGetCompositionStringW(cx, 0x0008, IntPtr.Zero, 0) > 0) return false;  // GCS_COMPSTR=0x0008
            }
            finally { ImmReleaseContext(f, cx); }
        }
        return true;
    }

    public KeyInterceptor(Document doc, string keys, Func<string, bool> onKey)
    {
        _doc = doc; _keys = keys.ToUpperInvariant(); _onKey = onKey;
        System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += Pre;
    }

    /// <summary>最近一次被回调处理的键。</summary>
    public string? Pending { get; set; }

    void Pre(ref System.Windows.Interop.MSG msg, ref bool handled)
    {
        if (handled || msg.message != 0x0100    // WM_KEYDOWN
            || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != _doc) return;
        if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.None) return;
        if (!CanRouteKeys()) return;
        // Virtual-key codes for A–Z and 0–9 equal their characters. Numpad keys map to digits, so
        // 0x63 becomes "3", and both decimal keys map to ".".
        var k = msg.wParam.ToInt32();
        string? s = null;
        if (k is >= 0x41 and <= 0x5A) s = ((char)k).ToString();
        else if (k is >= 0x30 and <= 0x39) s = ((char)k).ToString();
        else if (k is >= 0x60 and <= 0x69) s = ((char)('0' + k - 0x60)).ToString();
        else if (k is 0x6E or 0xBE) s = ".";
        else if (k == 0x08) s = "backspace";
        if (s is null || _keys.IndexOf(s, StringComparison.Ordinal) < 0) return;  // 非目标键放行
        // Target keys never reach AutoCAD, even when repeated or when the callback declines them.
        handled = true;                              // 目标键一律吞掉
        if ((msg.lParam.ToInt64() & (1 << 30)) != 0) return;  // 长按重复不处理
        bool cmd;
        // A throwing callback is traced and treated as declined, so no Esc is sent.
        try { cmd = _onKey(s); }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex); cmd = false; }
        if (!cmd) return;
        // Pending is set before Esc is posted, so code reacting to the cancel can read which key
        // caused it.
        Pending = s;
        var main = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        PostMessageW(main, 0x0100, (IntPtr)0x1B, (IntPtr)1);     // 合成 Esc 取消当前命令
        // The key-up lParam sets bits 30 and 31, marking the key as previously down and now
        // released.
        PostMessageW(main, 0x0101, (IntPtr)0x1B, (IntPtr)(1L | (3L << 30)));
    }

    public void Dispose() => System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage -= Pre;


    [DllImport("user32.dll")]
    static extern bool PostMessageW(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern IntPtr GetFocus();
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);
    [DllImport("imm32.dll")]
    static extern IntPtr ImmGetContext(IntPtr hWnd);
    [DllImport("imm32.dll")]
    static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr himc);
    [DllImport("imm32.dll", CharSet = CharSet.Unicode)]
    static extern int ImmGetCompositionStringW(IntPtr himc, uint dwIndex, IntPtr lpBuf, uint dwBufLen);
}
