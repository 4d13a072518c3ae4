/*
 * Interactive 2D drafting commands that read straight edges from model space, find a feature near
 * the cursor, and replace or add geometry there. Each command loops over point prompts. A point
 * monitor is attached only while a prompt is open, so moving the cursor runs the same finder as a
 * pick and draws a transient preview, and keywords change mode or direction and redraw that
 * preview at the last cursor point. The gap command edits a stored cabinet product when the cursor
 * falls on a side view's board pair; otherwise it turns two parallel lines into a drawn joint. The
 * corner command rebuilds the joint between two perpendicular boards, and the offset command draws
 * a line or an inset rectangle inside a measured gap. After each committed change, the cached
 * segments (and views) are collected again so the next search sees the new drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App.Cabinet.Ui;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench.Admin;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;

namespace Zennevio.Cad;

/// <summary>
/// Instance methods are the command entry points, and every geometry helper is static and shares
/// data only through its arguments. Each command keeps its mode, preview and cached segments in
/// locals that its local functions capture.
/// </summary>
public sealed class QuickDraw2D
{
    /// <summary>
    /// Converts one screen pixel to drawing units by dividing the first system variable's value by
    /// the Y of the second, so pixel-based tolerances follow the zoom. For example, 1800 over 900
    /// gives 2 units per pixel. A second value that is not a Point2d, or whose Y is at most 1,
    /// falls back to 900. Any exception is logged and yields 1.
    /// </summary>
    private static double PixelSize()
    {
        try
        {
            double viewSize = Convert.ToDouble(Application.GetSystemVariable(StringTable.GetCachedString1271()));
            object screenSize = Application.GetSystemVariable(StringTable.GetCachedString1272());
            double screenHeight = screenSize is Point2d size ? size.Y : 900d;
            return viewSize / (screenHeight > 1d ? screenHeight : 900d);
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            return 1d;
        }
    }

    /// <summary>
    /// Builds the flat list of straight pieces that the finders search. Each Line in model space
    /// becomes one segment with Index -1, and each straight polyline span becomes a segment
    /// carrying its span index, so ReplaceSegments can later rebuild the polyline without it. Only
    /// X and Y are kept. The open-close transaction is only read from.
    /// </summary>
    private static List<CadSegment> CollectSegments(Database database)
    {
        var segments = new List<CadSegment>();
        using (var tr = database.TransactionManager.StartOpenCloseTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // Anything that is not an Entity is left out, and so is any entity for which
                // BoardEntityReader.px returns non-null. Entity types other than Line and Polyline
                // fall through both branches and add nothing.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || BoardEntityReader.px(entity) != null) continue;
                if (entity is Line line)
                {
                    segments.Add(new CadSegment(id, -1, new Point2d(line.StartPoint.X, line.StartPoint.Y), new Point2d(line.EndPoint.X, line.EndPoint.Y)));
                }
                else if (entity is Polyline polyline)
                {
                    int count = polyline.NumberOfVertices;
                    // A closed polyline with n vertices has n spans, the last wrapping from vertex
                    // n-1 back to 0 through the modulo below; an open one has n-1.
                    for (int i = 0; i < (polyline.Closed ? count : count - 1); i++)
                    {
                        // Arc spans (non-zero bulge) are skipped, so they never reach a finder,
                        // and ReplaceSegments keeps them with their bulge.
                        if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-09) continue;
                        var start = polyline.GetPoint2dAt(i);
                        var end = polyline.GetPoint2dAt((i + 1) % count);
                        // Polyline spans shorter than 1e-6 are dropped, so Dir is never taken of a
                        // near-zero polyline span.
                        if (start.GetDistanceTo(end) > 1e-06) segments.Add(new CadSegment(id, i, start, end));
                    }
                }
            }
        }
        return segments;
    }

    /// <summary>
    /// Cheap prefilter that is true when the segment's axis-aligned bounding box, grown by range on
    /// every side, contains the point. For a segment from (0,0) to (10,0) with range 5, the point
    /// (12,4) passes and (16,0) fails because 10 is below 16 - 5.
    /// </summary>
    private static bool IsNear(CadSegment segment, Point2d point, double range)
    {
        double minX = Math.Min(segment.Start.X, segment.End.X);
        double maxX = Math.Max(segment.Start.X, segment.End.X);
        double minY = Math.Min(segment.Start.Y, segment.End.Y);
        double maxY = Math.Max(segment.Start.Y, segment.End.Y);
        return maxX >= point.X - range && minX <= point.X + range && maxY >= point.Y - range && minY <= point.Y + range;
    }

    /// <summary>
    /// Perpendicular distance from the point to the infinite line through the segment, taken as the
    /// absolute 2D cross product of (point - Start) with the unit Dir. The segment's ends are
    /// ignored, so a point far beyond End can still score 0.
    /// </summary>
    private static double DistanceToLine(Point2d point, CadSegment segment)
    {
        Vector2d dir = segment.Dir;
        Vector2d offset = point - segment.Start;
        return Math.Abs(offset.X * dir.Y - offset.Y * dir.X);
    }

    /// <summary>
    /// Distance to the closest point of the finite segment, using the projection parameter t
    /// clamped to [0,1], or Start when the segment is degenerate. Example: for segment (0,0)-(10,0)
    /// and point (15,3), t = 1.5 is clamped to 1, so the result is the distance to (10,0), about
    /// 5.83.
    /// </summary>
    private static double DistanceToSegment(Point2d point, CadSegment segment)
    {
        Vector2d span = segment.End - segment.Start;
        double t = span.LengthSqrd < 1e-12 ? 0d : Utility.ClampDouble((point - segment.Start).DotProduct(span) / span.LengthSqrd, 0d, 1d);
        return point.GetDistanceTo(segment.Start + span * t);
    }

    /// <summary>
    /// Commits one drawing edit: it erases every entity that owns a removed segment, re-creates the
    /// untouched spans of removed polylines as separate two-vertex polylines, and adds each new
    /// line with the properties of the styleSourceId entity. All of this happens in one
    /// transaction, so an exception before Commit leaves the drawing unchanged.
    /// </summary>
    private static void ReplaceSegments(Database database, IEnumerable<CadSegment> removed, IEnumerable<(Point2d, Point2d)> lines, ObjectId styleSourceId)
    {
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            // Opened once and shared by every new line that AddLine creates.
            var styleSource = (Entity)transaction.GetObject(styleSourceId, OpenMode.ForRead);
            // Segments are grouped by owning entity, so each entity is opened for write and erased
            // once, however many of its spans are removed.
            foreach (var group in removed.GroupBy(segment => segment.Id))
            {
                var entity = (Entity)transaction.GetObject(group.Key, OpenMode.ForWrite);
                if (entity is Polyline polyline)
                {
                    // Span indices to drop; a Line's segment has Index -1, which matches no span.
                    var indices = group.Select(segment => segment.Index).ToHashSet();
                    int count = polyline.NumberOfVertices;
                    // Each kept span becomes its own polyline, so the remaining spans no longer
                    // form one joined entity. For a closed 4-vertex polyline with span 1 removed,
                    // spans 0, 2 and 3 become three separate pieces.
                    for (int i = 0; i < (polyline.Closed ? count : count - 1); i++)
                    {
                        if (indices.Contains(i)) continue;
                        var piece = new Polyline(2);
                        piece.SetDatabaseDefaults(database);
                        piece.SetPropertiesFrom(polyline);
                        piece.Normal = polyline.Normal;
                        piece.Elevation = polyline.Elevation;
                        piece.Thickness = polyline.Thickness;
                        // Bulge and widths are taken from the span's start vertex, so arc spans
                        // and tapered widths survive. The end vertex gets zero bulge and width
                        // because it only terminates the piece.
                        piece.AddVertexAt(0, polyline.GetPoint2dAt(i), polyline.GetBulgeAt(i), polyline.GetStartWidthAt(i), polyline.GetEndWidthAt(i));
                        piece.AddVertexAt(1, polyline.GetPoint2dAt((i + 1) % count), 0d, 0d, 0d);
                        space.AppendEntity(piece);
                        transaction.AddNewlyCreatedDBObject(piece, true);
                    }
                }
                // For a Line nothing is re-created, because its single segment is the whole
                // entity.
                entity.Erase();
            }
            // New lines are added only after every removed entity has been erased.
            foreach (var (start, end) in lines)
                AddLine(start, end, styleSource);
            transaction.Commit();

            void AddLine(Point2d start, Point2d end, Entity source)
            {
                // Near-zero results (under 1e-6) are skipped rather than added as degenerate
                // lines. New lines lie at Z 0 and take their properties from source after the
                // database defaults.
                if (start.GetDistanceTo(end) < 1e-06) return;
                var line = new Line(new Point3d(start.X, start.Y, 0d), new Point3d(end.X, end.Y, 0d));
                line.SetDatabaseDefaults(database);
                line.SetPropertiesFrom(source);
                space.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
            }
        }
    }

    /// <summary>
    /// Lists every stored product that has a Cabinet, paired with each of its Side views and the
    /// bounding box of that view's projected edges as minX, minY, maxX, maxY in Item3 to Item6.
    /// Views whose projection has no edges are skipped. The keys are materialised with ToList
    /// before the products are read.
    /// </summary>
    private static List<(Product, ViewPlacement, double, double, double, double)> CollectViews(Database database)
    {
        var views = new List<(Product, ViewPlacement, double, double, double, double)>();
        using (var tr = database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (string key in ProductStore.EnumerateProductKeys(database, tr).ToList())
            {
                var product = ProductStore.ReadProduct(database, tr, key);
                if (product?.Cabinet == null) continue;
                foreach (var view in product.Views.Where(placement => placement.Kind == ViewKind.Side))
                {
                    var edges = Zennevio.Geometry2.ViewProjection.Project(product, view);
                    if (edges.Count == 0) continue;
                    views.Add((product, view,
                        edges.Min(edge => Math.Min(edge.A.X, edge.B.X)),
                        edges.Min(edge => Math.Min(edge.A.Y, edge.B.Y)),
                        edges.Max(edge => Math.Max(edge.A.X, edge.B.X)),
                        edges.Max(edge => Math.Max(edge.A.Y, edge.B.Y))));
                }
            }
        }
        return views;
    }

    /// <summary>
    /// Returns the first view, in CollectViews order, whose bounding box grown by 85 pixels
    /// contains the point and for which MlsFinder.Find reports a board pair within that range and
    /// within DetectMin to DetectMax. At 2 units per pixel the range is 170 units. Null means no
    /// view matched.
    /// </summary>
    private static (Product, ViewPlacement, Zennevio.Geometry2.MlsFinder.Pair)? FindMlsPair(List<(Product, ViewPlacement, double, double, double, double)> views, Point2d point, HandlelessDefaults defaults, double pixelSize)
    {
        double range = 85d * pixelSize;
        foreach (var view in views)
        {
            if (point.X < view.Item3 - range || point.X > view.Item5 + range || point.Y < view.Item4 - range || point.Y > view.Item6 + range) continue;
            var pair = Zennevio.Geometry2.MlsFinder.Find(view.Item1, view.Item2, point.X, point.Y, range, defaults.DetectMin, defaults.DetectMax);
            if (pair != null) return (view.Item1, view.Item2, pair);
        }
        return null;
    }

    /// <summary>
    /// Copies the five joint dimensions from the handleless settings into a new MlsJoint for each
    /// AddMls call.
    /// </summary>
    private static MlsJoint ToJoint(HandlelessDefaults defaults)
        => new MlsJoint { Flat = defaults.Flat, Bevel = defaults.Bevel, Reveal = defaults.Reveal, Board = defaults.Board, CoreHeight = defaults.CoreHeight };

    /// <summary>
    /// Finds the best pair of near-parallel segments near origin whose gap lies within DetectMin to
    /// DetectMax. It then plans door-side profiles on one or both segments, perpendicular
    /// neighbours redrawn to the new ends, and two stacked frame rectangles. Nothing is written:
    /// the result lists segments to erase and lines to draw for ReplaceSegments. why changes from
    /// its initial value only when no pair is found.
    /// </summary>
    private static GapResult? FindGap(List<CadSegment> segments, Point2d origin, int mode, bool reverse, HandlelessDefaults settings, double pixelSize, out string why)
    {
        why = StringTable.GetCachedString2();
        // Search radius of 85 pixels in drawing units; candidates are segments whose grown
        // bounding box covers origin.
        double reach = 85d * pixelSize;
        var candidates = segments.Where(IsNearSegment).ToList();
        (CadSegment Low, CadSegment High, double Gap, double Score)? best = null;
        // Every ordered pair is tried, so each unordered pair is seen in both orientations.
        for (int i = 0; i < candidates.Count; i++)
        {
            for (int j = 0; j < candidates.Count; j++)
            {
                if (i == j) continue;
                var low = candidates[i];
                var high = candidates[j];
                // Parallel test: |cos| of at least 0.995 allows roughly 5.7 degrees of
                // misalignment, with the segments pointing in either direction.
                if (Math.Abs(low.Dir.DotProduct(high.Dir)) < 0.995) continue;
                // The gap is the distance from high's midpoint to low's infinite line.
                double gap = DistanceToLine(high.Mid, low);
                if (gap < settings.DetectMin || gap > settings.DetectMax) continue;
                var dir = low.Dir;
                // Both segments are projected onto low's unit direction, measured from low.Start,
                // so low covers 0 to its length and high covers the span of its two endpoint
                // projections. Example: low (0,0)-(100,0) and high (40,25)-(200,25) give [0,100]
                // and [40,200], which overlap from 40 to 100.
                double lowMin = Math.Min((low.Start - low.Start).DotProduct(dir), (low.End - low.Start).DotProduct(dir));
                double lowMax = Math.Max(0d, (low.End - low.Start).DotProduct(dir));
                double highMin = Math.Min((high.Start - low.Start).DotProduct(dir), (high.End - low.Start).DotProduct(dir));
                double highMax = Math.Max((high.Start - low.Start).DotProduct(dir), (high.End - low.Start).DotProduct(dir));
                double overlapStart = Math.Max(lowMin, highMin);
                double overlapEnd = Math.Min(lowMax, highMax);
                // Pairs sharing less than 8 drawing units of length along low, including disjoint
                // ones with a negative overlap, are rejected.
                if (overlapEnd - overlapStart < 8d) continue;
                // Keeps the orientation in which low's midpoint Y is not above high's; pairs with
                // equal midpoint Y pass in both orientations.
                if (low.Mid.Y > high.Mid.Y) continue;
                var first = low.Start + dir * overlapStart;
                var second = low.Start + dir * overlapEnd;
                var nearest = origin.GetDistanceTo(first) <= origin.GetDistanceTo(second) ? first : second;
                // The score favours pairs whose shared stretch is close to the cursor and adds a
                // small penalty for gaps far from 25. Example: a nearest point 10 away and a gap
                // of 30 score 10 + 0.15 × 5 = 10.75. Scores above 1.6 × reach are dropped, and the
                // lowest remaining score wins.
                double score = origin.GetDistanceTo(nearest) + 0.15 * Math.Abs(gap - 25d);
                if (score > 1.6 * reach) continue;
                if (!best.HasValue || score < best.Value.Score) best = (low, high, gap, score);
            }
        }
        if (!best.HasValue)
        {
            why = StringTable.GetCachedString1273();
            return null;
        }
        var (lowSegment, highSegment, bestGap, _) = best.Value;
        // The low segment's endpoint nearer the cursor becomes the anchor; the reverse keyword
        // swaps it with the far end, mirroring the plan along the segment.
        Point2d anchor = origin.GetDistanceTo(lowSegment.Start) <= origin.GetDistanceTo(lowSegment.End) ? lowSegment.Start : lowSegment.End;
        Point2d far = anchor == lowSegment.Start ? lowSegment.End : lowSegment.Start;
        if (reverse) (anchor, far) = (far, anchor);
        // Despite its name, normal is the unit vector along low from anchor toward far, and it is
        // the along axis of PointAt.
        Vector2d normal = (far - anchor).GetNormal();
        Vector2d toHigh = highSegment.Start + (highSegment.End - highSegment.Start) * 0.5 - anchor;
        // Removing the along component from the vector to high's midpoint leaves the perpendicular
        // pointing across the gap toward high. tangent is that direction, or normal rotated 90
        // degrees counter-clockwise when the perpendicular vanishes.
        toHigh -= normal * toHigh.DotProduct(normal);
        Vector2d tangent = toHigh.Length < 1e-09 ? new Vector2d(-normal.Y, normal.X) : toHigh.GetNormal();
        // Endpoint tolerances for finding neighbours: 0.8 units for the low side in mode 1,
        // otherwise 10 pixels but never less than 1 unit.
        double sideRange = 0.8;
        double neighborRange = Math.Max(10d * pixelSize, 1d);
        var removed = new List<CadSegment>();
        var outputLines = new List<(Point2d, Point2d)>();
        // Mode 1 rebuilds low only with the tight tolerance, mode 3 rebuilds low with the pixel
        // tolerance, and mode 2 also rebuilds high with flip set so that its bevel mirrors low's.
        AddDoorSide(lowSegment, false, mode == 1 ? sideRange : neighborRange);
        if (mode == 2) AddDoorSide(highSegment, true, neighborRange);
        // Frame rectangles start beyond the door depth plus the reveal along low, and each is one
        // board thick. Example: DoorDepth 20, Reveal 2 and Board 16 give spans from 22 to 38 and
        // from 38 to 54 away from the anchor.
        double frameStart = settings.DoorDepth + settings.Reveal;
        double frameMiddle = frameStart + settings.Board;
        double frameEnd = frameMiddle + settings.Board;
        double bottomZ, topZ;
        // Sets the across extent of both frames, measured from low toward high. Mode 2 runs from
        // DoorDepth below low to DoorDepth beyond high, and mode 3 is the default band shifted 4
        // toward high. Example: gap 25 with CoreHeight 19 gives 6 to 25 by default and 10 to 29 in
        // mode 3.
        if (mode == 2)
        {
            bottomZ = -settings.DoorDepth;
            topZ = bestGap + settings.DoorDepth;
        }
        else if (mode == 3)
        {
            bottomZ = bestGap - settings.CoreHeight + 4d;
            topZ = bestGap + 4d;
        }
        else
        {
            bottomZ = bestGap - settings.CoreHeight;
            topZ = bestGap;
        }
        AddFrame(frameStart, frameMiddle);
        AddFrame(frameMiddle, frameEnd);
        // Removed is deduplicated by (Id, Index), keeping the first occurrence, because the same
        // segment can be added more than once when both sides or both ends find it.
        return new GapResult(lowSegment, highSegment, bestGap,
            removed.GroupBy(segment => (segment.Id, segment.Index)).Select(group => group.First()).ToList(), outputLines);

        bool IsNearSegment(CadSegment segment) => IsNear(segment, origin, reach);

        // Replaces one segment with a profile starting at its end with the lower along coordinate:
        // a flat run, a bevel stepping Bevel units sideways, then a tail for the rest of the
        // length. Depth and flat are capped at the segment length. Example: length 100, DoorDepth
        // 20, Flat 5 and Bevel 3 give near to 5 along, then to 20 along and 3 across, then 80
        // further along.
        void AddDoorSide(CadSegment segment, bool flip, double range)
        {
            Point2d near = (segment.Start - anchor).DotProduct(normal) <= (segment.End - anchor).DotProduct(normal) ? segment.Start : segment.End;
            Point2d farEnd = near == segment.Start ? segment.End : segment.Start;
            CadSegment? nearNeighbor = FindNeighbor(near);
            CadSegment? farNeighbor = FindNeighbor(farEnd);
            double length = near.GetDistanceTo(farEnd);
            double depth = Math.Min(settings.DoorDepth, length);
            double flat = Math.Min(settings.Flat, depth);
            Point2d flatEnd = near + normal * flat;
            Point2d depthEnd = near + normal * depth;
            // Without flip the step is along -tangent, away from high; with flip it is along
            // +tangent, which on high points away from low, so both sides step outward from the
            // gap.
            Point2d bevelEnd = flip ? depthEnd + tangent * settings.Bevel : depthEnd - tangent * settings.Bevel;
            // The tail continues from the bevel point rather than from the original line, so the
            // rest of the segment is shifted sideways by Bevel.
            Point2d tail = bevelEnd + normal * Math.Max(0d, length - depth);
            outputLines.Add((near, flatEnd));
            outputLines.Add((flatEnd, bevelEnd));
            // The tail is drawn only when the segment is longer than the door depth.
            if (length > depth + 1e-06) outputLines.Add((bevelEnd, tail));
            removed.Add(segment);
            // A neighbour at the near end is redrawn from its farther endpoint to near, and one at
            // the far end from its farther endpoint to tail, so it meets the shifted tail; both
            // originals are queued for removal.
            if (nearNeighbor is CadSegment before)
            {
                Point2d other = before.Start.GetDistanceTo(near) > before.End.GetDistanceTo(near) ? before.Start : before.End;
                outputLines.Add((near, other));
                removed.Add(before);
            }
            if (farNeighbor is CadSegment after)
            {
                Point2d other = after.Start.GetDistanceTo(farEnd) > after.End.GetDistanceTo(farEnd) ? after.Start : after.End;
                outputLines.Add((tail, other));
                removed.Add(after);
            }

            // Returns the first segment in collection order that is not this one, lies at least
            // about 81 degrees off this segment's direction (|cos| under 0.15), and has an
            // endpoint within range of the point; null when there is none.
            CadSegment? FindNeighbor(Point2d point)
                => segments.Where(candidate => (candidate.Id != segment.Id || candidate.Index != segment.Index)
                        && Math.Abs(candidate.Dir.DotProduct(segment.Dir)) < 0.15
                        && Math.Min(candidate.Start.GetDistanceTo(point), candidate.End.GetDistanceTo(point)) <= range)
                    .Select(candidate => (CadSegment?)candidate)
                    .FirstOrDefault();
        }

        // Maps (along, across) to drawing coordinates from the anchor, with along following normal
        // and across following tangent toward high.
        Point2d PointAt(double along, double across) => anchor + normal * along + tangent * across;

        // Adds a closed rectangle spanning from to to along and bottomZ to topZ across, as four
        // lines. The edge shared by the two frames is therefore drawn twice.
        void AddFrame(double from, double to)
        {
            Point2d p1 = PointAt(from, bottomZ);
            Point2d p2 = PointAt(to, bottomZ);
            Point2d p3 = PointAt(to, topZ);
            Point2d p4 = PointAt(from, topZ);
            outputLines.Add((p1, p2));
            outputLines.Add((p2, p3));
            outputLines.Add((p3, p4));
            outputLines.Add((p4, p1));
        }
    }

    /// <summary>
    /// Interactive loop for the gap command. A pick on a cabinet side view adds the joint to the
    /// stored product through CellEditor.AddMls and redraws it; otherwise a pick near two loose
    /// parallel lines is replaced through FindGap and ReplaceSegments. Keywords switch mode and
    /// direction. Any non-OK prompt result ends the command, and an exception is logged, reported,
    /// and ends it too.
    /// </summary>
    public void RunMlsCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var editor = document.Editor;
        var database = document.Database;
        // Settings, segments and views are loaded here and refreshed only after a change is
        // committed.
        var handleless = AdminSettings.Load(null).QuickDraw.Handleless;
        var segments = CollectSegments(database);
        var views = CollectViews(database);
        int mode = 1;
        bool reverse = false;
        editor.WriteMessage(StringTable.GetCachedString1274());
        editor.WriteMessage(StringTable.GetCachedString1275());
        // The preview, HUD and last cursor point are shared with the local functions below through
        // closure.
        var preview = new TransientPreview();
        GapResult? currentGap = null;
        Point3d? lastPoint = null;
        var hud = HudOverlay.ShowHud(editor, BuildPrompt(null), HudOverlay.DefaultColorIndex);
        try
        {
            // One delegate instance is kept so that the same handler can be removed after each
            // prompt.
            var monitor = new PointMonitorEventHandler(OnPointMonitor);
            try
            {
                while (true)
                {
                    var prompt = new PromptPointOptions(StringTable.GetCachedString1276());
                    prompt.AllowNone = true;
                    prompt.Keywords.Add(StringTable.GetCachedString1094());
                    prompt.Keywords.Add(StringTable.GetCachedString1277());
                    prompt.Keywords.Add(StringTable.GetCachedString1278());
                    prompt.Keywords.Add(StringTable.GetCachedString1279());
                    prompt.Keywords.Add(StringTable.GetCachedString146());
                    // The monitor is attached only while GetPoint runs and is removed in finally,
                    // so no preview work runs between prompts; the preview is cleared however the
                    // prompt ends.
                    editor.PointMonitor += monitor;
                    PromptPointResult res;
                    try
                    {
                        // While GetPoint runs, a KeyInterceptor on the document is given
                        // HandleKeyword as its callback, and it is disposed as soon as the prompt
                        // returns.
                        using (new KeyInterceptor(document, StringTable.GetCachedString1280(), HandleKeyword))
                            res = editor.GetPoint(prompt);
                    }
                    finally
                    {
                        editor.PointMonitor -= monitor;
                        preview.ClearPreview();
                    }
                    // A keyword result is handled and the prompt is shown again. None (AllowNone
                    // is set), Cancel or an error return from the command.
                    if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                    if (res.Status != PromptStatus.OK) return;
                    // The picked point goes through the current UCS matrix before its X and Y are
                    // used in the searches.
                    var point3 = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    // Cabinet views take priority: the loose-line search runs only when no view
                    // pair is hit.
                    var hit = FindMlsPair(views, new Point2d(point3.X, point3.Y), handleless, PixelSize());
                    if (hit.HasValue)
                    {
                        // The product is read again in a write transaction under a document lock,
                        // because the copy in views came from an already closed read transaction;
                        // if it is missing, the command ends.
                        using (document.LockDocument())
                        using (var tr = database.TransactionManager.StartTransaction())
                        {
                            var product = ProductStore.ReadProduct(database, tr, hit.Value.Item1.Id);
                            if (product == null) { editor.WriteMessage(StringTable.GetCachedString1281()); return; }
                            var mlsOutcome = CellEditor.AddMls(product, hit.Value.Item3.LowerId, hit.Value.Item3.UpperId, mode, ToJoint(handleless));
                            // On failure the message is shown and the loop continues; leaving the
                            // using block without Commit discards the transaction.
                            if (!mlsOutcome.Ok) { editor.WriteMessage(StringTable.GetCachedString1282() + mlsOutcome.Message); continue; }
                            // EditCache.Suspended is true only around writing and redrawing the
                            // product, and finally resets it even if either call throws.
                            EditCache.Suspended = true;
                            try
                            {
                                ProductStore.WriteProduct(database, tr, mlsOutcome.Result);
                                ProductDrawer.DrawProduct(database, tr, mlsOutcome.Result, false, false, null);
                            }
                            finally { EditCache.Suspended = false; }
                            tr.Commit();
                            editor.WriteMessage(StringTable.GetCachedString1283() + hit.Value.Item3.Gap.ToString(StringTable.GetCachedString1284())
                                + StringTable.GetCachedString1285() + mlsOutcome.Message + StringTable.GetCachedString1286());
                            foreach (string warning in mlsOutcome.Result.Warnings)
                                editor.WriteMessage(StringTable.GetCachedString511() + warning);
                        }
                        // After the commit a host refresh is requested and both caches are
                        // rebuilt, so the next preview sees the redrawn product and lines.
                        WorkbenchHost.RequestIdleRefresh();
                        views = CollectViews(database);
                        segments = CollectSegments(database);
                    }
                    else
                    {
                        // why carries the reason reported when no pair is found.
                        var gap = FindGap(segments, new Point2d(point3.X, point3.Y), mode, reverse, handleless, PixelSize(), out string why);
                        if (gap == null)
                        {
                            editor.WriteMessage(StringTable.GetCachedString697() + why);
                        }
                        else
                        {
                            // The low segment's entity supplies the style of every new line.
                            ReplaceSegments(database, gap.Removed, gap.Lines, gap.Low.Id);
                            editor.WriteMessage(StringTable.GetCachedString1287() + gap.Gap.ToString(StringTable.GetCachedString1284()) + StringTable.GetCachedString1288());
                            // Only the segment cache is rebuilt after a loose-line edit; views are
                            // not read again here.
                            segments = CollectSegments(database);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                // Two string replacements are applied to the exception message before it is shown,
                // and then the command ends.
                editor.WriteMessage(StringTable.GetCachedString1282() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774()).Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));
                return;
            }
        }
        finally { hud?.Dispose(); }

        // Builds the HUD text: the mode number and its label, the direction label, an optional
        // extra status such as the previewed gap, and a closing part. Mode 3 and any other value
        // share the last label.
        string BuildPrompt(string? extra = null)
        {
            string modeText = mode switch
            {
                1 => StringTable.GetCachedString1820(),
                2 => StringTable.GetCachedString1821(),
                _ => StringTable.GetCachedString1822(),
            };
            string directionText = reverse ? StringTable.GetCachedString1824() : StringTable.GetCachedString1823();
            string text = StringTable.GetCachedString1825() + mode + StringTable.GetCachedString1673() + modeText
                + StringTable.GetCachedString1826() + directionText + StringTable.GetCachedString1264();
            if (!string.IsNullOrEmpty(extra)) text = text + StringTable.GetCachedString282() + extra;
            return text + StringTable.GetCachedString1827();
        }

        // Runs the same search as a pick at the cursor without writing anything. On a view hit,
        // AddMls is applied to the product copy held in views, and the edited view with the same
        // key is projected. Only edges of the two boards, or edges whose BoardId starts with a
        // fixed table prefix, are previewed; a failure previews nothing and shows the message.
        // Otherwise FindGap's plan is previewed.
        void OnPointMove(Point3d point, PointMonitorEventArgs? args)
        {
            var match = FindMlsPair(views, new Point2d(point.X, point.Y), handleless, PixelSize());
            if (match.HasValue)
            {
                var outcome = CellEditor.AddMls(match.Value.Item1, match.Value.Item3.LowerId, match.Value.Item3.UpperId, mode, ToJoint(handleless));
                var boardIds = new HashSet<string> { match.Value.Item3.LowerId, match.Value.Item3.UpperId };
                var lines = !outcome.Ok
                    ? new List<(Point2d, Point2d)>()
                    : Zennevio.Geometry2.ViewProjection.Project(outcome.Result, outcome.Result.Views.First(view => view.Key == match.Value.Item2.Key))
                        .Where(edge => boardIds.Contains(edge.BoardId) || edge.BoardId.StartsWith(StringTable.GetCachedString769(), StringComparison.Ordinal))
                        .Select(edge => (new Point2d(edge.A.X, edge.A.Y), new Point2d(edge.B.X, edge.B.Y)))
                        .ToList();
                preview.ShowPreview(Array.Empty<(Point2d, Point2d)>(), lines);
                string text = !outcome.Ok
                    ? outcome.Message
                    : StringTable.GetCachedString1828() + match.Value.Item3.Gap.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString152();
                hud?.UpdateText(BuildPrompt(text));
                currentGap = null;
                return;
            }
            // Tolerances follow the current zoom, because PixelSize is read again on every move.
            currentGap = FindGap(segments, new Point2d(point.X, point.Y), mode, reverse, handleless, PixelSize(), out _);
            if (currentGap == null)
            {
                preview.ClearPreview();
                hud?.UpdateText(BuildPrompt(null));
                return;
            }
            // The matched low and high segments are highlighted, and the planned replacement is
            // drawn as new lines.
            preview.ShowPreview(new[] { (currentGap.Low.Start, currentGap.Low.End), (currentGap.High.Start, currentGap.High.End) }, currentGap.Lines);
            hud?.UpdateText(BuildPrompt(StringTable.GetCachedString1829() + currentGap.Gap.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString152()));
        }

        // Records the cursor point so that keyword changes can redraw the preview there, and logs
        // and swallows any exception so a preview failure does not disturb the prompt.
        void OnPointMonitor(object? sender, PointMonitorEventArgs args)
        {
            try
            {
                lastPoint = args.Context.ComputedPoint;
                OnPointMove(lastPoint.Value, args);
            }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
        }

        // Handles the three mode keywords, which int.Parse turns into mode and which must
        // therefore be integer text, and the two direction keywords. It then refreshes the HUD and
        // re-runs the preview at the last cursor point, so the change shows without moving the
        // mouse. Unrecognised keys change nothing. It is called both by the interceptor and for
        // keyword prompt results, and returns false in every branch.
        bool HandleKeyword(string keyword)
        {
            if (keyword == StringTable.GetCachedString1094() || keyword == StringTable.GetCachedString1277() || keyword == StringTable.GetCachedString1278())
            {
                mode = int.Parse(keyword);
                editor.WriteMessage(StringTable.GetCachedString1830() + mode + StringTable.GetCachedString1153());
            }
            else if (keyword == StringTable.GetCachedString1279())
            {
                reverse = false;
                editor.WriteMessage(StringTable.GetCachedString1831());
            }
            else if (keyword == StringTable.GetCachedString146())
            {
                reverse = true;
                editor.WriteMessage(StringTable.GetCachedString1832());
            }
            else
            {
                return false;
            }
            hud?.UpdateText(BuildPrompt(null));
            if (lastPoint.HasValue)
            {
                OnPointMove(lastPoint.Value, null);
                editor.UpdateScreen();
            }
            return false;
        }
    }

    /// <summary>
    /// Finds the outer corner of two perpendicular boards near origin, their inner parallel lines
    /// and the board thicknesses, then plans the joint for the given mode. On failure Lines is
    /// empty and Why holds the reason; S1 and S2 are set only when the outer corner was found.
    /// </summary>
    private static CornerResult FindCorner(List<CadSegment> segments, Point2d origin, int mode, bool reverse, CornerDefaults settings, double pixelSize)
    {
        // DetectPixels sets the cursor radius, and snap, 9 pixels, is how close two segment ends
        // must be to form a corner.
        double tolerance = settings.DetectPixels * pixelSize;
        double snap = 9d * pixelSize;
        // Candidates lie within 1.5 times the radius of origin, measured to the finite segment.
        var candidates = segments.Where(IsNearCorner).ToList();
        (CadSegment Primary, CadSegment Secondary, Point2d Corner, double Distance)? best = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            for (int j = i + 1; j < candidates.Count; j++)
            {
                var first = candidates[i];
                var second = candidates[j];
                // Perpendicular test: |cos| below 0.035 allows about 2 degrees away from square.
                if (Math.Abs(first.Dir.DotProduct(second.Dir)) >= 0.035) continue;
                Point2d? corner = null;
                // If several endpoint pairs are within snap, the last one checked sets the corner,
                // at the midpoint of its two ends.
                foreach (var p in new[] { first.Start, first.End })
                    foreach (var q in new[] { second.Start, second.End })
                        if (p.GetDistanceTo(q) <= snap)
                            corner = new Point2d((p.X + q.X) / 2d, (p.Y + q.Y) / 2d);
                if (!corner.HasValue)
                {
                    // Otherwise the carrier lines are intersected, and the hit counts only if it
                    // lies within snap of both finite segments, so an L with a small gap or
                    // overshoot still qualifies.
                    var hits = new Line2d(first.Start, first.End).IntersectWith(new Line2d(second.Start, second.End));
                    if (hits != null && hits.Length != 0 && DistanceToSegment(hits[0], first) <= snap && DistanceToSegment(hits[0], second) <= snap)
                        corner = hits[0];
                }
                if (!corner.HasValue) continue;
                double distance = origin.GetDistanceTo(corner.Value);
                // The corner must lie within the radius of the cursor, and the nearest such corner
                // wins.
                if (distance > tolerance) continue;
                // Primary is the more horizontal of the two segments (the larger |Dir.X|); a tie
                // goes to first.
                var primary = Math.Abs(first.Dir.X) >= Math.Abs(second.Dir.X) ? first : second;
                var secondary = primary == first ? second : first;
                if (!best.HasValue || distance < best.Value.Distance) best = (primary, secondary, corner.Value, distance);
            }
        }
        if (!best.HasValue)
            return new CornerResult(default, default, null, null, new List<(Point2d, Point2d)>(), StringTable.GetCachedString1289());

        var (s1, s2, anchor, _) = best.Value;
        // The outer far ends are the endpoints farther from the corner, and firstDir and secondDir
        // point from the corner along each board.
        Point2d farFirst = s1.Start.GetDistanceTo(anchor) > s1.End.GetDistanceTo(anchor) ? s1.Start : s1.End;
        Point2d farSecond = s2.Start.GetDistanceTo(anchor) > s2.End.GetDistanceTo(anchor) ? s2.Start : s2.End;
        Vector2d firstDir = (farFirst - anchor).GetNormal();
        Vector2d secondDir = (farSecond - anchor).GetNormal();
        // Inner lines are searched within 140 pixels of the corner, but never within less than 90
        // units.
        double searchRadius = Math.Max(90d, 140d * pixelSize);
        var inner1 = FindClosestParallel(s1);
        var inner2 = FindClosestParallel(s2);
        if (!inner1.HasValue || !inner2.HasValue)
            return new CornerResult(s1, s2, null, null, new List<(Point2d, Point2d)>(), StringTable.GetCachedString1290());

        // thickness1 is s1's distance to its inner line and therefore lies along s2's direction;
        // thickness2 likewise lies along s1's.
        double thickness1 = inner1.Value.Distance;
        double thickness2 = inner2.Value.Distance;
        Vector2d primaryDir = firstDir;
        Vector2d secondaryDir = secondDir;
        double bestError = double.MaxValue;
        // Tries all four sign combinations of the two directions and keeps the inner-corner guess
        // that is closest to both inner lines. Example: with s1 along +X and s2 along +Y from
        // (0,0), and inner lines at Y = 18 and X = 16, the signs (+1,+1) give the probe (16,18),
        // which has error 0.
        foreach (int sign1 in new[] { 1, -1 })
        {
            foreach (int sign2 in new[] { 1, -1 })
            {
                Vector2d d1 = firstDir * sign1;
                Vector2d d2 = secondDir * sign2;
                Point2d probe = anchor + d1 * thickness2 + d2 * thickness1;
                double error = DistanceToLine(probe, inner1.Value.Segment) + DistanceToLine(probe, inner2.Value.Segment);
                if (error < bestError)
                {
                    bestError = error;
                    primaryDir = d1;
                    secondaryDir = d2;
                }
            }
        }
        // From here on, primaryDir and secondaryDir are the signed directions and define PointAt.
        Point2d innerCorner = anchor + primaryDir * thickness2 + secondaryDir * thickness1;
        // NearerEndpoint returns the endpoint farther from the given point, so these are the inner
        // lines' far ends.
        Point2d innerFar1 = NearerEndpoint(inner1.Value.Segment, innerCorner);
        Point2d innerFar2 = NearerEndpoint(inner2.Value.Segment, innerCorner);
        // Mode 3 with reverse mirrors the profiles by exchanging which board is along and which is
        // across.
        bool swapped = mode == 3 & reverse;
        var lines = new List<(Point2d, Point2d)>();
        // Mode 1: the outer lines run to the corner, the inner lines run to the inner corner, and
        // a diagonal joins the two corners.
        if (mode == 1)
        {
            lines.Add((anchor, farFirst));
            lines.Add((anchor, farSecond));
            lines.Add((anchor, innerCorner));
            lines.Add((innerCorner, innerFar1));
            lines.Add((innerCorner, innerFar2));
        }
        else if (mode == 2)
        {
            // Mode 2 cuts a square reveal into the outer corner, at most half the thinner board.
            // Example: Reveal 2 with thicknesses 18 and 16 gives min(2, 8) = 2.
            double reveal = Math.Min(settings.Reveal, Math.Min(thickness2, thickness1) / 2d);
            Point2d revealFirst = PointAt(reveal, 0d);
            Point2d revealSecond = PointAt(0d, reveal);
            Point2d revealCorner = PointAt(reveal, reveal);
            lines.Add((revealFirst, farFirst));
            lines.Add((revealSecond, farSecond));
            lines.Add((revealFirst, revealCorner));
            lines.Add((revealCorner, revealSecond));
            lines.Add((revealCorner, innerCorner));
            lines.Add((innerCorner, innerFar1));
            lines.Add((innerCorner, innerFar2));
        }
        else
        {
            // Mode 3 draws two stepped profiles from fixed offsets in drawing units. Each starts
            // from an outer far end and ends at Board across, level along with an inner line's far
            // end, since along1 and along2 are those ends' distances along each direction.
            double board = settings.Board;
            double along1 = (innerFar1 - anchor).DotProduct(primaryDir);
            double along2 = (innerFar2 - anchor).DotProduct(secondaryDir);
            Point2d startA = swapped ? farSecond : farFirst;
            Point2d startB = swapped ? farFirst : farSecond;
            // When the plan is swapped, the start points and lengths are exchanged along with
            // PointAt's axes, giving the mirror image.
            if (swapped) (along1, along2) = (along2, along1);
            Point2d[] profileA = { PointAt(3d, 0d), PointAt(3d, 18d), PointAt(11d, 18d), PointAt(11d, 8d), PointAt(19d, 8d), PointAt(19d, 18d) };
            lines.Add((profileA[0], startA));
            for (int i = 0; i + 1 < profileA.Length; i++)
                lines.Add((profileA[i], profileA[i + 1]));
            lines.Add((profileA[profileA.Length - 1], PointAt(along1, board)));
            Point2d[] profileB = { PointAt(0d, 3d), PointAt(3d, 3d), PointAt(3d, 18d), PointAt(11d, 18d), PointAt(11d, 8d), PointAt(18d, 8d) };
            lines.Add((profileB[0], startB));
            for (int i = 0; i + 1 < profileB.Length; i++)
                lines.Add((profileB[i], profileB[i + 1]));
            lines.Add((profileB[profileB.Length - 1], PointAt(board, along2)));
        }
        // On success the result carries both outer and both inner segments, for removal and for
        // highlighting.
        return new CornerResult(s1, s2, inner1.Value.Segment, inner2.Value.Segment, lines, StringTable.GetCachedString2());

        // Unlike FindGap's bounding-box test, this filter uses the true distance to the finite
        // segment.
        bool IsNearCorner(CadSegment segment) => DistanceToSegment(origin, segment) <= tolerance * 1.5;

        (CadSegment Segment, double Distance)? FindClosestParallel(CadSegment segment)
        {
            (CadSegment Segment, double Distance)? closest = null;
            // Picks the closest other segment within about 10 degrees of parallel (|cos| over
            // 0.985) that passes within searchRadius of the corner and whose midpoint lies more
            // than 0.5 and less than 80 units from this segment's line. That distance is returned
            // as the board thickness.
            foreach (var candidate in segments)
            {
                if (candidate.Id == segment.Id && candidate.Index == segment.Index) continue;
                if (Math.Abs(candidate.Dir.DotProduct(segment.Dir)) <= 0.985 || DistanceToSegment(anchor, candidate) > searchRadius) continue;
                double gap = DistanceToLine(candidate.Mid, segment);
                if (gap <= 0.5 || gap >= 80d) continue;
                if (!closest.HasValue || gap < closest.Value.Distance) closest = (candidate, gap);
            }
            return closest;
        }

        // Gives (along, across) relative to the outer corner on the signed directions; when
        // swapped, the two arguments change roles.
        Point2d PointAt(double along, double across)
            => !swapped ? anchor + primaryDir * along + secondaryDir * across : anchor + primaryDir * across + secondaryDir * along;
    }

    /// <summary>
    /// Interactive loop for the corner command. Each pick runs FindCorner, and when lines were
    /// planned it removes the outer segments and any inner ones and draws the plan in S1's style. A
    /// failed pick reports the reason and prompts again; a non-OK prompt result or an exception
    /// ends the command.
    /// </summary>
    public void RunCornerCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var editor = document.Editor;
        var database = document.Database;
        var cornerDefaults = AdminSettings.Load(null).QuickDraw.Corner;
        var segments = CollectSegments(database);
        int mode = 1;
        bool reverse = false;
        editor.WriteMessage(StringTable.GetCachedString1291());
        editor.WriteMessage(StringTable.GetCachedString1292());
        var preview = new TransientPreview();
        Point3d? lastPoint = null;
        var hud = HudOverlay.ShowHud(editor, BuildPrompt(null), HudOverlay.DefaultColorIndex);
        try
        {
            var monitor = new PointMonitorEventHandler(OnPointMonitor);
            try
            {
                while (true)
                {
                    var prompt = new PromptPointOptions(StringTable.GetCachedString1293());
                    prompt.AllowNone = true;
                    prompt.Keywords.Add(StringTable.GetCachedString1094());
                    prompt.Keywords.Add(StringTable.GetCachedString1277());
                    prompt.Keywords.Add(StringTable.GetCachedString1278());
                    prompt.Keywords.Add(StringTable.GetCachedString1279());
                    prompt.Keywords.Add(StringTable.GetCachedString146());
                    editor.PointMonitor += monitor;
                    PromptPointResult res;
                    try
                    {
                        using (new KeyInterceptor(document, StringTable.GetCachedString1280(), HandleKeyword))
                            res = editor.GetPoint(prompt);
                    }
                    finally
                    {
                        editor.PointMonitor -= monitor;
                        preview.ClearPreview();
                    }
                    if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                    if (res.Status != PromptStatus.OK) return;
                    var point3 = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    var corner = FindCorner(segments, new Point2d(point3.X, point3.Y), mode, reverse, cornerDefaults, PixelSize());
                    if (corner == null || corner.Lines.Count == 0)
                    {
                        // Why carries FindCorner's reason, and the fallback text covers a null
                        // result.
                        editor.WriteMessage(StringTable.GetCachedString697() + (corner?.Why ?? StringTable.GetCachedString1289()));
                        continue;
                    }
                    // A result that has lines always carries both inner segments, so in practice
                    // all four segments are removed.
                    var removed = new List<CadSegment> { corner.S1, corner.S2 };
                    if (corner.I1 is CadSegment inner1) removed.Add(inner1);
                    if (corner.I2 is CadSegment inner2) removed.Add(inner2);
                    ReplaceSegments(database, removed, corner.Lines, corner.S1.Id);
                    editor.WriteMessage(StringTable.GetCachedString1294() + mode + StringTable.GetCachedString1295());
                    // The segment cache is rebuilt so that the next search sees the new lines
                    // rather than the erased ones.
                    segments = CollectSegments(database);
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                editor.WriteMessage(StringTable.GetCachedString1296() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774()).Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));
                return;
            }
        }
        finally { hud?.Dispose(); }

        // Mode 3's label also shows the current direction keyword, because direction only affects
        // mode 3.
        string BuildPrompt(string? extra = null)
        {
            string modeText = mode switch
            {
                1 => StringTable.GetCachedString1833(),
                2 => StringTable.GetCachedString1834(),
                _ => StringTable.GetCachedString1835() + (reverse ? StringTable.GetCachedString146() : StringTable.GetCachedString1279()) + StringTable.GetCachedString776(),
            };
            string text = StringTable.GetCachedString1836() + mode + StringTable.GetCachedString1673() + modeText + StringTable.GetCachedString1264();
            if (!string.IsNullOrEmpty(extra)) text = text + StringTable.GetCachedString282() + extra;
            return text + StringTable.GetCachedString1837();
        }

        // Previews the outer and inner segments as highlighted and the planned lines as new, or
        // clears the preview when no corner is found.
        void OnPointMove(Point3d point)
        {
            var corner = FindCorner(segments, new Point2d(point.X, point.Y), mode, reverse, cornerDefaults, PixelSize());
            if (corner == null || corner.Lines.Count == 0)
            {
                preview.ClearPreview();
                hud?.UpdateText(BuildPrompt(null));
                return;
            }
            var hot = new List<(Point2d, Point2d)> { (corner.S1.Start, corner.S1.End), (corner.S2.Start, corner.S2.End) };
            if (corner.I1 is CadSegment inner1) hot.Add((inner1.Start, inner1.End));
            if (corner.I2 is CadSegment inner2) hot.Add((inner2.Start, inner2.End));
            preview.ShowPreview(hot, corner.Lines);
            hud?.UpdateText(BuildPrompt(StringTable.GetCachedString1838()));
        }

        // Records the cursor point for keyword redraws and logs any exception instead of letting
        // it reach the editor.
        void OnPointMonitor(object? sender, PointMonitorEventArgs args)
        {
            try
            {
                lastPoint = args.Context.ComputedPoint;
                OnPointMove(lastPoint.Value);
            }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
        }

        // Handles keywords the same way as the gap command; here the direction matters only in
        // mode 3.
        bool HandleKeyword(string keyword)
        {
            if (keyword == StringTable.GetCachedString1094() || keyword == StringTable.GetCachedString1277() || keyword == StringTable.GetCachedString1278())
            {
                mode = int.Parse(keyword);
                editor.WriteMessage(StringTable.GetCachedString1839() + mode + StringTable.GetCachedString1153());
            }
            else if (keyword == StringTable.GetCachedString1279())
            {
                reverse = false;
                editor.WriteMessage(StringTable.GetCachedString1840());
            }
            else if (keyword == StringTable.GetCachedString146())
            {
                reverse = true;
                editor.WriteMessage(StringTable.GetCachedString1841());
            }
            else
            {
                return false;
            }
            hud?.UpdateText(BuildPrompt(null));
            if (lastPoint.HasValue)
            {
                OnPointMove(lastPoint.Value);
                editor.UpdateScreen();
            }
            return false;
        }
    }

    /// <summary>
    /// Draws either one line parallel to the picked edge of a measured gap or a closed rectangle
    /// inset on all sides, at the offset distance. The distance starts from the settings, or 18
    /// when that is not positive, and digits typed during the prompt can change it. The loop ends
    /// with break, so the final count message is written after a normal exit or a caught exception.
    /// </summary>
    [CommandMethod("SJ2_PY", CommandFlags.Modal)]
    public void Offset()
    {
        // Nothing runs unless the license check passes.
        if (!LicenseHost.Ensure(StringTable.GetCachedString1297())) return;
        var document = Application.DocumentManager.MdiActiveDocument;
        var editor = document.Editor;
        var database = document.Database;
        var settings = AdminSettings.Load(null);
        double distance = settings.QuickDraw.Offset.Distance > 0d ? settings.QuickDraw.Offset.Distance : 18d;
        bool makePolyline = false;
        int created = 0;
        // Boundary edges for MeasureGap, refreshed after each created entity so that new lines
        // bound later gaps.
        var boundaries = QuickDrawLayout.GetEntitySegments(database);
        var preview = new TransientPreview();
        Point3d? lastPoint = null;
        // numericInput holds the pending typed digits, and the stopwatch measures the pause since
        // the previous key.
        string numericInput = StringTable.GetCachedString2();
        var inputTimer = System.Diagnostics.Stopwatch.StartNew();
        var hud = HudOverlay.ShowHud(editor, BuildPrompt(), HudOverlay.DefaultColorIndex);
        try
        {
            var monitor = new PointMonitorEventHandler(OnPointMonitor);
            try
            {
                while (true)
                {
                    string message;
                    // The prompt wording changes once at least one entity has been created.
                    if (created != 0)
                        message = StringTable.GetCachedString1298() + (makePolyline ? StringTable.GetCachedString1300() : StringTable.GetCachedString1299())
                            + StringTable.GetCachedString1301() + distance.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString1302();
                    else
                        message = StringTable.GetCachedString1303() + (makePolyline ? StringTable.GetCachedString1300() : StringTable.GetCachedString1299())
                            + StringTable.GetCachedString1301() + distance.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString1304();
                    var prompt = new PromptPointOptions(message);
                    prompt.AllowNone = true;
                    // Only the two shape keywords are registered on the prompt; every other key
                    // that HandleKeyword accepts must come through the KeyInterceptor callback.
                    prompt.Keywords.Add(StringTable.GetCachedString1279());
                    prompt.Keywords.Add(StringTable.GetCachedString146());
                    editor.PointMonitor += monitor;
                    PromptPointResult res;
                    try
                    {
                        using (new KeyInterceptor(document, StringTable.GetCachedString1305(), HandleKeyword))
                            res = editor.GetPoint(prompt);
                    }
                    finally
                    {
                        editor.PointMonitor -= monitor;
                        preview.ClearPreview();
                    }
                    if (res.Status == PromptStatus.Keyword) { HandleKeyword(res.StringResult); continue; }
                    // Unlike the other commands this uses break, so the summary below is still
                    // written.
                    if (res.Status != PromptStatus.OK) break;
                    var point3 = res.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    // The path is computed again for the picked point, the same way as for the
                    // preview.
                    var path = ComputeOffsetPath(point3, out string why);
                    if (path == null)
                    {
                        editor.WriteMessage(string.Concat(StringTable.GetCachedString697(), why));
                        continue;
                    }
                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                        // The polyline's vertices are the first points of the four rectangle
                        // lines, in the order bottom-left, bottom-right, top-right, top-left, and
                        // it is closed. New entities take only database defaults, not another
                        // entity's style.
                        if (makePolyline)
                        {
                            var polyline = new Polyline();
                            for (int i = 0; i < 4; i++)
                                polyline.AddVertexAt(i, path[i].Item1, 0d, 0d, 0d);
                            polyline.Closed = true;
                            polyline.SetDatabaseDefaults(database);
                            space.AppendEntity(polyline);
                            tr.AddNewlyCreatedDBObject(polyline, true);
                        }
                        else
                        {
                            // In line mode the path holds exactly one entry.
                            var line = new Line(new Point3d(path[0].Item1.X, path[0].Item1.Y, 0d), new Point3d(path[0].Item2.X, path[0].Item2.Y, 0d));
                            line.SetDatabaseDefaults(database);
                            space.AppendEntity(line);
                            tr.AddNewlyCreatedDBObject(line, true);
                        }
                        tr.Commit();
                    }
                    created++;
                    boundaries = QuickDrawLayout.GetEntitySegments(database);
                    editor.WriteMessage(StringTable.GetCachedString1306() + created + StringTable.GetCachedString1307());
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                editor.WriteMessage(string.Concat(StringTable.GetCachedString1308(), ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774()).Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776())));
            }
            editor.WriteMessage(StringTable.GetCachedString1309() + created + StringTable.GetCachedString1310());
        }
        finally { hud?.Dispose(); }

        // Builds the HUD text: the shape label, the current distance, and the pending typed digits
        // when there are any.
        string BuildPrompt()
            => StringTable.GetCachedString1842() + (makePolyline ? StringTable.GetCachedString1300() : StringTable.GetCachedString1299())
               + StringTable.GetCachedString1843() + distance.ToString(StringTable.GetCachedString22())
               + (numericInput.Length > 0 ? StringTable.GetCachedString1844() + numericInput + StringTable.GetCachedString776() : StringTable.GetCachedString2())
               + StringTable.GetCachedString1845();

        // Asks MeasureGap for the rectangle around the point; on failure why carries its reason.
        // Polyline mode insets all four sides by distance and fails when no area remains: a gap 30
        // wide with distance 18 puts left at X0 + 18 and right at X0 + 12. Line mode draws one
        // full-length line at distance inside the edge that Fitting.EdgeOf picks; any result other
        // than Left, Right or Bottom gives the top edge.
        List<(Point2d, Point2d)>? ComputeOffsetPath(Point3d point, out string why)
        {
            why = StringTable.GetCachedString2();
            var found = QuickDrawLayout.MeasureGap(boundaries, point, out why);
            if (!found.HasValue) return null;
            var rect = found.Value;
            var lines = new List<(Point2d, Point2d)>();
            if (makePolyline)
            {
                double left = rect.X0 + distance;
                double right = rect.X1 - distance;
                double bottom = rect.Y0 + distance;
                double top = rect.Y1 - distance;
                if (left >= right || bottom >= top)
                {
                    why = StringTable.GetCachedString1846();
                    return null;
                }
                lines.Add((new Point2d(left, bottom), new Point2d(right, bottom)));
                lines.Add((new Point2d(right, bottom), new Point2d(right, top)));
                lines.Add((new Point2d(right, top), new Point2d(left, top)));
                lines.Add((new Point2d(left, top), new Point2d(left, bottom)));
                return lines;
            }
            switch (Fitting.EdgeOf(rect.X0, rect.Y0, rect.X1, rect.Y1, point.X, point.Y))
            {
                case CellEdge.Left:
                    lines.Add((new Point2d(rect.X0 + distance, rect.Y0), new Point2d(rect.X0 + distance, rect.Y1)));
                    break;
                case CellEdge.Right:
                    lines.Add((new Point2d(rect.X1 - distance, rect.Y0), new Point2d(rect.X1 - distance, rect.Y1)));
                    break;
                case CellEdge.Bottom:
                    lines.Add((new Point2d(rect.X0, rect.Y0 + distance), new Point2d(rect.X1, rect.Y0 + distance)));
                    break;
                default:
                    lines.Add((new Point2d(rect.X0, rect.Y1 - distance), new Point2d(rect.X1, rect.Y1 - distance)));
                    break;
            }
            return lines;
        }

        // The preview shows only the new path with nothing highlighted, and the HUD is not updated
        // on a move.
        void OnPointMove(Point3d point)
        {
            var path = ComputeOffsetPath(point, out _);
            if (path == null)
            {
                preview.ClearPreview();
                return;
            }
            preview.ShowPreview(Array.Empty<(Point2d, Point2d)>(), path);
        }

        // Records the cursor point for keyword redraws and logs any exception instead of letting
        // it reach the editor.
        void OnPointMonitor(object? sender, PointMonitorEventArgs args)
        {
            try
            {
                lastPoint = args.Context.ComputedPoint;
                OnPointMove(lastPoint.Value);
            }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
        }

        // The two shape keywords toggle line or polyline and discard any typed digits. Every other
        // key edits numericInput: a pause over 1200 ms starts a new number, one table key deletes
        // the last character, another adds its text only while there is no '.', and anything else
        // is appended. Example: typing 2 then 5 quickly gives 25, while a pause and then 4 gives
        // 4.
        bool HandleKeyword(string keyword)
        {
            if (keyword == StringTable.GetCachedString1279())
            {
                makePolyline = false;
                numericInput = StringTable.GetCachedString2();
                editor.WriteMessage(StringTable.GetCachedString1847() + distance.ToString(StringTable.GetCachedString22()));
            }
            else if (keyword == StringTable.GetCachedString146())
            {
                makePolyline = true;
                numericInput = StringTable.GetCachedString2();
                editor.WriteMessage(StringTable.GetCachedString1848() + distance.ToString(StringTable.GetCachedString22()));
            }
            else
            {
                if (inputTimer.ElapsedMilliseconds > 1200L) numericInput = StringTable.GetCachedString2();
                inputTimer.Restart();
                if (keyword == StringTable.GetCachedString1092())
                {
                    if (numericInput.Length > 0) numericInput = numericInput.Substring(0, numericInput.Length - 1);
                }
                else if (keyword == StringTable.GetCachedString1091())
                {
                    if (numericInput.IndexOf('.') < 0)
                        numericInput = numericInput.Length == 0 ? StringTable.GetCachedString1849() : numericInput + StringTable.GetCachedString1091();
                }
                else
                {
                    // When numericInput equals a fixed table string, the key replaces it instead
                    // of being appended.
                    numericInput = numericInput == StringTable.GetCachedString26() ? keyword : numericInput + keyword;
                }
                // The distance changes only when the text parses with the invariant culture to a
                // value above 0 and at most 10000; otherwise the old distance stays while the
                // digits remain pending.
                if (double.TryParse(numericInput, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0d && value <= 10000d)
                    distance = value;
                editor.WriteMessage(StringTable.GetCachedString1850() + (makePolyline ? StringTable.GetCachedString1300() : StringTable.GetCachedString1299())
                    + StringTable.GetCachedString1851() + distance.ToString(StringTable.GetCachedString22())
                    + (numericInput.Length > 0 ? StringTable.GetCachedString1852() + numericInput + StringTable.GetCachedString416() : StringTable.GetCachedString2()));
            }
            hud?.UpdateText(BuildPrompt());
            if (lastPoint.HasValue)
            {
                OnPointMove(lastPoint.Value);
                editor.UpdateScreen();
            }
            return false;
        }
    }

    /// <summary>
    /// Returns the endpoint farther from point: Start when Start is more distant, otherwise End,
    /// including ties.
    /// </summary>
    internal static Point2d NearerEndpoint(CadSegment segment, Point2d point)
        => segment.Start.GetDistanceTo(point) > segment.End.GetDistanceTo(point) ? segment.Start : segment.End;

    /// <summary>
    /// One straight piece of a model-space entity: Id is its owner, and Index is -1 for a Line or
    /// the span index within a polyline. As a record struct it compares equal by all four fields,
    /// which FindCorner relies on when choosing secondary.
    /// </summary>
    internal readonly record struct CadSegment(ObjectId Id, int Index, Point2d Start, Point2d End)
    {
        /// <summary>
        /// Unit direction from Start to End, recomputed on each access.
        /// </summary>
        public Vector2d Dir => (End - Start).GetNormal();

        public double Length => Start.GetDistanceTo(End);

        public Point2d Mid => new Point2d((Start.X + End.X) / 2d, (Start.Y + End.Y) / 2d);
    }

    /// <summary>
    /// Owns the transient lines currently on screen so that they can be removed together.
    /// ShowPreview clears first, so only one set from this instance is visible at a time.
    /// </summary>
    private sealed class TransientPreview
    {
        private readonly List<Entity> transients = new List<Entity>();

        /// <summary>
        /// Highlighted inputs use colour index 3 and planned lines colour index 2, both drawn in
        /// contrast mode.
        /// </summary>
        public void ShowPreview(IEnumerable<(Point2d, Point2d)> hot, IEnumerable<(Point2d, Point2d)> made)
        {
            ClearPreview();
            var manager = TransientManager.CurrentTransientManager;
            foreach (var (start, end) in hot)
                AddLine(manager, start, end, 3);
            foreach (var (start, end) in made)
                AddLine(manager, start, end, 2);
        }

        private void AddLine(TransientManager manager, Point2d start, Point2d end, int colorIndex)
        {
            var line = new Line(new Point3d(start.X, start.Y, 0d), new Point3d(end.X, end.Y, 0d));
            line.ColorIndex = colorIndex;
            // Each line is registered with the transient manager and remembered so that
            // ClearPreview can remove it.
            manager.AddTransient(line, TransientDrawingMode.Contrast, 128, new IntegerCollection());
            transients.Add(line);
        }

        /// <summary>
        /// Erases and disposes every remembered line; an erase failure is logged and the line is
        /// still disposed, so the list is emptied either way.
        /// </summary>
        public void ClearPreview()
        {
            var manager = TransientManager.CurrentTransientManager;
            foreach (var entity in transients)
            {
                try
                {
                    manager.EraseTransient(entity, new IntegerCollection());
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
                entity.Dispose();
            }
            transients.Clear();
        }
    }

    /// <summary>
    /// Holds FindGap's outcome: the matched pair, the gap between them, the deduplicated segments
    /// to erase and the lines to draw.
    /// </summary>
    private sealed record GapResult(CadSegment Low, CadSegment High, double Gap, List<CadSegment> Removed, List<(Point2d, Point2d)> Lines);

    /// <summary>
    /// Holds FindCorner's outcome: outer segments S1 and S2, inner segments I1 and I2 when found,
    /// the planned lines, and Why, which callers show when Lines is empty.
    /// </summary>
    private sealed record CornerResult(CadSegment S1, CadSegment S2, CadSegment? I1, CadSegment? I2, List<(Point2d, Point2d)> Lines, string Why);
}
