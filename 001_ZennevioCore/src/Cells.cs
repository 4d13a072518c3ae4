using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Core;

/// <summary>
/// A closed axis-aligned volume enclosed by bounding boards.
/// </summary>
public sealed record Cell(Vec3 Min, Vec3 Max, string[] Bounds)
{
    /// <summary>Extent of the cell along one axis.</summary>
    public double Size(Axis a) => Max[a] - Min[a];

    /// <summary>Identity derived from the cell's X/Z extents.</summary>
    public string Key => $"{Min.X:F1}|{Min.Z:F1}|{Max.X:F1}|{Max.Z:F1}";
}

/// <summary>
/// Resolves the box spaces enclosed by the structural boards of a design.
/// </summary>
public static class CellFinder
{
    private const double Eps = 1e-6;

    /// <summary>
    /// Re-resolves a space from its six bounding board ids, indexed by <see cref="Face"/>.
    /// Returns <c>null</c> when a bounding board is missing or the space no longer resolves to the same bounds.
    /// </summary>
    public static Cell? ResolveAttachment(IReadOnlyList<Board> boards, string[]? bounds, double x, double z, out string? error)
    {
        // Without stored bounds the space is found again from the point alone, using 0 as the
        // reference height.
        if (bounds is null) return ResolveFront(boards, x, z, 0, out error);
        error = null;
        // Bounds must hold one id per face; any other length cannot be matched and yields null
        // with no error.
        if (bounds.Length != 6) return null;
        Board? Bound(Face f) => boards.FirstOrDefault(b => b.Id == bounds[(int)f]);
        var left = Bound(Face.XMin); var right = Bound(Face.XMax);
        var back = Bound(Face.ZMin); var front = Bound(Face.ZMax);
        var top = Bound(Face.YMax); var floor = Bound(Face.YMin);
        if (left is null || right is null || back is null || front is null || top is null
            || (floor is null && bounds[(int)Face.YMin] != "")) return null;
        var structural = boards.Where(IsStructural).ToArray();
        var frontRef = CaseFrontRef(structural, 0);
        // The probe is the centre of the gap between opposite bounding boards, e.g. left ending at
        // 18 and right starting at 582 gives X 300.
        var probe = new Vec3(
            (left.Max.X + right.Min.X) / 2,
            ((floor is null ? frontRef : floor.Max.Y) + top.Min.Y) / 2,
            (back.Max.Z + front.Min.Z) / 2);
        var cell = Resolve(structural, probe, frontRef, out _);
        // The space counts as the same only if every face is still bounded by the same board id in
        // the same order.
        if (cell is null || !cell.Bounds.AsSpan().SequenceEqual(bounds)) return null;
        // Success is signalled by an empty error rather than null.
        error = "";
        return cell;
    }

    /// <summary>Door, kick and drawer parts never bound a space.</summary>
    public static bool IsStructural(Board b) => b.Role switch
    {
        BoardRole.Door or BoardRole.Kick or BoardRole.DrawerFace or BoardRole.DrawerSide or BoardRole.DrawerBack or BoardRole.DrawerBottom or BoardRole.DrawerStrip or BoardRole.HandlelessCore => false,
        _ => true,
    };

    /// <summary>
    /// The lowest bottom of the boards reaching above <paramref name="face"/>, ignoring back and end panels,
    /// but never below <paramref name="face"/> itself.
    /// </summary>
    private static double CaseFrontRef(IReadOnlyList<Board> structural, double face)
    {
        var reaching = structural
            .Where(b => b.Role is not BoardRole.EndPanel and not BoardRole.Back && b.Max.Y > face + Eps)
            .ToList();
        // With no board reaching above the face, the face itself is the reference; a board
        // starting below it cannot pull the reference lower.
        return reaching.Count > 0 ? Math.Max(face, reaching.Min(b => b.Min.Y)) : face;
    }

    public static Cell? ResolveFront(IReadOnlyList<Board> boards, double x, double z, out string? error) => ResolveFront(boards, x, z, 0, out error);

