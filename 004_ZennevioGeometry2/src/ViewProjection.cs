/*
 * Turns a product's axis-aligned boards into 2D line segments for one orthographic view, removing
 * hidden lines edge by edge. Project maps each board onto the view plane using per-axis signs,
 * applies an optional section cut, and records a signed depth where a smaller value is nearer. It
 * then emits each board's four edges, or its profile polygon, after subtracting the spans covered
 * by nearer boards. Grooves are projected afterwards, tested against boards only, and flagged as
 * feature edges. Visible parts of an edge are kept as sorted 1D span lists, and one scratch list
 * is cleared and reused by every edge call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core;
using Utilities;

namespace Zennevio.Geometry2
{
    /// <summary>View-plane projection: combined silhouette + feature edges.</summary>
    public static class ViewProjection
    {
        /// <summary>
        /// Tolerance in model units for depth, coordinate and span comparisons; spans no longer
        /// than this are never emitted.
        /// </summary>
        private const double Eps = 1e-6;

        /// <summary>Degenerate filter in drawing units.</summary>
        public const double MinFragment = 5.0;

        /// <summary>The two axes this view displays: (horizontal, vertical-up).</summary>
        public static (Axis horizontal, Axis vertical) AxesOf(ViewKind kind)
            => ViewAxes.Of(kind);

        /// <summary>Visible board outline edges, plus groove outlines as feature edges.</summary>
        public static IReadOnlyList<EdgeSeg> Project(Product p, ViewPlacement view)
        {
            // first and second are the model axes drawn horizontally and vertically, and hSign and
            // vSign flip them, so paper x = origin + hSign·coordinate.
            var (first, second) = ViewAxes.Of(view.Kind);
            var (hSign, vSign) = ViewAxes.SignOf(view.Kind);
            // depth is the viewing axis; past tells which end faces the viewer, and when it is
            // true a larger depth is nearer.
            var (depth, past) = ViewAxes.DepthOf(view.Kind);

            List<ProjectedBoard> items = new List<ProjectedBoard>(p.Boards.Count);
            foreach (Board board in p.Boards)
            {
                if (!view.ShowDoors && board.Role == BoardRole.Door)
                    continue;

                double dLo = board.Min[depth];
                double dHi = board.Max[depth];
                bool truncated = false;

                // Section cut BEFORE projection: ViewPlacement.CutAt is the plane's
                // distance along the depth axis.
                if (view.CutAt is double cut)
                {
                    // When a larger depth is nearer, the material between viewer and plane is
                    // removed. E.g. with cut 300, a board spanning depth 250..350 becomes 250..300
                    // and is flagged as cut, while one spanning 300..400 is dropped.
                    if (past)
                    {
                        if (dLo >= cut - Eps) continue;
                        if (dHi > cut + Eps) { truncated = true; dHi = cut; }
                    }
                    else
                    {
                        // Mirror case: the viewer sits at low depth, so boards wholly below the
                        // cut are dropped and straddling ones start at the cut.
                        if (dHi <= cut + Eps) continue;
                        if (dLo < cut - Eps) { truncated = true; dLo = cut; }
                    }
                }

                // The flipped coordinates may come out reversed, so Min/Max below restore Start ≤
                // End.
                double u0 = hSign * board.Min[first];
                double u1 = hSign * board.Max[first];
                double v0 = vSign * board.Min[second];
                double v1 = vSign * board.Max[second];

                // Order is the item's index; it excludes a board from its own occluders and breaks
                // depth ties. Near is -dHi when a larger depth faces the viewer and dLo otherwise,
                // so a smaller Near is nearer either way.
                items.Add(new ProjectedBoard(board, items.Count,
                    Math.Min(u0, u1), Math.Max(u0, u1),
                    Math.Min(v0, v1), Math.Max(v0, v1),
                    past ? -dHi : dLo, truncated,
                    FaceInfo.Of(first, hSign < 0), FaceInfo.Of(first, hSign > 0),
                    FaceInfo.Of(second, vSign < 0), FaceInfo.Of(second, vSign > 0)));
            }

            // work is scratch storage for visible spans; every edge routine clears it first, so no
            // span data survives from one edge to the next.
            List<EdgeSeg> outline = new List<EdgeSeg>(items.Count * 4);
            List<(double s0, double s1)> work = new List<(double, double)>();

            foreach (ProjectedBoard item in items)
            {
                // A profile extruded along the view's depth axis is drawn as its own polygon.
                if (item.Board.Profile is { ExtrudeAxis: var pe, Points.Count: >= 3 } prof
                     && pe == depth)
                {
                    // The polygon is walked edge by edge, and its straight edges still go through
                    // rectOutline.
                    profileOutline(outline, items, item, prof, first, second, hSign, vSign, view, work);
                    continue;
                }

                // A profile lying across the depth axis keeps the box outline, but the
                // edges across the profile take their depth from the profile points.
                prof = item.Board.Profile;
                if (prof is { Points.Count: >= 3 })
                {
                    (Axis sourceAxis, Axis otherAxis) = FaceInfo.ProfileAxes(prof.ExtrudeAxis);
                    // across is the profile axis other than depth, i.e. the one visible in this
                    // view; if depth is neither of the profile's axes, the board falls back to the
                    // plain box outline below.
                    Axis? across = sourceAxis == depth ? otherAxis
                        : otherAxis == depth ? sourceAxis : (Axis?)null;
                    if (across is Axis targetAxis)
                    {
                        // Gives the depth for the edge at view coordinate coord. sign·coord undoes
                        // the view flip, and the profile points on that line supply their depth
                        // values. Those values are clamped to the cut, and the nearest becomes the
                        // signed Near. E.g. not past, no cut, points at depth 6 and 18 give Near
                        // 6; with no matching point the board's own Near is kept.
                        double nearAt(double coord, int sign)
                        {
                            double lineCoord = sign * coord;
                            List<double> depths = prof.Points
                                .Where(q => Math.Abs((sourceAxis == targetAxis ? q.U : q.V) - lineCoord) <= Eps)
                                .Select(q => sourceAxis == depth ? q.U : q.V)
                                .ToList();
                            // Points on the removed side of the cut are discarded, and those
                            // within Eps of it are clamped onto the plane.
                            if (view.CutAt is double limit)
                                depths = past
                                    ? depths.Where(z => z < limit + Eps).Select(z => Math.Min(z, limit)).ToList()
                                    : depths.Where(z => z > limit - Eps).Select(z => Math.Max(z, limit)).ToList();
                            if (depths.Count == 0) return item.Near;
                            return past ? -depths.Max() : depths.Min();
                        }

                        // The visible profile axis is horizontal, so the two edges at constant u
                        // get their own depths while the horizontal edges keep the box depth; the
                        // calls after this block are the transposed case.
                        if (targetAxis == first)
                        {
                            // The with-copy changes Near only for this edge's occlusion tests;
                            // Order is kept, so the board still skips itself.
                            rectOutline(outline, items, item with { Near = nearAt(item.StartU, hSign) },
                                far: true, u0: item.StartU, v0: item.StartV, v1: item.EndV, face: item.FaceStartU, view, work);
                            rectOutline(outline, items, item with { Near = nearAt(item.EndU, hSign) },
                                far: true, u0: item.EndU, v0: item.StartV, v1: item.EndV, face: item.FaceEndU, view, work);
                            rectOutline(outline, items, item, far: false, u0: item.StartV, v0: item.StartU, v1: item.EndU, face: item.FaceStartV, view, work);
                            rectOutline(outline, items, item, far: false, u0: item.EndV, v0: item.StartU, v1: item.EndU, face: item.FaceEndV, view, work);
                            continue;
                        }

                        rectOutline(outline, items, item, far: true, u0: item.StartU, v0: item.StartV, v1: item.EndV, face: item.FaceStartU, view, work);
                        rectOutline(outline, items, item, far: true, u0: item.EndU, v0: item.StartV, v1: item.EndV, face: item.FaceEndU, view, work);
                        rectOutline(outline, items, item with { Near = nearAt(item.StartV, vSign) },
                            far: false, u0: item.StartV, v0: item.StartU, v1: item.EndU, face: item.FaceStartV, view, work);
                        rectOutline(outline, items, item with { Near = nearAt(item.EndV, vSign) },
                            far: false, u0: item.EndV, v0: item.StartU, v1: item.EndU, face: item.FaceEndV, view, work);
                        continue;
                    }
                }

                // Plain box: two edges at constant u spanning the v range, then two at constant v
                // spanning the u range.
                rectOutline(outline, items, item, far: true,  u0: item.StartU, v0: item.StartV, v1: item.EndV, face: item.FaceStartU, view, work);
                rectOutline(outline, items, item, far: true,  u0: item.EndU, v0: item.StartV, v1: item.EndV, face: item.FaceEndU, view, work);
                rectOutline(outline, items, item, far: false, u0: item.StartV, v0: item.StartU, v1: item.EndU, face: item.FaceStartV, view, work);
                rectOutline(outline, items, item, far: false, u0: item.EndV, v0: item.StartU, v1: item.EndU, face: item.FaceEndV, view, work);
            }

            // Grooves are added after all boards; they are tested against the board list, which
            // never contains grooves.
            grooveOutline(p, view, items, outline, work);

            return outline;
        }

        /// <summary>
        /// Grooves that open on the visible face of their host board are drawn as
        /// rectangles at that face's depth and marked as feature edges.
        /// </summary>
        static void grooveOutline(Product p, ViewPlacement view, List<ProjectedBoard> items,
                                  List<EdgeSeg> outline, List<(double s0, double s1)> work)
        {
            // No grooves means nothing to add.
            if (p.Grooves.Count == 0) return;

            (Axis first, Axis second) = ViewAxes.Of(view.Kind);
            (int hSign, int vSign) = ViewAxes.SignOf(view.Kind);
            (Axis depth, bool past) = ViewAxes.DepthOf(view.Kind);

            // Groove Orders start here so they differ from the board Orders, which are list
            // indices; under the tie rule every board then counts as earlier than the groove.
            int order = 100_000;
            foreach (Groove g in p.Grooves)
            {
                // A groove whose host board is not found is skipped.
                Board host = p.FindBoard(g.BoardId);
                if (host == null) continue;
                if (!view.ShowDoors && host.Role == BoardRole.Door) continue;

                double surface;
                if (past)
                {
                    // The visible surface is the host's face toward the viewer, moved back to the
                    // cut plane when the cut removes part of the host.
                    surface = host.Max[depth];
                    if (view.CutAt is { } cut)
                    {
                        // The host lies wholly on the removed side of the cut, so its grooves are
                        // hidden too.
                        if (host.Min[depth] >= cut - Eps) continue;
                        surface = Math.Min(surface, cut);
                    }
                    // The groove must open on the visible face of its host.
                    if (g.Max[depth] < surface - Eps) continue;
                    // Together with the check above, the groove must reach the surface yet begin
                    // below it. E.g. host depth 0..18 seen from the high side: a groove at 10..18
                    // passes, 0..8 fails the first test, and one starting at 18 fails this one.
                    if (g.Min[depth] >= surface - Eps) continue;
                }
                else
                {
                    surface = host.Min[depth];
                    if (view.CutAt is { } cut)
                    {
                        if (host.Max[depth] <= cut + Eps) continue;
                        surface = Math.Max(surface, cut);
                    }
                    // Mirror tests for a viewer at low depth: the groove must reach down to the
                    // surface and extend beyond it.
                    if (g.Min[depth] > surface + Eps) continue;
                    if (g.Max[depth] <= surface + Eps) continue;
                }

                // A temporary Board carries the groove's id and box, so the segments rectOutline
                // emits carry the groove's id.
                var grooveBox = new Board { Id = g.Id, Name = g.Name, Min = g.Min, Max = g.Max };
                double u0 = hSign * g.Min[first], u1 = hSign * g.Max[first];
                double v0 = vSign * g.Min[second], v1 = vSign * g.Max[second];
                // Near is the host surface depth, which matches the host's own Near within Eps.
                // The host therefore never counts as nearer, but through the tie rule it hides
                // groove edges lying on its outline.
                ProjectedBoard item = new ProjectedBoard(grooveBox, order++,
                    Math.Min(u0, u1), Math.Max(u0, u1), Math.Min(v0, v1), Math.Max(v0, v1),
                    past ? -surface : surface, false,
                    FaceInfo.Of(first, hSign < 0), FaceInfo.Of(first, hSign > 0),
                    FaceInfo.Of(second, vSign < 0), FaceInfo.Of(second, vSign > 0));

                // n marks where this groove's segments start, so only they get the feature flag.
                int n = outline.Count;
                rectOutline(outline, items, item, far: true, u0: item.StartU, v0: item.StartV, v1: item.EndV, face: item.FaceStartU, view, work);
                rectOutline(outline, items, item, far: true, u0: item.EndU, v0: item.StartV, v1: item.EndV, face: item.FaceEndU, view, work);
                rectOutline(outline, items, item, far: false, u0: item.StartV, v0: item.StartU, v1: item.EndU, face: item.FaceStartV, view, work);
                rectOutline(outline, items, item, far: false, u0: item.EndV, v0: item.StartU, v1: item.EndU, face: item.FaceEndV, view, work);
                for (int i = n; i < outline.Count; i++)
                    outline[i] = outline[i] with { Feature = true };
            }
        }

        /// <summary>Component of the drawing offset (dx, dy) along the face's axis,
        /// signed for the view; 0 when the face is normal to the view direction.</summary>
        public static double DeltaAlongFace(ViewKind kind, Face face, double dx, double dy)
        {
            (Axis first, Axis second) = ViewAxes.Of(kind);
            (int hSign, int vSign) = ViewAxes.SignOf(kind);
            // A face on the depth axis has no extent on paper, hence the 0 result.
            Axis a = FaceInfo.AxisOf(face);
            if (a == first) return hSign * dx;
            if (a == second) return vSign * dy;
            return 0;
        }

        /// <summary>Map a paper mm point back to the model coordinate along the
        /// view's horizontal or vertical axis.</summary>
        public static double ToModel(ViewPlacement view, bool horizontal, double paper)
        {
            // Reverses paper = origin + sign·model; with signs of ±1, multiplying by the sign
            // again recovers the model value.
            var (hSign, vSign) = ViewAxes.SignOf(view.Kind);
            return horizontal
                ? hSign * (paper - view.OriginX)
                : vSign * (paper - view.OriginY);
        }

        /// <summary>レイ交差法: 点 (x,y) が多角形 poly の内部にあるか。
        /// 境界上の点はどちらにも決まる。</summary>
        static bool inPolygon(double x, double y, (double x, double y)[] poly)
        {
            bool ins = false;
            int n = poly.Length;
            // j trails i, so each (poly[j], poly[i]) is one edge, with the first pass taking the
            // closing edge from the last point.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                (double xi, double yi) = poly[i];
                (double xj, double yj) = poly[j];
                // The half-open test counts a vertex on the ray's height once, and a straddling
                // edge has yi ≠ yj, so the division is defined. The parity flips for each crossing
                // right of the point.
                if ((yi > y) != (yj > y)
                    && x < xi + (y - yi) * (xj - xi) / (yj - yi))
                    ins = !ins;
            }
            return ins;
        }

        /// <summary>Adds the visible parts of one straight edge lying at
        /// <paramref name="u0"/> and spanning [v0, v1]; nearer boards hide it.</summary>
        static void rectOutline(List<EdgeSeg> outline, List<ProjectedBoard> items, ProjectedBoard item,
            bool far, double u0, double v0, double v1, Face face, ViewPlacement view,
            List<(double s0, double s1)> visible, int firstIndex = 0)
        {
            // The span starts whole; every occluder below can only cut pieces out of it.
            visible.Clear();
            visible.Add((v0, v1));

            (Axis first, Axis second) = ViewAxes.Of(view.Kind);
            (int hSign, int vSign) = ViewAxes.SignOf(view.Kind);
            // The depth axis is needed to recognise occluders whose profile is extruded toward the
            // viewer.
            Axis depth = ViewAxes.DepthOf(view.Kind).Item1;

            foreach (ProjectedBoard other in items)
            {
                // Order identifies the item itself, including the with-copies that carry a changed
                // Near.
                if (other.Order == item.Order) continue;
                // lo and hi are the other board's extent across the edge's line; the edge's fixed
                // coordinate u0 must fall inside it for any overlap.
                double lo = far ? other.StartU : other.StartV, hi = far ? other.EndU : other.EndV;
                // Ties are broken by Order, and boards with a profile never win a tie.
                bool nearer = other.Near < item.Near - Eps;
                bool tie = !nearer && Math.Abs(other.Near - item.Near) <= Eps
                    && other.Order < item.Order && other.Board.Profile == null;
                if (nearer)
                {
                    if (u0 < lo - Eps || u0 > hi + Eps) continue;
                    // A nearer board with a depth-extruded profile hides only what lies inside its
                    // polygon, not its whole bounding box.
                    if (other.Board.Profile is { ExtrudeAxis: var pe, Points.Count: >= 3 } prof
                     && pe == depth)
                    {
                        clipByProfile(visible, prof, first, second, hSign, vSign, far, u0);
                        if (visible.Count == 0) return;
                        continue;
                    }
                }
                else if (!tie)
                    continue;
                else if (Math.Abs(u0 - lo) > Eps && Math.Abs(u0 - hi) > Eps)
                    continue;

                // Reached for a nearer box, or for a tie where the edge lies on the other board's
                // boundary line. Coplanar boards sharing an edge line thus draw it once, from the
                // lower Order.
                subtractOcc(visible, far ? other.StartV : other.StartU, far ? other.EndV : other.EndU);
                if (visible.Count == 0) return;
            }

            // skewed means occlusion changed the span, so leftover slivers may be trimming
            // artefacts.
            bool skewed = visible.Count != 1
                || Math.Abs(visible[0].s0 - v0) > Eps || Math.Abs(visible[0].s1 - v1) > Eps;
            int index = firstIndex;
            foreach (var (s0, s1) in visible)
            {
                if (s1 - s0 <= Eps) continue;
                // E.g. an edge spanning 0..600 with 2..600 hidden leaves 0..2, which is shorter
                // than 5 and dropped. Section views keep such slivers.
                if (skewed && view.CutAt is null && s1 - s0 < MinFragment) continue;

                // When far is true, u0 is the horizontal paper offset and the span runs
                // vertically; otherwise the roles swap.
                P2 pt1 = far ? new P2(view.OriginX + u0, view.OriginY + s0) : new P2(view.OriginX + s0, view.OriginY + u0);
                P2 pt2 = far ? new P2(view.OriginX + u0, view.OriginY + s1) : new P2(view.OriginX + s1, view.OriginY + u0);
                // Each visible piece gets the next index, starting at firstIndex, so the pieces of
                // one face stay distinct.
                outline.Add(new EdgeSeg(item.Board.Id, face, index++, pt1, pt2, item.IsCut, false));
            }
        }

        /// <summary>Removes from <paramref name="visible"/> the parts of the straight
        /// line at <paramref name="line"/> that lie inside an occluding profile.</summary>
        static void clipByProfile(List<(double s0, double s1)> visible, BoardProfile profile,
                                  Axis first, Axis second, int hSign, int vSign, bool far, double line)
        {
            var (pu, pv) = FaceInfo.ProfileAxes(profile.ExtrudeAxis);
            // along means the profile's U maps to the view's horizontal axis; otherwise U and V
            // swap.
            bool along = pu == first && pv == second;

            int n = profile.Points.Count;
            var crossings = new List<double>();
            for (int i = 0; i < n; i++)
            {
                Vec2 q = profile.Points[i];
                Vec2 r = profile.Points[(i + 1) % n];
                double qu = hSign * (along ? q.U : q.V), qv = vSign * (along ? q.V : q.U);
                double ru = hSign * (along ? r.U : r.V), rv = vSign * (along ? r.V : r.U);
                // a is each point's position across the line (compared with line), and b is its
                // position along the line.
                double a0 = far ? qu : qv, b0 = far ? qv : qu;
                double a1 = far ? ru : rv, b1 = far ? rv : ru;
                if (Math.Abs(a0 - a1) <= Eps)
                {
                    // Profile edge running along the line itself.
                    if (Math.Abs(line - a0) <= Eps)
                    {
                        // A profile edge lying on the line hides that stretch of it.
                        double lo = Math.Min(b0, b1), hi = Math.Max(b0, b1);
                        if (hi - lo > Eps) subtractOcc(visible, lo, hi);
                    }
                }
                else if ((a0 <= line && a1 > line) || (a1 <= line && a0 > line))
                {
                    // Linear interpolation gives where the polygon edge crosses the line.
                    double t = (line - a0) / (a1 - a0);
                    crossings.Add(b0 + t * (b1 - b0));
                }
            }

            // Sorted crossings pair up as entry and exit by the even-odd rule. E.g. a square
            // spanning 0..100 on both axes, cut by the line at 50, crosses at 0 and 100, so [0,
            // 100] is hidden.
            crossings.Sort();
            for (int s = 0; s + 1 < crossings.Count; s += 2)
                subtractOcc(visible, crossings[s], crossings[s + 1]);
        }

        /// <summary>Outline of a board whose profile lies in the view plane: straight
        /// edges go through <see cref="rectOutline"/>, slanted ones are clipped against
        /// nearer boards along their own direction.</summary>
        static void profileOutline(List<EdgeSeg> outline, List<ProjectedBoard> items, ProjectedBoard item,
            BoardProfile profile, Axis first, Axis second, int hSign, int vSign, ViewPlacement view,
            List<(double s0, double s1)> visible)
        {
            var (pu, pv) = FaceInfo.ProfileAxes(profile.ExtrudeAxis);
            bool along = pu == first && pv == second;

            int n = profile.Points.Count;
            // Slanted edges are numbered from 1000, apart from the per-face counters used for
            // straight edges.
            int slantIndex = 1000;
            // Next free index per face, so several straight profile edges on one face get
            // consecutive, distinct indices.
            var faceIndex = new Dictionary<Face, int>();
            for (int i = 0; i < n; i++)
            {
                Vec2 q = profile.Points[i];
                Vec2 r = profile.Points[(i + 1) % n];
                double x0 = hSign * (along ? q.U : q.V);
                double y0 = vSign * (along ? q.V : q.U);
                double x1 = hSign * (along ? r.U : r.V);
                double y1 = vSign * (along ? r.V : r.U);
                // Repeated points give zero-length edges, which are skipped.
                if (Math.Abs(x0 - x1) <= Eps && Math.Abs(y0 - y1) <= Eps) continue;

                if (Math.Abs(x0 - x1) <= Eps)
                {
                    // A vertical edge belongs to the start face only when it lies on the box's
                    // start boundary; any other vertical edge is assigned the end face.
                    Face face = Math.Abs(x0 - item.StartU) <= Eps ? item.FaceStartU : item.FaceEndU;
                    int index = faceIndex.GetValueOrDefault(face, 0);
                    int before = outline.Count;
                    rectOutline(outline, items, item, true, x0, Math.Min(y0, y1), Math.Max(y0, y1), face, view, visible, index);
                    // The counter advances by at least one, so even a fully hidden edge consumes
                    // an index.
                    faceIndex[face] = index + Math.Max(1, outline.Count - before);
                }
                else if (Math.Abs(y0 - y1) <= Eps)
                {
                    Face face = Math.Abs(y0 - item.StartV) <= Eps ? item.FaceStartV : item.FaceEndV;
                    int index = faceIndex.GetValueOrDefault(face, 0);
                    int before = outline.Count;
                    rectOutline(outline, items, item, false, y0, Math.Min(x0, x1), Math.Max(x0, x1), face, view, visible, index);
                    faceIndex[face] = index + Math.Max(1, outline.Count - before);
                }
                else
                {
                    // Neither delta is within Eps here, so dividing by dirX and dirY below is
                    // defined.
                    double dirX = x1 - x0;
                    double dirY = y1 - y0;
                    double length = Math.Sqrt(dirX * dirX + dirY * dirY);
                    Axis depth = ViewAxes.DepthOf(view.Kind).Item1;

                    visible.Clear();
                    visible.Add((0.0, length));
                    foreach (ProjectedBoard other in items)
                    {
                        // Only strictly nearer boards hide a slanted edge; there is no tie rule
                        // here.
                        if (other.Order == item.Order || other.Near >= item.Near - Eps) continue;

                        // Slab clipping: the parameter ranges where the edge is inside the other
                        // box's u and v extents are intersected. E.g. an edge from (0,0) to
                        // (100,100) against u 50..200, v 0..200 gives enter 0.5, exit 1, hiding
                        // its second half.
                        double tu0 = (other.StartU - x0) / dirX;
                        double tu1 = (other.EndU - x0) / dirX;
                        double tv0 = (other.StartV - y0) / dirY;
                        double tv1 = (other.EndV - y0) / dirY;
                        double enter = Math.Max(0.0, Math.Max(Math.Min(tu0, tu1), Math.Min(tv0, tv1)));
                        double exit = Math.Min(1.0, Math.Min(Math.Max(tu0, tu1), Math.Max(tv0, tv1)));
                        if (exit <= enter) continue;

                        // A profiled occluder is tested against its polygon only after its
                        // bounding box overlaps the edge.
                        if (other.Board.Profile is { ExtrudeAxis: var pe, Points.Count: >= 3 } prof
                         && pe == depth)
                            clipSlantByProfile(visible, x0, y0, dirX, dirY, length, prof, first, second, hSign, vSign);
                        else
                            subtractOcc(visible, enter * length, exit * length);
                        if (visible.Count == 0) break;
                    }

                    // Maps a distance s along the edge to a paper point.
                    P2 toPaper(double s)
                        => new P2(view.OriginX + x0 + dirX * s / length,
                                      view.OriginY + y0 + dirY * s / length);

                    // All slanted pieces are labelled with the end-u face, and no MinFragment
                    // filter applies to them.
                    foreach (var (s0, s1) in visible)
                        if (s1 - s0 > Eps)
                            outline.Add(new EdgeSeg(item.Board.Id, item.FaceEndU, slantIndex++,
                                toPaper(s0), toPaper(s1), item.IsCut, false));
                }
            }
        }

        /// <summary>Removes from <paramref name="visible"/> (distances along a slanted
        /// edge) the parts that lie inside an occluding profile polygon.</summary>
        static void clipSlantByProfile(List<(double s0, double s1)> visible, double x0, double y0,
            double dirX, double dirY, double length, BoardProfile profile,
            Axis first, Axis second, int hSign, int vSign)
        {
            var (pu, pv) = FaceInfo.ProfileAxes(profile.ExtrudeAxis);
            bool along = pu == first && pv == second;

            int n = profile.Points.Count;
            // Polygon in view coordinates, with the same flips as the edge being clipped.
            var poly = new (double x, double y)[n];
            for (int i = 0; i < n; i++)
            {
                Vec2 q = profile.Points[i];
                poly[i] = (hSign * (along ? q.U : q.V), vSign * (along ? q.V : q.U));
            }

            // The edge's endpoints bound the sub-intervals tested below.
            var hits = new List<double> { 0.0, 1.0 };
            for (int i = 0; i < n; i++)
            {
                var (ax, ay) = poly[i];
                var (bx, by) = poly[(i + 1) % n];
                double ex = bx - ax, ey = by - ay;
                // The cross product of the two directions is zero for parallel edges, which add no
                // crossing.
                double den = dirX * ey - dirY * ex;
                if (Math.Abs(den) <= 1e-12) continue;

                double wx = ax - x0, wy = ay - y0;
                // t is the fraction along the slanted edge and s the fraction along the polygon
                // edge. Interior t and inclusive s keep crossings near the endpoints and polygon
                // vertices.
                double t = (wx * ey - wy * ex) / den;
                double s = (wx * dirY - wy * dirX) / den;
                if (t > 1e-9 && t < 0.999999999 && s >= -1e-6 && s <= 1.000001)
                    hits.Add(t);
            }

            // Between consecutive crossings the edge is wholly inside or outside the polygon, so
            // one midpoint test decides each interval.
            hits.Sort();
            for (int i = 0; i + 1 < hits.Count; i++)
            {
                double t0 = hits[i], t1 = hits[i + 1];
                if (t1 - t0 <= 1e-7) continue;
                double mid = 0.5 * (t0 + t1);
                if (inPolygon(x0 + mid * dirX, y0 + mid * dirY, poly))
                    subtractOcc(visible, t0 * length, t1 * length);
            }
        }

        /// <summary>Removes [lo, hi] from the visible spans; a span that contains
        /// it may split in two.</summary>
        static void subtractOcc(List<(double s0, double s1)> segs, double lo, double hi)
        {
            // Walking backwards lets splits insert at k without disturbing entries not yet
            // visited.
            for (int k = segs.Count - 1; k >= 0; k--)
            {
                var (e0, e1) = segs[k];
                // Spans that only touch within Eps are left alone.
                if (hi <= e0 + Eps || lo >= e1 - Eps) continue;
                segs.RemoveAt(k);
                int insert = k;
                // E.g. [0, 100] minus [30, 40] becomes [0, 30] and [40, 100], inserted in place so
                // the list stays sorted.
                if (lo > e0 + Eps) segs.Insert(insert++, (e0, lo));
                if (hi < e1 - Eps) segs.Insert(insert, (hi, e1));
            }
        }

        /// <summary>
        /// Start/End are the flipped view extents, with Start ≤ End. Near is the signed depth,
        /// where smaller is nearer, and IsCut marks boards clipped by the section plane.
        /// </summary>
        private readonly record struct ProjectedBoard(
            Board Board, int Order,
            double StartU, double EndU, double StartV, double EndV,
            double Near, bool IsCut,
            Face FaceStartU, Face FaceEndU, Face FaceStartV, Face FaceEndV);
    }
}
