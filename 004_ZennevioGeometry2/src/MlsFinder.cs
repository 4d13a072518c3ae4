/*
 * Among door and drawer-face boards seen in a side view, finds the lower/upper pair whose vertical
 * gap lies within min..max and whose gap centre is near the picked point, and returns their ids,
 * gap and score, or null if no pair qualifies.
 */
using System;
using System.Linq;
using Zennevio.Core;

namespace Zennevio.Geometry2;

// Door-sandwich: a low vertical band plus a MLS at a gap above it.
public static class MlsFinder
{
    public sealed record Pair(string LowerId, string UpperId, double Gap, double ScoreDistance);

    public static Pair? Find(Product p, ViewPlacement v, double px, double py, double radius, double min = 24, double max = 26)
    {
        // Only the side view is handled; any other view yields null.
        if (v.Kind != ViewKind.Side) return null;
        // The pick is converted to model coordinates: px becomes Y across the boards and py
        // becomes Z along the gap.
        var pickY = ViewProjection.ToModel(v, true, px);
        var pickZ = ViewProjection.ToModel(v, false, py);
        var all = p.Boards.Where(b => b.Role is BoardRole.Door or BoardRole.DrawerFace).ToList();
        // With a cut, only boards whose X range contains the cut position are kept.
        var boards = v.CutAt is { } cutAt ? all.Where(b => b.Min.X <= cutAt && b.Max.X >= cutAt).ToList() : all;
        Pair? best = null; double bestKey = double.MaxValue;
        foreach (var low in boards)
        foreach (var up in boards)
        {
            if (ReferenceEquals(low, up)) continue;
            // Because each ordered pair is tried, a positive gap in range means low sits below up.
            var gap = up.Min.Z - low.Max.Z;
            // The 1e-6 tolerance lets a gap exactly equal to min or max pass.
            if (gap < min - 1e-6 || gap > max + 1e-6) continue;
            var span = Math.Min(low.Max.X, up.Max.X) - Math.Max(low.Min.X, up.Min.X);
            if (span < 8) continue;
            var cross = Math.Min(low.Max.Y, up.Max.Y) - Math.Max(low.Min.Y, up.Min.Y);
            if (cross < 1) continue;
            var gapOffset = pickZ - (low.Max.Z + gap / 2);
            var crossOffset = pickY - (Math.Max(low.Min.Y, up.Min.Y) + cross / 2);
            // The score is the distance from the pick to the centre of the gap and overlap, plus
            // 0.15 per unit that the gap differs from 25; a centred pick with gap 24 scores 0.15.
            var score = Math.Sqrt(gapOffset * gapOffset + crossOffset * crossOffset) + 0.15 * Math.Abs(gap - 25);
            if (score > radius * 1.6) continue;
            var key = Math.Max(low.Min.X, up.Min.X);
            // Without a cut, the smallest overlap start X wins, and starts within 0.5 of each
            // other fall back to the lower score; with a cut, the lower score wins and the start X
            // breaks ties.
            var winner = best is null || (v.CutAt is null
                ? key < bestKey - 0.5 || (Math.Abs(key - bestKey) <= 0.5 && score < best.ScoreDistance)
                : score < best.ScoreDistance - 1e-6 || (Math.Abs(score - best.ScoreDistance) <= 1e-6 && key < bestKey));
            if (!winner) continue;
            best = new Pair(low.Id, up.Id, gap, score);
            bestKey = key;
        }
        return best;
    }
}
