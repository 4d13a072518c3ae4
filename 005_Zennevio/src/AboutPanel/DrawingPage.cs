/*
 * Builds the editor page for the draft's drawing settings: a layer table with one editable row per
 * layer, and a layout card with two numeric fields. Every edit writes straight into the
 * `DrawingSettings` object read from `Ctx.Draft.Drawing` through setter callbacks, so no save step
 * is needed here. A freshly constructed `DrawingSettings` supplies the values each field is
 * compared against. Line-weight text is checked and snapped to a value from
 * `DrawingSettings.LineWeights`, and blank or "none" text stores -1.
 */
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AboutPanel;

internal sealed class DrawingPage : AdminPage
{
    public DrawingPage(PageContext ctx) : base(ctx)
    {
    }

    public override string Key => "drawing";
    public override string Title => UiText.Drawing();

    /// <summary>
    /// The header and every layer row share this array, so their columns line up; there is one
    /// entry per column (name, purpose, colour, line weight, on-sheet).
    /// </summary>
    private static readonly double[] LayerColumns = { -1.3, -1.2, 130, 120, 120 };

    public override FrameworkElement BuildView()
    {
        DrawingSettings drawing = Ctx.Draft.Drawing;
        DrawingSettings defaults = new();

        StackPanel root = new() { Margin = new(0, 0, 0, 16) };
        root.Children.Add(InputFactory.CreateNoteBlock(Th, UiText.Drawing(), UiText.DrawingLedger()));

        Border group = InputFactory.CreateSectionCard(Th, UiText.Layers(), $"{drawing.Layers.Count}{UiText.LayersSuffix()}",
            out StackPanel rows);
        rows.Children.Add(InputFactory.CreateTableHeader(Th, LayerColumns, new[] { UiText.LyrName(), UiText.LyrPurpose(), UiText.LyrColor(),
                                    UiText.LyrLineWeight(), UiText.LyrOnSheet() }));
        foreach (LayerStyle layer in drawing.Layers)
            rows.Children.Add(LayerLine(layer, defaults.Layers.FirstOrDefault(j => j.Name == layer.Name)));
        root.Children.Add(group);

        Border view = InputFactory.CreateSectionCard(Th, UiText.Laying(), UiText.Blank(), out StackPanel viewRows);
        // The box is bounded to 0–20000 and gets the default spacing for comparison; the factor
        // box below is bounded to 0.5–20.
        viewRows.Children.Add(InputFactory.CreateFormRow(Th, UiText.ViewSpacing(),
            InputFactory.CreateDoubleBox(Th, drawing.ViewSpacing, v => drawing.ViewSpacing = v,
                        defaults.ViewSpacing, 0, 20000), UiText.Millimeters(), UiText.ViewSpacingSuffix(), 128, 150));
        viewRows.Children.Add(InputFactory.CreateFormRow(Th, UiText.DimLayerFactor(),
            InputFactory.CreateDoubleBox(Th, drawing.DimLayerFactor, v => drawing.DimLayerFactor = v,
                        defaults.DimLayerFactor, 0.5, 20), UiText.Ratio(), UiText.DimLayerFactorSuffix(), 128, 150));
        root.Children.Add(view);
        return InputFactory.CreateScrollViewer(root);
    }

    public override bool ResetToDefaults()
    {
        // Replaces the whole drawing object rather than resetting fields, and returns true to
        // report that the reset took place.
        Ctx.Draft.Drawing = new DrawingSettings();
        return true;
    }

