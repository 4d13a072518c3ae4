/*
 * Builds themed WPF controls for a workbench screen from a Theme's brushes and fonts: segmented
 * selectors, a two-choice toggle, a popup dropdown, text boxes, link buttons, tags, titled
 * sections, key/value rows and tab strips. Every factory returns a new element tree. The segmented
 * control and dropdown keep their current selection in captured local variables inside closures,
 * not in fields. They update their own visuals first, then report the new value through the
 * caller's callback. Colour helpers turn brushes into colours, make frozen translucent brushes,
 * and judge a theme dark by its background's brightness.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;

namespace AppCore;

internal static class WorkbenchWidgets
{
    /// <summary>
    /// A theme is dark when its background luminance is below 0.5. For example, (30,30,30) gives
    /// 30/255 ≈ 0.12, which is dark. A non-solid background falls back to Gray (128,128,128),
    /// giving ≈ 0.502, which is not dark.
    /// </summary>
    public static bool IsDarkTheme(Theme theme)
    {
        return Luminance(theme.Background) < 0.5;
    }

    public static Brush ErrorBrush(Theme theme)
    {
        return theme.Error;
    }

    public static Brush ErrorSoftBrush(Theme theme)
    {
        return theme.ErrorSoft;
    }

    public static Brush ToFrozenBrush(Color color)
    {
        SolidColorBrush brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so one instance can be shared by many elements and
        // read from other threads.
        brush.Freeze();
        return brush;
    }

    public static Color ToColor(Brush brush)
    {
        // Only a SolidColorBrush has a single colour. Gradients, other brush types and null all
        // map to Colors.Gray.
        SolidColorBrush solid = brush as SolidColorBrush;
        if ((object)solid == null)
        {
            return Colors.Gray;
        }
        return solid.Color;
    }

    public static Brush WithAlpha(Brush brush, byte alpha)
    {
        Color color = ToColor(brush);
        // The RGB channels are kept and the alpha is replaced, not multiplied. Alpha 64 gives
        // about 25% opacity whatever the source alpha was.
        Color faded = Color.FromArgb(alpha, color.R, color.G, color.B);
        return ToFrozenBrush(faded);
    }

    private static double Luminance(Brush brush)
    {
        Color color = ToColor(brush);
        // Uses the BT.601 luma weights, which sum to 1, so the result runs from 0 (black) to 1
        // (white).
        return (0.299 * (double)color.R + 0.587 * (double)color.G + 0.114 * (double)color.B) / 255.0;
    }

    private static string ToInvariantString(Brush brush)
    {
        Color color = ToColor(brush);
        // The invariant culture keeps the text form of the colour the same under every locale.
        return color.ToString(CultureInfo.InvariantCulture);
    }

    public static ResourceDictionary CreateChromeResources(Theme theme)
    {
        return WorkbenchChrome.Create(theme);
    }

    public static void ApplyChrome(FrameworkElement element, Theme theme)
    {
        WorkbenchChrome.Apply(element, theme);
    }

    public static ScrollViewer CreateScrollViewer(UIElement content, bool horizontal = false)
    {
        ScrollViewer val = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Disabling horizontal scrolling makes content measure to the viewer's width, so it wraps
        // or stretches instead of growing sideways.
        val.HorizontalScrollBarVisibility = (horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
        val.Content = content;
        // The viewer itself takes no keyboard focus, leaving focus to the controls inside it.
        val.Focusable = false;
        return val;
    }

    public static FrameworkElement CreateSegmentedControl(Theme theme, IReadOnlyList<string> labels, string selected, bool amber,
        System.Action<string> onChange, bool fill = false)
    {
        Border wrap = new Border
        {
            BorderBrush = theme.Line,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(3.0),
            HorizontalAlignment = (fill ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        // With fill, a one-row UniformGrid gives every segment equal width. Otherwise a horizontal
        // StackPanel sizes each segment to its text.
        Panel Host = fill ? new UniformGrid
        {
            Rows = 1
        } : new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        wrap.Child = Host;
        // rebuild is declared as null first so the lambda can refer to itself: each segment's
        // click handler calls rebuild to redraw the whole row.
        System.Action rebuild = null;
        rebuild = delegate
        {
            Host.Children.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                string lbl = labels[i];
                // Selection is plain string equality. If selected matches no label, no segment is
                // highlighted; if labels repeat, every copy of the selected label is highlighted.
                bool cur = lbl == selected;
                Brush FG = cur ? (amber ? theme.Amber : theme.Teal) : theme.Muted;
                Brush BG = cur ? (amber ? theme.AmberSoft : theme.TealSoft) : Brushes.Transparent;
                Border segment = ElementFactory.CreateClickable(new TextBlock
                {
                    Text = lbl,
                    Foreground = FG,
                    FontFamily = theme.Sans,
                    FontSize = 12.0,
                    Margin = new Thickness(fill ? 3 : 9, 3.0, fill ? 3 : 9, 3.0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }, delegate
                {
                    // Clicking the current segment does nothing. Otherwise the captured selection
                    // is updated and the row redrawn before onChange runs, so the control already
                    // shows the new value inside the callback.
                    if (!(selected == lbl))
                    {
                        selected = lbl;
                        rebuild();
                        onChange(lbl);
                    }
                }, BG, cur ? BG : theme.Raise, null);
                segment.BorderBrush = theme.Line;
                // Only a right-hand divider is drawn, and not on the last segment, so it never
                // doubles up with the outer border of wrap.
                segment.BorderThickness = new Thickness(0.0, 0.0, (i < labels.Count - 1) ? 1.0 : 0.0, 0.0);
                segment.ToolTip = lbl;
                Host.Children.Add(segment);
            }
        };
        rebuild();
        return wrap;
    }

    public static FrameworkElement CreateToggle(Theme theme, bool isOn, bool amber, System.Action<bool> onChange)
    {
        // The label from UiText.duh() stands for true and the one from UiText.dug() for false,
        // both when choosing the initial selection and when reporting changes.
        return CreateSegmentedControl(theme,
            [UiText.duh(), UiText.dug()],
            isOn ? UiText.duh() : UiText.dug(),
            amber, delegate (string p)
            {
                // The callback gets true only when the picked label equals UiText.duh(); any other
                // label reports false.
                onChange(p == UiText.duh());
            });
    }

    public static FrameworkElement CreateDropdown(Theme theme, IReadOnlyList<string> labels, string selected, bool amber,
        System.Action<string> onChange, double minWidth = 120.0, bool fill = false)
    {
        TextBlock faceText = ElementFactory.CreateText(theme, selected, amber ? theme.Amber : theme.Text, 12.5, false, false);
        TextBlock arrow = ElementFactory.CreateText(theme, UiText.drl(), theme.Dim, 11.0, false, false);
        arrow.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
        // The arrow is docked right and added before the text, so the text, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(arrow, System.Windows.Controls.Dock.Right);
        Border face = new Border
        {
            Background = theme.Background,
            BorderBrush = amber ? theme.AmberLine : theme.Line,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(3.0),
            Padding = new Thickness(7.0, 3.0, 6.0, 3.0),
            Child = new DockPanel
            {
                Children =
                {
                    arrow,
                    faceText
                }
            },
            Cursor = System.Windows.Input.Cursors.Hand,
            MinWidth = minWidth,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = (fill ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left)
        };
        StackPanel menu = new StackPanel();
        Popup pop = new Popup
        {
            PlacementTarget = face,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = theme.Raise,
                BorderBrush = theme.Line,
                BorderThickness = new Thickness(1.0),
                Child = menu,
                MinWidth = minWidth
            }
        };
        // restLine lets MouseLeave restore the resting border. Amber dropdowns keep their amber
        // line on hover, because MouseEnter changes only non-amber faces.
        Brush restLine = amber ? theme.AmberLine : theme.Line;
        face.MouseEnter += delegate
        {
            if (!amber)
            {
                face.BorderBrush = theme.TealLine;
            }
        };
        face.MouseLeave += delegate
        {
            face.BorderBrush = restLine;
        };
        face.MouseLeftButtonUp += delegate (object sender, MouseButtonEventArgs e)
        {
            // The menu is rebuilt on every open, so its highlight follows the current selection
            // and it lists whatever labels holds at that moment.
            menu.Children.Clear();
            foreach (string lbl in labels)
            {
                string t = lbl;
                menu.Children.Add(ElementFactory.CreateClickable(new TextBlock
                {
                    Text = lbl,
                    Foreground = (lbl == selected) ? theme.Teal : theme.Text,
                    FontFamily = theme.Sans,
                    FontSize = 12.5,
                    Margin = new Thickness(10.0, 4.0, 10.0, 4.0)
                }, delegate
                {
                    // The popup closes on any item click. onChange fires and the face text changes
                    // only when a different item is picked.
                    pop.IsOpen = false;
                    if (!(selected == t))
                    {
                        selected = t;
                        faceText.Text = t;
                        onChange(t);
                    }
                }, Brushes.Transparent, theme.TealSoft, null));
            }
            // The popup is at least as wide as the face. Before the first layout ActualWidth is 0,
            // so minWidth applies.
            pop.MinWidth = System.Math.Max(minWidth, face.ActualWidth);
            pop.IsOpen = true;
            // Marking the click handled stops it bubbling to ancestor elements.
            e.Handled = true;
        };
        // The Popup renders in its own window, so sharing a Grid cell with the face adds no layout
        // size and does not cover it.
        return new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = (fill ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left),
            Children = { face, pop }
        };
    }

    public static TextBox CreateTextBox(Theme theme, string text, double width = 78.0)
    {
        TextBox val = ElementFactory.CreateTextBox(theme, text, true, false);
        val.Width = width;
        // Width defaults to 78 and MinHeight is 24, so the text box lines up with the other inline
        // controls in a row.
        val.Padding = new Thickness(5.0, 2.0, 6.0, 2.0);
        val.MinHeight = 24.0;
        val.VerticalAlignment = VerticalAlignment.Center;
        return val;
    }

    public static Border CreateLinkButton(Theme theme, string text, Brush foreground, Brush hoverBackground, System.Action click,
        string tip = null, double fontSize = 11.5)
    {
        Border b = ElementFactory.CreateClickable(new TextBlock
        {
            Text = text,
            Foreground = foreground,
            FontFamily = theme.Sans,
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        }, click, Brushes.Transparent, hoverBackground, tip);
        // Padding and rounded corners give the hover background a small pill shape around the
        // text.
        b.Padding = new Thickness(5.0, 1.0, 5.0, 1.0);
        b.CornerRadius = new CornerRadius(3.0);
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    public static Border CreateTag(Theme theme, string text, Brush Fg, Brush border, Brush background, string tip = null)
    {
        Border b = new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(3.0),
            Background = background,
            Padding = new Thickness(4.0, 0.0, 4.0, 1.0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                Foreground = Fg,
                FontSize = 10.5,
                FontFamily = theme.Sans,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            }
        };
        // A ToolTip is set only when a tip is given, so a null tip leaves tooltips off.
        if (tip != null)
        {
            b.ToolTip = tip;
        }
        return b;
    }

    /// <summary>
    /// The caller fills the returned body panel with content. It sits under the header inside a
    /// rounded border.
    /// </summary>
    public static Border CreateSection(Theme theme, string title, string subtitle, out StackPanel body,
        UIElement headerExtra = null)
    {
        StackPanel section = new StackPanel();
        // The subtitle is docked right and added first, so the title row, added last, fills the
        // left side.
        DockPanel header = new DockPanel
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
            LastChildFill = true
        };
        // subtitle must not be null because Length is read on it. An empty subtitle adds no subtitle.
        if (subtitle.Length > 0)
        {
            TextBlock subText = ElementFactory.CreateText(theme, subtitle, theme.Dim, 11.5, false, false);
            subText.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            DockPanel.SetDock(subText, System.Windows.Controls.Dock.Right);
            header.Children.Add(subText);
        }
        StackPanel titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        titleRow.Children.Add(ElementFactory.CreateText(theme, title, theme.Text, 12.5, false, true));
        // headerExtra is placed right after the title text on the same line.
        if (headerExtra != null)
        {
            titleRow.Children.Add(headerExtra);
        }
        header.Children.Add(titleRow);
        section.Children.Add(header);
        body = new StackPanel();
        section.Children.Add(body);
        return new Border
        {
            Background = theme.Chrome,
            BorderBrush = theme.LineSoft,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(5.0),
            Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
            Child = section
        };
    }

    public static Border CreateKeyValueRow(Theme theme, string label, string value)
    {
        DockPanel row = new DockPanel();
        // The value is docked right; the label added after it fills the remaining left space.
        TextBlock valueText = ElementFactory.CreateText(theme, value, theme.Dim, 11.0, false, false);
        DockPanel.SetDock(valueText, System.Windows.Controls.Dock.Right);
        row.Children.Add(valueText);
        row.Children.Add(ElementFactory.CreateText(theme, label, theme.Muted, 12.0, false, false));
        return new Border
        {
            Padding = new Thickness(12.0, 7.0, 12.0, 7.0),
            BorderBrush = theme.LineSoft,
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
            Child = row
        };
    }

    /// <summary>
    /// The highlight is fixed when the strip is built. Clicks only report the index, so the caller
    /// must rebuild the strip to move the highlight. A selectedIndex outside the range highlights
    /// no tab.
    /// </summary>
    public static FrameworkElement CreateTabStrip(Theme theme, IReadOnlyList<string> labels, int selectedIndex, System.Action<int> onChange)
    {
        StackPanel Host = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        for (int i = 0; i < labels.Count; i++)
        {
            // Copying i into k gives each click handler its own index. A captured loop variable
            // would be one shared variable equal to labels.Count after the loop.
            int k = i;
            string lbl = labels[i];
            bool cur = i == selectedIndex;
            TextBlock Tb = new TextBlock
            {
                Text = lbl,
                FontFamily = theme.Sans,
                FontSize = 12.5,
                Foreground = cur ? theme.Text : theme.Muted,
                Margin = new Thickness(12.0, 8.0, 12.0, 6.0)
            };
            // Every tab has a 2-pixel bottom border, teal for the current one and transparent for
            // the rest, so all tabs stay the same height.
            Border b = new Border
            {
                Child = Tb,
                BorderBrush = cur ? theme.Teal : Brushes.Transparent,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 2.0)
            };
            Host.Children.Add(ElementFactory.CreateClickable(b, delegate
            {
                onChange(k);
            }, Brushes.Transparent, theme.Raise, null));
        }
        return Host;
    }
}
