/*
 * Draws a WPF top view of one cabinet cell ringed by four boards with door leaves and text labels
 * on top, and turns clicks on a board into an edge index. The edges are indexed 0 top, 1 bottom, 2
 * left and 3 right. SetSpec stores the spec and the labeler that supplies each edge's cover value,
 * then schedules a redraw. OnRender rebuilds the per-edge hit rectangles on every pass, and the
 * mouse handlers test against them, so hit areas follow the last rendered layout. Hover changes
 * force a redraw, and a left-button release over a board raises EdgeSelected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;

namespace AppCore;

internal sealed class DoorCoverCanvas : FrameworkElement
{
    private readonly Theme theme;
    /// <summary>
    /// Null until SetSpec runs; while null, OnRender paints only the background.
    /// </summary>
    private DoorCoverSpec? currentSpec;
    private readonly Pen edgePen;
    private readonly Pen doorPen;
    private readonly Pen cellPen;
    private readonly Pen sharedPen;
    private readonly Pen hoverPen;
    private readonly Brush doorFill;
    /// <summary>
    /// Backing delegate for EdgeSelected, invoked with the clicked edge index 0–3.
    /// </summary>
    private Action<int>? edgeSelected;

    public event Action<int>? EdgeSelected
    {
        add
        {
            edgeSelected = (Action<int>)Delegate.Combine(edgeSelected, value);
        }
        remove
        {
            edgeSelected = (Action<int>?)Delegate.Remove(edgeSelected, value);
        }
    }

    public void AddEdgeSelected(Action<int> value) => EdgeSelected += value;

    /// <summary>
    /// Returns UiText.dqa() for every edge until SetSpec supplies a labeler; its result is the
    /// cover value handed to DoorCoverPanel.Resolve.
    /// </summary>
    private Func<DoorCoverEdge, string> labeler = (DoorCoverEdge edge) => UiText.dqa();

    /// <summary>
    /// Null slots can't be clicked; OnRender clears all four first, so an early return leaves no
    /// stale hit areas.
    /// </summary>
    private readonly Rect?[] edgeHitRects = new Rect?[4];

    private int hoveredEdge = -1;

    public DoorCoverCanvas(Theme theme)
    {
        this.theme = theme;
        edgePen = DrawingHelpers.CreatePen(theme.Muted, 1.0, false);
        doorPen = DrawingHelpers.CreatePen(theme.Amber, 1.6, false);
        cellPen = DrawingHelpers.CreatePen(theme.TealLine, 1.0, true);
        sharedPen = DrawingHelpers.CreatePen(theme.Dim, 1.0, true);
        hoverPen = DrawingHelpers.CreatePen(theme.Teal, 1.6, false);
        doorFill = WorkbenchWidgets.WithAlpha(theme.Amber, 48);
        SnapsToDevicePixels = true;
        base.ToolTip = UiText.eno();
        base.MouseMove += OnCanvasMouseMove;
        base.MouseLeave += OnCanvasMouseLeave;
        base.MouseLeftButtonUp += OnCanvasMouseLeftButtonUp;
    }

    /// <summary>
    /// Returns the first index 0–3 whose rectangle holds the point, or -1. Just inside the cell
    /// corners, a top or bottom area overlaps a side area, and the lower index wins.
    /// </summary>
    private int HitTestEdge(Point point)
    {
        for (int i = 0; i < 4; i++)
        {
            Rect? rect = edgeHitRects[i];
            if (rect.HasValue && rect.GetValueOrDefault().Contains(point))
            {
                return i;
            }
        }
        return -1;
    }

    public void SetSpec(DoorCoverSpec spec, Func<DoorCoverEdge, string> labeler)
    {
        currentSpec = spec;
        this.labeler = labeler;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        Array.Clear(edgeHitRects, 0, edgeHitRects.Length);
        double actualWidth = base.ActualWidth;
        double actualHeight = base.ActualHeight;
        dc.DrawRectangle(theme.Canvas, null, new Rect(0.0, 0.0, Math.Max(0.0, actualWidth), Math.Max(0.0, actualHeight)));
        // Stops after the background when there is no spec, a cell size is not positive, or the
        // control is under 80 px either way.
        if (currentSpec is null || currentSpec.CellWidth <= 0.0 || currentSpec.CellHeight <= 0.0 || actualWidth < 80.0 || actualHeight < 80.0)
        {
            return;
        }
        DoorCoverSpec spec = currentSpec;
        // Leaves 46 px per side for boards and labels. Example: a 500 × 400 control and a 600 ×
        // 400 cell give min(408 / 600, 308 / 400) = 0.68 px per unit.
        double fitScale = Math.Min((actualWidth - 92.0) / spec.CellWidth, (actualHeight - 92.0) / spec.CellHeight);
        if (fitScale <= 0.0)
        {
            return;
        }
        double cellWidth = spec.CellWidth * fitScale;
        double cellHeight = spec.CellHeight * fitScale;
        double left = (actualWidth - cellWidth) / 2.0;
        double top = (actualHeight - cellHeight) / 2.0;
        double boardThickness = Math.Max(0.1, spec.BoardThickness);
        double boardSize = Math.Max(10.0, boardThickness * fitScale);
        // Boards are at least 10 px, and scale follows that floor so offsets match the widened
        // board: thickness 18 at fitScale 0.4 gives 7.2 px, raised to 10, so scale is 10 / 18 ≈
        // 0.556.
        double scale = boardSize / boardThickness;
        List<DoorCoverEdge> edges = spec.Edges;
        Rect topBoard = new(left - boardSize, top - boardSize, cellWidth + 2.0 * boardSize, boardSize);
        Rect bottomBoard = new(left - boardSize, top + cellHeight, cellWidth + 2.0 * boardSize, boardSize);
        Rect leftBoard = new(left - boardSize, top, boardSize, cellHeight);
        Rect rightBoard = new(left + cellWidth, top, boardSize, cellHeight);
        Rect[] boards = new Rect[4] { topBoard, bottomBoard, leftBoard, rightBoard };
        // Hit areas span each board plus 28 px into the cell; none include the corner squares of
        // the board ring.
        edgeHitRects[0] = new Rect(left, top - boardSize, cellWidth, boardSize + 28.0);
        edgeHitRects[1] = new Rect(left, top + cellHeight - 28.0, cellWidth, boardSize + 28.0);
        edgeHitRects[2] = new Rect(left - boardSize, top, boardSize + 28.0, cellHeight);
        edgeHitRects[3] = new Rect(left + cellWidth - 28.0, top, boardSize + 28.0, cellHeight);
        for (int i = 0; i < 4; i++)
        {
            dc.DrawRectangle((i == hoveredEdge) ? theme.TealSoft : theme.Raise, (i == hoveredEdge) ? hoverPen : edgePen, boards[i]);
        }
        if (EdgeAt(0)?.Shared ?? false)
        {
            dc.DrawLine(sharedPen, new Point(left - boardSize, top - boardSize - 8.0), new Point(left + cellWidth + boardSize, top - boardSize - 8.0));
        }
        if (EdgeAt(1)?.Shared ?? false)
        {
            dc.DrawLine(sharedPen, new Point(left - boardSize, top + cellHeight + boardSize + 8.0), new Point(left + cellWidth + boardSize, top + cellHeight + boardSize + 8.0));
        }
        if (EdgeAt(2)?.Shared ?? false)
        {
            dc.DrawLine(sharedPen, new Point(left - boardSize - 8.0, top - boardSize), new Point(left - boardSize - 8.0, top + cellHeight + boardSize));
        }
        if (EdgeAt(3)?.Shared ?? false)
        {
            dc.DrawLine(sharedPen, new Point(left + cellWidth + boardSize + 8.0, top - boardSize), new Point(left + cellWidth + boardSize + 8.0, top + cellHeight + boardSize));
        }
        dc.DrawRectangle(null, cellPen, new Rect(left, top, cellWidth, cellHeight));
        if (EdgeAt(0) is not null)
        {
            DrawingHelpers.DrawLabel(dc, this, theme, EdgeAt(0)!.Board, left + cellWidth / 2.0, top - boardSize - 10.0, theme.Dim, 11.0, false, 0, 1, false);
        }
        if (EdgeAt(1) is not null)
        {
            DrawingHelpers.DrawLabel(dc, this, theme, EdgeAt(1)!.Board, left + cellWidth / 2.0, top + cellHeight + boardSize + 10.0, theme.Dim, 11.0, false, 0, -1, false);
        }
        if (EdgeAt(2) is not null)
        {
            DrawingHelpers.DrawRotatedLabel(dc, this, theme, EdgeAt(2)!.Board, left - boardSize - 18.0, top + cellHeight / 2.0, theme.Dim, 11.0);
        }
        if (EdgeAt(3) is not null)
        {
            DrawingHelpers.DrawRotatedLabel(dc, this, theme, EdgeAt(3)!.Board, left + cellWidth + boardSize + 18.0, top + cellHeight / 2.0, theme.Dim, 11.0);
        }
        // Offsets are in pixels and push each side of the door rectangle outward from the cell;
        // negative values pull it inward.
        double topOffset = OffsetAt(0);
        double bottomOffset = OffsetAt(1);
        double leftOffset = OffsetAt(2);
        double rightOffset = OffsetAt(3);
        double doorLeft = left - leftOffset;
        double doorRight = left + cellWidth + rightOffset;
        double doorTop = top - topOffset;
        double doorBottom = top + cellHeight + bottomOffset;
        int doorCount = Math.Max(1, spec.DoorCount);
        // The leaf gap is twice the spec gap, at least 2 px. Example: a 300 px span, 2 doors, gap
        // 1.5 and scale 0.5 give a gap of 2 and leaves of (300 − 2) / 2 = 149 px.
        double leafGap = Math.Max(2.0, 2.0 * spec.Gap * scale);
        double leafWidth = (doorRight - doorLeft - (double)(doorCount - 1) * leafGap) / (double)doorCount;
        // Leaves that would be 1 px or less in either direction are skipped.
        if (leafWidth > 1.0 && doorBottom - doorTop > 1.0)
        {
            for (int j = 0; j < doorCount; j++)
            {
                double leafLeft = doorLeft + (double)j * (leafWidth + leafGap);
                dc.DrawRectangle(doorFill, doorPen, new Rect(leafLeft, doorTop, leafWidth, doorBottom - doorTop));
            }
        }
        DrawingHelpers.DrawLabel(dc, this, theme, LabelAt(0), left + cellWidth / 2.0, top + 8.0, theme.Teal, 11.5, false, 0, -1, false);
        DrawingHelpers.DrawLabel(dc, this, theme, LabelAt(1), left + cellWidth / 2.0, top + cellHeight - 8.0, theme.Teal, 11.5, false, 0, 1, false);
        DrawingHelpers.DrawLabel(dc, this, theme, LabelAt(2), left + 8.0, top + cellHeight / 2.0, theme.Teal, 11.5, false, -1, 0, false);
        DrawingHelpers.DrawLabel(dc, this, theme, LabelAt(3), left + cellWidth - 8.0, top + cellHeight / 2.0, theme.Teal, 11.5, false, 1, 0, false);
        // DoorSize uses the same labeler through ResolveLabel, so the size text matches the drawn
        // covers; the door count is appended only when above 1.
        var (doorWidth, doorHeight) = DoorCoverPanel.DoorSize(spec, ResolveLabel);
        string sizeText = UiText.enp() + global::Zennevio.Workbench.Params.ParamText.Num(Math.Round(doorWidth, 1)) + UiText.dri() + global::Zennevio.Workbench.Params.ParamText.Num(Math.Round(doorHeight, 1)) + ((doorCount <= 1) ? UiText.cvj() : (UiText.dri() + doorCount + UiText.ehg()));
        DrawingHelpers.DrawLabel(dc, this, theme, sizeText, left + cellWidth / 2.0, top + cellHeight / 2.0, theme.Amber, 12.0, true, 0, 0, false);

        // Indexes past the end of the edge list yield null, so a spec with fewer than four edges
        // draws only the edges it has.
        DoorCoverEdge? EdgeAt(int index)
        {
            if (index >= edges.Count)
            {
                return null;
            }
            return edges[index];
        }

        // A missing edge falls back to UiText.dqa() as its cover value.
        double OffsetAt(int index)
        {
            DoorCoverEdge? edge = EdgeAt(index);
            return DoorCoverPanel.Offset((edge is null) ? UiText.dqa() : DoorCoverPanel.Resolve(edge, labeler(edge)), boardThickness, spec.Gap) * scale;
        }

        string LabelAt(int index)
        {
            DoorCoverEdge? edge = EdgeAt(index);
            if (edge is not null)
            {
                return edge.Side + UiText.dna() + DoorCoverPanel.Resolve(edge, labeler(edge));
            }
            return UiText.cvj();
        }

        string ResolveLabel(DoorCoverEdge edge)
        {
            return labeler(edge);
        }
    }

    /// <summary>
    /// Repaints and switches the cursor only when the hovered index changes, not on every move.
    /// </summary>
    private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        int index = HitTestEdge(e.GetPosition(this));
        if (index != hoveredEdge)
        {
            hoveredEdge = index;
            base.Cursor = ((index >= 0) ? Cursors.Hand : null);
            InvalidateVisual();
        }
    }

    private void OnCanvasMouseLeave(object? sender, MouseEventArgs e)
    {
        if (hoveredEdge >= 0)
        {
            hoveredEdge = -1;
            base.Cursor = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Raises EdgeSelected and marks the event handled only when the release falls on a hit area.
    /// </summary>
    private void OnCanvasMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        int index = HitTestEdge(e.GetPosition(this));
        if (index >= 0)
        {
            edgeSelected?.Invoke(index);
            e.Handled = true;
        }
    }
}