    /// <summary>
    /// Resolves the space on a vertical ray through (<paramref name="x"/>, <paramref name="z"/>), seeded
    /// halfway between the reference height and the nearest board above it.
    /// </summary>
    public static Cell? ResolveFront(IReadOnlyList<Board> boards, double x, double z, double frontRef, out string? error)
    {
        var structural = boards.Where(IsStructural).ToList();
        var faceRef = CaseFrontRef(structural, frontRef);
        foreach (var s in structural)
        {
            // A board that contains the ray strictly and starts at or below the reference height
            // would hold the seed, so no search point exists.
            if (x > s.Min.X + Eps && x < s.Max.X - Eps && z > s.Min.Z + Eps && z < s.Max.Z - Eps && s.Min.Y <= faceRef + Eps)
            {
                error = $"The board-approved seed is already cut by {s.Name}, so seedless recovery has no legal search point.";
                return null;
            }
        }
        // The roof is the lowest board bottom above the reference whose X/Z extent touches the
        // ray, edges included.
        var roof = structural.Where(b => b.Min.Y > faceRef + Eps && b.Min.X <= x + Eps
            && x <= b.Max.X + Eps && b.Min.Z <= z + Eps && z <= b.Max.Z + Eps).Select(b => b.Min.Y).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(roof))
        {
            error = "No structural top roof bounds the seedless attachment interior.";
            return null;
        }
        // Seeding at mid-height, e.g. reference 100 and roof 700 gives Y 400, keeps the seed off
        // both boards.
        return Resolve(structural, new Vec3(x, (faceRef + roof) / 2, z), faceRef, out error);
    }

    /// <summary>
    /// Resolves the box around <paramref name="seed"/> bounded on each axis by the nearest boards on either side.
    /// Without a board below, the floor is <paramref name="frontRef"/> and its bound id is empty.
    /// Spaces under 20 mm on any axis, and spaces that overlap a board not among their bounds, are refused.
    /// </summary>
    public static Cell? Resolve(IReadOnlyList<Board> structural, Vec3 seed, double frontRef, out string? error)
    {
        error = "";
        foreach (var b in structural)
        {
            if (!InteriorStrict(b, seed))
            {
                continue;
            }
            error = $"The board-approved seed is already cut by {b.Name}, so seedless recovery has no legal search point.";
            return null;
        }
        var min = new double[3]; var max = new double[3]; var boundedBy = new string[6];
        foreach (var axis in new[] { Axis.X, Axis.Y, Axis.Z })
        {
            var others = Axes.All<Axis>().Where(a => a != axis).ToArray();
            // Only boards covering the seed on both other axes can close the space along this
            // axis.
            var within = structural.Where(b => others.All(a => Spans(b, a, seed[a]))).ToList();
            // Boards touching the seed within Eps count as below and above, so a seed on a board
            // face is still bounded by it.
            var below = within.Where(b => b.Max[axis] <= seed[axis] + Eps).OrderByDescending(b => b.Max[axis]).FirstOrDefault();
            var above = within.Where(b => b.Min[axis] >= seed[axis] - Eps).OrderBy(b => b.Min[axis]).FirstOrDefault();
            if (axis == Axis.Y)
            {
                // The floor may be open; then the reference height stands in and its id stays
                // empty.
                min[(int)Axis.Y] = below is not null ? below.Max.Y : frontRef;
                boundedBy[(int)Face.YMin] = below is null ? "" : below.Id;
                if (above is null)
                {
                    error = "No board closes the space above the seed.";
                    return null;
                }
                max[(int)Axis.Y] = above.Min.Y;
                boundedBy[(int)Face.YMax] = above.Id;
            }
            else
            {
                if (below is null || above is null)
                {
                    error = axis == Axis.X
                        ? "No pair of boards closes the space along X around the seed."
                        : "No pair of boards closes the space along Z around the seed.";
                    return null;
                }
                min[(int)axis] = below.Max[axis];
                max[(int)axis] = above.Min[axis];
                boundedBy[(int)FaceInfo.Of(axis, false)] = below.Id;
                boundedBy[(int)FaceInfo.Of(axis, true)] = above.Id;
            }
        }
        var cell = new Cell(new Vec3(min[0], min[1], min[2]), new Vec3(max[0], max[1], max[2]), boundedBy);
        foreach (var axis in Axes.All<Axis>())
        {
            // Every axis must measure at least 20 mm; the first axis that falls short is reported.
            if (cell.Size(axis) >= 20.0) continue;
            error = $"No legal {FaceInfo.AxisName(axis)} space exceeds 20 mm around the board-approved seed; the tightest band measures {cell.Size(axis):F1} mm.";
            return null;
        }
        foreach (var piece in structural)
        {
            if (!boundedBy.Contains(piece.Id)
                && Axes.All<Axis>().All(a => Math.Min(piece.Max[a], cell.Max[a]) - Math.Max(piece.Min[a], cell.Min[a]) > 0.5))
            {
                error = $"Attachment space is not adjacent to a bounded wall or shelf; a structural board {piece.Name} is not enumerated as bounded to the attachment space";
                return null;
            }
        }
        return cell;
    }

    /// <summary>Whether <paramref name="v"/> lies within the board's extent on one axis, boundaries included.</summary>
    private static bool Spans(Board b, Axis axis, double v) => v >= b.Min[axis] - Eps && v <= b.Max[axis] + Eps;

    /// <summary>Whether <paramref name="p"/> lies strictly inside the board on every axis.</summary>
    private static bool InteriorStrict(Board b, Vec3 p) => Axes.All<Axis>().All(a => p[a] > b.Min[a] + Eps && p[a] < b.Max[a] - Eps);
}
