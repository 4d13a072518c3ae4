/*
 * Hosts a CabinetParamsView in an owner-centered window sized to the screen, passing the sheet and
 * the preview, apply and restore callbacks straight through to it. The view decides when to close
 * through CloseRequested. The window turns that into a DialogResult and sets a flag so that
 * closing keeps the draft. Any other close, such as the title-bar button, discards pending draft
 * entries first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using AppCore;
using Localization;

namespace Zennevio.Workbench.Params;

/// <summary>
/// 櫃體參數設定視窗：包住 CabinetParamsView，提供預覽、套用與還原參數。
/// </summary>
public sealed class CabinetParamsWindow : Window
{
    // View 已決定關閉結果後，Closing 不再丟棄草稿。
    bool approved;
    readonly CabinetParamsView view;
    public CabinetParamsView View => view;
    public bool Applied => this.View.Applied;

    public CabinetParamsWindow(ParamSheet sheet, Func<string, string, ParamApplyResult> preview, Func<IReadOnlyDictionary<string, string>, ParamApplyResult> apply, Func<string, ParamApplyResult> restore, Theme? theme = null)
    {
        var palette = theme ?? Theme.Current;
        this.Title = UiText.CabinetParamsTitle() + sheet.Title;
        this.Icon = LogoLoader.LogoIcon;
        // Each size is the work-area size minus a margin, clamped between two bounds: a 1920-wide
        // area gives 1880, which is capped to 1180, while a 1024-wide area gives 984.
        this.Width = Math.Min(1180, Math.Max(760, SystemParameters.WorkArea.Width - 40));
        this.Height = Math.Min(780, Math.Max(520, SystemParameters.WorkArea.Height - 40));
        this.MinWidth = Math.Min(860, Math.Max(680, SystemParameters.WorkArea.Width - 60));
        this.MinHeight = Math.Min(540, Math.Max(460, SystemParameters.WorkArea.Height - 60));
        this.Background = palette.Panel;
        this.Foreground = palette.Text;
        this.ShowInTaskbar = false;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.view = new CabinetParamsView(sheet, preview, apply, restore, palette);
        this.View.CloseRequested += close => ResolveDialogClose(close);
        this.Content = this.View;
        this.KeyDown += (_, e) => { if (e.Key == Key.Escape) { this.View.Cancel(); e.Handled = true; } };
        this.Closing += (_, _) => { if (!approved && this.View.Draft.Count > 0) this.View.DiscardPending(); };
    }

    /// <summary>Sets the dialog result, falling back to Close() when the window is not shown as a dialog.</summary>
    void ResolveDialogClose(bool close)
    {
        // This flag is set before DialogResult because assigning DialogResult closes the window
        // and fires Closing, which would otherwise discard the draft.
        approved = true;
        try { this.DialogResult = close; }
        catch (InvalidOperationException) { this.Close(); }
    }
}
