/*
 * Builds the overlay marks for one view of a product: an opening line on each door, outlines of
 * empty cavities, hole circles and the wall outline. Each kind is added in that order, and only
 * when the view's flags allow it. Product coordinates are mapped to page coordinates through the
 * view's origin and axis signs. Mark keys built here start with the shared prefix, and the final
 * step drops any mark whose key the view lists as hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core;

namespace Zennevio.Geometry2
{
    /// <summary>
    /// A mark drawn over a view: an open line, a cavity outline, a hole or a wall outline.
    /// </summary>
    public sealed record ViewMark(string Key, MarkKind Kind, IReadOnlyList<P2> Points, P2 Center, double Radius, HoleKind HoleKind = default)
    {
        /// <summary>An outline mark: no centre, no radius.</summary>
        public ViewMark(string Key, MarkKind Kind, IReadOnlyList<P2> Points) : this(Key, Kind, Points, default, 0) { }
    }

    public static class ViewMarks
    {
        /// <summary>
        /// Joined to a board, cell, hole or wall key to form the mark key that the hidden list is
        /// matched against.
        /// </summary>
        public const string Prefix = "mk.";
        /// <summary>
        /// Tolerance for the strict inside and cut-plane tests, so a point lying on a board edge
        /// counts as outside.
        /// </summary>
        const double Eps = 1e-6;

        public static List<ViewMark> For(Product p, ViewPlacement v)
        {
            var marks = new List<ViewMark>();
            var (across, up) = ViewAxes.Of(v.Kind);
            var (sx, sy) = ViewAxes.SignOf(v.Kind);
            // Maps a product point to the page. For example, with origin (100,50) and signs
            // (1,-1), the point (10,20) becomes (110,30).
            P2 Page(double x, double y) => new(v.OriginX + sx * x, v.OriginY + sy * y);
            // The opening direction follows the side that carries the door's hinge holes.
            if (v.ShowOpenLines && v.Kind == ViewKind.Front && v.ShowDoors && v.CutAt == null)
                foreach (var d in p.Boards.Where(x => x.Role == BoardRole.Door))
                {
                    var hingeHoles = p.Holes.Where(h => h.Kind == HoleKind.Hinge35 && h.BoardId == d.Id).ToList();
                    if (hingeHoles.Count == 0) continue;
                    // When the hinge holes average left of the door's centre in product X, the
                    // apex goes to Min.X. For a door spanning 0..600 with holes at x=40, the
                    // average 40 is less than 300, so the apex sits at 0 and the ends at 600.
                    var hingeRight = hingeHoles.Average(h => h.Center.X) < (d.Min.X + d.Max.X) / 2;
                    var hx = hingeRight ? d.Min.X : d.Max.X;
                    var knobX = hingeRight ? d.Max.X : d.Min.X;
                    var mid = (d.Min.Z + d.Max.Z) / 2;
                    // The line is a V whose ends are the knob-side corners at the bottom and top,
                    // and whose apex is on the hinge side at mid-height.
                    marks.Add(new ViewMark(Prefix + d.Id, MarkKind.OpenLine, new[] { Page(knobX, d.Min.Z), Page(hx, mid), Page(knobX, d.Max.Z) }, default, 0));
                }
            // A cavity gets a mark only when its resolved rectangle is unique, no board overlaps it,
            // and the view is not cut.
            if (v.ShowCavity && v.Kind == ViewKind.Front && !v.ShowDoors && v.CutAt == null)
            {
                var structural = p.Boards.Where(CellFinder.IsStructural).ToList();
                var planes = structural.Where(x => x.Role != BoardRole.Back).ToList();
                // Board edges are rounded to 3 decimals before Distinct, so nearly equal edges
                // form one grid line.
                var xs = structural.SelectMany(x => new[] { x.Min.X, x.Max.X }).Select(x => Math.Round(x, 3)).Distinct().OrderBy(x => x).ToList();
                var zs = structural.SelectMany(x => new[] { x.Min.Z, x.Max.Z }).Select(x => Math.Round(x, 3)).Distinct().OrderBy(x => x).ToList();
                var assigned = new HashSet<string>();
                var voids = p.Boards.Where(x => x.Role == BoardRole.LegCap || x.Role == BoardRole.Removed || x.Role == BoardRole.WallAgainst).ToList();
                var cavities = new List<(Cell cell, ViewMark mark)>();
                string reject = null;
                for (var i = 0; i + 1 < xs.Count; i++)
                {
                    for (var j = 0; j + 1 < zs.Count; j++)
                    {
                        // Grid cells narrower than 20 in either direction are skipped.
                        if (xs[i + 1] - xs[i] < 20 || zs[j + 1] - zs[j] < 20) continue;
                        var x = (xs[i] + xs[i + 1]) / 2;
                        var z = (zs[j] + zs[j + 1]) / 2;
                        // A cell whose centre lies inside a non-back board is solid. Back boards
                        // are left out of this test because they span the whole front.
                        if (planes.Any(q => x > q.Min.X + Eps && x < q.Max.X - Eps && z > q.Min.Z + Eps && z < q.Max.Z - Eps)) continue;
                        var cell = CellFinder.ResolveFront(structural, x, z, 0, out reject);
                        // A failed Add means an earlier grid cell already resolved to this key, so
                        // a cavity spanning several grid cells is kept once. An overlap of more
                        // than 0.5 with any board or void rejects the cavity.
                        if (cell == null || !assigned.Add(cell.Key)
                            || planes.Any(q => q.Max.X > cell.Min.X + .5 && q.Min.X < cell.Max.X - .5 && q.Max.Z > cell.Min.Z + .5 && q.Min.Z < cell.Max.Z - .5)
                            || voids.Any(q => q.Max.X > cell.Min.X + .5 && q.Min.X < cell.Max.X - .5 && q.Max.Z > cell.Min.Z + .5 && q.Min.Z < cell.Max.Z - .5)) continue;
                        var w = cell.Size(Axis.X); var d = cell.Size(Axis.Z);
                        // For a cell at (0,0) with w=300 and d=400, the points are (0,0),
                        // (100,300) and (300,400) before page mapping.
                        cavities.Add((cell, new ViewMark(Prefix + cell.Key, MarkKind.Cavity, new[] { Page(cell.Min.X, cell.Min.Z), Page(cell.Min.X + w / 3, cell.Min.Z + d * .75), Page(cell.Max.X, cell.Max.Z) }, default, 0)));
                    }
                }
                // A cavity that encloses a smaller resolved cavity is dropped in favour of the smaller one.
                foreach (var (cell, mark) in cavities)
                    if (!cavities.Any(c => !ReferenceEquals(c.cell, cell)
                        && c.cell.Min.X >= cell.Min.X - .5 && c.cell.Max.X <= cell.Max.X + .5
                        && c.cell.Min.Z >= cell.Min.Z - .5 && c.cell.Max.Z <= cell.Max.Z + .5
                        && (c.cell.Max.X - c.cell.Min.X < cell.Max.X - cell.Min.X - .5
                        || c.cell.Max.Z - c.cell.Min.Z < cell.Max.Z - cell.Min.Z - .5)))
                        marks.Add(mark);
            }
            if (v.ShowHoles)
            {
                var (coord, _) = ViewAxes.DepthOf(v.Kind);
                foreach (var h in p.Holes)
                {
                    // Only holes drilled along the view's depth axis appear as circles.
                    if (FaceInfo.AxisOf(h.Face) != coord) continue;
                    // In an uncut view, only hinge and cup-handle holes on a front view with doors
                    // shown are kept.
                    if (v.CutAt == null && (v.Kind != ViewKind.Front || !v.ShowDoors || (h.Kind != HoleKind.Hinge35 && h.Kind != HoleKind.CupHandle))) continue;
                    var b = p.FindBoard(h.BoardId);
                    if (b == null || (!v.ShowDoors && (b.Role == BoardRole.Door || b.Role == BoardRole.LegCap))) continue;
                    if (v.CutAt.HasValue)
                    {
                        var cut = v.CutAt.Value;
                        // Keeps only holes on the near side of the cut. With positive depth and
                        // cut=300, a hole centred at 320, or on a board starting at 300 or beyond,
                        // is skipped.
                        if (ViewAxes.DepthOf(v.Kind).depthPositive ? b.Min[coord] >= cut - Eps || h.Center[coord] >= cut - Eps : b.Max[coord] <= cut + Eps || h.Center[coord] <= cut + Eps) continue;
                    }
                    // The mark has no points; the centre and half the diameter describe the
                    // circle.
                    marks.Add(new ViewMark(Prefix + h.Id, MarkKind.Hole, Array.Empty<P2>(), Page(h.Center[across], h.Center[up]), h.Diameter / 2, h.Kind));
                }
            }
            // The wall behind the cabinet is not a board; its outline is built from the cabinet's wall settings
            // and the extent of the boards.
            var cab = p.Cabinet;
            if (cab != null && (cab.Wall ?? WallPreset.None) != WallPreset.None)
            {
                // The thickness is at least 40 and the gap never negative.
                var thick = Math.Max(40d, cab.WallThickness);
                var gap = Math.Max(0d, cab.WallGap);
                var left = p.Boards.Count > 0 ? p.Boards.Min(x => x.Min.X) : 0;
                // The outline reaches the cabinet width, or further if boards extend past it.
                var right = Math.Max(cab.Width, p.Boards.Count > 0 ? p.Boards.Max(x => x.Max.X) : cab.Width);
                // The body front is the smallest board Y, capped at 0.
                var body = p.Boards.Count > 0 ? Math.Min(0, p.Boards.Min(x => x.Min.Y)) : 0;
                // The depth is the cabinet depth plus the gap, or the furthest backer board if
                // that lies deeper.
                var envelopeDepth = Math.Max(cab.Depth + gap, p.Boards.Where(x => x.Role == BoardRole.Backer).Select(x => x.Max.Y).DefaultIfEmpty(0).Max());
                var wallFloor = p.Boards.Count > 0 ? p.Boards.Min(x => x.Min.Z) : 0;
                var wallTop = Math.Max(cab.Height, p.Boards.Count > 0 ? p.Boards.Max(x => x.Max.Z) : cab.Height);
                // The plan outline is left out for the starter lower template and for cabinets raised off the floor.
                var showPlan = !string.Equals(cab.TemplateId, ConfigPlacementTemplate.StarterLowerTemplateId, StringComparison.OrdinalIgnoreCase) && wallFloor <= 5;
                marks.AddRange(WallGeometry.Build(Prefix + "wall", v, left, right, body, envelopeDepth, wallFloor, wallTop, thick, cab.Wall.Value, onlyFaceAndPlan: true, showPlan: showPlan));
            }
            // Hidden keys are removed after every kind is added, so they apply to all marks alike.
            if (v.HiddenMarks is { Count: > 0 }) marks.RemoveAll(m => v.HiddenMarks.Contains(m.Key));
            return marks;
        }
    }
}
