using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zennevio.Workbench;

namespace AppCore;

/// <summary>
/// Form building blocks of the admin pages. Where ElementFactory or WorkbenchWidgets already
/// hold the control, the call is handed on to it.
/// </summary>
internal static class InputFactory
{
    /// <summary>Numbers in edit boxes are written and read in the invariant culture.</summary>
    public static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

    public static Border CreateButtonBorder(Theme theme, string text, Action onClick, ElementFactory.ButtonKind kind, string? tip) =>
        ElementFactory.CreateButton(theme, text, kind, onClick, tip);

    public static Border CreateChipBorder(Theme theme, string text, ChipKind kind) =>
        ElementFactory.CreateChip(theme, new Chip(text, kind));

    public static ScrollViewer CreateScrollViewer(UIElement content) =>
        WorkbenchWidgets.CreateScrollViewer(content);

    public static Border CreateSectionCard(Theme theme, string title, string subtitle, out StackPanel body)
    {
        Border card = WorkbenchWidgets.CreateSection(theme, title, subtitle, out body);
        card.Margin = new Thickness(22, 0, 22, 14);
        return card;
    }

    /// <summary>Page header: a title over its explanation.</summary>
    public static FrameworkElement CreateNoteBlock(Theme theme, string title, string body)
    {
        var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 14) };
        panel.Children.Add(ElementFactory.CreateText(theme, title, theme.Text!, 15, false, true));
        if (body.Length > 0)
            panel.Children.Add(CreateTextBlock(theme, body, theme.Muted!, 12, new Thickness(0, 4, 0, 0)));
        return panel;
    }

    /// <summary>Wrapped text; unlike ElementFactory.CreateText it is not trimmed.</summary>
    public static TextBlock CreateTextBlock(Theme theme, string text, Brush brush, double size, Thickness? margin)
    {
        TextBlock block = ElementFactory.CreateText(theme, text, brush, size);
        block.TextWrapping = TextWrapping.Wrap;
        block.TextTrimming = TextTrimming.None;
        if (margin is { } m) block.Margin = m;
        return block;
    }

    public static WrapPanel CreateWrapPanel(UIElement[] children)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// One form line: label, control, unit and hint. A width of 0 lets the label or control size
    /// itself.
    /// </summary>
    public static FrameworkElement CreateFormRow(Theme theme, string label, UIElement control, string unit, string hint,
        double labelWidth, double controlWidth)
    {
        var grid = CreateColumnGrid(new[] { labelWidth, controlWidth, 0, -1 });
        grid.MinHeight = 30;
        grid.Margin = new Thickness(0, 2, 0, 2);
        TextBlock labelText = ElementFactory.CreateText(theme, label, theme.Muted!, 12.5);
        labelText.Margin = new Thickness(0, 0, 10, 0);
        AddToColumn(grid, 0, labelText);
        if (control is FrameworkElement element)
            element.VerticalAlignment = VerticalAlignment.Center;
        AddToColumn(grid, 1, control);
        if (unit.Length > 0)
        {
            TextBlock unitText = ElementFactory.CreateText(theme, unit, theme.Dim!, 12);
            unitText.Margin = new Thickness(6, 0, 0, 0);
            AddToColumn(grid, 2, unitText);
        }
        if (hint.Length > 0)
        {
            TextBlock hintText = CreateTextBlock(theme, hint, theme.Dim!, 11.5, new Thickness(12, 0, 0, 0));
            hintText.VerticalAlignment = VerticalAlignment.Center;
            AddToColumn(grid, 3, hintText);
        }
        return grid;
    }

    /// <summary>A segmented control chosen by index; WorkbenchWidgets' own works by label.</summary>
    public static FrameworkElement CreateSegmentPicker(Theme theme, IReadOnlyList<string> options, int selectedIndex, Action<int> onChange)
    {
        string selected = selectedIndex >= 0 && selectedIndex < options.Count ? options[selectedIndex] : string.Empty;
        return WorkbenchWidgets.CreateSegmentedControl(theme, options, selected, false, label =>
        {
            int index = options.ToList().IndexOf(label);
            if (index >= 0) onChange(index);
        });
    }

    public static FrameworkElement CreateToggle(Theme theme, bool value, Action<bool> onChange, string onText, string offText) =>
        WorkbenchWidgets.CreateSegmentedControl(theme, new[] { onText, offText }, value ? onText : offText, false,
            label => onChange(label == onText));

    /// <summary>A text box that writes every edit back.</summary>
    public static TextBox CreateTextBox(Theme theme, string text, Action<string> onChange, bool mono)
    {
        TextBox box = ElementFactory.CreateTextBox(theme, text, mono);
        box.TextChanged += (_, _) => onChange(box.Text);
        return box;
    }

    /// <summary>
    /// Writes back only values that parse and lie within min..max; invalid text turns the border
    /// amber, a value other than the factory default turns it teal.
    /// </summary>
    public static TextBox CreateDoubleBox(Theme theme, double value, Action<double> onChange, double? factoryDefault, double min, double max) =>
        CreateNumberBox(theme, FormatDouble(value), value, TryParseDouble, onChange, factoryDefault, min, max);

    public static TextBox CreateIntBox(Theme theme, int value, Action<int> onChange, int? factoryDefault, int min, int max) =>
        CreateNumberBox(theme, value.ToString(InvariantCulture), value,
            (string text, out int v) => int.TryParse(text.Trim(), NumberStyles.Integer, InvariantCulture, out v),
            onChange, factoryDefault, min, max);

    private delegate bool NumberParser<T>(string text, out T value);

    /// <summary>A number within [min, max]; out of range or unreadable marks the box and changes nothing.</summary>
    private static TextBox CreateNumberBox<T>(Theme theme, string text, T value, NumberParser<T> parse, Action<T> onChange, T? factoryDefault, T min, T max)
        where T : struct, INumber<T>
    {
        TextBox box = ElementFactory.CreateTextBox(theme, text, true);
        box.BorderBrush = Mark(theme, value, factoryDefault);
        box.TextChanged += (_, _) =>
        {
            if (!parse(box.Text, out T v) || v < min || v > max)
            {
                box.BorderBrush = theme.AmberLine;
                return;
            }
            box.BorderBrush = Mark(theme, v, factoryDefault);
            onChange(v);
        };
        return box;
    }

    /// <summary>A list of whole numbers such as "540,490"; the factory list shows as the tooltip.</summary>
    public static TextBox CreateIntListBox(Theme theme, List<int> value, Action<List<int>> onChange, string placeholder)
    {
        TextBox box = ElementFactory.CreateTextBox(theme, FormatIntList(value), true);
        box.ToolTip = placeholder;
        box.TextChanged += (_, _) =>
        {
            var list = new List<int>();
            foreach (string part in box.Text.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(part.Trim(), NumberStyles.Integer, InvariantCulture, out int v))
                {
                    box.BorderBrush = theme.AmberLine;
                    return;
                }
                list.Add(v);
            }
            if (list.Count == 0)
            {
                box.BorderBrush = theme.AmberLine;
                return;
            }
            box.BorderBrush = theme.Line;
            onChange(list);
        };
        return box;
    }

    public static string FormatIntList(IEnumerable<int> values) =>
        string.Join(",", values.Select(v => v.ToString(InvariantCulture)));

    public static string FormatDouble(double value) => value.ToString("0.###", InvariantCulture);

    public static bool TryParseDouble(string text, out double value) =>
        double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, InvariantCulture, out value);

    /// <summary>Column widths: negative is a star share, positive a fixed width, 0 automatic.</summary>
    public static Grid CreateColumnGrid(double[] widths)
    {
        var grid = new Grid();
        foreach (double w in widths)
        {
            GridLength length = w < 0 ? new GridLength(-w, GridUnitType.Star)
                : w > 0 ? new GridLength(w) : GridLength.Auto;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
        }
        return grid;
    }

    public static void AddToColumn(Grid grid, int column, UIElement child)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    public static Border CreateTableHeader(Theme theme, double[] widths, string[] headers)
    {
        Grid grid = CreateColumnGrid(widths);
        for (int i = 0; i < headers.Length && i < widths.Length; i++)
            AddToColumn(grid, i, ElementFactory.CreateText(theme, headers[i], theme.Dim!, 11.5));
        return new Border
        {
            Child = grid,
            Padding = new Thickness(0, 4, 0, 4),
            BorderBrush = theme.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>A row with a soft rule beneath it.</summary>
    public static Border CreatePaddedBorder(Theme theme, UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(0, 4, 0, 4),
        BorderBrush = theme.LineSoft,
        BorderThickness = new Thickness(0, 0, 0, 1),
    };

    public static Border CreateSelectableBorder(Theme theme, UIElement child, bool selected, Action onClick)
    {
        Border border = ElementFactory.CreateClickable(child, onClick, selected ? theme.TealSoft! : Brushes.Transparent,
            selected ? theme.TealSoft! : theme.Raise!);
        border.BorderBrush = selected ? theme.Teal : Brushes.Transparent;
        border.BorderThickness = new Thickness(2, 0, 0, 0);
        border.Padding = new Thickness(8, 5, 8, 5);
        return border;
    }

    public static Border CreateColorSwatch(Brush fill, Theme theme, double size) => new()
    {
        Width = size,
        Height = size,
        Background = fill,
        BorderBrush = theme.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(2),
        Margin = new Thickness(0, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Null when the text is no hex colour.</summary>
    public static Brush? ParseHexBrush(string? hex) =>
        hex is not null && BoardMeshBuilder.TryParseHexColor(hex, out Color color) ? WorkbenchWidgets.ToFrozenBrush(color) : null;

    /// <summary>
    /// The AutoCAD colour index as a brush: 1–9 the named colours (7 follows the theme text), 10–249
    /// the hue wheel in 24 hues of five shades, full and pale, 250–255 the greys.
    /// </summary>
    public static Brush GetSwatchBrush(Theme theme, int aciColorIndex)
    {
        int i = aciColorIndex;
        switch (i)
        {
            case 1: return Solid(255, 0, 0);
            case 2: return Solid(255, 255, 0);
            case 3: return Solid(0, 255, 0);
            case 4: return Solid(0, 255, 255);
            case 5: return Solid(0, 0, 255);
            case 6: return Solid(255, 0, 255);
            case 8: return Solid(128, 128, 128);
            case 9: return Solid(192, 192, 192);
        }
        if (i >= 10 && i <= 249)
        {
            double hue = (i / 10 - 1) * 15.0;
            double value = new[] { 255.0, 165, 127, 76, 38 }[(i % 10) / 2] / 255.0;
            double saturation = i % 2 == 0 ? 1.0 : 0.5;
            return FromHsv(hue, saturation, value);
        }
        if (i >= 250 && i <= 255)
        {
            byte g = new byte[] { 51, 80, 105, 130, 190, 255 }[i - 250];
            return Solid(g, g, g);
        }
        return theme.Text!;
    }

    private static Brush Mark<T>(Theme theme, T value, T? factoryDefault) where T : struct, INumber<T> =>
        factoryDefault is { } d && double.CreateChecked(T.Abs(value - d)) > 0.000001 ? theme.TealLine! : theme.Line!;

    private static Brush Solid(byte r, byte g, byte b) => WorkbenchWidgets.ToFrozenBrush(Color.FromRgb(r, g, b));

    private static Brush FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation;
        double x = c * (1 - Math.Abs(hue / 60.0 % 2 - 1));
        double m = value - c;
        (double r, double g, double b) = (hue / 60.0) switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Solid((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
