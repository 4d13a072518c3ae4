/*
 * Builds themed WPF elements (text, text boxes, chips, badges, buttons, dividers and hover or
 * click containers) from a Theme's brushes and fonts. Each method returns a new element with its
 * event handlers already attached. The handlers capture the element and the chosen brushes and
 * swap Background, BorderBrush or Opacity at runtime instead of using styles or templates. So a
 * caller that sets these properties itself will see them overwritten on the next mouse or focus
 * event. CreateChip reuses CreateText for its label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;
using Path = System.Windows.Shapes.Path;

namespace AppCore;

internal static class ElementFactory
{
    /// <summary>
    /// Fonts come from the theme: mono picks theme.Mono, otherwise theme.Sans. Text too long for
    /// its width is cut with an ellipsis instead of wrapping.
    /// </summary>
    public static TextBlock CreateText(Theme theme, string text, Brush brush, double size = 12.5, bool mono = false, bool semibold = false) => new()
    {
        Text = text,
        Foreground = brush,
        FontSize = size,
        FontFamily = mono ? theme.Mono : theme.Sans,
        FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// 可点击区域：悬停换底色，左键抬起时触发 onClick；禁用时不换底色、不触发。
    /// </summary>
    public static Border CreateClickable(UIElement child, Action onClick, Brush background, Brush hoverBackground, string? tip = null)
    {
        var border = new Border { Child = child, Background = background, Cursor = Cursors.Hand };
        if (tip is not null) border.ToolTip = tip;
        // Hover recolours only while enabled, but leaving always restores the base background, so
        // a border disabled while hovered still returns to normal.
        border.MouseEnter += (_, _) => { if (border.IsEnabled) border.Background = hoverBackground; };
        border.MouseLeave += (_, _) => border.Background = background;
        // The action runs when the button is released over the border. Marking the event handled
        // stops it bubbling to any clickable parents.
        border.MouseLeftButtonUp += (_, e) => { if (border.IsEnabled) { onClick(); e.Handled = true; } };
        return border;
    }

    /// <summary>
    /// 悬停时换底色的容器（不处理点击），平时背景透明。
    /// </summary>
    public static Border CreateHoverHighlight(UIElement child, Brush hoverBackground)
    {
        // A transparent brush, unlike a null background, keeps the whole border hit-testable, so
        // hover is also detected over empty padding.
        var border = new Border { Child = child, Background = Brushes.Transparent };
        border.MouseEnter += (_, _) => border.Background = hoverBackground;
        border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
        return border;
    }

    /// <summary>
    /// 参数来源徽标：按状态取 Teal / Amber / 灰色配色；给定 onClick 时可点击。
    /// </summary>
    public static Border CreateParamBadge(Theme theme, ParamState state, Action? onClick = null)
    {
        string text;
        Brush fg, edge, bg;
        // Any state other than Follow and Override gets the muted default look.
        switch (state)
        {
            case ParamState.Follow:
                text = UiText.当前跟随值(); fg = theme.Teal!; edge = theme.TealLine!; bg = Brushes.Transparent; break;
            case ParamState.Override:
                text = UiText.快速计时徽标_5206(); fg = theme.Amber!; edge = theme.AmberLine!; bg = theme.AmberSoft!; break;
            default:
                text = UiText.快速计时参数已重置(); fg = theme.Muted!; edge = theme.Line!; bg = Brushes.Transparent; break;
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Only Follow gets the small icon. It is drawn from a path geometry string that is parsed
        // on every call and scaled uniformly into a 10 by 10 box.
        if (state == ParamState.Follow)
        {
            panel.Children.Add(new Path
            {
                Data = Geometry.Parse(UiText.跟随图标几何()),
                Stroke = fg, StrokeThickness = 1.1, Width = 10, Height = 10,
                Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        panel.Children.Add(new TextBlock { Text = text, Foreground = fg, FontSize = 10.5, FontFamily = theme.Sans, VerticalAlignment = VerticalAlignment.Center });
        var chip = new Border
        {
            BorderBrush = edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Background = bg, Padding = new Thickness(3, 1, 3, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        // Without onClick the chip only displays. With it, the action runs regardless of
        // IsEnabled, unlike CreateClickable and CreateButton.
        if (onClick is not null)
        {
            chip.Cursor = Cursors.Hand; chip.ToolTip = UiText.清除覆盖回到跟随();
            chip.MouseLeftButtonUp += (_, e) => { onClick(); e.Handled = true; };
        }
        return chip;
    }

    public static Border CreateChip(Theme theme, Chip chip)
    {
        // Kinds other than Teal and Amber keep these muted colours and a transparent fill. Only
        // Amber also fills the background.
        var fg = theme.Muted!; var edge = theme.Line!;
        Brush bg = Brushes.Transparent;
        switch (chip.Kind)
        {
            case ChipKind.Teal: fg = theme.Teal!; edge = theme.TealLine!; break;
            case ChipKind.Amber: fg = theme.Amber!; edge = theme.AmberLine!; bg = theme.AmberSoft!; break;
        }
        // The right and bottom margins space chips apart when several sit in a row or wrap.
        return new Border
        {
            Margin = new Thickness(0, 0, 6, 4), BorderBrush = edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Background = bg, Padding = new Thickness(7, 1, 7, 1),
            Child = CreateText(theme, chip.Text, fg, 11),
        };
    }

    /// <summary>
    /// Monospaced boxes are right-aligned so numbers line up. error swaps the normal line colour
    /// for the amber one.
    /// </summary>
    public static TextBox CreateTextBox(Theme theme, string text, bool mono = true, bool error = false) => new()
    {
        Text = text,
        Background = theme.Background,
        Foreground = theme.Text,
        CaretBrush = theme.Text,
        BorderBrush = error ? theme.AmberLine : theme.Line,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(6, 2, 6, 2),
        FontFamily = mono ? theme.Mono : theme.Sans,
        FontSize = 12.5,
        TextAlignment = mono ? TextAlignment.Right : TextAlignment.Left,
        SelectionBrush = theme.Teal,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The aliases share values with the three base members, so CreateButton's checks against
    /// Primary and Warning also match Teal, Accent, Danger and Ember, and every other alias gets
    /// the plain look.
    /// </summary>
    public enum ButtonKind
    {
        Plain, Primary, Warning,
        // Other names the pages use for the same three looks.
        Default = Plain, Normal = Plain, Neutral = Plain, Ghost = Plain, Secondary = Plain,
        Teal = Primary, Accent = Primary,
        Danger = Warning, Ember = Warning,
    }

    /// <summary>
    /// 弹窗按钮：常规（1px 描边）/ 主要（Teal 填充）/ 警示（Amber）三种样式。
    /// 禁用时半透明，且不响应鼠标与键盘。
    /// </summary>
    public static Border CreateButton(Theme theme, string text, ButtonKind kind, Action onClick, string? tip = null)
    {
        // These are the Plain defaults. normalHover is the pressed background applied on mouse
        // down, not a hover colour.
        Brush fg = theme.Text!;
        Brush edge = theme.Line!;
        Brush bg = theme.Chrome!;
        Brush hoverBg = theme.Raise!;
        Brush normalHover = theme.TealSoft!;
        if (kind == ButtonKind.Primary)
        {
            // For Primary, hoverBg equals bg, so hovering shows no change and only pressing gives
            // feedback, with TealLine.
            fg = theme.OnTeal!; edge = theme.Teal!; bg = theme.Teal!; hoverBg = theme.Teal!; normalHover = theme.TealLine!;
        }
        else if (kind == ButtonKind.Warning)
        {
            // Warning is outlined only: transparent at rest, AmberSoft for both hover and press.
            fg = theme.Amber!; edge = theme.AmberLine!; bg = Brushes.Transparent; hoverBg = theme.AmberSoft!; normalHover = theme.AmberSoft!;
        }
        var label = new TextBlock
        {
            Text = text,
            Foreground = fg,
            FontFamily = theme.Sans,
            FontSize = 12.5,
            FontWeight = kind == ButtonKind.Primary ? FontWeights.SemiBold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var border = new Border
        {
            Child = label,
            Background = bg,
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Focusable = true,
        };
        if (tip is not null) border.ToolTip = tip;
        border.MouseEnter += (_, _) =>
        {
            if (border.IsEnabled)
            {
                border.Background = hoverBg;
                if (kind == ButtonKind.Plain) border.BorderBrush = theme.Teal;
            }
        };
        // Leaving restores both brushes whatever the enabled state, which also clears the teal
        // focus border set on keyboard focus.
        border.MouseLeave += (_, _) => { border.Background = bg; border.BorderBrush = edge; };
        // The tunnelling preview event sets the pressed look before the down event reaches the
        // label.
        border.PreviewMouseLeftButtonDown += (_, _) => { if (border.IsEnabled) border.Background = normalHover; };
        border.MouseLeftButtonUp += (_, e) =>
        {
            if (border.IsEnabled)
            {
                // After the click the background returns to hover if the pointer is still over the
                // button, otherwise to rest. For example, a Primary button ends on Teal either
                // way.
                border.Background = border.IsMouseOver ? hoverBg : bg;
                onClick();
                e.Handled = true;
            }
        };
        // Focusable lets the border take keyboard focus. The focus border is teal for every kind.
        border.GotKeyboardFocus += (_, _) => border.BorderBrush = theme.Teal;
        border.LostKeyboardFocus += (_, _) => border.BorderBrush = edge;
        border.KeyDown += (_, e) =>
        {
            // Enter and Space act as a click while enabled. Because KeyDown is used, a held key
            // repeats the action on each auto-repeat.
            if (!border.IsEnabled || (e.Key != Key.Enter && e.Key != Key.Space)) return;
            onClick();
            e.Handled = true;
        };
        // 1 when enabled, 0.45 when disabled. A border whose state never changes keeps its default
        // opacity.
        border.IsEnabledChanged += (_, e) => border.Opacity = e.NewValue is true ? 1 : 0.45;
        return border;
    }

    /// <summary>
    /// The thickness picks which edges draw, so new Thickness(0, 0, 0, 1) gives a single bottom
    /// rule.
    /// </summary>
    public static Border CreateDivider(Theme theme, Thickness t) => new() { BorderBrush = theme.Line, BorderThickness = t };

    /// <summary>
    /// Pixel snapping and layout rounding keep one-pixel lines sharp, and Display formatting
    /// favours crisp glyphs. The text mode is an inherited attached property, so it reaches the
    /// element's descendants.
    /// </summary>
    public static void ApplyCrispRendering(FrameworkElement element)
    {
        element.SnapsToDevicePixels = true;
        element.UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(element, TextFormattingMode.Display);
    }

}
