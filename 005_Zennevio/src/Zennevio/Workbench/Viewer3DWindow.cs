/*
 * Hosts a Viewer3DView in its own window, sized to the screen work area, themed like the view, and
 * closed by Escape.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using AppCore;
using Zennevio.Workbench.Admin;

namespace Zennevio.Workbench;

public sealed class Viewer3DWindow : Window
{
    private readonly Viewer3DView view;

    public Viewer3DView View => view;

    public Viewer3DWindow(string title, IReadOnlyList<Box3D> boxes)
    {
        var theme = Theme.Current;
        base.Title = Localization.UiText.dxk() + title;
        base.Icon = LogoLoader.LogoIcon;
        // Work area minus 60, clamped to 700–980 wide and 500–720 tall: a 1920-wide area gives
        // 980, and an 800-wide one gives 740.
        base.Width = Math.Min(980, Math.Max(700, SystemParameters.WorkArea.Width - 60));
        base.Height = Math.Min(720, Math.Max(500, SystemParameters.WorkArea.Height - 60));
        base.Background = theme.Panel;
        base.Foreground = theme.Text;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The same theme is passed on, so the window and the view share colors.
        view = new Viewer3DView(title, boxes, theme);
        base.Content = View;
        KeyDown += new KeyEventHandler(OnWindowKeyDown);
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape goes no further once the window is closing.
            Close();
            e.Handled = true;
        }
    }
}
