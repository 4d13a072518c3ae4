/*
 * Builds frozen pens and formatted text, and draws text labels anchored at a point or rotated
 * around it. CreateFormattedText is the shared step: it picks the theme's mono or sans family and
 * the DPI scale of the given visual, and both label methods measure that text to offset the draw
 * point.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Zennevio.Workbench;

namespace AppCore;

internal static class DrawingHelpers
{
    public static Pen CreatePen(Brush brush, double thickness, bool dashed = false)
    {
        var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Miter };
        if (dashed)
            pen.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
        // Freezing makes the pen unmodifiable, so one instance can be reused across every render.
        pen.Freeze();
        return pen;
    }

    public static FormattedText CreateFormattedText(Visual visual, Theme theme, string text, Brush brush, double size, bool mono = false, bool semiBold = false) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(mono ? theme.Mono : theme.Sans, FontStyles.Normal, semiBold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(visual).PixelsPerDip);

    /// <summary>Alignment: a negative value anchors at the start, zero centres, a positive value anchors at the end.</summary>
    public static Size DrawLabel(DrawingContext dc, Visual visual, Theme theme, string text, double x, double y, Brush brush, double size = 10.5, bool mono = true, int alignX = -1, int alignY = -1, bool semiBold = false)
    {
        // Returns an empty size so callers can use the result without a separate check.
        if (string.IsNullOrEmpty(text))
            return default;
        var ft = CreateFormattedText(visual, theme, text, brush, size, mono, semiBold);
        // Example with a text width of 40 at x = 100: alignX -1 gives left 100, 0 gives 80, 1
        // gives 60; top works the same way with the height.
        var left = alignX < 0 ? x : alignX == 0 ? x - ft.Width / 2 : x - ft.Width;
        var top = alignY < 0 ? y : alignY == 0 ? y - ft.Height / 2 : y - ft.Height;
        dc.DrawText(ft, new Point(left, top));
        return new Size(ft.Width, ft.Height);
    }

    public static void DrawRotatedLabel(DrawingContext dc, Visual visual, Theme theme, string text, double x, double y, Brush brush, double size = 10.5)
    {
        if (string.IsNullOrEmpty(text))
            return;
        var ft = CreateFormattedText(visual, theme, text, brush, size, true, false);
        // Turning -90 degrees about (x, y) makes the text read bottom to top, and centring it
        // before the turn keeps its middle on (x, y).
        dc.PushTransform(new RotateTransform(-90, x, y));
        dc.DrawText(ft, new Point(x - ft.Width / 2, y - ft.Height / 2));
        // Pop undoes the rotation so later drawing on this context is not turned.
        dc.Pop();
    }
}
