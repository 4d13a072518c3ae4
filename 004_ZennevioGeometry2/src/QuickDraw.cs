/*
 * Turns a straight drag in a product's drawing into a request to add a board, or to bring back a
 * removed one. Classify first checks that the drag is nearly axis-aligned. When any cabinet tweak
 * is marked removed, it tries TryRestore before anything else. Otherwise it walks the views in
 * order and returns a result for the first view whose projected edges fit the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core;

namespace Zennevio.Geometry2
{
    /// <summary>A board to add (or restore) from a plan-mode drag on a free cabinet edge.</summary>
    public sealed record QuickAdd(string ProductId, AddedKind Kind, double Center, double Ref, string ViewKey, string? RestoreBoardId = null);
    public static class QuickDraw
    {
        /// <summary>
        /// Tolerance in view coordinates for how far a drag end may sit from an edge segment, or
        /// outside a view's box.
        /// </summary>
        public const double Snap = 3.0;
        /// <summary>Classify a plan-mode drag into a QuickAdd, if it lies on a free edge.</summary>
        public static QuickAdd? Classify(Product p, P2 a, P2 b)
        {
            if (p.Cabinet == null) return null;
            // A drag from (10,20) to (300,20.4) counts as horizontal, since Y drifts 0.4 ≤ 0.5 and
            // X spans more than 1. Diagonal drags, or ones shorter than 1 along their main axis,
            // give null.
            bool horiz = Math.Abs(a.Y - b.Y) <= 0.5 && Math.Abs(a.X - b.X) > 1.0;
            bool vert = Math.Abs(a.X - b.X) <= 0.5 && Math.Abs(a.Y - b.Y) > 1.0;
            if (!horiz && !vert) return null;
            // Prefer RE-ADDING a deleted board when the drag lies on/near its original edge.
            if (p.Cabinet.Tweaks.Any(kv => kv.Value.Removed))
            {
                var restore = TryRestore(p, a, b, horiz);
                if (restore != null) return restore;
            }
            foreach (var v in p.Views)
            {
                var segs = ViewProjection.Project(p, v);
                if (segs.Count == 0) continue;
                if (!InBox(segs, a, b)) continue;
                var (H, V) = ViewAxes.Of(v.Kind);
                if (horiz)                                               // spans between vertical edges → new horizontal plate
                {
                    // Only views whose vertical axis is model Z qualify, and both ends must snap
                    // onto vertical segments, so the plate spans between two side edges.
                    if (V != Axis.Z) continue;
                    if (!OnEdge(segs, a) || !OnEdge(segs, b)) continue;
                    double Y = ViewProjection.ToModel(v, false, a.Y);
                    // Ref is the drag's X midpoint in model terms, or half the cabinet width when
                    // the view's horizontal axis is not X.
                    double X = H == Axis.X ? ViewProjection.ToModel(v, true, (a.X + b.X) / 2) : p.Cabinet.Width / 2;
                    return new QuickAdd(p.Id, AddedKind.PlateH, Y, X, v.Key);
                }
                else                                                     // spans between horizontal edges → new vertical plate
                {
                    if (H != Axis.X) continue;
                    if (!OnVert(segs, a) || !OnVert(segs, b)) continue;
                    double X = ViewProjection.ToModel(v, true, a.X);
                    // When the view's vertical axis is not Z, the height reference falls back to
                    // the middle of the range from kick height to cabinet height.
                    double Y = V == Axis.Z ? ViewProjection.ToModel(v, false, (a.Y + b.Y) / 2) : (p.Cabinet.EffectiveKickHeight + p.Cabinet.Height) / 2;
                    return new QuickAdd(p.Id, AddedKind.PlateV, X, Y, v.Key);
                }
            }
            return null;
        }
        private static QuickAdd? TryRestore(Product p, P2 a, P2 b, bool horiz)
        {
            // Clears every removed flag on a cloned cabinet and rebuilds it, so the removed boards
            // regain geometry and can be picked out by id.
            var cab = p.Cabinet.Clone();
            var hidden = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in cab.Tweaks) if (kv.Value.Removed) { kv.Value.Removed = false; hidden.Add(kv.Key); }
            if (hidden.Count == 0) return null;
            var r = CabinetBuilder.Build(cab); if (!r.Ok) return null;
            var restored = r.Boards.Where(b => hidden.Contains(b.Id)).ToList();
            if (restored.Count == 0) return null;
            foreach (var v in p.Views)
            {
                var segs = ViewProjection.Project(p, v);
                if (segs.Count == 0 || !InBox(segs, a, b)) continue;
                var (H, V) = ViewAxes.Of(v.Kind);
                foreach (var bd in restored)
                {
                    // along is the axis across the drag, where a plate is thin; across is the axis
                    // the drag runs along.
                    var along = horiz ? V : H; var across = horiz ? H : V;   // direction TO the plate, and its span
                    // Only plate-like boards qualify: at most 65 thick along, and wider than 40
                    // across.
                    if (bd.Size(along) > 65 || bd.Size(across) <= 40) continue;
                    double edge = horiz ? ViewProjection.ToModel(v, false, a.Y) : ViewProjection.ToModel(v, true, a.X);
                    // The drag line must sit within 6 of the board's thickness band.
                    if (edge < bd.Min[along] - 6 || edge > bd.Max[along] + 6) continue;
                    double s1 = ViewProjection.ToModel(v, horiz, horiz ? a.X : a.Y);
                    double s2 = ViewProjection.ToModel(v, horiz, horiz ? b.X : b.Y);
                    double lo = Math.Min(s1, s2), hiS = Math.Max(s1, s2);
                    // Drag ends may overshoot the board by up to 30. For a board across 100 to
                    // 700, a drag from 50 fails because 50 < 70, while a drag from 80 to 400
                    // passes.
                    if (lo < bd.Min[across] - 30 || hiS > bd.Max[across] + 30) continue;
                    // Overlap must reach 45% of the board's width: 80 to 400 on a 100–700 board
                    // overlaps 300, which meets the 270 needed.
                    if (Math.Min(hiS, bd.Max[across]) - Math.Max(lo, bd.Min[across]) < bd.Size(across) * 0.45) continue;
                    return new QuickAdd(p.Id, horiz ? AddedKind.PlateH : AddedKind.PlateV,
                        0.5 * (bd.Min[along] + bd.Max[along]), 0.5 * (bd.Min[across] + bd.Max[across]), v.Key, bd.Id);
                }
            }
            return null;
        }
        /// <summary>
        /// Accepts a point within Snap of a vertical segment's X and inside its Y range widened by
        /// Snap; OnVert applies the same test to horizontal segments.
        /// </summary>
        private static bool OnEdge(IReadOnlyList<EdgeSeg> segs, P2 a) { foreach (var s in segs) { if (Math.Abs(s.A.X - s.B.X) > 1e-6) continue; if (Math.Abs(s.A.X - a.X) > Snap) continue; if (a.Y < Math.Min(s.A.Y, s.B.Y) - Snap || a.Y > Math.Max(s.A.Y, s.B.Y) + Snap) continue; return true; } return false; }
        private static bool OnVert(IReadOnlyList<EdgeSeg> segs, P2 a) { foreach (var s in segs) { if (Math.Abs(s.A.Y - s.B.Y) > 1e-6) continue; if (Math.Abs(s.A.Y - a.Y) > Snap) continue; if (a.X < Math.Min(s.A.X, s.B.X) - Snap || a.X > Math.Max(s.A.X, s.B.X) + Snap) continue; return true; } return false; }
        /// <summary>True when both drag ends lie inside the box of the view's segments, padded by Snap.</summary>
        private static bool InBox(IReadOnlyList<EdgeSeg> segs, P2 a, P2 b)
        {
            double px0 = segs.Min(s => Math.Min(s.A.X, s.B.X)) - Snap, px1 = segs.Max(s => Math.Max(s.A.X, s.B.X)) + Snap;
            double py0 = segs.Min(s => Math.Min(s.A.Y, s.B.Y)) - Snap, py1 = segs.Max(s => Math.Max(s.A.Y, s.B.Y)) + Snap;
            return In(a, ref px0, ref px1, ref py0, ref py1) && In(b, ref px0, ref px1, ref py0, ref py1);
        }
        private static bool In(P2 a, ref double x0, ref double x1, ref double y0, ref double y1) => a.X >= x0 && a.X <= x1 && a.Y >= y0 && a.Y <= y1;
    }
}
