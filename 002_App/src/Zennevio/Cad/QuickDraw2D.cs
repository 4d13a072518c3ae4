/*
 * Interactive AutoCAD commands add lines to an existing 2D drawing from a single pick near
 * existing geometry. ScanSegments flattens model-space lines and straight polyline spans into
 * CadEdge values. FindPlacement and FindCorner match patterns among those edges around the pick
 * and return new line sets, which DeleteMatchingPolylineSpans writes while erasing the matched
 * originals. The MLS command first tries to hit a product front view through PairViews and
 * PickCabinet, and on a hit it edits the product model instead of raw lines. Each command loops on
 * GetPoint with a point monitor driving a TransientPreview, lets keywords change kind, side or
 * distance, and rescans the drawing after every committed change so later picks see the new lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using App.Capture;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench.Admin;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad
{
    /// <summary> 2D 快捷作图（QuickDraw）：给现有 2D 图纸批量加线。</summary>
    public sealed class QuickDraw2D
    {
        /// <summary>
        /// Returns drawing units per screen pixel so that pixel-sized pick tolerances follow the
        /// zoom. Example: VIEWSIZE 1800 with a 900-pixel-high viewport gives 2.0, so the 85-pixel
        /// tolerance used elsewhere becomes 170 units.
        /// </summary>
        private static double ActiveDrawingScale()
        {
            try
            {
                double modelViewHeight = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
                object screen = Application.GetSystemVariable("SCREENSIZE");
                // SCREENSIZE arrives as a Point2d whose Y is the viewport height in pixels. Any
                // other shape, or a height of 1 or less, falls back to 900 so the division never
                // uses zero or a meaningless height.
                double screenHeight = screen is Point2d point ? point.Y : 900.0;
                return modelViewHeight / (screenHeight > 1.0 ? screenHeight : 900.0);
            }
            catch (System.Exception ex)
            {
                // Any failure reading the system variables degrades to a scale of 1, so tolerances
                // are taken directly in drawing units instead of aborting the caller.
                System.Diagnostics.Trace.WriteLine(ex);
                return 1.0;
            }
        }

        /// <summary>
        /// Builds the geometry snapshot that every matcher works on: one CadEdge per model-space
        /// Line (Index -1) and one per straight polyline span (Index = span number). Entities for
        /// which BoardConverter.qv returns non-null are left out, as are all entity types other
        /// than Line and Polyline. It opens the objects read-only in an open/close transaction and
        /// writes nothing.
        /// </summary>
        private static List<CadEdge> ScanSegments(Database db)
        {
            var segments = new List<CadEdge>();
            using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                var modelSpace = (BlockTableRecord)transaction
                    .GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId objectId in modelSpace)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity == null || BoardConverter.qv(entity) != null)
                        continue;
                    if (entity is Line line)
                    {
                        segments.Add(new CadEdge(
                            objectId,
                            -1,
                            new Point2d(line.StartPoint.X, line.StartPoint.Y),
                            new Point2d(line.EndPoint.X, line.EndPoint.Y)));
                    }
                    else if (entity is Polyline polyline)
                    {
                        int vertexCount = polyline.NumberOfVertices;
                        // A closed polyline has a closing span from its last vertex back to vertex
                        // 0, so it has one span per vertex; an open one has one fewer. Example: a
                        // closed polyline with 4 vertices has spans 0..3, and span 3 runs from
                        // vertex 3 to vertex 0 through the modulo below.
                        int segmentCount = polyline.Closed ? vertexCount : vertexCount - 1;
                        for (int i = 0; i < segmentCount; i++)
                        {
                            // Spans with a non-zero bulge are arcs and are skipped, so only
                            // straight polyline edges can be matched.
                            if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-9)
                                continue;
                            var start = polyline.GetPoint2dAt(i);
                            var end = polyline.GetPoint2dAt((i + 1) % vertexCount);
                            // Polyline spans between coincident vertices are dropped, so Dir is
                            // never asked to normalise a zero vector for those edges.
                            if (start.GetDistanceTo(end) > 1e-6)
                                segments.Add(new CadEdge(objectId, i, start, end));
                        }
                    }
                }
                return segments;
            }
        }

        /// <summary>
        /// Works as a cheap prefilter: it is true when the pick lies inside the segment's
        /// axis-aligned bounding box grown by tolerance on every side. It does not measure true
        /// distance, so a long diagonal segment passes for any pick inside its box, even one well
        /// off the line.
        /// </summary>
        private static bool NearSegment(CadEdge segment, Point2d pick, double tolerance)
        {
            double minimumX = Math.Min(segment.Start.X, segment.End.X);
            double maximumX = Math.Max(segment.Start.X, segment.End.X);
            double minimumY = Math.Min(segment.Start.Y, segment.End.Y);
            double maximumY = Math.Max(segment.Start.Y, segment.End.Y);
            return maximumX >= pick.X - tolerance && minimumX <= pick.X + tolerance &&
                   maximumY >= pick.Y - tolerance && minimumY <= pick.Y + tolerance;
        }

        /// <summary>
        /// Returns the perpendicular distance from point to the infinite line through the segment,
        /// computed as the 2D cross product of the offset with the unit direction. Endpoints are
        /// ignored, so a point on the line's extension beyond the segment returns 0.
        /// </summary>
        private static double FiniteLineDistance(Point2d point, CadEdge segment)
        {
            Vector2d direction = segment.Dir;
            Vector2d delta = point - segment.Start;
            return Math.Abs(delta.X * direction.Y - delta.Y * direction.X);
        }

        /// <summary>
        /// Measures the distance to a point on the bounded segment. The projection parameter (p -
        /// start)·d / |d|² goes through MathUtil.IsFiniteInRange with bounds 0 and 1 before use. A
        /// segment with |d|² below 1e-12 uses parameter 0, so the distance is measured to Start.
        /// </summary>
        private static double FiniteSegmentDistance(Point2d point, CadEdge segment)
        {
            Vector2d delta = segment.End - segment.Start;
            double length = delta.LengthSqrd < 1e-12
                ? 0
                : MathUtil.IsFiniteInRange((point - segment.Start).DotProduct(delta) / delta.LengthSqrd, 0, 1);
            return point.GetDistanceTo(segment.Start + delta * length);
        }

        /// <summary>
        /// Commits one edit. It erases every entity that owns a removed edge and rebuilds each
        /// affected polyline as separate two-vertex polylines for its kept spans. It then appends
        /// each generated line. Removed edges are grouped by owning ObjectId so that a polyline
        /// touched several times is rebuilt once. Everything happens in one transaction, so nothing
        /// is written unless the whole pass reaches Commit.
        /// </summary>
        private static void DeleteMatchingPolylineSpans(Database db, IEnumerable<CadEdge> removed,
            IEnumerable<(Point2d A, Point2d B)> lines, ObjectId seedId)
        {
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)transaction
                    .GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The seed is opened before the loop below erases entities. It is used only as the
                // property source for the appended lines.
                var seed = (Entity)transaction.GetObject(seedId, OpenMode.ForRead);

                foreach (var group in removed.GroupBy(line => line.Id))
                {
                    var parent = (Entity)transaction.GetObject(group.Key, OpenMode.ForWrite);
                    // A plain Line maps to a single edge, so any removed entry for it erases the
                    // whole entity.
                    if (parent is not Polyline polyline)
                    {
                        parent.Erase();
                        continue;
                    }
                    // These are the span indexes to drop from this polyline. Every other span,
                    // curved or straight, survives as its own piece.
                    var indexes = group.Select(line => line.Index).ToHashSet();
                    int vertexCount = polyline.NumberOfVertices;
                    int segmentCount = polyline.Closed ? vertexCount : vertexCount - 1;
                    for (int index = 0; index < segmentCount; index++)
                    {
                        if (indexes.Contains(index))
                            continue;
                        // Each kept span becomes a two-vertex polyline that carries the parent's
                        // entity properties, normal, elevation and thickness, plus the span's
                        // bulge and its start widths. The original span numbering is therefore not
                        // preserved. Example: a closed rectangle of 4 vertices with span 1 removed
                        // becomes three separate pieces for spans 0, 2 and 3.
                        var retained = new Polyline(2);
                        retained.SetDatabaseDefaults(db);
                        retained.SetPropertiesFrom(polyline);
                        retained.Normal = polyline.Normal;
                        retained.Elevation = polyline.Elevation;
                        retained.Thickness = polyline.Thickness;
                        retained.AddVertexAt(0, polyline.GetPoint2dAt(index),
                            polyline.GetBulgeAt(index), polyline.GetStartWidthAt(index),
                            polyline.GetEndWidthAt(index));
                        // The modulo closes the last span of a closed polyline back to vertex 0,
                        // matching ScanSegments.
                        retained.AddVertexAt(1, polyline.GetPoint2dAt((index + 1) % vertexCount), 0, 0, 0);
                        modelSpace.AppendEntity(retained);
                        transaction.AddNewlyCreatedDBObject(retained, true);
                    }
                    // The original is erased only after its kept spans have been copied out.
                    polyline.Erase();
                }

                // Generated lines are appended after all erasures, each one taking the seed's
                // properties.
                foreach (var segment in lines)
                    AppendGeneratedLine(
                        segment.A,
                        segment.B,
                        seed
                    );
                transaction.Commit();

                void AppendGeneratedLine(Point2d start, Point2d end, Entity source)
                {
                    // Results shorter than 1e-6 are skipped instead of being written as degenerate
                    // lines.
                    if (start.GetDistanceTo(end) < 1e-6)
                        return;
                    var line = new Line(new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0));
                    line.SetDatabaseDefaults(db);
                    line.SetPropertiesFrom(source);
                    modelSpace.AppendEntity(line);
                    transaction.AddNewlyCreatedDBObject(line, true);
                }
            }

        }

        /// <summary>
        /// Collects each Front view's projected edges, with their bounding box, for every stored
        /// product that has a Cabinet. PickCabinet uses these boxes to reject distant views before
        /// it calls MlsFinder. Views that project to no edges are left out, because Min and Max
        /// throw on an empty sequence.
        /// </summary>
        private static List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)> PairViews(Database db)
        {
            var views = new List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)>();
            using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Keys are materialised with ToList before the loop, and each key is loaded
                // through ProductStore.asl. A null product, or one without a Cabinet, is skipped.
                foreach (string key in ProductStore.ask(db, transaction).ToList())
                {
                    Product product = ProductStore.asl(db, transaction, key);
                    if (product?.Cabinet == null)
                        continue;
                    foreach (ViewPlacement view in product.Views.Where(v => v.Kind == ViewKind.Front))
                    {
                        IReadOnlyList<EdgeSeg> edges = ViewProjection.Project(product, view);
                        if (edges.Count == 0)
                            continue;
                        views.Add((product, view,
                            edges.Min(e => Math.Min(e.A.X, e.B.X)),
                            edges.Min(e => Math.Min(e.A.Y, e.B.Y)),
                            edges.Max(e => Math.Max(e.A.X, e.B.X)),
                            edges.Max(e => Math.Max(e.A.Y, e.B.Y))));
                    }
                }
                return views;
            }
        }

        /// <summary>
        /// Returns the first view, in PairViews order, whose bounding box grown by 85 pixels
        /// contains the pick and for which MlsFinder.Find reports a pair within
        /// DetectMin..DetectMax. Overlapping views are therefore resolved by list order, not by
        /// closeness. A null result means the pick is on no product, and the callers then fall back
        /// to raw line matching.
        /// </summary>
        private static (Product Product, ViewPlacement View, MlsFinder.Pair Pair)? PickCabinet(
            List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)> views,
            Point2d pick, HandlelessDefaults defaults, double scale)
        {
            double tolerance = 85.0 * scale;
            foreach (var view in views)
            {
                if (pick.X < view.MinX - tolerance || pick.X > view.MaxX + tolerance ||
                    pick.Y < view.MinY - tolerance || pick.Y > view.MaxY + tolerance)
                    continue;
                MlsFinder.Pair pair = MlsFinder.Find(view.Product, view.View, pick.X, pick.Y, tolerance, defaults.DetectMin, defaults.DetectMax);
                if (pair != null)
                    return (view.Product, view.View, pair);
            }
            return null;
        }

        /// <summary>
        /// Copies the joint dimensions from the settings into the MlsJoint passed to
        /// CellEditor.AddMls, so the preview and the commit use the same values.
        /// </summary>
        private static MlsJoint ToMlsJoint(HandlelessDefaults defaults)
        {
            return new MlsJoint
            {
                Flat = defaults.Flat,
                Bevel = defaults.Bevel,
                Reveal = defaults.Reveal,
                Board = defaults.Board,
                CoreHeight = defaults.CoreHeight
            };
        }

        /// <summary>
        /// Finds the pair of parallel edges that the pick sits between and builds the replacement
        /// geometry: profiled door edges and two stacked frame rectangles. Only edges whose grown
        /// bounding box contains the pick are tried. Every ordered pair is scored and the lowest
        /// score wins. On failure it returns null and sets reason; on success Removed lists the
        /// original edges to erase and Lines lists the new segments.
        /// </summary>
        private static PlacementResult FindPlacement(List<CadEdge> segments, Point2d origin, int kind, bool mirror,
            HandlelessDefaults settings, double scale, out string reason)
        {
            reason = StringTable.StringAt5();
            double tolerance = 85.0 * scale;
            List<CadEdge> candidates = segments.Where(s => NearSegment(s, origin, tolerance)).ToList();
            (CadEdge Low, CadEdge High, double Gap, double Score)? best = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (i == j)
                        continue;
                    CadEdge one = candidates[i];
                    CadEdge two = candidates[j];
                    // The two directions must be parallel or anti-parallel within a |cos| of
                    // 0.995, which is roughly 5.7 degrees.
                    if (Math.Abs(one.Dir.DotProduct(two.Dir)) < 0.995)
                        continue;
                    // The gap is the perpendicular distance from two's midpoint to one's infinite
                    // line. It must lie within the configured DetectMin..DetectMax band.
                    double gap = FiniteLineDistance(two.Mid, one);
                    if (gap < settings.DetectMin || gap > settings.DetectMax)
                        continue;
                    // Both edges are projected onto one's direction, with one.Start as the origin.
                    // Example: one from (0,0) to (100,0) and two from (40,20) to (200,20) give the
                    // intervals [0,100] and [40,200]. Their overlap is 40..100, a length of 60,
                    // which passes the 8-unit minimum.
                    Vector2d axis = one.Dir;
                    double oneMin = Math.Min(0.0, (one.End - one.Start).DotProduct(axis));
                    double oneMax = Math.Max(0.0, (one.End - one.Start).DotProduct(axis));
                    double twoMin = Math.Min((two.Start - one.Start).DotProduct(axis), (two.End - one.Start).DotProduct(axis));
                    double twoMax = Math.Max((two.Start - one.Start).DotProduct(axis), (two.End - one.Start).DotProduct(axis));
                    double overlapStart = Math.Max(oneMin, twoMin);
                    double overlapEnd = Math.Min(oneMax, twoMax);
                    if (overlapEnd - overlapStart < 8.0)
                        continue;
                    // Both orders of every pair are visited, so this test keeps only the order in
                    // which one is the lower edge (equal midpoint Y passes). Low and High in the
                    // result are therefore ordered by Y.
                    if (one.Mid.Y > two.Mid.Y)
                        continue;
                    Point2d first = one.Start + axis * overlapStart;
                    Point2d last = one.Start + axis * overlapEnd;
                    // The score is the distance from the pick to the nearer end of the shared
                    // overlap, plus a penalty of 0.15 for each unit the gap differs from 25.
                    // Example: a pick 10 units from the overlap end with a gap of 20 scores 10 +
                    // 0.75 = 10.75. At scale 1, any score above 1.6 × 85 = 136 is rejected.
                    Point2d closest = origin.GetDistanceTo(first) <= origin.GetDistanceTo(last) ? first : last;
                    double score = origin.GetDistanceTo(closest) + 0.15 * Math.Abs(gap - 25.0);
                    if (score > 1.6 * tolerance)
                        continue;
                    if (!best.HasValue || score < best.Value.Score)
                        best = (one, two, gap, score);
                }
            }
            if (!best.HasValue)
            {
                reason = StringTable.dcl();
                return null;
            }

            CadEdge low = best.Value.Low;
            CadEdge high = best.Value.High;
            double span = best.Value.Gap;
            // The low edge's endpoint nearer the pick becomes the pivot, and drawing runs from
            // there toward the other end. Mirror swaps the two, so every along-distance below is
            // measured from the opposite end.
            Point2d pivot = origin.GetDistanceTo(low.Start) <= origin.GetDistanceTo(low.End) ? low.Start : low.End;
            Point2d far = pivot == low.Start ? low.End : low.Start;
            if (mirror)
            {
                Point2d swap = far;
                far = pivot;
                pivot = swap;
            }
            Vector2d direction = (far - pivot).GetNormal();
            // normal is the component of the vector from the pivot to the high midpoint that is
            // perpendicular to direction, so it points from the low edge toward the high edge. If
            // that component vanishes, the left-hand perpendicular is used instead.
            Vector2d offset = high.Start + (high.End - high.Start) * 0.5 - pivot;
            offset -= direction * offset.DotProduct(direction);
            Vector2d normal = offset.Length < 1e-9 ? new Vector2d(-direction.Y, direction.X) : offset.GetNormal();
            // Kind 1 looks for corner neighbours only within 0.8 units of the low edge's ends. The
            // other kinds use 10 pixels converted to drawing units, with a minimum of 1 unit.
            double flatReach = 0.8;
            double reach = Math.Max(10.0 * scale, 1.0);
            var removed = new List<CadEdge>();
            var lines = new List<(Point2d A, Point2d B)>();
            // The low edge is always reprofiled. Kind 2 also reprofiles the high edge with the
            // bevel flipped, so both profiles step away from the gap.
            AddDoorEdge(low, false, kind == 1 ? flatReach : reach);
            if (kind == 2)
                AddDoorEdge(high, true, reach);
            // The frames sit along direction starting at DoorDepth + Reveal, each one Board wide,
            // back to back. Example: DoorDepth 20, Reveal 2 and Board 18 give rectangles over
            // 22..40 and 40..58 from the pivot.
            double frameStart = settings.DoorDepth + settings.Reveal;
            double frameMid = frameStart + settings.Board;
            double frameEnd = frameMid + settings.Board;
            // Across-offsets are measured along normal from the low edge's line. Kind 2 covers the
            // gap plus DoorDepth on both sides. Kind 3 is CoreHeight tall and ends 4 units beyond
            // the high edge. Any other kind is CoreHeight tall and ends at the high edge. Example:
            // span 25 and CoreHeight 10 give 15..25 for kind 1 and 19..29 for kind 3.
            double lowOffset, highOffset;
            if (kind == 2)
            {
                lowOffset = -settings.DoorDepth;
                highOffset = span + settings.DoorDepth;
            }
            else if (kind == 3)
            {
                lowOffset = span - settings.CoreHeight + 4.0;
                highOffset = span + 4.0;
            }
            else
            {
                lowOffset = span - settings.CoreHeight;
                highOffset = span;
            }
            AddFrame(frameStart, frameMid);
            AddFrame(frameMid, frameEnd);
            // Removed is deduplicated by (Id, Index) because the same neighbour can be collected
            // from both door edges.
            return new PlacementResult(low, high, span,
                removed.GroupBy(s => (s.Id, s.Index)).Select(g => g.First()).ToList(), lines);

            // Replaces edge with a profile that runs along direction: a flat run of Flat length, a
            // bevel step of Bevel across at DoorDepth, and the rest of the edge on the stepped
            // line. Both depths are capped by the edge length. Example: length 100, DoorDepth 20,
            // Flat 5 and Bevel 3 give segments 0→5, 5→(20, ∓3) and (20, ∓3)→(100, ∓3).
            void AddDoorEdge(CadEdge edge, bool flip, double edgeReach)
            {
                // The edge's ends are ordered by their position along direction, so the profile
                // always starts on the pivot side whichever way the edge was drawn.
                Point2d startPoint = (edge.Start - pivot).DotProduct(direction) <= (edge.End - pivot).DotProduct(direction) ? edge.Start : edge.End;
                Point2d endPoint = startPoint == edge.Start ? edge.End : edge.Start;
                CadEdge? startNeighbour = FindNeighbour(startPoint);
                CadEdge? endNeighbour = FindNeighbour(endPoint);
                double length = startPoint.GetDistanceTo(endPoint);
                double depth = Math.Min(settings.DoorDepth, length);
                double flat = Math.Min(settings.Flat, depth);
                Point2d flatEnd = startPoint + direction * flat;
                Point2d depthEnd = startPoint + direction * depth;
                Point2d bevelEnd = flip ? depthEnd + normal * settings.Bevel : depthEnd - normal * settings.Bevel;
                Point2d tail = bevelEnd + direction * Math.Max(0.0, length - depth);
                lines.Add((startPoint, flatEnd));
                lines.Add((flatEnd, bevelEnd));
                // The tail is drawn only when the edge is longer than the door depth.
                if (length > depth + 1e-6)
                    lines.Add((bevelEnd, tail));
                removed.Add(edge);
                // A perpendicular neighbour touching the start is redrawn from startPoint to its
                // far end, and its original is removed, so the joint snaps onto the start of the
                // new profile.
                if (startNeighbour.HasValue)
                {
                    CadEdge neighbour = startNeighbour.Value;
                    lines.Add((startPoint, FarEndpoint(neighbour, startPoint)));
                    removed.Add(neighbour);
                }
                // The neighbour at the far end is reattached to the stepped tail instead of the
                // old end, so the outline stays connected after the bevel shift.
                if (endNeighbour.HasValue)
                {
                    CadEdge neighbour = endNeighbour.Value;
                    lines.Add((tail, FarEndpoint(neighbour, endPoint)));
                    removed.Add(neighbour);
                }

                // Returns the first edge in scan order that is not edge itself, lies within a
                // |cos| of 0.15 of perpendicular (about 81 to 99 degrees), and has an endpoint
                // within edgeReach of point. It returns null if there is none.
                CadEdge? FindNeighbour(Point2d point)
                {
                    return segments
                        .Where(s => (s.Id != edge.Id || s.Index != edge.Index)
                                    && Math.Abs(s.Dir.DotProduct(edge.Dir)) < 0.15
                                    && Math.Min(s.Start.GetDistanceTo(point), s.End.GetDistanceTo(point)) <= edgeReach)
                        .Select(s => (CadEdge?)s)
                        .FirstOrDefault();
                }
            }

            // Maps frame coordinates to drawing points: along runs in direction from the pivot,
            // and across runs along normal.
            Point2d PointAt(double along, double across)
            {
                return pivot + direction * along + normal * across;
            }

            // Adds one closed rectangle, as four separate segments, between the along-positions
            // start and stop and the across-offsets lowOffset and highOffset.
            void AddFrame(double start, double stop)
            {
                Point2d p1 = PointAt(start, lowOffset);
                Point2d p2 = PointAt(stop, lowOffset);
                Point2d p3 = PointAt(stop, highOffset);
                Point2d p4 = PointAt(start, highOffset);
                lines.Add((p1, p2));
                lines.Add((p2, p3));
                lines.Add((p3, p4));
                lines.Add((p4, p1));
            }
        }

        /// <summary>MLS 横隔标志线。</summary>
        public void RunMlsCommand()
        {
            // Runs the MLS pick loop. Each pick first tries a product view: a hit edits the
            // product through CellEditor.AddMls and writes it back, and a miss falls back to
            // FindPlacement on raw lines. The loop ends on any prompt status other than OK or
            // Keyword, on a missing product, or on the first exception.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;
            HandlelessDefaults defaults = AdminSettings.Load(null).QuickDraw.Handleless;
            List<CadEdge> segments = ScanSegments(db);
            var views = PairViews(db);
            // kind selects the profile and mirror selects the side. Both are captured by the local
            // functions below and survive across picks.
            int kind = 1;
            bool mirror = false;
            editor.WriteMessage(StringTable.dcm());
            editor.WriteMessage(StringTable.dcn());
            var preview = new TransientPreview();
            PlacementResult pendingResult = null;
            Point3d? lastPoint = null;
            // The HUD is disposed in the outer finally, so it disappears on every exit path,
            // including the early returns.
            PromptHud.IHudMessage progress = PromptHud.ShowHud(editor, BuildPrompt(), 2);
            try
            {
                // A single delegate instance is kept so that exactly the same handler can be
                // detached after each prompt.
                var monitor = new PointMonitorEventHandler(MonitorPoint);
                try
                {
                    while (true)
                    {
                        var opt = new PromptPointOptions(StringTable.dco())
                        {
                            AllowNone = true
                        };
                        opt.Keywords.Add(StringTable.cwi());
                        opt.Keywords.Add(StringTable.dcp());
                        opt.Keywords.Add(StringTable.dcq());
                        opt.Keywords.Add(StringTable.dcr());
                        opt.Keywords.Add(StringTable.StringAt134());
                        // The monitor is attached only for one GetPoint. The finally detaches it
                        // and clears the transients, so no preview lingers while the drawing is
                        // being edited.
                        editor.PointMonitor += monitor;
                        PromptPointResult res;
                        try
                        {
                            // KeyRouter receives HandleKeyword as its callback and is disposed as
                            // soon as GetPoint returns.
                            using (new KeyRouter(doc, StringTable.dcs(), HandleKeyword)) res = editor.GetPoint(opt);
                        }
                        finally { editor.PointMonitor -= monitor; preview.ClearTransients(); }
                        // A keyword response only changes state and then prompts again; no
                        // geometry is touched.
                        if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                        if (res.Status != PromptStatus.OK) return;

                        // Picks arrive in the current UCS and are transformed to WCS, the space in
                        // which the scanned segments and projected views are expressed.
                        Point3d wpt = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                        // ActiveDrawingScale is read again for every pick, so zooming between
                        // picks changes the tolerances.
                        var hit = PickCabinet(views, new Point2d(wpt.X, wpt.Y), defaults, ActiveDrawingScale());
                        if (hit.HasValue)
                        {
                            using (doc.LockDocument())
                            using (var transaction = db.TransactionManager.StartTransaction())
                            {
                                // The product is loaded again inside this write transaction
                                // instead of reusing the copy held in views, which was read in an
                                // earlier transaction.
                                Product product = ProductStore.asl(db, transaction, hit.Value.Product.Id);
                                if (product == null)
                                {
                                    editor.WriteMessage(StringTable.dct());
                                    // Returning here disposes the uncommitted transaction, so
                                    // nothing is written, and ends the command.
                                    return;
                                }
                                EditOutcome outcome = CellEditor.AddMls(product, hit.Value.Pair.LowerId, hit.Value.Pair.UpperId, kind, ToMlsJoint(defaults));
                                if (!outcome.Ok)
                                {
                                    editor.WriteMessage(StringTable.dcu() + outcome.Message);
                                    // continue disposes the transaction without Commit, so the
                                    // edit is discarded and the user can pick again.
                                    continue;
                                }
                                // EditTracker.Suspended stays true only while the edited product
                                // is stored and written out. The finally resets it even if a write
                                // throws.
                                EditTracker.Suspended = true;
                                try
                                {
                                    ProductStore.ask(db, transaction, outcome.Result);
                                    BoardWriter.beh(db, transaction, outcome.Result, false, false, null);
                                }
                                finally { EditTracker.Suspended = false; }
                                transaction.Commit();
                                editor.WriteMessage(string.Format(StringTable.dcv(), (object)hit.Value.Pair.Gap, (object)outcome.Message));
                                foreach (string str in outcome.Result.Warnings)
                                    editor.WriteMessage(StringTable.caz() + str);
                            }
                            // After a commit the cached views and segments describe the old
                            // drawing, so both are rebuilt before the next pick.
                            PaletteHost.ScheduleRefresh();
                            views = PairViews(db);
                            segments = ScanSegments(db);
                        }
                        else
                        {
                            PlacementResult result = FindPlacement(segments, new Point2d(wpt.X, wpt.Y), kind, mirror, defaults, ActiveDrawingScale(), out string reason);
                            if (result == null)
                            {
                                editor.WriteMessage(StringTable.cxs() + reason);
                            }
                            else
                            {
                                // The low edge's entity supplies the properties for all the new
                                // lines.
                                DeleteMatchingPolylineSpans(db, result.Removed, result.Lines, result.LowSegment.Id);
                                editor.WriteMessage(string.Format(StringTable.dcw(), (object)result.Gap));
                                segments = ScanSegments(db);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                    // Line breaks in the exception text are flattened so the error prints on a
                    // single command line.
                    editor.WriteMessage(StringTable.dcu() + ex.Message.Replace("\r", " ").Replace("\n", " "));
                    return;
                }
            }
            finally { progress?.Dispose(); }

            // Composes the HUD text from the kind number, a label for the kind (every kind other
            // than 1 and 2 shares one label), the side, and an optional extra status.
            string BuildPrompt(string extra = null)
            {
                string kindText;
                switch (kind)
                {
                    case 1:
                        kindText = StringTable.dwv();
                        break;
                    case 2:
                        kindText = StringTable.dww();
                        break;
                    default:
                        kindText = StringTable.dwx();
                        break;
                }
                string sideText = mirror ? StringTable.dwz() : StringTable.dwy();
                string text = string.Format(StringTable.dxa(), (object)kind, (object)kindText, (object)sideText);
                if (!string.IsNullOrEmpty(extra))
                    text = text + StringTable.dxb() + extra;
                return text + StringTable.dxc();
            }

            // Preview counterpart of a pick, and it writes nothing to the database. On a product
            // hit it runs CellEditor.AddMls on the cached product and shows the projected lines of
            // the two matched boards, plus boards whose id starts with a fixed prefix. Otherwise
            // it shows FindPlacement's matched edges in colour 3 and the new lines in colour 2.
            // The event args are never read, so HandleKeyword can pass null.
            void UpdatePreview(Point3d point, PointMonitorEventArgs e)
            {
                var hit = PickCabinet(views, new Point2d(point.X, point.Y), defaults, ActiveDrawingScale());
                if (hit.HasValue)
                {
                    EditOutcome outcome = CellEditor.AddMls(hit.Value.Product, hit.Value.Pair.LowerId, hit.Value.Pair.UpperId, kind, ToMlsJoint(defaults));
                    var boardIds = new HashSet<string> { hit.Value.Pair.LowerId, hit.Value.Pair.UpperId };
                    // A failed edit shows no geometry and puts the failure message in the HUD
                    // instead.
                    List<(Point2d A, Point2d B)> made = !outcome.Ok
                        ? new List<(Point2d A, Point2d B)>()
                        : ViewProjection.Project(outcome.Result, outcome.Result.Views.First(v => v.Key == hit.Value.View.Key))
                            .Where(s => boardIds.Contains(s.BoardId) || s.BoardId.StartsWith(StringTable.cjy(), StringComparison.Ordinal))
                            .Select(s => (new Point2d(s.A.X, s.A.Y), new Point2d(s.B.X, s.B.Y)))
                            .ToList();
                    preview.ShowTransients(Array.Empty<(Point2d A, Point2d B)>(), made);
                    string message = outcome.Ok ? string.Format(StringTable.dxd(), (object)hit.Value.Pair.Gap) : outcome.Message;
                    progress?.SetText(BuildPrompt(message));
                    pendingResult = null;
                    return;
                }
                pendingResult = FindPlacement(segments, new Point2d(point.X, point.Y), kind, mirror, defaults, ActiveDrawingScale(), out _);
                if (pendingResult == null)
                {
                    preview.ClearTransients();
                    progress?.SetText(BuildPrompt());
                    return;
                }
                preview.ShowTransients(
                    new[]
                    {
                        (pendingResult.LowSegment.Start, pendingResult.LowSegment.End),
                        (pendingResult.High.Start, pendingResult.High.End)
                    },
                    pendingResult.Lines);
                progress?.SetText(BuildPrompt(string.Format(StringTable.dxe(), (object)pendingResult.Gap)));
            }

            // Runs on every cursor move during GetPoint. Exceptions are only traced, so a preview
            // failure never aborts the prompt.
            void MonitorPoint(object sender, PointMonitorEventArgs e)
            {
                try
                {
                    lastPoint = e.Context.ComputedPoint;
                    UpdatePreview(lastPoint.Value, e);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            // Called both by KeyRouter and on the Keyword status path. The three kind keywords are
            // parsed straight into kind with int.Parse, and two other keywords turn mirror off or
            // on. After any change the HUD is rebuilt. If the cursor has been seen, the preview is
            // redrawn at the last point so the new mode shows without moving the mouse.
            bool HandleKeyword(string keyword)
            {
                if (keyword == StringTable.cwi() || keyword == StringTable.dcp() || keyword == StringTable.dcq())
                {
                    kind = int.Parse(keyword);
                    editor.WriteMessage(string.Format(StringTable.dxf(), (object)kind));
                }
                else if (keyword == StringTable.dcr())
                {
                    mirror = false;
                    editor.WriteMessage(StringTable.dxg());
                }
                else if (keyword == StringTable.StringAt134())
                {
                    mirror = true;
                    editor.WriteMessage(StringTable.dxh());
                }
                else
                {
                    return false;
                }
                progress?.SetText(BuildPrompt());
                if (lastPoint.HasValue)
                {
                    UpdatePreview(lastPoint.Value, null);
                    editor.UpdateScreen();
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the corner nearest the pick formed by two roughly perpendicular edges, plus a
        /// parallel companion for each, and builds the corner outline for kind 1, 2 or 3. On
        /// failure it returns a result with an empty Lines list and a reason in Why, so callers
        /// test Lines.Count rather than null.
        /// </summary>
        private static CornerResult FindCorner(List<CadEdge> segments, Point2d origin, int kind, bool mirror,
            CornerDefaults defaults, double scale)
        {
            // DetectPixels is converted to drawing units. An edge is considered only if its
            // distance to the pick is within 1.5 times that value, and the corner itself must lie
            // within the plain tolerance.
            double tolerance = defaults.DetectPixels * scale;
            double snap = 9.0 * scale;
            List<CadEdge> candidates = segments.Where(s => FiniteSegmentDistance(origin, s) <= tolerance * 1.5).ToList();
            (CadEdge First, CadEdge Second, Point2d Corner, double Distance)? best = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    CadEdge one = candidates[i];
                    CadEdge two = candidates[j];
                    // A |cos| below 0.035 keeps pairs within about 2 degrees of perpendicular.
                    // Each unordered pair is visited once, because j starts at i + 1.
                    if (Math.Abs(one.Dir.DotProduct(two.Dir)) >= 0.035)
                        continue;
                    Point2d? meeting = null;
                    // Endpoints closer than snap (9 pixels) meet at their midpoint. If several
                    // endpoint pairs qualify, the last one checked wins.
                    foreach (Point2d p in new[] { one.Start, one.End })
                    {
                        foreach (Point2d q in new[] { two.Start, two.End })
                        {
                            if (p.GetDistanceTo(q) <= snap)
                                meeting = new Point2d((p.X + q.X) / 2.0, (p.Y + q.Y) / 2.0);
                        }
                    }
                    if (!meeting.HasValue)
                    {
                        // When no endpoints touch, the intersection of the two infinite lines is
                        // accepted only if it lies within snap of both segments. This covers edges
                        // that stop short of each other or overshoot.
                        Point2d[] hits = new Line2d(one.Start, one.End).IntersectWith(new Line2d(two.Start, two.End));
                        if (hits != null && hits.Length != 0 && FiniteSegmentDistance(hits[0], one) <= snap && FiniteSegmentDistance(hits[0], two) <= snap)
                            meeting = hits[0];
                    }
                    if (!meeting.HasValue)
                        continue;
                    double distance = origin.GetDistanceTo(meeting.Value);
                    if (distance > tolerance)
                        continue;
                    // The edge with the larger |Dir.X| becomes First, so First is the more
                    // horizontal edge whichever order the pair came in.
                    CadEdge horizontal = Math.Abs(one.Dir.X) >= Math.Abs(two.Dir.X) ? one : two;
                    CadEdge other = horizontal == one ? two : one;
                    if (!best.HasValue || distance < best.Value.Distance)
                        best = (horizontal, other, meeting.Value, distance);
                }
            }
            if (!best.HasValue)
                return new CornerResult(default, default, null, null, new List<(Point2d A, Point2d B)>(), StringTable.dcx());

            CadEdge first = best.Value.First;
            CadEdge second = best.Value.Second;
            Point2d corner = best.Value.Corner;
            // firstDir and secondDir point from the corner along each edge toward its far end.
            Point2d firstFar = FarEndpoint(first, corner);
            Point2d secondFar = FarEndpoint(second, corner);
            Vector2d firstDir = (firstFar - corner).GetNormal();
            Vector2d secondDir = (secondFar - corner).GetNormal();
            // Parallel companions are searched for within max(90, 140 × scale) units of the
            // corner.
            double maxGap = Math.Max(90.0, 140.0 * scale);
            var firstMatch = FindMatch(first);
            var secondMatch = FindMatch(second);
            if (!firstMatch.HasValue || !secondMatch.HasValue)
                return new CornerResult(first, second, null, null, new List<(Point2d A, Point2d B)>(), StringTable.dcy());

            double firstOffset = firstMatch.Value.Distance;
            double secondOffset = secondMatch.Value.Distance;
            Vector2d axisA = firstDir;
            Vector2d axisB = secondDir;
            double bestScore = double.MaxValue;
            // The inner corner is offset from the corner by each companion's gap, but the side on
            // which each companion lies is unknown. All four sign combinations are therefore
            // probed, and the one closest to both companion lines wins. Example: with the corner
            // at (0,0), First along +X, Second along +Y, and companions at y = 18 and x = 18, the
            // signs (+,+) give the probe (18,18) with a score of 0.
            foreach (int signA in new[] { 1, -1 })
            {
                foreach (int signB in new[] { 1, -1 })
                {
                    Vector2d candidateA = firstDir * signA;
                    Vector2d candidateB = secondDir * signB;
                    // secondOffset moves along First's axis and firstOffset along Second's axis,
                    // because each companion's gap is measured across its own edge.
                    Point2d probe = corner + candidateA * secondOffset + candidateB * firstOffset;
                    double score = FiniteLineDistance(probe, firstMatch.Value.Edge) + FiniteLineDistance(probe, secondMatch.Value.Edge);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        axisA = candidateA;
                        axisB = candidateB;
                    }
                }
            }
            Point2d inner = corner + axisA * secondOffset + axisB * firstOffset;
            // The companion endpoints farther from the inner corner become the ends of the inner
            // edges.
            Point2d firstInner = FarEndpoint(firstMatch.Value.Edge, inner);
            Point2d secondInner = FarEndpoint(secondMatch.Value.Edge, inner);
            // Mirroring applies only to kind 3; kinds 1 and 2 ignore mirror.
            bool mirrored = kind == 3 && mirror;
            var lines = new List<(Point2d A, Point2d B)>();
            // Kind 1 redraws both outer edges from the corner, adds a diagonal from the corner to
            // the inner corner, and draws both inner edges from the inner corner.
            if (kind == 1)
            {
                lines.Add((corner, firstFar));
                lines.Add((corner, secondFar));
                lines.Add((corner, inner));
                lines.Add((inner, firstInner));
                lines.Add((inner, secondInner));
            }
            else if (kind == 2)
            {
                // Kind 2 cuts a square notch with sides of length reveal into the outer corner,
                // capped at half the smaller companion gap. Example: Reveal 5 with gaps of 18 and
                // 18 gives min(5, 9) = 5, so the outer edges restart 5 units from the corner and
                // the diagonal starts at (5,5).
                double reveal = Math.Min(defaults.Reveal, Math.Min(secondOffset, firstOffset) / 2.0);
                Point2d revealA = PointAt(reveal, 0.0);
                Point2d revealB = PointAt(0.0, reveal);
                Point2d revealCorner = PointAt(reveal, reveal);
                lines.Add((revealA, firstFar));
                lines.Add((revealB, secondFar));
                lines.Add((revealA, revealCorner));
                lines.Add((revealCorner, revealB));
                lines.Add((revealCorner, inner));
                lines.Add((inner, firstInner));
                lines.Add((inner, secondInner));
            }
            else
            {
                // Kind 3 draws two fixed stepped chains in the corner frame, one starting from
                // each outer edge. Each chain ends board units across at the projected length of
                // the matching inner edge. When mirrored, the chains swap which outer edge they
                // start from, and the along lengths are swapped to match.
                double board = defaults.Board;
                double alongA = (firstInner - corner).DotProduct(axisA);
                double alongB = (secondInner - corner).DotProduct(axisB);
                Point2d startFirst = mirrored ? secondFar : firstFar;
                Point2d startSecond = mirrored ? firstFar : secondFar;
                if (mirrored)
                {
                    double swap = alongB;
                    alongB = alongA;
                    alongA = swap;
                }
                Point2d[] firstSteps = { PointAt(3, 0), PointAt(3, 18), PointAt(11, 18), PointAt(11, 8), PointAt(19, 8), PointAt(19, 18) };
                lines.Add((firstSteps[0], startFirst));
                for (int i = 0; i + 1 < firstSteps.Length; i++)
                    lines.Add((firstSteps[i], firstSteps[i + 1]));
                lines.Add((firstSteps[firstSteps.Length - 1], PointAt(alongA, board)));
                Point2d[] secondSteps = { PointAt(0, 3), PointAt(3, 3), PointAt(3, 18), PointAt(11, 18), PointAt(11, 8), PointAt(18, 8) };
                lines.Add((secondSteps[0], startSecond));
                for (int i = 0; i + 1 < secondSteps.Length; i++)
                    lines.Add((secondSteps[i], secondSteps[i + 1]));
                lines.Add((secondSteps[secondSteps.Length - 1], PointAt(board, alongB)));
            }
            return new CornerResult(first, second, firstMatch.Value.Edge, secondMatch.Value.Edge, lines, StringTable.StringAt5());

            (CadEdge Edge, double Distance)? FindMatch(CadEdge edge)
            {
                (CadEdge Edge, double Distance)? match = null;
                // FindMatch returns the nearest edge, other than edge itself, that meets three
                // conditions. It is parallel within a |cos| of 0.985, some point of it lies within
                // maxGap of the corner, and its midpoint lies strictly between 0.5 and 80 units
                // from edge's line. It returns null if no edge qualifies.
                foreach (CadEdge candidate in segments)
                {
                    if (candidate.Id == edge.Id && candidate.Index == edge.Index)
                        continue;
                    if (Math.Abs(candidate.Dir.DotProduct(edge.Dir)) <= 0.985 || FiniteSegmentDistance(corner, candidate) > maxGap)
                        continue;
                    double distance = FiniteLineDistance(candidate.Mid, edge);
                    if (distance <= 0.5 || distance >= 80.0)
                        continue;
                    if (!match.HasValue || distance < match.Value.Distance)
                        match = (candidate, distance);
                }
                return match;
            }

            // Maps (along, across) in the corner frame to a drawing point, swapping the two axes
            // when mirrored.
            Point2d PointAt(double along, double across)
            {
                if (!mirrored)
                    return corner + axisA * along + axisB * across;
                return corner + axisA * across + axisB * along;
            }
        }

        /// <summary>
        /// Runs the corner pick loop. Each pick is matched with FindCorner. A match erases both
        /// corner edges and both companions, then writes the new outline with First's entity as the
        /// property source. kind and mirror persist across picks and are changed by keywords.
        /// </summary>
        public void RunCornerCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;
            CornerDefaults defaults = AdminSettings.Load(null).QuickDraw.Corner;
            // The segments are scanned once up front and again after every committed corner, so
            // previews and picks match the current drawing.
            List<CadEdge> segments = ScanSegments(db);
            int kind = 1;
            bool mirror = false;
            editor.WriteMessage(StringTable.dcz());
            editor.WriteMessage(StringTable.dda());
            var preview = new TransientPreview();
            Point3d? lastPoint = null;
            PromptHud.IHudMessage progress = PromptHud.ShowHud(editor, BuildPrompt(), 2);
            try
            {
                var monitor = new PointMonitorEventHandler(MonitorPoint);
                try
                {
                    while (true)
                    {
                        var opt = new PromptPointOptions(StringTable.ddb())
                        {
                            AllowNone = true
                        };
                        opt.Keywords.Add(StringTable.cwi());
                        opt.Keywords.Add(StringTable.dcp());
                        opt.Keywords.Add(StringTable.dcq());
                        opt.Keywords.Add(StringTable.dcr());
                        opt.Keywords.Add(StringTable.StringAt134());
                        editor.PointMonitor += monitor;
                        PromptPointResult res;
                        try
                        {
                            using (new KeyRouter(doc, StringTable.dcs(), HandleKeyword)) res = editor.GetPoint(opt);
                        }
                        finally { editor.PointMonitor -= monitor; preview.ClearTransients(); }
                        if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                        if (res.Status != PromptStatus.OK) return;

                        Point3d wpt = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                        CornerResult result = FindCorner(segments, new Point2d(wpt.X, wpt.Y), kind, mirror, defaults, ActiveDrawingScale());
                        // A null result is handled here too, with a fallback reason, although
                        // FindCorner itself reports failure through an empty Lines list.
                        if (result == null || result.Lines.Count == 0)
                        {
                            editor.WriteMessage(StringTable.cxs() + (result?.Why ?? StringTable.dcx()));
                        }
                        else
                        {
                            // FirstJoin and SecondJoin are the companion edges; each is checked
                            // for a value before it is added.
                            var removed = new List<CadEdge> { result.FirstSegment, result.SecondSegment };
                            if (result.FirstJoin.HasValue)
                                removed.Add(result.FirstJoin.Value);
                            if (result.SecondJoin.HasValue)
                                removed.Add(result.SecondJoin.Value);
                            DeleteMatchingPolylineSpans(db, removed, result.Lines, result.FirstSegment.Id);
                            editor.WriteMessage(string.Format(StringTable.ddc(), (object)kind));
                            segments = ScanSegments(db);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                    editor.WriteMessage(StringTable.ddd() + ex.Message.Replace("\r", " ").Replace("\n", " "));
                    return;
                }
            }
            finally { progress?.Dispose(); }

            // Kind 3's label embeds the current side keyword, so the HUD shows mirror only where
            // it has an effect.
            string BuildPrompt(string extra = null)
            {
                string kindText;
                switch (kind)
                {
                    case 1:
                        kindText = StringTable.dxi();
                        break;
                    case 2:
                        kindText = StringTable.dxj();
                        break;
                    default:
                        kindText = StringTable.dxk() + (mirror ? StringTable.StringAt134() : StringTable.dcr()) + StringTable.ckf();
                        break;
                }
                string text = string.Format(StringTable.dxl(), (object)kind, (object)kindText);
                if (!string.IsNullOrEmpty(extra))
                    text = text + StringTable.dxb() + extra;
                return text + StringTable.dxm();
            }

            // Shows the matched corner and companion edges in colour 3 and the proposed outline in
            // colour 2, or clears the preview when no corner qualifies.
            void UpdatePreview(Point3d point)
            {
                CornerResult result = FindCorner(segments, new Point2d(point.X, point.Y), kind, mirror, defaults, ActiveDrawingScale());
                if (result == null || result.Lines.Count == 0)
                {
                    preview.ClearTransients();
                    progress?.SetText(BuildPrompt());
                    return;
                }
                var hot = new List<(Point2d A, Point2d B)>
                {
                    (result.FirstSegment.Start, result.FirstSegment.End),
                    (result.SecondSegment.Start, result.SecondSegment.End)
                };
                if (result.FirstJoin.HasValue)
                    hot.Add((result.FirstJoin.Value.Start, result.FirstJoin.Value.End));
                if (result.SecondJoin.HasValue)
                    hot.Add((result.SecondJoin.Value.Start, result.SecondJoin.Value.End));
                preview.ShowTransients(hot, result.Lines);
                progress?.SetText(BuildPrompt(StringTable.dxn()));
            }

            void MonitorPoint(object sender, PointMonitorEventArgs e)
            {
                try
                {
                    lastPoint = e.Context.ComputedPoint;
                    UpdatePreview(lastPoint.Value);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            // Uses the same keyword logic as the MLS command: kinds are parsed from their
            // keywords, two keywords switch mirror, and the HUD and the preview at the last cursor
            // point are then refreshed.
            bool HandleKeyword(string keyword)
            {
                if (keyword == StringTable.cwi() || keyword == StringTable.dcp() || keyword == StringTable.dcq())
                {
                    kind = int.Parse(keyword);
                    editor.WriteMessage(string.Format(StringTable.dxo(), (object)kind));
                }
                else if (keyword == StringTable.dcr())
                {
                    mirror = false;
                    editor.WriteMessage(StringTable.dxp());
                }
                else if (keyword == StringTable.StringAt134())
                {
                    mirror = true;
                    editor.WriteMessage(StringTable.dxq());
                }
                else
                {
                    return false;
                }
                progress?.SetText(BuildPrompt());
                if (lastPoint.HasValue)
                {
                    UpdatePreview(lastPoint.Value);
                    editor.UpdateScreen();
                }
                return false;
            }
        }

        // ======================== 排衣线 SJ2_PY ========================
        [CommandMethod("SJ2_PY", CommandFlags.Modal)]
        public void Offset()
        {
            // Places offset lines inside the cell found under the pick. An outer-mode pick draws
            // one Line parallel to the nearest cell edge at the set distance. An inner-mode pick
            // draws a closed rectangular polyline inset by that distance on all sides. Typed
            // digits change the distance while the prompt is open. The command returns at once if
            // LicenseHost.Ensure fails and ends by reporting how many placements were made.
            if (!LicenseHost.Ensure(StringTable.dde()))
                return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;
            AdminSettings settings = AdminSettings.Load(null);
            // A configured distance that is not positive falls back to 18.
            double distance = settings.QuickDraw.Offset.Distance > 0 ? settings.QuickDraw.Offset.Distance : 18.0;
            bool isInner = false;
            int count = 0;
            // Cell segments are collected once and collected again after each placement, so later
            // picks see the lines just added.
            List<(Point3d, Point3d)> cells = CabinetDrawing.CollectSegments(db);
            var preview = new TransientPreview();
            Point3d? lastPoint = null;
            string numericInput = StringTable.StringAt5();
            // keyTimer measures the pause between typed keys; HandleKeyword uses it to decide when
            // to restart the typed buffer.
            Stopwatch keyTimer = Stopwatch.StartNew();
            PromptHud.IHudMessage progress = PromptHud.ShowHud(editor, BuildPrompt(), 2);
            try
            {
                var monitor = new PointMonitorEventHandler(MonitorPoint);
                try
                {
                    while (true)
                    {
                        // The first prompt and the later prompts use different texts; both show
                        // the mode and the current distance.
                        var opt = new PromptPointOptions(count == 0
                            ? string.Format(StringTable.ddi(), (object)(isInner ? StringTable.ddh() : StringTable.ddg()), (object)distance)
                            : string.Format(StringTable.ddf(), (object)(isInner ? StringTable.ddh() : StringTable.ddg()), (object)distance))
                        {
                            AllowNone = true
                        };
                        opt.Keywords.Add(StringTable.dcr());
                        opt.Keywords.Add(StringTable.StringAt134());
                        editor.PointMonitor += monitor;
                        PromptPointResult res;
                        try
                        {
                            using (new KeyRouter(doc, StringTable.ddj(), HandleKeyword)) res = editor.GetPoint(opt);
                        }
                        finally { editor.PointMonitor -= monitor; preview.ClearTransients(); }
                        if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                        // break is used instead of return, so the final count message below still
                        // prints.
                        if (res.Status != PromptStatus.OK) break;

                        Point3d wpt = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                        List<(Point2d A, Point2d B)> lines = ComputeOffsetLines(wpt, out string reason);
                        if (lines == null)
                        {
                            editor.WriteMessage(StringTable.cxs() + reason);
                            continue;
                        }
                        using (var transaction = db.TransactionManager.StartTransaction())
                        {
                            var modelSpace = (BlockTableRecord)transaction
                                .GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                            // In inner mode the four rectangle corners are the start points of the
                            // four computed lines, in order, and they form a closed polyline. In
                            // outer mode only the first line is written.
                            if (isInner)
                            {
                                var frame = new Polyline();
                                for (int i = 0; i < 4; i++)
                                    frame.AddVertexAt(i, lines[i].A, 0, 0, 0);
                                frame.Closed = true;
                                // Only database defaults are applied here, so the new geometry
                                // takes the drawing's current settings instead of copying a nearby
                                // entity.
                                frame.SetDatabaseDefaults(db);
                                modelSpace.AppendEntity(frame);
                                transaction.AddNewlyCreatedDBObject(frame, true);
                            }
                            else
                            {
                                var line = new Line(
                                    new Point3d(lines[0].A.X, lines[0].A.Y, 0),
                                    new Point3d(lines[0].B.X, lines[0].B.Y, 0));
                                line.SetDatabaseDefaults(db);
                                modelSpace.AppendEntity(line);
                                transaction.AddNewlyCreatedDBObject(line, true);
                            }
                            transaction.Commit();
                        }
                        count++;
                        cells = CabinetDrawing.CollectSegments(db);
                        editor.WriteMessage(string.Format(StringTable.ddk(), (object)count));
                    }
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                    editor.WriteMessage(StringTable.ddl() + ex.Message.Replace("\r", " ").Replace("\n", " "));
                }
                // Reached both on normal exit and after an exception, reporting how many
                // placements were made.
                editor.WriteMessage(string.Format(StringTable.ddm(), (object)count));
            }
            finally { progress?.Dispose(); }

            // The HUD text shows the mode and distance, plus the typed buffer when it is
            // non-empty.
            string BuildPrompt()
            {
                return string.Format(StringTable.dxr(), (object)(isInner ? StringTable.ddh() : StringTable.ddg()), (object)distance)
                       + (numericInput.Length > 0 ? StringTable.dxs() + numericInput + StringTable.ckf() : StringTable.StringAt5())
                       + StringTable.dxt();
            }

            // Returns the lines for the cell under point, or null with the reason from FindSpanAt
            // or from the inset check. Inner mode returns four rectangle edges. Outer mode returns
            // one line shifted distance inward from the edge chosen by Fitting.EdgeOf, with top as
            // the default case. Example: a cell of 0..600 by 0..720 with distance 18 gives an
            // inner rectangle of 18..582 by 18..702, while a left-edge pick gives x = 18 from y 0
            // to y 720.
            List<(Point2d A, Point2d B)> ComputeOffsetLines(Point3d point, out string reason)
            {
                reason = StringTable.StringAt5();
                CabinetDrawing.CellBounds? found = CabinetDrawing.FindSpanAt(cells, point, out reason);
                if (!found.HasValue)
                    return null;
                CabinetDrawing.CellBounds cell = found.Value;
                var lines = new List<(Point2d A, Point2d B)>();
                if (isInner)
                {
                    double left = cell.X0 + distance;
                    double right = cell.X1 - distance;
                    double bottom = cell.Y0 + distance;
                    double top = cell.Y1 - distance;
                    // If the inset leaves no width or no height, no rectangle is produced.
                    // Example: distance 18 in a cell 30 units wide gives left 18 and right 12.
                    if (left >= right || bottom >= top)
                    {
                        reason = StringTable.dxu();
                        return null;
                    }
                    lines.Add((new Point2d(left, bottom), new Point2d(right, bottom)));
                    lines.Add((new Point2d(right, bottom), new Point2d(right, top)));
                    lines.Add((new Point2d(right, top), new Point2d(left, top)));
                    lines.Add((new Point2d(left, top), new Point2d(left, bottom)));
                    return lines;
                }
                switch (Fitting.EdgeOf(cell.X0, cell.Y0, cell.X1, cell.Y1, point.X, point.Y))
                {
                    case CellEdge.Left:
                        lines.Add((new Point2d(cell.X0 + distance, cell.Y0), new Point2d(cell.X0 + distance, cell.Y1)));
                        break;
                    case CellEdge.Right:
                        lines.Add((new Point2d(cell.X1 - distance, cell.Y0), new Point2d(cell.X1 - distance, cell.Y1)));
                        break;
                    case CellEdge.Bottom:
                        lines.Add((new Point2d(cell.X0, cell.Y0 + distance), new Point2d(cell.X1, cell.Y0 + distance)));
                        break;
                    default:
                        lines.Add((new Point2d(cell.X0, cell.Y1 - distance), new Point2d(cell.X1, cell.Y1 - distance)));
                        break;
                }
                return lines;
            }

            // The cursor preview draws the proposed lines in colour 2 and highlights nothing.
            void UpdatePreview(Point3d point)
            {
                List<(Point2d A, Point2d B)> lines = ComputeOffsetLines(point, out _);
                if (lines == null)
                {
                    preview.ClearTransients();
                    return;
                }
                preview.ShowTransients(Array.Empty<(Point2d A, Point2d B)>(), lines);
            }

            void MonitorPoint(object sender, PointMonitorEventArgs e)
            {
                try
                {
                    lastPoint = e.Context.ComputedPoint;
                    UpdatePreview(lastPoint.Value);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }

            // Mode keywords switch between inner and outer and reset the typed buffer. Any other
            // keyword is numeric input: after a pause longer than 1200 ms the buffer restarts, one
            // keyword deletes the last character, one adds a decimal point (at most one), and the
            // rest are appended. distance changes only when the buffer parses in the invariant
            // culture to a value in (0, 10000], so 0 or 12000 leave it as it was.
            bool HandleKeyword(string keyword)
            {
                if (keyword == StringTable.dcr())
                {
                    isInner = false;
                    numericInput = StringTable.StringAt5();
                    editor.WriteMessage(string.Format(StringTable.dxv(), (object)distance));
                }
                else if (keyword == StringTable.StringAt134())
                {
                    isInner = true;
                    numericInput = StringTable.StringAt5();
                    editor.WriteMessage(string.Format(StringTable.dxw(), (object)distance));
                }
                else
                {
                    if (keyTimer.ElapsedMilliseconds > 1200L)
                        numericInput = StringTable.StringAt5();
                    keyTimer.Restart();
                    if (keyword == StringTable.cwg())
                    {
                        if (numericInput.Length > 0)
                            numericInput = numericInput.Substring(0, numericInput.Length - 1);
                    }
                    else if (keyword == StringTable.cwf())
                    {
                        if (numericInput.IndexOf('.') < 0)
                            numericInput = numericInput.Length == 0 ? StringTable.dxx() : numericInput + StringTable.cwf();
                    }
                    else
                    {
                        // When the buffer equals one specific value, the key replaces the buffer
                        // instead of being appended to it.
                        numericInput = numericInput == StringTable.dxy() ? keyword : numericInput + keyword;
                    }
                    if (double.TryParse(numericInput, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 && value <= 10000)
                        distance = value;
                    editor.WriteMessage(string.Format(StringTable.dxz(), (object)(isInner ? StringTable.ddh() : StringTable.ddg()), (object)distance)
                                        + (numericInput.Length > 0 ? StringTable.dya() + numericInput + StringTable.cam() : StringTable.StringAt5()));
                }
                progress?.SetText(BuildPrompt());
                if (lastPoint.HasValue)
                {
                    UpdatePreview(lastPoint.Value);
                    editor.UpdateScreen();
                }
                return false;
            }
        }

        /// <summary>
        /// Returns whichever endpoint is farther from other, or End on a tie. Callers use it to get
        /// the end of a line away from a corner or pivot.
        /// </summary>
        internal static Point2d FarEndpoint(CadEdge line, Point2d other)
        {
            return line.Start.GetDistanceTo(other) > line.End.GetDistanceTo(other) ? line.Start : line.End;
        }

        // ---- 线的轻量表示（仅几何，不持有实体引用）----
        // Id/Index 标明这条线在哪条多段线的第几条边上（直线 Index=-1）。
        internal readonly record struct CadEdge(ObjectId Id, int Index, Point2d Start, Point2d End)
        {
            /// <summary>
            /// Dir is the unit direction from Start to End and Mid is the midpoint; both, like
            /// Length, are computed on every access. As a record struct, equality compares Id,
            /// Index and both points by value.
            /// </summary>
            public Vector2d Dir => (End - Start).GetNormal();
            public double Length => Start.GetDistanceTo(End);
            public Point2d Mid => new Point2d((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        }

        /// <summary>
        /// Owns the temporary lines drawn during a prompt. ShowTransients always clears the
        /// previous set first, so at most one preview is on screen; hot lines use ACI colour 3 and
        /// made lines use colour 2.
        /// </summary>
        private sealed class TransientPreview
        {
            private readonly List<Entity> drawn = new List<Entity>();

            public void ShowTransients(IEnumerable<(Point2d A, Point2d B)> hot, IEnumerable<(Point2d A, Point2d B)> made)
            {
                ClearTransients();
                TransientManager manager = TransientManager.CurrentTransientManager;
                foreach (var (start, end) in hot)
                    Transient(manager, start, end, 3);
                foreach (var (start, end) in made)
                    Transient(manager, start, end, 2);
            }

            private void Transient(TransientManager manager, Point2d start, Point2d end, int colour)
            {
                var line = new Line(
                    new Point3d(start.X, start.Y, 0),
                    new Point3d(end.X, end.Y, 0))
                { ColorIndex = colour };
                // The line is drawn in DirectTopmost mode so the preview sits over the drawing. It
                // is kept in drawn so that it can be erased and disposed later.
                manager.AddTransient(line, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                drawn.Add(line);
            }

            public void ClearTransients()
            {
                TransientManager manager = TransientManager.CurrentTransientManager;
                foreach (Entity entity in drawn)
                {
                    // A failed erase is only traced. The entity is still disposed and the list is
                    // cleared, so the next preview starts from an empty set.
                    try
                    {
                        manager.EraseTransient(entity, new IntegerCollection());
                    }
                    catch (System.Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }
                    entity.Dispose();
                }
                drawn.Clear();
            }
        }

        /// <summary>
        /// FindPlacement's output: the matched low and high edges, the gap between them, the edges
        /// to erase and the new segments to write.
        /// </summary>
        private sealed record PlacementResult(
            CadEdge LowSegment,
            CadEdge High,
            double Gap,
            List<CadEdge> Removed,
            List<(Point2d A, Point2d B)> Lines);

        /// <summary>
        /// FindCorner's output: the corner edges (First is the more horizontal one), the companion
        /// edges, the new outline and a reason text. An empty Lines list means no corner was found.
        /// </summary>
        private sealed record CornerResult(
            CadEdge FirstSegment,
            CadEdge SecondSegment,
            CadEdge? FirstJoin,
            CadEdge? SecondJoin,
            List<(Point2d A, Point2d B)> Lines,
            string Why);
    }
}
