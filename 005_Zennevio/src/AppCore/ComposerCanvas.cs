/*
 * Draws a scaled front view of a model's computed layout: placed groups with their doors, drawers
 * or shelves, free and auto boards, trims, leftover space and dimension rows. It also turns mouse
 * input into selection and boundary-drag events. The two setters store a model and its layout and
 * request a repaint. OnRender fits the layout into the element and stores the scale and origin
 * that the hit tests and drag arithmetic reuse until the next render. Clicks are tested against
 * boundaries first, then boards, then groups. A boundary hit starts a captured drag that reports
 * BoundaryDragging on each move and BoundaryDragged once when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Composer;

namespace AppCore
{
    internal sealed class ComposerCanvas : FrameworkElement
    {
        /// <summary>
        /// Supplies every brush and the colours for the pens, so it is fixed for the canvas's
        /// lifetime.
        /// </summary>
        private readonly Theme theme;

        /// <summary>
        /// Pens are built once in the constructor from the theme. A few one-off pens, such as the
        /// leftover outline, door guide lines and handle strokes, are still created during each
        /// render.
        /// </summary>
        private readonly Pen outlinePen;
        private readonly Pen selectedPen;
        private readonly Pen dimPen;
        private readonly Pen dimDashedPen;
        private readonly Pen mutedDashedPen;
        private readonly Pen topLinePen;
        private readonly Pen doorPen;
        private readonly Pen boundaryHandlePen;
        private readonly Pen boundaryActivePen;
        private readonly Pen boardPen;
        private readonly Pen selectedBoardPen;

        /// <summary>
        /// Starts as empty instances so OnRender can run before any layout is set; an empty model
        /// fails the positive-size check and only the background is painted.
        /// </summary>
        private ComposerModel model = new ComposerModel();
        private ComposerLayoutResult layout = new ComposerLayoutResult();
        /// <summary>
        /// Selection is held only as ids and compared against group and board ids on each render,
        /// so a replacement layout keeps the highlight if the ids survive.
        /// </summary>
        private string selectedGroupId;
        private string selectedBoardId;
        /// <summary>
        /// Scale is in screen pixels per model unit. Together with originX and originY it is
        /// rewritten by every successful OnRender. The mouse code reads the values from the most
        /// recent render, so hit tests always match what is on screen.
        /// </summary>
        private double scale = 1d;
        private double originX;
        private double originY;
        /// <summary>
        /// Boundary under the pointer when no drag is active; it is drawn as a full active line
        /// instead of a short handle.
        /// </summary>
        private ComposerBoundary hoverBoundary;
        private ComposerBoundary dragBoundary;
        /// <summary>
        /// Pointer X in screen pixels at drag start. dragDelta holds the current offset converted
        /// to model units.
        /// </summary>
        private double dragStartX;
        private double dragDelta;
        private bool isDragging;

        public event Action<string> GroupSelected;

        public event Action<string> BoardSelected;

        /// <summary>
        /// Raised on every mouse move during a boundary drag with the running delta in model units.
        /// </summary>
        public event Action<ComposerBoundary, double> BoundaryDragging;

        /// <summary>
        /// Raised once per drag: with the final delta on button release, or with 0 when mouse
        /// capture is lost.
        /// </summary>
        public event Action<ComposerBoundary, double> BoundaryDragged;

        /// <summary>
        /// Optional veto checked when a boundary is pressed. When it returns false, no drag starts
        /// and the click is still consumed.
        /// </summary>
        public Func<ComposerBoundary, bool> CanDrag { get; set; }

        public ComposerCanvas(Theme theme)
        {
            this.theme = theme;
            SnapsToDevicePixels = true;
            Focusable = false;

            outlinePen = DrawingHelpers.CreatePen(theme.Muted, 1d, false);
            selectedPen = DrawingHelpers.CreatePen(theme.Teal, 2d, false);
            dimPen = DrawingHelpers.CreatePen(theme.Dim, 1d, false);
            dimDashedPen = DrawingHelpers.CreatePen(theme.Dim, 1d, true);
            mutedDashedPen = DrawingHelpers.CreatePen(theme.Muted, 1d, true);
            topLinePen = DrawingHelpers.CreatePen(theme.TealLine, 1d, true);
            doorPen = DrawingHelpers.CreatePen(theme.Dim, 1d, false);
            boundaryHandlePen = DrawingHelpers.CreatePen(theme.TealLine, 2d, false);
            boundaryActivePen = DrawingHelpers.CreatePen(theme.Teal, 2d, false);
            boardPen = DrawingHelpers.CreatePen(theme.Amber, 1.2, true);
            selectedBoardPen = DrawingHelpers.CreatePen(theme.Teal, 2d, false);
        }

        public bool IsDragging => isDragging;

        public void SetLayoutWithSelection(ComposerModel model, ComposerLayoutResult layout, string selected, string selectedBoard)
        {
            this.model = model;
            this.layout = layout;
            selectedGroupId = selected;
            selectedBoardId = selectedBoard;
            InvalidateVisual();
        }

        /// <summary>
        /// Unlike SetLayoutWithSelection, this keeps the previous group and board selection ids.
        /// </summary>
        public void SetLayout(ComposerModel model, ComposerLayoutResult layout)
        {
            this.model = model;
            this.layout = layout;
            InvalidateVisual();
        }

        /// <summary>
        /// Maps model X to screen X. Horizontal direction is kept and only scaled and offset.
        /// </summary>
        private double ToScreenX(double x) => originX + x * scale;

        /// <summary>
        /// Maps model height Z to screen Y, flipping the axis so that Z = 0 sits at originY and
        /// larger Z values are drawn higher up.
        /// </summary>
        private double ToScreenY(double z) => originY - z * scale;

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // The background is always painted, even when the early returns below skip the rest of
            // the drawing.
            dc.DrawRectangle(theme.Canvas, null, new Rect(0d, 0d, Math.Max(0d, width), Math.Max(0d, height)));
            ComposerModel m = model;
            // Below 60 px in either direction, or with a non-positive total length or height,
            // nothing but the background is drawn. Scale and origin then keep their previous
            // values.
            if (width < 60d || height < 60d || m.TotalLength <= 0d || m.TotalHeight <= 0d)
            {
                return;
            }

            // The fitted extent grows to include boards that stick out left of 0 or past
            // TotalLength, and places whose top is above TotalHeight. DefaultIfEmpty keeps Min and
            // Max from throwing on an empty list.
            double minX = Math.Min(0d, layout.Boards.Select(p => p.X).DefaultIfEmpty(0d).Min());
            double maxX = Math.Max(m.TotalLength, layout.Boards.Select(p => p.X + p.Width).DefaultIfEmpty(0d).Max());
            double maxTop = Math.Max(m.TotalHeight, layout.Places.Select(p => p.Top).DefaultIfEmpty(0d).Max());
            // Margins are 46 px left and right, 36 px at the top and 64 px at the bottom, leaving
            // room for the width and total rows. For example, a 1000×600 element with extent
            // 0..3000 and top 2400 gives min(908/3000, 500/2400) = 0.2083 px per unit.
            scale = Math.Min((width - 46d - 46d) / Math.Max(1d, maxX - minX), (height - 36d - 64d) / Math.Max(1d, maxTop));
            // A tiny element can make the margins exceed its size; a non-positive scale would flip
            // or collapse the drawing, so rendering stops here.
            if (scale <= 0d)
            {
                return;
            }

            // Centres the extent inside the margins. With the example above: originX = 46 + (908 −
            // 625) / 2 = 187.5 and originY = 36 + 0 + 500 = 536. That puts Z = 0 at y 536, with
            // the width row at 552 and the total row at 586.
            originX = 46d + (width - 46d - 46d - (maxX - minX) * scale) / 2d - minX * scale;
            originY = 36d + (height - 36d - 64d - maxTop * scale) / 2d + maxTop * scale;

            // The floor line spans nearly the full element width, not just the model length.
            dc.DrawLine(dimPen, new Point(12d, ToScreenY(0d)), new Point(width - 12d, ToScreenY(0d)));
            dc.DrawLine(dimDashedPen, new Point(ToScreenX(0d), ToScreenY(0d)), new Point(ToScreenX(0d), ToScreenY(m.TotalHeight) - 10d));
            dc.DrawLine(dimDashedPen, new Point(ToScreenX(m.TotalLength), ToScreenY(0d)), new Point(ToScreenX(m.TotalLength), ToScreenY(m.TotalHeight) - 10d));
            dc.DrawLine(mutedDashedPen, new Point(ToScreenX(0d) - 20d, ToScreenY(m.TotalHeight)), new Point(ToScreenX(m.TotalLength) + 20d, ToScreenY(m.TotalHeight)));
            DrawingHelpers.DrawLabel(dc, this, theme, UiText.erb() + ComposerLayout.Num(m.TotalHeight), ToScreenX(0d), ToScreenY(m.TotalHeight) - 3d, theme.Dim, 11d, false, -1, 1, false);

            // The top line is drawn only when the layout's top differs from the model's total
            // height by more than half a unit.
            if (Math.Abs(layout.TopLine - m.TotalHeight) > 0.5)
            {
                dc.DrawLine(topLinePen, new Point(ToScreenX(0d) - 12d, ToScreenY(layout.TopLine)), new Point(ToScreenX(m.TotalLength) + 12d, ToScreenY(layout.TopLine)));
                DrawingHelpers.DrawLabel(dc, this, theme, UiText.erc() + ComposerLayout.Num(layout.TopLine), ToScreenX(m.TotalLength) + 14d, ToScreenY(layout.TopLine), theme.Teal, 10.5, false, -1, 0, false);
            }

            // Trims are drawn from the floor up to the layout's top line rather than the total
            // height. The 0.5 threshold ignores near-zero widths, as elsewhere in this method.
            if (m.LeftTrim > 0.5)
            {
                Rect trim = new Rect(new Point(ToScreenX(0d), ToScreenY(layout.TopLine)), new Point(ToScreenX(m.LeftTrim), ToScreenY(0d)));
                dc.DrawRectangle(theme.LineSoft, dimPen, trim);
                DrawingHelpers.DrawRotatedLabel(dc, this, theme, UiText.erd() + m.LeftClosure, trim.Left - 10d, trim.Top + trim.Height / 2d, theme.Dim, 10.5);
            }

            if (m.RightTrim > 0.5)
            {
                Rect trim = new Rect(new Point(ToScreenX(m.TotalLength - m.RightTrim), ToScreenY(layout.TopLine)), new Point(ToScreenX(m.TotalLength), ToScreenY(0d)));
                dc.DrawRectangle(theme.LineSoft, dimPen, trim);
                DrawingHelpers.DrawRotatedLabel(dc, this, theme, UiText.ere() + m.RightClosure, trim.Right + 10d, trim.Top + trim.Height / 2d, theme.Dim, 10.5);
            }

            // Places whose group is no longer in the model are skipped silently.
            foreach (ComposerPlace place in layout.Places)
            {
                ComposerGroup group = m.Find(place.GroupId);
                if (group != null)
                {
                    DrawPlace(dc, group, place);
                }
            }

            // Wall places are excluded here, and this list also drives the width dimension row
            // further down.
            List<ComposerPlace> floorPlaces = layout.Places.Where(p => p.Kind != ComposerKind.Wall).ToList();
            // Leftover space is drawn from the rightmost outer edge of the floor places to
            // CabinetRight, with a height of at least 200 units. If CabinetRight does not exceed
            // that edge, nothing is drawn even when Leftover is positive.
            if (floorPlaces.Count > 0 && layout.Leftover > 0.5)
            {
                double usedRight = floorPlaces.Max(p => p.OuterRight);
                double cabinetRight = layout.CabinetRight;
                double leftoverHeight = Math.Max(m.BaseHeight, 200d);
                if (cabinetRight > usedRight)
                {
                    Rect leftover = new Rect(new Point(ToScreenX(usedRight), ToScreenY(leftoverHeight)), new Point(ToScreenX(cabinetRight), ToScreenY(0d)));
                    dc.DrawRectangle(theme.AmberSoft, DrawingHelpers.CreatePen(theme.AmberLine, 1d, true), leftover);
                    DrawingHelpers.DrawLabel(dc, this, theme, UiText.erf() + ComposerLayout.Num(layout.Leftover), leftover.Left + leftover.Width / 2d, leftover.Top - 4d, theme.Amber, 11d, true, 0, 1, false);
                }
            }

            // Auto boards and free boards are both forced to at least 1 px in each direction, so
            // very thin boards at a small scale stay visible.
            foreach (ComposerBoardPlace auto in layout.AutoBoards)
            {
                Rect rect = new Rect(new Point(ToScreenX(auto.X), ToScreenY(auto.Z + auto.Height)), new Point(ToScreenX(auto.X + auto.Width), ToScreenY(auto.Z)));
                if (rect.Width < 1d)
                {
                    rect = new Rect(rect.X, rect.Y, 1d, rect.Height);
                }
                if (rect.Height < 1d)
                {
                    rect = new Rect(rect.X, rect.Y, rect.Width, 1d);
                }
                dc.DrawRectangle(theme.TealSoft, selectedPen, rect);
                if (rect.Width > 80d)
                {
                    DrawingHelpers.DrawLabel(dc, this, theme, auto.Side, rect.Left + rect.Width / 2d, rect.Top - 2d, theme.Teal, 10d, false, 0, 1, false);
                }
            }

            // Boards are painted after the places so they sit on top. That matches the hit order
            // in OnMouseLeftButtonDown, where boards are tested before groups.
            foreach (ComposerBoardPlace boardPlace in layout.Boards)
            {
                // A board without a model entry is still drawn, but gets no label.
                FreeBoard board = m.FindBoard(boardPlace.BoardId);
                Rect rect = new Rect(new Point(ToScreenX(boardPlace.X), ToScreenY(boardPlace.Z + boardPlace.Height)), new Point(ToScreenX(boardPlace.X + boardPlace.Width), ToScreenY(boardPlace.Z)));
                if (rect.Width < 1d)
                {
                    rect = new Rect(rect.X, rect.Y, 1d, rect.Height);
                }
                if (rect.Height < 1d)
                {
                    rect = new Rect(rect.X, rect.Y, rect.Width, 1d);
                }
                bool isSelected = boardPlace.BoardId == selectedBoardId;
                // Outline precedence is selected first, then merged, then the default dashed board
                // pen.
                dc.DrawRectangle(isSelected ? theme.TealSoft : theme.Line, isSelected ? selectedBoardPen : boardPlace.Merged ? outlinePen : boardPen, rect);
                if (board != null)
                {
                    if (rect.Width > 60d || rect.Height > 60d)
                    {
                        string text = board.Name + (boardPlace.Merged ? UiText.cvj() : UiText.erg());
                        // The label runs horizontally above wide boards and is rotated inside tall
                        // boards.
                        if (rect.Width >= rect.Height)
                        {
                            DrawingHelpers.DrawLabel(dc, this, theme, text, rect.Left + rect.Width / 2d, rect.Top - 2d, isSelected ? theme.Teal : theme.Muted, 10.5, false, 0, 1, false);
                        }
                        else
                        {
                            DrawingHelpers.DrawRotatedLabel(dc, this, theme, text, rect.Left + rect.Width / 2d, rect.Top + rect.Height / 2d, isSelected ? theme.Teal : theme.Muted, 10.5);
                        }
                    }
                }
            }

            foreach (ComposerBoundary boundary in layout.Boundaries)
            {
                // While dragging, the highlighted boundary is found by matching LeftId and
                // RightId, so a boundary object from a newly set layout still lights up. Without a
                // drag, the hover object is compared directly. && binds tighter than ||, giving
                // exactly these two cases.
                bool active = isDragging && dragBoundary != null && dragBoundary.LeftId == boundary.LeftId && dragBoundary.RightId == boundary.RightId || !isDragging && hoverBoundary == boundary;
                double x = ToScreenX(boundary.X);
                double top = ToScreenY(boundary.Z1);
                double bottom = ToScreenY(boundary.Z0);
                double middle = (top + bottom) / 2d;
                if (active)
                {
                    dc.DrawLine(boundaryActivePen, new Point(x, top), new Point(x, bottom));
                }
                else
                {
                    // Inactive boundaries show only an 18 px grip centred on the boundary's
                    // vertical span.
                    dc.DrawLine(boundaryHandlePen, new Point(x, middle - 9d), new Point(x, middle + 9d));
                }
            }

            if (isDragging && dragBoundary != null)
            {
                // The delta is rounded to whole units. One prefix text is used for zero or
                // positive deltas and another for negative ones.
                string deltaText = (dragDelta >= 0d ? UiText.erh() : UiText.cvj()) + ComposerLayout.Num(Math.Round(dragDelta));
                DrawingHelpers.DrawLabel(dc, this, theme, deltaText, ToScreenX(dragBoundary.X) + 6d, ToScreenY(dragBoundary.Z1) + 4d, theme.Teal, 11d, true, -1, -1, false);
            }

            // Width dimensions sit 16 px below the floor line, inside the 64 px bottom margin
            // reserved by the scale calculation.
            double widthRow = ToScreenY(0d) + 16d;
            foreach (ComposerPlace place in floorPlaces)
            {
                ComposerGroup group = m.Find(place.GroupId);
                double left = ToScreenX(place.OuterX);
                double right = ToScreenX(place.OuterRight);
                dc.DrawLine(dimPen, new Point(left, widthRow - 5d), new Point(left, widthRow + 5d));
                dc.DrawLine(dimPen, new Point(right, widthRow - 5d), new Point(right, widthRow + 5d));
                dc.DrawLine(dimPen, new Point(left, widthRow), new Point(right, widthRow));
                if (group != null)
                {
                    // For Module width mode the label shows the group's module value, or
                    // DefaultModule when that value is not positive. Other modes show the mode's
                    // name.
                    string modeText = group.WidthMode == ComposerWidthMode.Module ? UiText.eri() + ComposerLayout.Num(group.WidthValue > 0d ? group.WidthValue : ComposerLayout.DefaultModule) : ComposerText.Name(group.WidthMode);
                    Brush widthBrush = group.WidthMode == ComposerWidthMode.Auto ? theme.Teal : group.WidthMode == ComposerWidthMode.Module ? theme.Text : theme.Muted;
                    // The width number needs more than 34 px of span and the mode text more than
                    // 56 px, so narrow places get only the tick marks.
                    if (right - left > 34d)
                    {
                        DrawingHelpers.DrawLabel(dc, this, theme, ComposerLayout.Num(place.Width), (left + right) / 2d, widthRow + 3d, widthBrush, 11d, true, 0, -1, false);
                    }
                    if (right - left > 56d)
                    {
                        DrawingHelpers.DrawLabel(dc, this, theme, modeText, (left + right) / 2d, widthRow + 17d, theme.Dim, 10d, false, 0, -1, false);
                    }
                }
            }

            double totalRow = widthRow + 34d;
            dc.DrawLine(dimPen, new Point(ToScreenX(0d), totalRow), new Point(ToScreenX(m.TotalLength), totalRow));
            dc.DrawLine(dimPen, new Point(ToScreenX(0d), totalRow - 5d), new Point(ToScreenX(0d), totalRow + 5d));
            dc.DrawLine(dimPen, new Point(ToScreenX(m.TotalLength), totalRow - 5d), new Point(ToScreenX(m.TotalLength), totalRow + 5d));
            // The total label colour shows the layout state: the error brush when the layout is
            // not Ok, amber when there is leftover space, muted otherwise.
            Brush totalBrush = !layout.Ok ? WorkbenchWidgets.ErrorBrush(theme) : layout.Leftover > 0.5 ? theme.Amber : theme.Muted;
            DrawingHelpers.DrawLabel(dc, this, theme, UiText.erj() + ComposerLayout.Num(m.TotalLength), ToScreenX(m.TotalLength / 2d), totalRow + 2d, totalBrush, 11d, true, 0, -1, false);
            if (!layout.Ok)
            {
                // Only the first error is shown, centred at the top; this assumes a layout that is
                // not Ok carries at least one error.
                DrawingHelpers.DrawLabel(dc, this, theme, layout.Errors[0], width / 2d, 8d, WorkbenchWidgets.ErrorBrush(theme), 12d, false, 0, -1, false);
            }
        }

        /// <summary>
        /// Paints one place. Optional side panels fill the gap between the outer and inner edges,
        /// then the body, the kick line, the door or shelf pattern, and a centred name and size
        /// label are drawn.
        /// </summary>
        private void DrawPlace(DrawingContext dc, ComposerGroup group, ComposerPlace place)
        {
            bool selected = group.Id == selectedGroupId;
            Rect body = new Rect(new Point(ToScreenX(place.X), ToScreenY(place.Top)), new Point(ToScreenX(place.X + place.Width), ToScreenY(place.Z)));
            // Bodies thinner than half a pixel are skipped entirely, including their panels and
            // labels.
            if (body.Width < 0.5 || body.Height < 0.5)
            {
                return;
            }

            if (place.PanelLeft > 0d)
            {
                dc.DrawRectangle(theme.Line, outlinePen, new Rect(new Point(ToScreenX(place.OuterX), ToScreenY(place.Top)), new Point(ToScreenX(place.X), ToScreenY(place.Z))));
            }
            if (place.PanelRight > 0d)
            {
                dc.DrawRectangle(theme.Line, outlinePen, new Rect(new Point(ToScreenX(place.X + place.Width), ToScreenY(place.Top)), new Point(ToScreenX(place.OuterRight), ToScreenY(place.Z))));
            }
            dc.DrawRectangle(selected ? theme.TealSoft : theme.Raise, selected ? selectedPen : outlinePen, body);

            double kickHeight = model.KickHeight;
            // A kick is shown only for non-wall places whose kick height is over 1 unit and at
            // least 20 units below the place height.
            bool isKick = place.Kind != ComposerKind.Wall && kickHeight > 1d && kickHeight < place.Height - 20d;
            if (isKick)
            {
                // A continuous kick line spans the outer edges, including side panels; otherwise
                // it spans only the body.
                double kickLeft = model.ContinuousKick ? ToScreenX(place.OuterX) : body.Left;
                double kickRight = model.ContinuousKick ? ToScreenX(place.OuterRight) : body.Right;
                double kickY = ToScreenY(place.Z + kickHeight);
                dc.DrawLine(outlinePen, new Point(kickLeft, kickY), new Point(kickRight, kickY));
            }
            // The front is inset 3 px on each side and shortened by the kick's screen height so
            // that doors do not cover the kick.
            double kickScreen = isKick ? ToScreenY(place.Z) - ToScreenY(place.Z + kickHeight) : 0d;
            Rect front = new Rect(body.X + 3d, body.Y + 3d, Math.Max(0d, body.Width - 6d), Math.Max(0d, body.Height - kickScreen - 6d));

            if (front.Width > 8d && front.Height > 8d)
            {
                switch (group.Door)
                {
                    case ComposerDoor.Single:
                        dc.DrawRectangle(null, doorPen, front);
                        if (model.HandleEnabled)
                        {
                            DrawHandle(dc, front.Right - 6d, front.Top + front.Height * 0.45, true);
                        }
                        // Two dashed guide lines meet at the middle of the door's right edge,
                        // starting from the top-left and bottom-left corners.
                        dc.DrawLine(DrawingHelpers.CreatePen(theme.LineSoft, 1d, true), front.TopLeft, new Point(front.Right, front.Top + front.Height / 2d));
                        dc.DrawLine(DrawingHelpers.CreatePen(theme.LineSoft, 1d, true), new Point(front.Right, front.Top + front.Height / 2d), front.BottomLeft);
                        break;
                    case ComposerDoor.Double:
                        double middle = front.Left + front.Width / 2d;
                        dc.DrawRectangle(null, doorPen, new Rect(front.Left, front.Top, Math.Max(0d, middle - front.Left - 1.5), front.Height));
                        dc.DrawRectangle(null, doorPen, new Rect(middle + 1.5, front.Top, Math.Max(0d, front.Right - middle - 1.5), front.Height));
                        if (model.HandleEnabled)
                        {
                            DrawHandle(dc, middle - 5d, front.Top + front.Height * 0.45, true);
                            DrawHandle(dc, middle + 5d, front.Top + front.Height * 0.45, true);
                        }
                        break;
                    case ComposerDoor.Drawer:
                        // One drawer per 220 units of place height, truncated and clamped to 2..5.
                        // For example, a height of 720 gives 3, and a height of 300 still gives 2.
                        int drawerCount = Math.Max(2, Math.Min(5, (int)(place.Height / 220d)));
                        double drawerHeight = front.Height / drawerCount;
                        for (int i = 0; i < drawerCount; i++)
                        {
                            Rect drawer = new Rect(front.Left, front.Top + i * drawerHeight + 1d, front.Width, Math.Max(0d, drawerHeight - 2d));
                            dc.DrawRectangle(null, doorPen, drawer);
                            if (model.HandleEnabled)
                            {
                                // The drawer handle sits 12 px below the drawer top, or at the
                                // drawer's middle when the drawer is under 24 px tall.
                                DrawHandle(dc, drawer.Left + drawer.Width / 2d, drawer.Top + Math.Min(12d, drawer.Height / 2d), false);
                            }
                        }
                        break;
                    default:
                        // Places with any other door value show evenly spaced shelves, one per 380
                        // units of height, clamped to 1..6. A height of 1200 gives 3 shelves at a
                        // quarter, a half and three quarters of the front.
                        int shelfCount = Math.Max(1, Math.Min(6, (int)(place.Height / 380d)));
                        for (int i = 1; i <= shelfCount; i++)
                        {
                            double shelfY = front.Top + front.Height * i / (shelfCount + 1);
                            dc.DrawLine(doorPen, new Point(front.Left, shelfY), new Point(front.Right, shelfY));
                        }
                        break;
                }
            }

            // The label backing is at most 120 px wide and stays 3 px inside each side of the
            // body.
            if (body.Width > 44d && body.Height > 34d)
            {
                Rect labelBack = new Rect(body.X + body.Width / 2d - Math.Min(body.Width - 6d, 120d) / 2d, body.Y + body.Height / 2d - 17d, Math.Min(body.Width - 6d, 120d), 34d);
                dc.DrawRoundedRectangle(selected ? theme.Panel : theme.Canvas, null, labelBack, 3d, 3d);
                DrawingHelpers.DrawLabel(dc, this, theme, group.Name, body.X + body.Width / 2d, body.Y + body.Height / 2d - 1d, selected ? theme.Teal : theme.Text, 12d, false, 0, 1, true);
                DrawingHelpers.DrawLabel(dc, this, theme, $"{ComposerText.Name(group.Kind)}{UiText.drk()}{ComposerLayout.Num(place.Width)}{UiText.erk()}{ComposerLayout.Num(place.Height)}", body.X + body.Width / 2d, body.Y + body.Height / 2d + 1d, selected ? theme.Teal : theme.Muted, 10.5, true, 0, -1, false);
            }
        }

        /// <summary>
        /// Draws a 14 px vertical handle for doors or a 16 px horizontal handle for drawers,
        /// centred on the given point.
        /// </summary>
        private void DrawHandle(DrawingContext dc, double x, double y, bool vertical)
        {
            Pen pen = DrawingHelpers.CreatePen(theme.Muted, 1.6, false);
            if (vertical)
            {
                dc.DrawLine(pen, new Point(x, y - 7d), new Point(x, y + 7d));
                return;
            }
            dc.DrawLine(pen, new Point(x - 8d, y), new Point(x + 8d, y));
        }

        /// <summary>
        /// Returns the first boundary within 5 px horizontally of the point whose vertical span,
        /// padded by 2 px, contains it. It uses the scale and origin from the last render.
        /// </summary>
        private ComposerBoundary HitBoundary(Point point)
        {
            foreach (ComposerBoundary boundary in layout.Boundaries)
            {
                double x = ToScreenX(boundary.X);
                if (Math.Abs(point.X - x) <= 5d && point.Y >= ToScreenY(boundary.Z1) - 2d && point.Y <= ToScreenY(boundary.Z0) + 2d)
                {
                    return boundary;
                }
            }
            return null;
        }

        private string HitGroup(Point point)
        {
            // Tall places are tested last; OrderBy is stable, so other places that overlap a tall
            // one take the click. The hit area uses the outer edges, so side panels count as part
            // of the group.
            foreach (ComposerPlace place in layout.Places.OrderBy(p => p.Kind == ComposerKind.Tall ? 1 : 0))
            {
                Rect rect = new Rect(new Point(ToScreenX(place.OuterX), ToScreenY(place.Top)), new Point(ToScreenX(place.OuterRight), ToScreenY(place.Z)));
                if (rect.Contains(point))
                {
                    return place.GroupId;
                }
            }
            return null;
        }

        private string HitBoard(Point point)
        {
            foreach (ComposerBoardPlace boardPlace in layout.Boards)
            {
                Rect rect = new Rect(new Point(ToScreenX(boardPlace.X), ToScreenY(boardPlace.Z + boardPlace.Height)), new Point(ToScreenX(boardPlace.X + boardPlace.Width), ToScreenY(boardPlace.Z)));
                // Rectangles narrower or shorter than 6 px are widened by 3 px on each side in
                // that direction, giving thin boards a usable target.
                rect.Inflate(rect.Width < 6d ? 3 : 0, rect.Height < 6d ? 3 : 0);
                if (rect.Contains(point))
                {
                    return boardPlace.BoardId;
                }
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point point = e.GetPosition(this);
            if (isDragging && dragBoundary != null)
            {
                // Converts pixel movement to model units. Moving 50 px at scale 0.2083 gives a
                // delta of 240 units. The 1e-06 floor avoids dividing by a zero scale.
                dragDelta = (point.X - dragStartX) / Math.Max(1e-06, scale);
                BoundaryDragging?.Invoke(dragBoundary, dragDelta);
                InvalidateVisual();
                return;
            }
            ComposerBoundary boundary = HitBoundary(point);
            // A repaint is requested only when the hovered boundary changes, not on every move.
            if (boundary != hoverBoundary)
            {
                hoverBoundary = boundary;
                InvalidateVisual();
            }
            // Boundaries get the horizontal resize cursor, groups and boards get the hand cursor,
            // and anything else falls back to the default cursor.
            Cursor = boundary != null ? Cursors.SizeWE : HitGroup(point) != null || HitBoard(point) != null ? Cursors.Hand : null;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // During a drag the mouse is captured, so the hover state is left alone until the drag
            // ends.
            if (!isDragging && hoverBoundary != null)
            {
                hoverBoundary = null;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point point = e.GetPosition(this);
            ComposerBoundary boundary = HitBoundary(point);
            if (boundary != null)
            {
                // A vetoed boundary still marks the event handled, so the click does not fall
                // through to board or group selection underneath.
                if (CanDrag != null && !CanDrag(boundary))
                {
                    e.Handled = true;
                    return;
                }
                dragBoundary = boundary;
                isDragging = true;
                dragStartX = point.X;
                dragDelta = 0d;
                // Capturing keeps move and button-up events coming to this element even when the
                // pointer leaves it during the drag.
                CaptureMouse();
                e.Handled = true;
                return;
            }
            string boardId = HitBoard(point);
            if (boardId != null)
            {
                BoardSelected?.Invoke(boardId);
                e.Handled = true;
                return;
            }
            string groupId = HitGroup(point);
            if (groupId != null)
            {
                GroupSelected?.Invoke(groupId);
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!isDragging || dragBoundary == null)
            {
                return;
            }
            ComposerBoundary boundary = dragBoundary;
            double delta = dragDelta;
            // The drag state is cleared before ReleaseMouseCapture. The resulting lost-capture
            // callback then sees no active drag and does not raise BoundaryDragged a second time
            // with 0.
            isDragging = false;
            dragBoundary = null;
            ReleaseMouseCapture();
            e.Handled = true;
            // The captured boundary and delta are passed on, so handlers may replace the layout
            // without affecting the values reported.
            BoundaryDragged?.Invoke(boundary, delta);
            InvalidateVisual();
        }

        /// <summary>
        /// Handles capture taken away outside a normal release, for example by another element. It
        /// reports the drag as ending with a delta of 0 and does not release capture again.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (!isDragging || dragBoundary == null)
            {
                return;
            }
            ComposerBoundary boundary = dragBoundary;
            isDragging = false;
            dragBoundary = null;
            BoundaryDragged?.Invoke(boundary, 0d);
            InvalidateVisual();
        }
    }
}
