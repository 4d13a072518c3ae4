/*
 * Applies face-offset edits and board removals to a Product. Each change works on a clone, so any
 * failure hands back the caller's source untouched. Apply first normalizes the intents through
 * TryClean. It then passes cabinet products to CabinetEditor and all others to ApplyOriginal,
 * which moves board faces, drags profile points along, checks minimum sizes and reports size
 * changes. RemoveBoards splits on cabinets the same way, and each successful edit raises Revision.
 */
namespace Zennevio.Core;

public sealed record EditOutcome(bool Ok, Product Result, string Message);

public static class ProductEditor
{
    public static EditOutcome Apply(Product source, IReadOnlyList<EditIntent> intents)
    {
        // Cleaning runs before the cabinet split, so both paths receive deduplicated, non-zero
        // intents.
        if (!TryClean(intents, out var clean, out var msg)) return new(false, source, msg);
        if (source.Cabinet is not null) return CabinetEditor.Apply(source, clean);
        return ApplyOriginal(source, clean);
    }

    public static EditOutcome RemoveBoards(Product source, IReadOnlyCollection<string> ids)
    {
        if (source.Cabinet is not null) return CabinetEditor.RemoveBoards(source, ids);
        var product = source.Clone();
        // Names are collected before RemoveAll so the message can list them; if no id matches, the
        // call fails and returns the unchanged source.
        var removed = product.Boards.Where(board => ids.Contains(board.Id)).Select(board => board.Name).ToList();
        if (removed.Count == 0) return new(false, source, BoardEditor.Columns.Mismatch);
        product.Boards.RemoveAll(board => ids.Contains(board.Id));
        product.Revision += 1;
        if (product.Boards.Count == 0)
        {
            // Once no boards remain, the views are cleared as well.
            product.Views.Clear();
            return new(true, product, BoardEditor.Columns.EmptyAfterDelete + product.Name);
        }
        return new(true, product, BoardEditor.Columns.RemovedPrefix + string.Join(", ", removed));
    }

    internal static bool TryClean(IReadOnlyList<EditIntent> intents, out List<EditIntent> clean, out string message)
    {
        clean = [];
        message = BoardEditor.Columns.Applied;
        if (intents.Count == 0) { message = BoardEditor.Columns.Missing; return false; }
        // Intents on the same board face must agree on Delta within tolerance, or the whole batch
        // fails. For example, two +5 edits on one face collapse to one, while +5 and +3 give
        // Conflict. Zero deltas are dropped, and an empty result gives Zero.
        foreach (var duplicateGroup in intents.GroupBy(intent => (intent.BoardId, intent.Face)))
        {
            var first = duplicateGroup.First();
            if (duplicateGroup.Any(intent => !Tolerance.Same(intent.Delta, first.Delta)))
            {
                message = BoardEditor.Columns.Conflict;
                return false;
            }
            if (!Tolerance.IsZero(first.Delta)) clean.Add(first);
        }
        if (clean.Count == 0) { message = BoardEditor.Columns.Zero; return false; }
        return true;
    }

    private static EditOutcome ApplyOriginal(Product source, List<EditIntent> intents)
    {
        var product = source.Clone();
        // TryAdd keeps the size from before the first edit on each board axis, so it can be
        // compared with the final size after all intents.
        var original = new Dictionary<(string BoardId, Axis Axis), double>();
        var messages = new List<string>();
        foreach (var intent in intents)
        {
            var board = product.FindBoard(intent.BoardId);
            // An unknown board id aborts the whole batch.
            if (board is null) return new(false, source, BoardEditor.Columns.Mismatch);
            var oldMin = board.Min;
            var oldMax = board.Max;
            var axis = FaceInfo.AxisOf(intent.Face);
            original.TryAdd((board.Id, axis), board.Size(axis));
            // Delta is added to the face coordinate, so +5 on a Max face grows the size by 5, and
            // +5 on a Min face shrinks it by 5.
            if (FaceInfo.IsMax(intent.Face)) board.Max = board.Max.With(axis, board.Max[axis] + intent.Delta);
            else board.Min = board.Min.With(axis, board.Min[axis] + intent.Delta);
            if (board.Profile is not null) FollowProfileToBoardSide(board.Profile, oldMin, oldMax, board.Min, board.Max);
            messages.Add($"{board.Name}{FaceInfo.Name(intent.Face)} {intent.Delta:+0.###;-0.###;0}");
        }

        // The size check runs only after all intents, and it covers every board, not only the
        // edited ones.
        foreach (var board in product.Boards)
            foreach (var axis in Enum.GetValues<Axis>())
                if (board.Size(axis) < Tolerance.MinBoardSize - Tolerance.Length)
                    return new(false, source, $"{board.Name} {FaceInfo.AxisName(axis)} {1d:0.###} mm 미만은 만들 수 없어요.");
        var residuals = new List<string>();
        foreach (var ((id, axis), expected) in original)
        {
            var actual = product.FindBoard(id)!.Size(axis);
            // For example, a width that started at 600 and ends at 605 is reported as 600 → 605.
            if (!Tolerance.Same(expected, actual)) residuals.Add($"{FaceInfo.AxisName(axis)} {expected:0.###} → {actual:0.###}");
        }
        product.Revision++;
        // Applied is appended only when there are no residuals.
        var text = string.Join(" · ", messages) + (residuals.Count > 0 ? " · " + string.Join(" · ", residuals) : BoardEditor.Columns.Applied);
        return new(true, product, text);
    }

    private static void FollowProfileToBoardSide(BoardProfile profile, Vec3 oldMin, Vec3 oldMax, Vec3 newMin, Vec3 newMax)
    {
        var (uAxis, vAxis) = FaceInfo.ProfileAxes(profile.ExtrudeAxis);
        for (var i = 0; i < profile.Points.Count; i++)
        {
            var point = profile.Points[i];
            profile.Points[i] = new Vec2(Follow(point.U, uAxis), Follow(point.V, vAxis));
        }

        double Follow(double value, Axis axis)
        {
            var minShift = newMin[axis] - oldMin[axis];
            var maxShift = newMax[axis] - oldMax[axis];
            // Each point moves with whichever old boundary is nearer, and ties go to Min. For
            // example, with an old range of 0..600 and Max moved +10, a point at 500 becomes 510
            // while one at 100 stays.
            if (Math.Abs(minShift) <= Tolerance.Length && Math.Abs(maxShift) <= Tolerance.Length) return value;
            return Math.Abs(value - oldMin[axis]) <= Math.Abs(oldMax[axis] - value) ? value + minShift : value + maxShift;
        }
    }
}
