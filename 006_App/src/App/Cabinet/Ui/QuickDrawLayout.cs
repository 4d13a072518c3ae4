/*
 * Finds the empty rectangular cell around a picked point in model space and fills it with cabinet
 * parts. Axis-aligned edges of lines and polylines are gathered, skipping dimensions, text and
 * marked layers, and the nearest edge on each side of the pick bounds the cell. The resulting
 * SpaceRect feeds two paths: BuildFittingGeometry for a colour-4 preview, and PlaceFitting or
 * DrawPanels to write entities. The preview and the panel writer both go through PlanPanels, so
 * shelves, uprights, drawers and doors are laid out the same way in each.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Core;

namespace App.Cabinet.Ui
{
    internal static partial class QuickDrawLayout
    {
        /// <summary>
        /// Cell bounds in drawing units, with X0/Y0 as the lower-left corner and X1/Y1 as the
        /// upper-right corner, as MeasureGap builds it.
        /// </summary>
        public readonly record struct SpaceRect(double X0, double Y0, double X1, double Y1);

        /// <summary>
        /// True for entities that must not bound a cell: dimensions and single or multi-line text,
        /// anything on a layer that contains one of three tags or starts with the detail prefix,
        /// and any entity that DimStyleSync resolves to a product reference.
        /// </summary>
        private static bool IsMeasurementEntity(Entity entity)
        {
            if (entity is Dimension || entity is DBText || entity is MText)
            {
                return true;
            }

            // A null layer name falls back to a cached string, so the tag checks below never run
            // on null.
            string layer = entity.Layer ?? StringTable.GetCachedString2();
            if (
                layer.Contains(StringTable.LabelLayerTag())
                || layer.Contains(StringTable.LayoutLayerTag())
                || layer.Contains(StringTable.ClashLayerTag())
                || layer.StartsWith(StringTable.DetailLayerPrefix(), StringComparison.Ordinal)
            )
            {
                return true;
            }

            // Runs last, so the resolver is only called for geometry that passed the type and
            // layer checks.
            return DimStyleSync.ResolveProductRef(entity) != null;
        }

        // 모델 공간의 수직 또는 수평 선분 목록. 임시 트랜잭션으로 읽는다.
        public static List<(Point3d A, Point3d B)> GetEntitySegments(Database db)
        {
            var segments = new List<(Point3d A, Point3d B)>();
            // An open-close transaction is used only for reading here and is never committed.
            using var transaction = db.TransactionManager.StartOpenCloseTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db),
                OpenMode.ForRead
            );

            foreach (ObjectId id in modelSpace)
            {
                // Non-entity objects and measurement entities are skipped before any edges are
                // taken from them.
                if (
                    transaction.GetObject(id, OpenMode.ForRead) is not Entity entity
                    || IsMeasurementEntity(entity)
                )
                {
                    continue;
                }

                foreach ((Point3d A, Point3d B) edge in PolyEdges(entity))
                {
                    // Keeps an edge if its X or its Y values match within 1e-6. Slanted edges are
                    // dropped, and a zero-length edge passes both tests.
                    if (
                        Math.Abs(edge.A.X - edge.B.X) < 1e-6
                        || Math.Abs(edge.A.Y - edge.B.Y) < 1e-6
                    )
                    {
                        segments.Add(edge);
                    }
                }
            }

            return segments;
        }

        /// <summary>
        /// Reads all model-space segments again on every call and then measures the cell around the
        /// pick.
        /// </summary>
        public static SpaceRect? FindGapAt(Database db, Point3d pick, out string error)
        {
            return MeasureGap(GetEntitySegments(db), pick, out error);
        }

        // 선택점을 둘러싼 가장 가까운 왼쪽/오른쪽 수직선과 아래/위 수평선으로 빈 칸을 잰다.
        public static SpaceRect? MeasureGap(
            IReadOnlyList<(Point3d A, Point3d B)> segs,
            Point3d pick,
            out string error
        )
        {
            // On success the error stays at this cached string, so callers should test the return
            // value for null.
            error = StringTable.GetCachedString2();
            // Each bound starts unbounded, and a side that no segment closes stays infinite.
            double left = double.NegativeInfinity;
            double right = double.PositiveInfinity;
            double bottom = double.NegativeInfinity;
            double top = double.PositiveInfinity;

            foreach ((Point3d a, Point3d b) in segs)
            {
                // A vertical segment counts only if its Y span, widened by 1e-6, contains pick.Y.
                // A segment that runs past the pick point still counts.
                if (
                    Math.Abs(a.X - b.X) < 1e-6
                    && pick.Y >= Math.Min(a.Y, b.Y) - 1e-6
                    && pick.Y <= Math.Max(a.Y, b.Y) + 1e-6
                )
                {
                    // Both comparisons are strict, so a vertical line lying exactly at pick.X
                    // bounds neither side. Example: verticals at x=0, 600 and 1000 with the pick
                    // at x=300 give left=0 and right=600.
                    if (a.X < pick.X && a.X > left)
                    {
                        left = a.X;
                    }
                    if (a.X > pick.X && a.X < right)
                    {
                        right = a.X;
                    }
                }

                if (
                    Math.Abs(a.Y - b.Y) < 1e-6
                    && pick.X >= Math.Min(a.X, b.X) - 1e-6
                    && pick.X <= Math.Max(a.X, b.X) + 1e-6
                )
                {
                    if (a.Y < pick.Y && a.Y > bottom)
                    {
                        bottom = a.Y;
                    }
                    if (a.Y > pick.Y && a.Y < top)
                    {
                        top = a.Y;
                    }
                }
            }

            // The pick must be closed on all four sides. An open side means the pick is outside
            // any cell.
            if (
                double.IsInfinity(left)
                || double.IsInfinity(right)
                || double.IsInfinity(bottom)
                || double.IsInfinity(top)
            )
            {
                error = StringTable.NoEnclosingSpace();
                return null;
            }

            double width = right - left;
            double height = top - bottom;
            // Accepts cells from 50 to 10000 in each direction, bounds included. Otherwise the
            // error reports the measured width and height.
            if (width < 50d || height < 50d || width > 10000d || height > 10000d)
            {
                error = StringTable.SpaceSizePrefix()
                    + width.ToString(StringTable.NumberFormat())
                    + StringTable.SizeSeparator()
                    + height.ToString(StringTable.NumberFormat())
                    + StringTable.SpaceSizeSuffix();
                return null;
            }

            return new SpaceRect(left, bottom, right, top);
        }

        // 미리보기용 외곽선: 점 목록, 닫힘 여부, 색 번호.
        public static List<(Point2d[] Points, bool Closed, short ColorIndex)> BuildFittingGeometry(
            Step step,
            SpaceRect space,
            Point3d pick,
            QuickDrawSettings settings,
            int count,
            bool single,
            bool fromEnd,
            double offset,
            string drawerFace,
            bool drawerDetail,
            out string message
        )
        {
            var result = new List<(Point2d[] Points, bool Closed, short ColorIndex)>();
            double width = space.X1 - space.X0;
            double height = space.Y1 - space.Y0;

            // Rod steps produce a single open line and never use count, single, offset or the
            // drawer arguments.
            if (step == Step.Rod || step == Step.LiftRod)
            {
                var fitting = new Fitting
                {
                    Kind = step == Step.LiftRod ? FittingKind.LiftRod : FittingKind.Rod,
                    Indent = settings.RodIndent,
                    Edge = Fitting.EdgeOf(space.X0, space.Y0, space.X1, space.Y1, pick.X, pick.Y),
                };
                // The tuple is used as start X, start Y, length and angle in radians, as the
                // cosine and sine below show.
                var placement = fitting.Place(space.X0, space.Y0, space.X1, space.Y1);
                // A fitting shorter than 50 gives an empty preview with an explanatory message,
                // the same limit PlaceFitting uses.
                if (placement.Item3 < 50d)
                {
                    message = StringTable.FittingTooShortPreview();
                    return result;
                }

                var start = new Point2d(placement.Item1, placement.Item2);
                var end = new Point2d(
                    placement.Item1 + Math.Cos(placement.Item4) * placement.Item3,
                    placement.Item2 + Math.Sin(placement.Item4) * placement.Item3
                );
                // The preview line runs from the start point along the angle for the fitting's
                // length. Every preview shape uses colour index 4.
                result.Add((new[] { start, end }, false, (short)4));

                if (step != Step.LiftRod)
                {
                    message = StringTable.RodPreviewPrefix()
                        + Fitting.EdgeName(fitting.Edge)
                        + StringTable.EdgeLengthSeparator()
                        + placement.Item3.ToString(StringTable.NumberFormat())
                        + StringTable.LengthSuffix();
                }
                else
                {
                    message = StringTable.LiftRodPreviewPrefix()
                        + placement.Item3.ToString(StringTable.NumberFormat())
                        + StringTable.LengthSuffix();
                }
                return result;
            }

            // The panel preview uses the same plan as DrawPanels. When planning fails the lists
            // come back empty, but the message still carries the cell size and the failure note.
            var (rects, outlines, note) = PlanPanels(
                step, space, settings, count, single, fromEnd, offset, drawerFace, drawerDetail);
            message = StringTable.PanelPreviewPrefix()
                + width.ToString(StringTable.NumberFormat())
                + StringTable.SizeSeparator()
                + height.ToString(StringTable.NumberFormat())
                + StringTable.NoteSeparator()
                + note;

            // Rectangles become closed four-corner loops in counter-clockwise order, starting at
            // the lower-left corner.
            foreach ((SpaceRect rect, string _) in rects)
            {
                result.Add((
                    new[]
                    {
                        new Point2d(rect.X0, rect.Y0),
                        new Point2d(rect.X1, rect.Y0),
                        new Point2d(rect.X1, rect.Y1),
                        new Point2d(rect.X0, rect.Y1),
                    },
                    true,
                    (short)4
                ));
            }

            foreach ((Point2d[] points, string _) in outlines)
            {
                result.Add((points, true, (short)4));
            }

            return result;
        }

        // 라인은 한 선분, 폴리선은 호가 아닌 구간마다 한 선분을 돌려준다.
        private static IEnumerable<(Point3d A, Point3d B)> PolyEdges(Entity entity)
        {
            if (entity is Line line)
            {
                yield return (line.StartPoint, line.EndPoint);
                yield break;
            }

            if (entity is not Polyline polyline)
            {
                yield break;
            }

            int vertexCount = polyline.NumberOfVertices;
            for (int index = 0; index < vertexCount; index++)
            {
                // An open polyline stops before its last vertex, since that vertex starts no
                // segment.
                if (!polyline.Closed && index == vertexCount - 1)
                {
                    yield break;
                }

                // Arc segments, those with a non-zero bulge, are skipped and add no edge.
                if (Math.Abs(polyline.GetBulgeAt(index)) > 1e-9)
                {
                    continue;
                }

                // The modulo joins the last vertex back to the first on closed polylines. Example:
                // a closed four-vertex rectangle yields four edges, and index 3 pairs with index
                // 0.
                yield return (
                    polyline.GetPoint3dAt(index),
                    polyline.GetPoint3dAt((index + 1) % vertexCount)
                );
            }
        }

        /// <summary>
        /// Writes one rod or lift rod into model space and returns a status string. It uses the
        /// same edge choice and 50-unit length limit as the preview, so what is placed matches what
        /// was shown.
        /// </summary>
        public static string PlaceFitting(
            Database db,
            FittingKind kind,
            SpaceRect space,
            Point3d pick,
            QuickDrawSettings settings
        )
        {
            var fitting = new Fitting
            {
                Kind = kind,
                Indent = settings.RodIndent,
                Edge = Fitting.EdgeOf(space.X0, space.Y0, space.X1, space.Y1, pick.X, pick.Y),
            };
            // When the fitting is too short this returns before any transaction starts, so the
            // database is not touched.
            var placement = fitting.Place(space.X0, space.Y0, space.X1, space.Y1);
            if (placement.Item3 < 50d)
            {
                return StringTable.FittingTooShort();
            }

            using Transaction transaction = db.TransactionManager.StartTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db),
                OpenMode.ForWrite
            );
            // All five placement values are passed to the block builder, which receives the start
            // point, length, angle and the fifth value. The layer depends on the fitting kind.
            FittingBlocks.CreateFittingEntity(
                db,
                transaction,
                modelSpace,
                kind,
                new Point3d(placement.Item1, placement.Item2, 0d),
                placement.Item3,
                placement.Item4,
                placement.Item5,
                kind == FittingKind.LiftRod ? StringTable.LiftRodLayer() : StringTable.RodLayer()
            );
            // Commits before the message is built. If the entity creation throws, disposing the
            // transaction discards the change.
            transaction.Commit();

            if (kind != FittingKind.LiftRod)
            {
                return StringTable.RodPlacedPrefix()
                    + Fitting.EdgeName(fitting.Edge)
                    + StringTable.RodPlacedSeparator()
                    + placement.Item3.ToString(StringTable.NumberFormat());
            }

            return StringTable.LiftRodPlacedPrefix()
                + placement.Item3.ToString(StringTable.NumberFormat());
        }

        /// <summary>
        /// Writes the planned panels as closed polylines and returns how many it wrote. The plan's
        /// note is returned through message even when nothing is drawn.
        /// </summary>
        public static int DrawPanels(
            Database db,
            Step step,
            SpaceRect space,
            QuickDrawSettings settings,
            int count,
            bool single,
            bool fromEnd,
            double offset,
            out string message,
            string drawerFace = "front",
            bool drawerDetail = true
        )
        {
            var (rects, outlines, note) = PlanPanels(
                step, space, settings, count, single, fromEnd, offset, drawerFace, drawerDetail);
            message = note;
            // An empty plan, either a failure or nothing to place, returns 0 without opening a
            // write transaction.
            if (rects.Count == 0 && outlines.Count == 0)
            {
                return 0;
            }

            using Transaction transaction = db.TransactionManager.StartTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db),
                OpenMode.ForWrite
            );
            var layers = (LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead);

            // Rectangles are added to the outline list, so a single loop writes both kinds and the
            // return count includes both.
            foreach ((SpaceRect rect, string layer) in rects)
            {
                outlines.Add((
                    new[]
                    {
                        new Point2d(rect.X0, rect.Y0),
                        new Point2d(rect.X1, rect.Y0),
                        new Point2d(rect.X1, rect.Y1),
                        new Point2d(rect.X0, rect.Y1),
                    },
                    layer
                ));
            }

            foreach ((Point2d[] points, string layer) in outlines)
            {
                // Missing layers are created on demand. The layer table is upgraded to write at
                // most once, because IsWriteEnabled stays true after that.
                if (!layers.Has(layer))
                {
                    if (!layers.IsWriteEnabled)
                    {
                        layers.UpgradeOpen();
                    }

                    var record = new LayerTableRecord { Name = layer };
                    layers.Add(record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }

                var polyline = new Polyline();
                for (int index = 0; index < points.Length; index++)
                {
                    polyline.AddVertexAt(index, points[index], 0d, 0d, 0d);
                }

                polyline.Closed = true;
                // Database defaults are applied before the layer is set. In the other order the
                // defaults would replace the chosen layer.
                polyline.SetDatabaseDefaults(db);
                polyline.Layer = layer;
                modelSpace.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            transaction.Commit();
            // This counts rectangles plus outlines, including any drawer outlines that PlanPanels
            // returned.
            return outlines.Count;
        }

        // 선반/칸막이는 같은 간격으로 나누거나 한 장을 오프셋 위치에, 서랍은 서랍 외곽선, 그 밖은 문짝으로 나눈다.
        private static (
            List<(SpaceRect Rect, string Layer)> Rects,
            List<(Point2d[] Points, string Layer)> Outlines,
            string Note
        ) PlanPanels(
            Step step,
            SpaceRect space,
            QuickDrawSettings settings,
            int count,
            bool single,
            bool fromEnd,
            double offset,
            string drawerFace,
            bool drawerDetail
        )
        {
            // Shelves, uprights and doors fill rects, while drawers fill only outlines. Every
            // failure returns the lists empty with a note explaining why.
            var rects = new List<(SpaceRect Rect, string Layer)>();
            var outlines = new List<(Point2d[] Points, string Layer)>();
            string note;
            double width = space.X1 - space.X0;
            double height = space.Y1 - space.Y0;

            if (step == Step.Shelf || step == Step.Upright)
            {
                bool horizontal = step == Step.Shelf;
                double thickness = horizontal ? settings.ShelfThickness2D : settings.UprightThickness2D;
                string layer = horizontal ? StringTable.ShelfLayer() : StringTable.UprightLayer();
                double origin = horizontal ? space.Y0 : space.X0;
                double extent = horizontal ? height : width;
                var positions = new List<double>();

                if (single)
                {
                    // From the start edge, the offset is measured to the panel's near face. From
                    // the end edge, it is measured to the far face, so the thickness is
                    // subtracted. A panel that would fall outside the extent is rejected.
                    double position = fromEnd ? origin + extent - offset - thickness : origin + offset;
                    if (position < origin || position + thickness > origin + extent)
                    {
                        return (rects, outlines, StringTable.OffsetOutOfRange());
                    }

                    positions.Add(position);
                }
                else
                {
                    // The panels must leave some space to share out. count*thickness equal to the
                    // extent is rejected too, since it leaves no gap.
                    if (count * thickness >= extent)
                    {
                        return (
                            rects,
                            outlines,
                            StringTable.PanelsDontFitPrefix()
                                + extent.ToString(StringTable.NumberFormat())
                                + StringTable.PanelsDontFitMiddle()
                                + count
                                + StringTable.CountSuffix()
                        );
                    }

                    // Example: extent 720, count 2 and thickness 18 give gap (720-36)/3=228, so
                    // panels start at origin+228 and origin+474. Rounding to whole units can leave
                    // a small remainder in the last gap.
                    double gap = Math.Round((extent - count * thickness) / (count + 1));
                    for (int index = 0; index < count; index++)
                    {
                        positions.Add(origin + gap * (index + 1) + thickness * index);
                    }
                }

                foreach (double position in positions)
                {
                    rects.Add((
                        horizontal
                            ? new SpaceRect(space.X0, position, space.X1, position + thickness)
                            : new SpaceRect(position, space.Y0, position + thickness, space.Y1),
                        layer
                    ));
                }

                note = StringTable.PanelsPlacedPrefix()
                    + (horizontal ? StringTable.GetCachedString35() : StringTable.UprightWord())
                    + StringTable.CountSeparator()
                    + positions.Count
                    + StringTable.CountSuffix();
            }
            else if (step == Step.Drawer)
            {
                // The settings drawer is cloned so that setting Count here does not change the
                // shared settings. Any count below 1 becomes 1.
                DrawerUnit drawer = settings.Drawer.Clone();
                drawer.Count = Math.Max(1, count);
                List<(Point2d[] Points, string Layer)> drawerOutlines =
                    BuildDrawerOutlines(drawer, space, drawerFace, drawerDetail, out note);
                if (drawerOutlines.Count == 0)
                {
                    return (rects, outlines, note);
                }

                outlines.AddRange(drawerOutlines);
            }
            else
            {
                CellDoor door = settings.Door;
                // Leaves are laid out left to right inside the reveals, with MidGap between
                // neighbours.
                int leaves = Math.Max(1, count);
                double left = space.X0 + door.RevealLeft;
                double right = space.X1 - door.RevealRight;
                double bottom = space.Y0 + door.RevealBottom;
                double top = space.Y1 - door.RevealTop;
                // The leaf width is floored to whole units. Example: 596 units between the
                // reveals, 2 leaves and MidGap 3 give floor(593/2)=296.
                double leafWidth = Math.Floor((right - left - door.MidGap * (leaves - 1)) / leaves);
                if (leafWidth < 50d)
                {
                    return (rects, outlines, StringTable.DoorTooNarrow());
                }

                double x = left;
                for (int index = 0; index < leaves; index++)
                {
                    // The last leaf takes whatever width is left, so the leaves always reach the
                    // right reveal. In the example the second leaf is 596-299=297.
                    double leaf = index == leaves - 1 ? right - x : leafWidth;
                    rects.Add((new SpaceRect(x, bottom, x + leaf, top), StringTable.DoorLayer()));
                    x += leaf + door.MidGap;
                }

                note = StringTable.DoorsPlacedPrefix() + leaves + StringTable.GetCachedString283();
            }

            return (rects, outlines, note);
        }
    }
}
