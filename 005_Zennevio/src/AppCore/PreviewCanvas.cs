/*
 * Draws one of two views of a sheet preview, plan or elevation, chosen once at construction.
 * SetPreview replaces both the preview and the set of highlighted keys and asks for a redraw, and
 * OnRender reads them. OnRender fits the sheet box and every rectangle into the control with fixed
 * margins. It draws the non-highlighted rectangles first, in style order, and the highlighted ones
 * on top. It then adds dimension lines and size labels, which turn accent coloured when their
 * preview keys are in the highlight set. Pens are built once in the constructor and shared by
 * every render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;

namespace AppCore;

/// <summary>A hand-drawn plan or elevation view of a sheet preview, with the highlighted keys drawn on top.</summary>
internal sealed class PreviewCanvas : FrameworkElement
{
    private readonly Theme _theme;
    private readonly bool _plan;
    private ParamPreview? _preview;
    private readonly Pen _mutedPen, _mutedDashPen, _dimPen, _dimDashPen, _accentPen, _accentDashPen, _dimensionPen, _groundPen;
    private readonly Brush _highlightFill;
    /// <summary>
    /// Uses an ordinal comparison, and SetPreview swaps in a new set instead of changing this one.
    /// </summary>
    private HashSet<string> _highlight = new(StringComparer.Ordinal);

    public PreviewCanvas(Theme themePalette, bool plan)
    {
        _theme = themePalette;
        _plan = plan;
        SnapsToDevicePixels = true;
        _mutedPen = DrawingHelpers.CreatePen(themePalette.Muted, 1.0);
        _mutedDashPen = DrawingHelpers.CreatePen(themePalette.Muted, 1.0, true);
        _dimPen = DrawingHelpers.CreatePen(themePalette.Dim, 1.0);
        _dimDashPen = DrawingHelpers.CreatePen(themePalette.Dim, 1.0, true);
        _accentPen = DrawingHelpers.CreatePen(themePalette.Teal, 1.6);
        _accentDashPen = DrawingHelpers.CreatePen(themePalette.Teal, 1.6, true);
        _dimensionPen = DrawingHelpers.CreatePen(themePalette.Teal, 1.5);
        _groundPen = DrawingHelpers.CreatePen(themePalette.Dim, 1.0);
        _highlightFill = themePalette.TealSoft;
    }

    public void SetPreview(ParamPreview? p, IEnumerable<string> highlight)
    {
        _preview = p;
        // Copies the keys into a fresh set, so later changes to the caller's sequence do not reach
        // the drawing.
        _highlight = new HashSet<string>(highlight, StringComparer.Ordinal);
        InvalidateVisual();
    }

    /// <summary>The distinct labels of the highlighted items in this view.</summary>
    public IReadOnlyList<string> HighlightedLabels =>
        _preview is null
            ? Array.Empty<string>()
            : (_plan ? _preview.Plan : _preview.Elevation).Where(HasHighlightedLabel).Select(r => r.Label).Distinct().ToList();

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        dc.DrawRectangle(_theme.Canvas, null, new Rect(0, 0, Math.Max(0, w), Math.Max(0, h)));
        // A missing preview, or a control under 40 pixels in either direction, shows only the
        // centred placeholder text.
        if (_preview is null || w < 40 || h < 40)
        {
            DrawingHelpers.DrawLabel(dc, this, _theme, UiText.ParamPlanHidden(), w / 2, h / 2, _theme.Dim, 11.5, false, 0, 0, false);
            return;
        }
        var rects = _plan ? _preview.Plan : _preview.Elevation;
        var sheetW = Math.Max(1.0, _preview.Width);
        var sheetOffset = _plan ? _preview.PlanOffset : 0.0;
        var sheetH = Math.Max(1.0, _plan ? _preview.Depth : _preview.Height);
        // The bounds always take in the origin and the sheet box, plus both ends of each
        // rectangle, because W or H may be negative.
        var minX = Math.Min(0.0, rects.Count > 0 ? rects.Min(r => Math.Min(r.X, r.X + r.W)) : 0.0);
        var maxX = Math.Max(sheetW, rects.Count > 0 ? rects.Max(r => Math.Max(r.X, r.X + r.W)) : sheetW);
        var minY = Math.Min(sheetOffset, rects.Count > 0 ? rects.Min(r => Math.Min(r.Y, r.Y + r.H)) : sheetOffset);
        var maxY = Math.Max(sheetOffset + sheetH, rects.Count > 0 ? rects.Max(r => Math.Max(r.Y, r.Y + r.H)) : sheetOffset + sheetH);
        var spanX = Math.Max(1.0, maxX - minX);
        var spanY = Math.Max(1.0, maxY - minY);
        // The margins are 14 on the left and top, 30 on the right for the side labels, and 26 at
        // the bottom; the smaller axis ratio keeps the aspect. Example: w 300, h 200, spans 1000
        // by 500 give min(256/1000, 160/500) = 0.256.
        double scale = Math.Min((w - 14 - 30) / spanX, (h - 14 - 26) / spanY);
        // A zero or negative scale means the margins leave no room, so nothing past the background
        // is drawn.
        if (scale <= 0)
            return;
        // Centres the drawing in the space left over and shifts it so minX lands at the left
        // margin. In the example, with minX 0, ox = 14 and oy = 14 + (160 - 128) / 2 = 30.
        double ox = 14 + (w - 14 - 30 - spanX * scale) / 2 - minX * scale;
        double oy = 14 + (h - 14 - 26 - spanY * scale) / 2;
        double X(double x) => ox + x * scale;
        // In plan view, y grows downward from minY. In elevation it is flipped so maxY sits at the
        // top and larger heights appear higher.
        double Y(double y) => _plan ? oy + (y - minY) * scale : oy + (maxY - y) * scale;

        // The ground line sits at height 0 and runs across the full width, 6 pixels in from each
        // side.
        if (!_plan)
            dc.DrawLine(_groundPen, new Point(6, Y(0)), new Point(w - 6, Y(0)));

        // OrderBy keeps the source order within each style and draws walls first, then boards,
        // outlines and any other style.
        var background = rects.Where(r => !ParamPreview.KeyMatch(r.Key, _highlight)).OrderBy(r => DrawOrder(r.Style)).ToList();
        var highlighted = rects.Where(r => ParamPreview.KeyMatch(r.Key, _highlight)).ToList();
        foreach (var r in background)
            DrawRect(dc, r, X, Y, false);
        foreach (var r in highlighted)
            DrawRect(dc, r, X, Y, true);

        var widthHit = _highlight.Contains(UiText.PreviewWidthKey());
        var heightHit = _highlight.Contains(UiText.PreviewHeightKey());
        var depthHit = _highlight.Contains(UiText.PreviewDepthKey());

        if (!_plan)
        {
            // The width dimension goes 3 pixels below the ground line, with its number centred
            // under it.
            var dy = Y(0) + 3;
            if (widthHit)
                dc.DrawLine(_dimensionPen, new Point(X(0), dy), new Point(X(sheetW), dy));
            DrawingHelpers.DrawLabel(dc, this, _theme, ParamText.Num(_preview.Width), X(sheetW / 2), dy + 2, widthHit ? _theme.Teal : _theme.Muted, 10.5, true, 0, -1, false);
            // The right-hand column sits 8 pixels past the drawing but is clamped to stay 8 pixels
            // inside the control.
            var dz = Math.Min(w - 8, X(maxX) + 8);
            if (heightHit)
                dc.DrawLine(_dimensionPen, new Point(dz - 4, Y(0)), new Point(dz - 4, Y(_preview.Height)));
            DrawingHelpers.DrawLabel(dc, this, _theme, ParamText.Num(_preview.Height), dz + 4, Y(_preview.Height / 2), heightHit ? _theme.Teal : _theme.Muted, 10.5);
            return;
        }

        // In plan view, depth takes the right-hand column and runs over the sheet box only, from
        // PlanOffset to PlanOffset plus Depth.
        var sideX = Math.Min(w - 8, X(maxX) + 8);
        if (depthHit)
            dc.DrawLine(_dimensionPen, new Point(sideX - 4, Y(sheetOffset)), new Point(sideX - 4, Y(sheetOffset + sheetH)));
        DrawingHelpers.DrawLabel(dc, this, _theme, ParamText.Num(_preview.Depth), sideX + 4, Y(sheetOffset + sheetH / 2), depthHit ? _theme.Teal : _theme.Muted, 10.5);
        // The plan width line runs along the bottom of the fitted area without its own number, and
        // the caption takes the bottom of the control.
        if (widthHit)
            dc.DrawLine(_dimensionPen, new Point(X(0), Y(maxY) + 3), new Point(X(sheetW), Y(maxY) + 3));
        DrawingHelpers.DrawLabel(dc, this, _theme, UiText.ParamPlanCaption(), w / 2, h - 4, _theme.Dim, 11.0, false, 0, 1, false);
    }

    /// <summary>
    /// Lower numbers are painted first, so walls end up under boards, outlines and other shapes.
    /// </summary>
    private static int DrawOrder(PreviewStyle s) => s switch { PreviewStyle.Wall => 0, PreviewStyle.Board => 1, PreviewStyle.Outline => 2, _ => 3 };

    /// <summary>
    /// A wall that maps to under half a pixel in height or width is drawn as a single line. Only a
    /// flat, horizontal wall gets its label, placed just above it.
    /// </summary>
    private void DrawRect(DrawingContext dc, PreviewRect r, Func<double, double> x, Func<double, double> y, bool highlighted)
    {
        var p1 = new Point(x(r.X), y(r.Y));
        var p2 = new Point(x(r.X + r.W), y(r.Y + r.H));
        // Building the Rect from two points gives a non-negative width and height, even when the
        // elevation flip puts p2 above p1.
        var outer = new Rect(p1, p2);
        if (r.Style == PreviewStyle.Wall)
        {
            var wallPen = highlighted ? _accentPen : _dimDashPen;
            if (outer.Height < 0.5)
                dc.DrawLine(wallPen, outer.TopLeft, outer.TopRight);
            else if (outer.Width < 0.5)
                dc.DrawLine(wallPen, outer.TopLeft, outer.BottomLeft);
            else
                dc.DrawRectangle(highlighted ? _highlightFill : null, wallPen, outer);
            if (r.Label.Length > 0 && outer.Height < 0.5)
                DrawingHelpers.DrawLabel(dc, this, _theme, r.Label, outer.Left + 2, outer.Top - 2, highlighted ? _theme.Teal : _theme.Dim, 10.5, false, -1, 1, false);
            return;
        }

        // Other styles are widened to at least 1 pixel and stay centred on the original position.
        // Example: a width of 0.4 moves X left by 0.3 and becomes 1.
        if (outer.Width < 1)
            outer = new Rect(outer.X - (1 - outer.Width) / 2, outer.Y, 1, outer.Height);
        if (outer.Height < 1)
            outer = new Rect(outer.X, outer.Y - (1 - outer.Height) / 2, outer.Width, 1);

        switch (r.Style)
        {
            case PreviewStyle.Board:
                dc.DrawRectangle(highlighted ? _highlightFill : _theme.Raise, highlighted ? _accentPen : _mutedPen, outer);
                break;
            case PreviewStyle.Door:
                dc.DrawRectangle(highlighted ? _highlightFill : null, highlighted ? _accentDashPen : _mutedDashPen, outer);
                break;
            default:
                dc.DrawRectangle(highlighted ? _highlightFill : null, highlighted ? _accentPen : _dimPen, outer);
                break;
        }
    }

    /// <summary>
    /// Only highlighted rectangles with a non-empty label count, which feeds HighlightedLabels.
    /// </summary>
    private bool HasHighlightedLabel(PreviewRect r) => ParamPreview.KeyMatch(r.Key, _highlight) && r.Label.Length > 0;
}
