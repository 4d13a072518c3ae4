/*
 * Reads the horizontal and vertical line segments in model space, finds the rectangular cell
 * around a picked point, and lays out shelves, uprights, drawers, doors or hanging fittings inside
 * that cell. It can either return preview outlines or write entities to the drawing.
 * CollectSegments feeds FindSpanAt, and the resulting CellBounds drives either BuildFittingOutline
 * for preview or PlaceFitting and DrawCabinetLayer for drawing. LayoutCell is shared by the
 * preview and drawing paths, so both produce the same geometry; drawers are delegated to
 * BuildDrawerOutlines. No state is kept between calls, and each write happens in its own
 * transaction that is committed at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using ADText = Autodesk.AutoCAD.DatabaseServices.DBText;

namespace App.Capture
{
    /// <summary>
    /// 快速绘图的逻辑部分：从图纸几何读出格子外框，在格子里排层板 / 立板 / 抽屉 / 门 /
    /// 挂件，给出预览轮廓或直接落图。
    /// </summary>
    internal static class CabinetDrawing
    {
        /// <summary>格子外框（左下 X0/Y0，右上 X1/Y1）。</summary>
        public readonly record struct CellBounds(double X0, double Y0, double X1, double Y1);

        // ---------------- 几何：抽线段（顶层直线 + 折线） ----------------

        private static bool IsAnnotation(Entity e) =>
            e is Dimension || e is ADText || e is MText
            || (e.Layer ?? "").Contains("标注") || (e.Layer ?? "").Contains("注释")
            || (e.Layer ?? "").Contains("文字") || (e.Layer ?? "").StartsWith("spn", StringComparison.Ordinal)
            || BindingLookup.ContainerOf(e) != null;

        /// <summary>把模型空间里直线 / 轻多段线的水平、竖直线段抽出来（弧段跳过）。</summary>
        public static List<(Point3d A, Point3d B)> CollectSegments(Database db)
        {
            var segs = new List<(Point3d, Point3d)>();
            // The open-close transaction is only used for reading, so it is disposed at the return
            // without a commit.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Dimensions, text, entities on annotation or text layers, layers starting
                    // with "spn", and anything BindingLookup.ContainerOf maps to a container are
                    // skipped, so their lines cannot be taken as cabinet edges.
                    if (e == null || IsAnnotation(e)) continue;
                    foreach (var (a, b) in Segments(e))
                    {
                        // 只留水平 / 竖直的线段
                        if (!(Math.Abs(a.X - b.X) < 1e-6) && !(Math.Abs(a.Y - b.Y) < 1e-6)) continue;
                        segs.Add((a, b));
                    }
                }
                return segs;
            }
        }

        /// <summary>
        /// Lazily yields straight pieces for Line and Polyline only; any other entity type yields
        /// nothing.
        /// </summary>
        private static IEnumerable<(Point3d A, Point3d B)> Segments(Entity e)
        {
            switch (e)
            {
                case Line ln:
                    yield return (ln.StartPoint, ln.EndPoint);
                    break;
                case Polyline pl:
                {
                    int n = pl.NumberOfVertices;
                    for (int i = 0; i < n; i++)
                    {
                        // An open polyline with n vertices has n-1 segments, and a closed one has
                        // n. For example, a closed 4-vertex polyline gives 0-1, 1-2, 2-3 and 3-0,
                        // where the last segment wraps through the modulo below.
                        if (!pl.Closed && i == n - 1) break;
                        // 有弯度（弧段）的这段跳过——不当线算，免得圆弧也被当柜体边沿
                        if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) continue;
                        yield return (pl.GetPoint3dAt(i), pl.GetPoint3dAt((i + 1) % n));
                    }
                    break;
                }
            }
        }

        // ---------------- 读数：点所在的格子 ----------------

        public static CellBounds? FindSpanAt(Database db, Point3d seed, out string error)
            => FindSpanAt(CollectSegments(db), seed, out error);

        /// <summary>点所在格子的外框：左右取离点最近、竖向跨过该点的竖线，上下取离点最近、
        /// 横向跨过该点的横线。宽 / 深小于 50 或大于 10000mm 视为读错。</summary>
        /// <returns>null = 图纸上看不出能读出来的格子。</returns>
        public static CellBounds? FindSpanAt(IReadOnlyList<(Point3d A, Point3d B)> segs, Point3d seed, out string error)
        {
            // xMin/yMin track the nearest line below the seed on each axis and xIn/yIn the nearest
            // above it; the infinities mean "none found yet".
            error = "";
            double xMin = double.NegativeInfinity, xIn = double.PositiveInfinity;
            double yMin = double.NegativeInfinity, yIn = double.PositiveInfinity;
            foreach (var (a, b) in segs)
            {
                // 竖直线（左/右侧板）—— y 范围含本点
                if (Math.Abs(a.X - b.X) < 1e-6 && seed.Y >= Math.Min(a.Y, b.Y) - 1e-6 && seed.Y <= Math.Max(a.Y, b.Y) + 1e-6)
                {
                    // The comparisons are strict, so a line lying exactly at seed.X is neither the
                    // left nor the right side.
                    if (a.X < seed.X && a.X > xMin) xMin = a.X;
                    if (a.X > seed.X && a.X < xIn) xIn = a.X;
                }
                // 水平线（顶/底板）—— x 范围含本点
                if (Math.Abs(a.Y - b.Y) < 1e-6 && seed.X >= Math.Min(a.X, b.X) - 1e-6 && seed.X <= Math.Max(a.X, b.X) + 1e-6)
                {
                    if (a.Y < seed.Y && a.Y > yMin) yMin = a.Y;
                    if (a.Y > seed.Y && a.Y < yIn) yIn = a.Y;
                }
            }
            // Any side with no crossing line stays infinite, and the cell is then reported as
            // unreadable.
            if (double.IsInfinity(xMin) || double.IsInfinity(xIn) || double.IsInfinity(yMin) || double.IsInfinity(yIn))
            {
                error = "这一点旁边画不出一个闭合的矩形箱，读不出宽×深。先画箱体三视图；读不出也可}\n" +
                        @"直接给下面两格的「宽 × 深 mm」。";
                return null;
            }
            double w = xIn - xMin, d = yIn - yMin;
            if (w < 50 || d < 50 || w > 10000 || d > 10000)
            {
                error = string.Format("箱体读出来 {0} × {1}mm，疑似读的是错的结构（近距离的内框可能是采漏涂 等）。" +
                        @"请确认这一点确实点到了箱体的外框线上，或直接给下面两格的「宽 × 深 mm」。", w, d);
                return null;
            }
            return new CellBounds(xMin, yMin, xIn, yIn);
        }

        // ---------------- 预览轮廓 ----------------

        /// <summary>格子里要画的东西的预览轮廓（挂件画成一条线，其余画成闭合框）。</summary>
        public static List<(Point2d[] Poly, bool Closed, short Color)> BuildFittingOutline(DrawKind kind, CellBounds cell, Point3d pick,
            QuickDrawSettings qs, int count, bool useOffset, bool fromEnd, double offset, string view, bool mirror, out string info)
        {
            var segs = new List<(Point2d[], bool, short)>();
            double w = cell.X1 - cell.X0, h = cell.Y1 - cell.Y0;
            // Rods and lifts skip LayoutCell; Fitting picks the cell edge nearest the pick point
            // through EdgeOf and computes the placement from it.
            if (kind == DrawKind.Rod || kind == DrawKind.Lift)
            {
                var fitting = new Fitting
                {
                    Kind = kind == DrawKind.Lift ? FittingKind.Lift : FittingKind.Rod,
                    Indent = qs.RodIndent,
                    Edge = Fitting.EdgeOf(cell.X0, cell.Y0, cell.X1, cell.Y1, pick.X, pick.Y)
                };
                var (x, y, length, angle, _) = fitting.Place(cell.X0, cell.Y0, cell.X1, cell.Y1);
                // A placement shorter than 50 returns an empty list and only a message.
                if (length < 50)
                {
                    info = StringTable.RodTooShort();
                    return segs;
                }
                var start = new Point2d(x, y);
                // The end point is found by walking length along angle from the start;
                // Math.Cos/Sin take the angle in radians.
                var end = new Point2d(x + Math.Cos(angle) * length, y + Math.Sin(angle) * length);
                segs.Add((new[] { start, end }, false, (short)4));
                info = kind == DrawKind.Lift
                    ? string.Format(StringTable.LiftPreview(), length)
                    : string.Format(StringTable.RodPreview(), Fitting.EdgeName(fitting.Edge), length);
                return segs;
            }

            // The other kinds go through the same LayoutCell that DrawCabinetLayer uses, so the
            // preview matches what gets drawn. The layers are ignored here, and every preview item
            // uses colour 4.
            var (cells, outlines, summary) = LayoutCell(kind, cell, qs, count, useOffset, fromEnd, offset, view, mirror);
            info = string.Format(StringTable.CellPreview(), w, h, summary);
            foreach (var (r, _) in cells)
                segs.Add((new[]
                {
                    new Point2d(r.X0, r.Y0), new Point2d(r.X1, r.Y0), new Point2d(r.X1, r.Y1), new Point2d(r.X0, r.Y1),
                }, true, (short)4));
            foreach (var (poly, _) in outlines)
                segs.Add((poly, true, (short)4));
            return segs;
        }

        // ---------------- 落图 ----------------

        /// <summary>把挂件块放进格子里，返回给用户看的结果文字。</summary>
        public static string PlaceFitting(Database db, FittingKind kind, CellBounds cell, Point3d pick, QuickDrawSettings qs)
        {
            // Built exactly as in the preview, so the edge and length placed match what was shown.
            var fitting = new Fitting
            {
                Kind = kind,
                Indent = qs.RodIndent,
                Edge = Fitting.EdgeOf(cell.X0, cell.Y0, cell.X1, cell.Y1, pick.X, pick.Y)
            };
            var (x, y, length, angle, reversed) = fitting.Place(cell.X0, cell.Y0, cell.X1, cell.Y1);
            // The same 50 threshold as the preview; nothing is written when it fails.
            if (length < 50) return StringTable.FittingTooShort();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The reversed flag from Place is passed through, and the target layer depends on
                // whether the fitting is a lift or a rod.
                FittingBlockSync.CreateFittingEntity(db, tr, ms, kind, new Point3d(x, y, 0), length, angle, reversed,
                    kind == FittingKind.Lift ? StringTable.LiftLayer() : StringTable.RodLayer());
                tr.Commit();
                return kind == FittingKind.Lift
                    ? string.Format(StringTable.LiftPlaced(), length)
                    : string.Format(StringTable.RodPlaced(), Fitting.EdgeName(fitting.Edge), length);
            }
        }

        /// <summary>抽屉在某一视图里的各件轮廓（带图层名）。</summary>
        public static List<(Point2d[] Poly, string Layer)> BuildDrawerOutlines(DrawerUnit unit, CellBounds cell, string view, bool mirror, out string info)
        {
            var outlines = new List<(Point2d[], string)>();
            // When the unit has no face thickness set, 25 is used.
            double faceThickness = unit.FaceThickness ?? 25;
            DrawerLayout.Result layout;
            Func<Vec3, Point2d> project;
            DrawerPart[] parts;
            // Each view computes the layout with different bounds and projects the 3D pieces
            // differently. In this view the cell width fills the span that the projection reads as
            // v.Y, so the cell's horizontal extent becomes the drawer depth. Mirror measures that
            // depth leftwards from X1 instead of rightwards from X0.
            if (view == StringTable.SideView())
            {
                layout = DrawerLayout.Compute(unit, 0, 600, 0, cell.X1 - cell.X0, cell.Y0, cell.Y1, faceThickness);
                project = mirror
                    ? (Func<Vec3, Point2d>)(v => new Point2d(cell.X1 - v.Y, v.Z))
                    : (Func<Vec3, Point2d>)(v => new Point2d(cell.X0 + v.Y, v.Z));
                parts = new[] { DrawerPart.Face, DrawerPart.Side, DrawerPart.Bottom, DrawerPart.Slide, DrawerPart.SlideGap, DrawerPart.Handle };
            }
            else if (view == StringTable.StringAt196())
            {
                // The changes are made on the object returned by Clone, not on unit itself. They
                // force one side-mounted drawer with a fixed 160 face height. The cell height
                // supplies the v.Y span, and the projection draws X against Y0+v.Y.
                var single = unit.Clone();
                single.Count = 1;
                single.AutoHeight = false;
                single.FaceHeight = 160;
                single.Mount = DrawerMount.Side;
                layout = DrawerLayout.Compute(single, cell.X0, cell.X1, 0, cell.Y1 - cell.Y0, 0, 400, faceThickness);
                project = v => new Point2d(v.X, cell.Y0 + v.Y);
                parts = new[] { DrawerPart.Face, DrawerPart.Back, DrawerPart.Opening, DrawerPart.Side, DrawerPart.Slide, DrawerPart.SlideGap };
            }
            else if (view == StringTable.SectionView())
            {
                // Section and front use the same layout and projection (X horizontal, Z vertical)
                // and differ only in which parts they draw.
                layout = DrawerLayout.Compute(unit, cell.X0, cell.X1, 0, 560, cell.Y0, cell.Y1, faceThickness);
                project = v => new Point2d(v.X, v.Z);
                parts = new[] { DrawerPart.Opening, DrawerPart.Back, DrawerPart.Side, DrawerPart.Bottom, DrawerPart.Slide, DrawerPart.Handle };
            }
            else
            {
                layout = DrawerLayout.Compute(unit, cell.X0, cell.X1, 0, 560, cell.Y0, cell.Y1, faceThickness);
                project = v => new Point2d(v.X, v.Z);
                parts = new[] { DrawerPart.Opening, DrawerPart.Face, DrawerPart.Handle };
            }
            // On failure the list is returned empty with the layout error in info; LayoutCell
            // treats an empty list as failure.
            if (!layout.Ok)
            {
                info = layout.Error;
                return outlines;
            }

            foreach (DrawerPiece piece in layout.Pieces)
            {
                if (!parts.Contains(piece.Part)) continue;
                // 侧视只画一侧的侧板
                if (piece.Part == DrawerPart.Side && view == StringTable.SideView() && !piece.Left) continue;
                // 俯视以外，整叠抽屉的开口只画一次
                if (piece.Part == DrawerPart.Opening && view != StringTable.StringAt196() && piece.Index != 0) continue;
                // Both corners are projected and then ordered by min/max, because the mirrored
                // projection can swap left and right.
                Point2d p = project(piece.Min), q = project(piece.Max);
                double x0 = Math.Min(p.X, q.X), x1 = Math.Max(p.X, q.X);
                double y0 = Math.Min(p.Y, q.Y), y1 = Math.Max(p.Y, q.Y);
                // Outside the view matched by StringAt196, the opening covers the whole stack
                // height instead of one drawer.
                if (piece.Part == DrawerPart.Opening && view != StringTable.StringAt196())
                {
                    y0 = layout.StackBottom;
                    y1 = layout.StackTop;
                }
                string layer = DrawerLayout.Layer2D(piece.Part, view);
                if (view == StringTable.SectionView() && piece.Part == DrawerPart.Side)
                {
                    // 剖面里的侧板带底板槽
                    double grooveDepth = Math.Min(unit.BoxBoardThickness, Math.Max(0, unit.BottomGrooveDepth));
                    double clearance = Math.Max(0, unit.BottomGrooveClearance);
                    double bottomY = y0 + Math.Max(0, unit.BottomDrop);
                    double grooveLow = bottomY - clearance;
                    double grooveHigh = bottomY + unit.BottomThickness + clearance;
                    double outer = piece.Left ? x0 : x1;
                    double inner = piece.Left ? x1 : x0;
                    double grooveX = piece.Left ? inner - grooveDepth : inner + grooveDepth;
                    outlines.Add((new[]
                    {
                        new Point2d(outer, y0), new Point2d(inner, y0), new Point2d(inner, grooveLow), new Point2d(grooveX, grooveLow),
                        new Point2d(grooveX, grooveHigh), new Point2d(inner, grooveHigh), new Point2d(inner, y1), new Point2d(outer, y1),
                    }, layer));
                }
                else
                {
                    outlines.Add((new[]
                    {
                        new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1),
                    }, layer));
                }
            }

            // Any view that is not recognised is named as front, matching the fallback branch of
            // the layout above.
            string viewName;
            if (view == StringTable.SideView()) viewName = StringTable.SideViewName();
            else if (view == StringTable.StringAt196()) viewName = StringTable.TopViewName();
            else if (view == StringTable.SectionView()) viewName = StringTable.SectionViewName();
            else viewName = StringTable.FrontViewName();
            info = string.Format(StringTable.DrawerSummary(), unit.Count, viewName, layout.FaceHeight, layout.BoxDepth);
            return outlines;
        }

        /// <summary>把格子里排好的件画成闭合多段线（缺的图层顺手建上），返回画了几条。</summary>
        public static int DrawCabinetLayer(Database db, DrawKind kind, CellBounds cell, QuickDrawSettings qs, int count, bool useOffset,
            bool fromEnd, double offset, out string info, string view = "front", bool mirror = true)
        {
            // Uses the same layout as the preview; info carries either the summary or the error
            // text.
            var (cells, outlines, summary) = LayoutCell(kind, cell, qs, count, useOffset, fromEnd, offset, view, mirror);
            info = summary;
            // With nothing to draw, 0 is returned before any transaction is opened.
            if (cells.Count == 0 && outlines.Count == 0) return 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The layer table is opened for read and upgraded only when a missing layer has to
                // be added.
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Rectangle cells are appended to outlines so a single loop draws both kinds; the
                // returned count includes both.
                foreach (var (r, layer) in cells)
                    outlines.Add((new[]
                    {
                        new Point2d(r.X0, r.Y0), new Point2d(r.X1, r.Y0), new Point2d(r.X1, r.Y1), new Point2d(r.X0, r.Y1),
                    }, layer));
                foreach (var (poly, layer) in outlines)
                {
                    if (!layers.Has(layer))
                    {
                        // The IsWriteEnabled check means the table is upgraded only once, even
                        // when several layers are missing.
                        if (!layers.IsWriteEnabled) layers.UpgradeOpen();
                        var ltr = new LayerTableRecord { Name = layer };
                        layers.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                    var pl = new Polyline();
                    for (int i = 0; i < poly.Length; i++)
                        pl.AddVertexAt(i, poly[i], 0, 0, 0);
                    pl.Closed = true;
                    // SetDatabaseDefaults runs before the Layer assignment, so the default layer
                    // it applies is then replaced by the intended one.
                    pl.SetDatabaseDefaults(db);
                    pl.Layer = layer;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                }
                tr.Commit();
                return outlines.Count;
            }
        }

        // ---------------- 格子排布 ----------------

        private static (List<(CellBounds Bounds, string Layer)> Cells, List<(Point2d[] Poly, string Layer)> Outlines, string Summary) LayoutCell(
            DrawKind kind, CellBounds cell, QuickDrawSettings qs, int count, bool useOffset, bool fromEnd, double offset, string view, bool mirror)
        {
            // Board and door layouts fill cells with rectangles; drawers fill outlines with
            // polygons. On any failure both lists come back empty with an error as the summary.
            var cells = new List<(CellBounds, string)>();
            var outlines = new List<(Point2d[], string)>();
            string summary;
            double w = cell.X1 - cell.X0, h = cell.Y1 - cell.Y0;
            switch (kind)
            {
                case DrawKind.Shelf:
                case DrawKind.Upright:
                {
                    // Shelves run across the full width and are positioned along Y; uprights run
                    // the full height and are positioned along X.
                    bool isShelf = kind == DrawKind.Shelf;
                    double thickness = isShelf ? qs.ShelfThickness2D : qs.UprightThickness2D;
                    string layer = isShelf ? StringTable.ShelfLayer() : StringTable.UprightLayer();
                    double start = isShelf ? cell.Y0 : cell.X0;
                    double span = isShelf ? h : w;
                    var positions = new List<double>();
                    if (useOffset)
                    {
                        // 按给定距离放一块（从起点或从末端量）
                        double pos = fromEnd ? start + span - offset - thickness : start + offset;
                        // A board that would stick out of the cell produces no board and an error
                        // summary.
                        if (pos < start || pos + thickness > start + span)
                            return (cells, outlines, StringTable.OffsetOutOfCell());
                        positions.Add(pos);
                    }
                    else
                    {
                        // 按块数等分
                        if (count * thickness >= span)
                            return (cells, outlines, string.Format(StringTable.TooManyBoards(), span, count));
                        // Example: count 3, thickness 18, span 800 gives gap=Math.Round(746/4)=186
                        // (rounding to even), and boards at 186, 390 and 594. The rounding
                        // leftover ends up in the last gap, 188 here. With count 0 no boards are
                        // placed.
                        double gap = Math.Round((span - count * thickness) / (count + 1));
                        for (int i = 0; i < count; i++)
                            positions.Add(start + gap * (i + 1) + thickness * i);
                    }
                    foreach (double pos in positions)
                        cells.Add((isShelf
                            ? new CellBounds(cell.X0, pos, cell.X1, pos + thickness)
                            : new CellBounds(pos, cell.Y0, pos + thickness, cell.Y1), layer));
                    summary = string.Format(StringTable.BoardSummary(),
                        isShelf ? StringTable.StringAt38() : StringTable.UprightName(), positions.Count);
                    break;
                }
                case DrawKind.Drawer:
                {
                    var drawer = qs.Drawer.Clone();
                    // The drawer settings are taken from the object returned by Clone, with at
                    // least one drawer.
                    drawer.Count = Math.Max(1, count);
                    var drawerOutlines = BuildDrawerOutlines(drawer, cell, view, mirror, out summary);
                    // An empty drawer list means BuildDrawerOutlines failed, and its error is
                    // already in summary.
                    if (drawerOutlines.Count == 0)
                        return (cells, outlines, summary);
                    outlines.AddRange(drawerOutlines);
                    break;
                }
                default:
                {
                    // Every kind not handled above is laid out as doors.
                    CellDoor door = qs.Door;
                    int n = Math.Max(1, count);
                    // The reveals shrink the door area in from each cell edge.
                    double left = cell.X0 + door.RevealLeft;
                    double right = cell.X1 - door.RevealRight;
                    double bottom = cell.Y0 + door.RevealBottom;
                    double top = cell.Y1 - door.RevealTop;
                    // Example: a cell from 0 to 900, reveals of 2, MidGap 3 and 2 doors give left
                    // 2, right 898 and leafWidth=floor(893/2)=446. The first door spans 2..448,
                    // and the last runs from 451 to 898, making it 447 wide.
                    double leafWidth = Math.Floor((right - left - door.MidGap * (n - 1)) / n);
                    // A door narrower than 50 stops the whole layout.
                    if (leafWidth < 50)
                        return (cells, outlines, StringTable.DoorTooNarrow());
                    double x = left;
                    for (int i = 0; i < n; i++)
                    {
                        // 最后一扇吃掉取整剩下的宽
                        double leaf = i == n - 1 ? right - x : leafWidth;
                        cells.Add((new CellBounds(x, bottom, x + leaf, top), StringTable.DoorLayer()));
                        x += leaf + door.MidGap;
                    }
                    summary = string.Format(StringTable.DoorSummary(), n);
                    break;
                }
            }
            return (cells, outlines, summary);
        }
    }
}
