/*
 * Hosts a ComposerView in a dialog window sized from the screen work area and colored from the
 * given theme, or the current one when none is passed. The view signals closing with a result
 * flag, and Escape asks the view to cancel; Result and Applied read straight through to the view.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AppCore;
using Zennevio.Workbench;

namespace Zennevio.Workbench.Composer;

/// <summary>ComposerWindow — 구성 편집 창. 토큰은 현재 테마.</summary>
public sealed class ComposerWindow : Window
{
    private readonly ComposerView _view;

    public ComposerView View => _view;
    public ComposerModel Result => _view.Model;
    public bool Applied => _view.Applied;

    public ComposerWindow(ComposerModel model, ComposerHost host, Theme? theme = null)
    {
        var t = theme ?? Theme.Current;
        Title = $"Cabinet Composer · {model.Name}";
        Icon = LogoLoader.LogoIcon;
        // Width is the work area minus 40, clamped between 920 and 1360, so a 1920 work area gives
        // 1360 and a 1000 one gives 960. The minimum size uses a 60 margin and its own clamps.
        Width = Math.Min(1360, Math.Max(920, SystemParameters.WorkArea.Width - 40));
        Height = Math.Min(860, Math.Max(560, SystemParameters.WorkArea.Height - 40));
        MinWidth = Math.Min(1040, Math.Max(820, SystemParameters.WorkArea.Width - 60));
        MinHeight = Math.Min(600, Math.Max(500, SystemParameters.WorkArea.Height - 60));
        Background = t.Panel;
        Foreground = t.Text;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _view = new ComposerView(model, host, t);
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, so the handler falls back to a plain Close.
        _view.CloseRequested += a => { try { DialogResult = a; } catch (InvalidOperationException) { Close(); } };
        Content = _view;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { _view.Cancel(); e.Handled = true; }
        };
    }
}