    //Per-layer edit row inside the layer block. `def` is the shipped default
    //for this layer name (marks modified cells in Teal); null for layers
    //added beyond the defaults.
    private UIElement LayerLine(LayerStyle layer, LayerStyle? def)
    {
        Grid g = InputFactory.CreateColumnGrid(LayerColumns);
        g.MinHeight = 30;

        InputFactory.AddToColumn(g, 0, ElementFactory.CreateText(Th, layer.Name, Th.Text, 12.5, true, false));
        InputFactory.AddToColumn(g, 1, ElementFactory.CreateText(Th, layer.Purpose, Th.Muted, 12, false, false));

        DockPanel color = new() { Margin = new(0, 0, 12, 0) };
        Border swatch = InputFactory.CreateColorSwatch(InputFactory.GetSwatchBrush(Th, layer.Color), Th, 14);
        DockPanel.SetDock(swatch, Dock.Left);
        color.Children.Add(swatch);
        // Valid values run from 1 to 255. Each accepted value updates the layer and recolours the
        // swatch at once, with no rebuild of the row.
        TextBox colorBox = InputFactory.CreateIntBox(Th, layer.Color, v =>
        {
            layer.Color = v;
            swatch.Background = InputFactory.GetSwatchBrush(Th, v);
        }, def?.Color, 1, 255);
        color.Children.Add(colorBox);
        InputFactory.AddToColumn(g, 2, color);

        TextBox weight = ElementFactory.CreateTextBox(Th, LineWeightText(layer.LineWeight), true, false);
        weight.Margin = new(0, 0, 12, 0);
        // Negative entries are left out of the hint because `LineWeightText` shows any negative
        // weight as the no-weight text, not as a number.
        string hint = UiText.LineWeightsHint() + string.Join(UiText.ListSep(),
                DrawingSettings.LineWeights.Where(w => w >= 0).Select(InputFactory.FormatDouble));
        void ApplyLineWeight(double applied)
        {
            // A tolerance of 1e-6 avoids flagging a value as changed when it differs from the
            // default only by floating-point noise.
            bool mod = def != null && Math.Abs(applied - def.LineWeight) > 0.000001;
            weight.BorderBrush = mod ? Th.TealLine : Th.Line;
            weight.ToolTip = def != null ? UiText.DefaultPrefix() + LineWeightText(def.LineWeight) + UiText.SheetMillimetres() + hint : hint;
        }
        void WeightChanged(object? sender, TextChangedEventArgs e_)
        {
            // Invalid text leaves `layer.LineWeight` unchanged and only marks the box amber, so
            // the last valid weight stays in the draft.
            if (!LineWeightValid(weight.Text, out double applied)) { weight.BorderBrush = Th.AmberLine; weight.ToolTip = UiText.InvalidLineWeight() + hint; return; }
            layer.LineWeight = applied;
            ApplyLineWeight(applied);
        }
        // This runs once before the handler is attached, so the initial border and tooltip reflect
        // the stored weight.
        ApplyLineWeight(layer.LineWeight);
        weight.TextChanged += WeightChanged;
        InputFactory.AddToColumn(g, 3, weight);

        InputFactory.AddToColumn(g, 4, InputFactory.CreateToggle(Th, layer.Plot, v => layer.Plot = v, UiText.LyrOnSheet(), UiText.PlotsOnSheet()));
        return InputFactory.CreatePaddedBorder(Th, g);
    }

    /// <summary>
    /// Any negative weight shows as the no-weight text. Otherwise "0.##" with invariant culture
    /// trims trailing zeros, so 0.3 gives "0.3" and 1 gives "1".
    /// </summary>
    private static string LineWeightText(double w) =>
        w < 0 ? UiText.NoLineWeight() : w.ToString("0.##", InputFactory.InvariantCulture);
    private static bool LineWeightValid(string? text, out double applied)
    {
        string t = (text ?? UiText.Blank()).Trim();
        // Empty text, the no-weight text and the dash text are all accepted and stored as -1.
        if (t.Length == 0 || t == UiText.NoLineWeight() || t == UiText.NoneDash()) { applied = -1; return true; }
        if (!InputFactory.TryParseDouble(t, out applied)) return false; // "x" / unparsable
        double target = applied;
        // The parsed number must equal a listed weight within 1e-6, and the listed value is
        // stored. For example, "0.250" parses to 0.25 and is accepted only if 0.25 is in the list.
        var matches = DrawingSettings.LineWeights.Where(w => Math.Abs(w - target) < 0.000001).ToList();
        if (matches.Count == 0) return false;
        applied = matches[0];
        return true;
    }
}
