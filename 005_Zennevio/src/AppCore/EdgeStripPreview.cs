/*
 * Draws a side-view strip for a single door-cover edge: a board section standing on a baseline,
 * and a cover bar whose start and height follow the resolved cover value. It also draws an outline
 * for a shared neighbour and captions. SetEdgeState stores the spec, the edge and the resolved
 * cover and schedules a redraw. OnRender reads only that stored state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;

namespace AppCore;

internal sealed class EdgeStripPreview : FrameworkElement
{
    private readonly Theme theme;
    private DoorCoverSpec? spec;
    private DoorCoverEdge? edge;
    private string currentCover = UiText.dqa();
    private readonly Pen boardPen;
    private readonly Pen coverPen;
    private readonly Pen sharedPen;
    private readonly Pen baselinePen;
    private readonly Brush coverFill;

    public EdgeStripPreview(Theme theme)
    {
        this.theme = theme;
        boardPen = DrawingHelpers.CreatePen(theme.Muted, 1.0, false);
        coverPen = DrawingHelpers.CreatePen(theme.Amber, 1.2, false);
        sharedPen = DrawingHelpers.CreatePen(theme.Dim, 1.0, true);
        baselinePen = DrawingHelpers.CreatePen(theme.LineSoft, 1.0, true);
        coverFill = WorkbenchWidgets.WithAlpha(theme.Amber, 64);
        SnapsToDevicePixels = true;
    }

    public void SetEdgeState(DoorCoverSpec spec, DoorCoverEdge? edge, string coverValue)
    {
        this.spec = spec;
        this.edge = edge;
        // With no edge, the value is kept as given; otherwise it is resolved against the edge
        // before drawing.
        currentCover = ((edge is null) ? coverValue : DoorCoverPanel.Resolve(edge, coverValue));
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double actualWidth = base.ActualWidth;
        double actualHeight = base.ActualHeight;
        dc.DrawRectangle(theme.Canvas, null, new Rect(0.0, 0.0, Math.Max(0.0, actualWidth), Math.Max(0.0, actualHeight)));
        // Without a spec or an edge, or below 60 px, only the background appears.
        if (spec is null || edge is null || actualWidth < 60.0 || actualHeight < 60.0)
        {
            return;
        }
        double thickness = Math.Max(0.1, spec.BoardThickness);
        double gap = spec.Gap;
        // Board width is 28% of the control, capped at 2.2 px per unit. Example: a 200 px control
        // with thickness 18 gives 56 / 18 ≈ 3.1, so scale is 2.2.
        double scale = Math.Min(2.2, actualWidth * 0.28 / thickness);
        double boardWidth = thickness * scale;
        double boardLeft = actualWidth * 0.38;
        double boardTop = 6.0;
        double boardHeight = Math.Max(20.0, actualHeight - 46.0);
        dc.DrawRectangle(theme.Raise, boardPen, new Rect(boardLeft, boardTop, boardWidth, boardHeight));
        // The board name is cut to at most three characters after the replacement.
        string boardText = edge.Board.Replace(UiText.enq(), UiText.cvj());
        if (boardText.Length > 3)
        {
            boardText = boardText[..3];
        }
        DrawingHelpers.DrawRotatedLabel(dc, this, theme, boardText, boardLeft + boardWidth / 2.0, boardTop + boardHeight / 2.0, theme.Dim, 10.5);
        double baseline = boardTop + boardHeight;
        dc.DrawLine(baselinePen, new Point(2.0, baseline), new Point(actualWidth - 2.0, baseline));
        double coverHeight = Math.Max(6.0, thickness * scale * 0.7);
        double offset = DoorCoverPanel.Offset(currentCover, thickness, gap);
        // The bar starts at the board's right face, moved left by the scaled offset. UiText.dqc()
        // covers sit above the baseline; all others sit just below it.
        double coverLeft = boardLeft + boardWidth - offset * scale;
        double coverTop = ((currentCover == UiText.dqc()) ? (baseline - coverHeight) : (baseline + 1.5));
        double coverRight = actualWidth - 4.0;
        if (coverRight - coverLeft > 2.0)
        {
            dc.DrawRectangle(coverFill, coverPen, new Rect(coverLeft, coverTop, coverRight - coverLeft, coverHeight));
        }
        // The shared outline extends left from the strip's edge; for UiText.dqc() it stops one
        // scaled gap short of the board.
        if (edge.Shared && currentCover != UiText.dqa())
        {
            double sharedRight = boardLeft + offset * scale;
            if (currentCover == UiText.dqc())
            {
                sharedRight = boardLeft - gap * scale;
            }
            if (sharedRight - 4.0 > 2.0)
            {
                dc.DrawRectangle(null, sharedPen, new Rect(4.0, coverTop, sharedRight - 4.0, coverHeight));
            }
        }
        if (!edge.Shared)
        {
            DrawingHelpers.DrawLabel(dc, this, theme, UiText.enr(), 4.0, 4.0, theme.Dim, 10.5, false, -1, -1, false);
        }
        // Caption value: for UiText.dqa() it is thickness minus gap, for UiText.dqb() half of
        // that, otherwise the gap. Thickness 18 and gap 1.5 give 16.5, 8.25 and 1.5.
        string valueText = ((currentCover == UiText.dqa()) ? (UiText.ent() + global::Zennevio.Workbench.Params.ParamText.Num(Math.Round(thickness - gap, 1))) : ((currentCover == UiText.dqb()) ? (UiText.ent() + global::Zennevio.Workbench.Params.ParamText.Num(Math.Round((thickness - gap) / 2.0, 2))) : (UiText.ens() + global::Zennevio.Workbench.Params.ParamText.Num(gap))));
        DrawingHelpers.DrawLabel(dc, this, theme, edge.Side + (UiText.dna() + currentCover), 4.0, actualHeight - 3.0, theme.Muted, 10.5, false, -1, 1, false);
        DrawingHelpers.DrawLabel(dc, this, theme, valueText, actualWidth - 4.0, actualHeight - 3.0, theme.Amber, 10.5, true, 1, 1, false);
    }
}
