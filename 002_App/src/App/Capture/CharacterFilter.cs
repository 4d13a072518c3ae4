/*
 * Adds an Enter keystroke after selected character keys typed into the active document. It hooks
 * the WPF thread message preprocessor from construction until Dispose, and only acts when
 * KeyInterceptor.CanRouteKeys allows it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;

namespace App.Cabinet.Ui;

/// <summary>按键补回车：焦点在 AutoCAD 主窗口时，对指定字符键补发一个回车。</summary>
sealed class CharacterFilter : IDisposable
{
    readonly Document _doc;
    readonly string _keys;

    internal CharacterFilter(Document doc, string? keys)
    {
        _doc = doc;
        // A null key list falls back to StringTable.StringAt5(). The list is upper-cased so that
        // comparing it with the upper-cased typed character ignores case.
        _keys = (keys ?? StringTable.StringAt5()).ToUpperInvariant();
        System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += Pre;
    }

    void Pre(ref System.Windows.Interop.MSG msg, ref bool handled)
    {
        // Only character messages for this filter's own document are handled, and only while
        // KeyInterceptor would route keys.
        if (handled || msg.message != 0x0102    // WM_CHAR
            || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != _doc) return;
        if (!KeyInterceptor.CanRouteKeys()) return;
        if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.None) return;
        // The WM_CHAR wParam carries the character code, so typing 'a' becomes 'A' before the
        // lookup.
        var c = char.ToUpperInvariant((char)msg.wParam.ToInt64());
        if (_keys.IndexOf(c) < 0) return;
        // An auto-repeated character (lParam bit 30 set) is swallowed, so holding a key down adds
        // no repeated Enters.
        if ((msg.lParam.ToInt64() & (1 << 30)) != 0) { handled = true; return; }  // 长按重复
        // The typed character itself is not marked handled and still reaches AutoCAD. The posted
        // carriage return is queued behind it.
        PostMessageW(msg.hwnd, 0x0102, (IntPtr)13, (IntPtr)1);   // 补发回车
    }

    public void Dispose() => System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage -= Pre;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool PostMessageW(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
}
