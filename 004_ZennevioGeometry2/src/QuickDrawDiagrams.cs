/*
 * Builds line-segment diagrams of two joint drawings, each in one of three styles, inside
 * fixed-size boxes. Each builder clamps or defaults its inputs, then appends segments through a
 * local helper that scales drawing units into box coordinates and optionally swaps or mirrors
 * them. The title is joined from resource strings chosen by style and by the swap or flip flag.
 * DiagramBox only carries the size, title and segment list to the caller.
 */
using System.Collections.Generic;
using Text.Resources;
using Utilities;

namespace Zennevio.Geometry2;

/// <summary>
/// Endpoints are already in box coordinates; the builders here use colour indices 2, 4 and 8.
/// </summary>
public readonly record struct DiagramLine(double X1, double Y1, double X2, double Y2, int ColorIndex);

public sealed class DiagramBox(double width, double height, string title, IReadOnlyList<DiagramLine> lines)
{
    public double Width => width;
    public double Height => height;
    public string Title => title;
    public IReadOnlyList<DiagramLine> Lines => lines;
}

public static class QuickDrawDiagrams
{
    public static DiagramBox BuildYj(int style, bool swap, double board = 18, double reveal = 3)
    {
        style = CommonHelpers.ClampInt(style, 1, 3);
        var originX = 50.0;
        var originY = 14.0;
        // A non-positive board width becomes 18 and is then clamped to 12..25, and the ledge is
        // clamped to 1..half the width; board 30 with reveal 20 gives 25 and 12.5.
        var boardWidth = CommonHelpers.ClampDouble(board > 0 ? board : 18.0, 12.0, 25.0);
        var ledge = CommonHelpers.ClampDouble(reveal > 0 ? reveal : 3.0, 1.0, boardWidth / 2);
        var lines = new List<DiagramLine>();
        (double, double) Map(double x, double y)
        {
            // Only style 3 honours swap, which mirrors the drawing across its diagonal.
            if (style == 3 && swap) (x, y) = (y, x);
            // A unit is 2.1 box units from origin (50,14), so x=40 maps to 134.
            return (originX + x * 2.1, originY + y * 2.1);
        }
        void Add(double x1, double y1, double x2, double y2, int color)
        {
            var (ax, ay) = Map(x1, y1); var (bx, by) = Map(x2, y2);
            lines.Add(new DiagramLine(ax, ay, bx, by, color));
        }
        // Style 3 uses a fixed 18 here because its outline below is drawn with fixed coordinates.
        Add(40, 0, 40, style == 3 ? 18 : boardWidth, 8);
        Add(0, 40, style == 3 ? 18 : boardWidth, 40, 8);
        if (style == 1)
        {
            Add(0, 0, 40, 0, 2);
            Add(0, 0, 0, 40, 2);
            // Style 1 joins the two boards with a single diagonal from the corner to (boardWidth,
            // boardWidth).
            Add(0, 0, boardWidth, boardWidth, 4);
            Add(boardWidth, boardWidth, 40, boardWidth, 2);
            Add(boardWidth, boardWidth, boardWidth, 40, 2);
            return new DiagramBox(184, 128, TextResources.GetText30(), lines);
        }
        if (style == 2)
        {
            Add(ledge, 0, 40, 0, 2);
            Add(0, ledge, 0, 40, 2);
            // Style 2 cuts a ledge-sized square out of the corner before the diagonal.
            Add(ledge, 0, ledge, ledge, 4);
            Add(ledge, ledge, 0, ledge, 4);
            Add(ledge, ledge, boardWidth, boardWidth, 4);
            Add(boardWidth, boardWidth, 40, boardWidth, 2);
            Add(boardWidth, boardWidth, boardWidth, 40, 2);
            return new DiagramBox(184, 128, TextResources.GetText31(), lines);
        }

        // Style 3 ignores board and reveal: both profiles are hard-coded with a 3-unit offset and
        // a notch from 8 to 18.
        Add(3, 0, 40, 0, 2);
        Add(3, 0, 3, 18, 4);
        Add(3, 18, 11, 18, 4);
        Add(11, 18, 11, 8, 4);
        Add(11, 8, 19, 8, 4);
        Add(19, 8, 19, 18, 4);
        Add(19, 18, 40, 18, 2);
        Add(0, 3, 0, 40, 2);
        Add(0, 3, 3, 3, 4);
        Add(3, 3, 3, 18, 4);
        Add(3, 18, 11, 18, 4);
        Add(11, 18, 11, 8, 4);
        Add(11, 8, 18, 8, 4);
        Add(18, 8, 18, 40, 2);
        return new DiagramBox(184, 128, TextResources.GetText32() + (swap ? TextResources.GetText34() : TextResources.GetText33()), lines);
    }

    public static DiagramBox BuildMls(int style, bool flip, double doorDepth = 25, double flat = 4, double bevel = 21, double reveal = 3, double board = 18, double gap = 25)
    {
        style = CommonHelpers.ClampInt(style, 1, 3);
        // Non-positive inputs take defaults; reveal may be 0, and flat is clamped to 1..doorDepth.
        double Dd = doorDepth > 0 ? doorDepth : 25, K = CommonHelpers.ClampDouble(flat > 0 ? flat : 4, 1, Dd), Bv = bevel > 0 ? bevel : 21,
               R = reveal >= 0 ? reveal : 3, Bt = board > 0 ? board : 18, G = gap > 0 ? gap : 25;
        // A is the full horizontal extent: door depth, reveal and two boards; it is used to centre
        // the drawing.
        double A = Dd + R + 2 * Bt;
        const double S = 0.88, X0 = 92, Y0 = 50;
        var lines = new List<DiagramLine>();
        void Add(double a, double b, double c, double d, int k)
        {
            (double, double) Plan(double u, double v) { var X = (u - A / 2) * S; return (flip ? X0 - X : X0 + X, Y0 + v * S); }
            var (x1, y1) = Plan(a, b); var (x2, y2) = Plan(c, d);
            lines.Add(new DiagramLine(x1, y1, x2, y2, k));
        }
        // The upper part is drawn at negative v, 34 units tall, with a bevel running from (K,0) to
        // (Dd,-Bv).
        Add(0, -34, 0, 0, 2); Add(0, 0, K, 0, 2); Add(K, 0, Dd, -Bv, 4); Add(Dd, -Bv, Dd, -34, 2); Add(0, -34, Dd, -34, 8);
        // Style 2 mirrors that profile below the gap G, style 1 draws a rectangle A+4 wide, and
        // style 3 draws a plain Dd-wide block.
        if (style == 2) { Add(0, G + 34, 0, G, 2); Add(0, G, K, G, 2); Add(K, G, Dd, G + Bv, 4); Add(Dd, G + Bv, Dd, G + 34, 2); Add(0, G + 34, Dd, G + 34, 8); }
        else if (style == 1) { var w = A + 4; Add(0, G, w, G, 2); Add(0, G, 0, G + 34, 2); Add(0, G + 34, w, G + 34, 8); Add(w, G, w, G + 34, 8); }
        else { Add(0, G, Dd, G, 2); Add(0, G, 0, G + 34, 2); Add(Dd, G, Dd, G + 34, 2); Add(0, G + 34, Dd, G + 34, 8); }
        // Two caps, each Bt wide, sit side by side starting after the door depth plus reveal.
        var inner = Dd + R; var outer = inner + Bt; var outer2 = outer + Bt;
        const double Wd = 55, Tb = 4;
        // With G=25 the caps span -30..25 in style 1, -Dd..G+Dd in style 2, and -26..29 in style
        // 3.
        var topLevel = style == 3 ? G - Wd + Tb : style == 2 ? -Dd : G - Wd;
        var bottomLevel = style == 3 ? G + Tb : style == 2 ? G + Dd : G;
        void Cap(double from, double to)
        {
            Add(from, topLevel, to, topLevel, 4);
            Add(to, topLevel, to, bottomLevel, 4);
            Add(to, bottomLevel, from, bottomLevel, 4);
            Add(from, bottomLevel, from, topLevel, 4);
        }
        Cap(inner, outer); Cap(outer, outer2);
        return new DiagramBox(184, 132, (style == 1 ? TextResources.GetText35() : style == 2 ? TextResources.GetText36() : TextResources.GetText37()) + TextResources.GetText38() + (flip ? TextResources.GetText34() : TextResources.GetText33()), lines);
    }
}
