/*
 * Turns edits from the board editing view, parameter keys and add, remove or restore actions into
 * changes on a cloned CabinetSpec, then rebuilds a cloned Product from it with
 * CabinetProducts.TryRebuild. The source product is never modified: every failure goes through
 * Fail, which hands back the source together with a message. Apply(Product, intents) routes face
 * drags in a fixed order: frame faces, then the double-door split pair, then drawer units, then
 * each remaining board. Whatever the rebuild does not reproduce becomes BoardTweak face offsets,
 * and a second rebuild applies them. The other public entry points build a spec directly and
 * finish through the private Apply(source, spec, message), which also raises Revision.
 */
using Zennevio.Core.Localization;

namespace Zennevio.Core;

/// <summary>把“板材编辑”界面上的改动换算成柜体参数，再按柜体参数重建产品。
/// 能换成柜体参数的（外框、板厚、踢脚、门缝、抽屉等）就改参数；
/// 换不成的部分记成该板的面偏移。</summary>
public static class CabinetEditor
{
    /// <summary>
    /// Tolerance for treating a delta as zero or a face coordinate as lying on a frame edge; the
    /// residual, thickness-conflict and Tolerance.Same checks use their own comparisons instead.
    /// </summary>
    const double Epsilon = 1e-6;

    /// <summary>把前端对板面的拖动（每个面一个增量）写回柜体参数并重建。</summary>
    public static EditOutcome Apply(Product source, IReadOnlyList<EditIntent> intents)
    {
        // The source spec is only read; it supplies the before values for rule splits, notes and
        // the final size comparison, while all changes go to the clone made further down.
        var cab = source.Cabinet;
        List<(EditIntent Intent, bool Max)> outer = [];
        List<EditIntent> rest = [];

        // 先分出柜体外框上的面，其余按板处理
        foreach (EditIntent intent in intents)
        {
            // If any intent names a board the source does not have, the whole edit fails before
            // anything is changed.
            var board = source.FindBoard(intent.BoardId);
            if (board == null)
                return Fail(source, L.T.bdm());
            // IsCabinetPiece also reports whether the face is the high (max) side of its axis,
            // which the per-axis grouping below needs to tell the two ends of the frame apart.
            if (IsCabinetPiece(cab, board, intent.Face, out var max))
                outer.Add((intent, max));
            else
                rest.Add(intent);
        }

        // 外框：两侧增量相同是整体平移，否则是改外形尺寸
        List<(Axis Axis, bool? Max, double Delta)> moves = [];
        // Within one axis, all high-side intents must share a single delta and all low-side
        // intents must share another; a mismatch on either side fails the edit. Example: left side
        // XMin −10 and right side XMax −10 agree, so the cabinet moves 10 to the left instead of
        // changing width.
        foreach (var group in outer.GroupBy(x => FaceInfo.AxisOf(x.Intent.Face)))
        {
            if (!SameDelta(group.Where(x => x.Max).Select(x => x.Intent), out var high))
                return Fail(source, L.T.bdn());
            if (!SameDelta(group.Where(x => !x.Max).Select(x => x.Intent), out var low))
                return Fail(source, L.T.bdn());

            // Equal deltas on both ends give one translation entry whose side is null. Otherwise
            // each side that is present becomes its own resize entry: a drag of only XMax +20
            // gives (X, true, 20), which later widens the cabinet by 20.
            if (high.HasValue && low.HasValue && Tolerance.Same(high.Value, low.Value))
                moves.Add((group.Key, null, high.Value));
            else
            {
                if (high.HasValue) moves.Add((group.Key, true, high.Value));
                if (low.HasValue) moves.Add((group.Key, false, low.Value));
            }
        }

        // 跟着外框一起动的板不再单独处理
        var remaining = rest
            .Where(x => !moves.Any(p => FaceInfo.AxisOf(x.Face) == p.Axis && Tolerance.Same(x.Delta, p.Delta)))
            .ToList();

        // All parameter changes below land on this clone. The filter just above drops any board
        // intent whose axis and delta match a frame move, judged only by axis and delta and not by
        // which face it is.
        var spec = cab.Clone();
        List<string> notes = [];

        // 双开门中缝：左门右边和右门左边一起拉
        var left = remaining.FirstOrDefault(x => x.BoardId == CabinetIds.Door(0) && x.Face == Face.XMax);
        var right = remaining.FirstOrDefault(x => x.BoardId == CabinetIds.Door(1) && x.Face == Face.XMin);
        // Only a pair with equal deltas counts as moving the split; a single door or unequal
        // deltas stays in remaining and goes through the per-board door case.
        if (left is not null && right is not null && Tolerance.Same(left.Delta, right.Delta))
        {
            // The new split is the rule split of the unedited cabinet plus the drag. For example,
            // a rule split of 400 and a drag of +15 store 415.
            spec.DoorSplit = CabinetBuilder.RuleSplit(cab) + left.Delta;
            notes.Add(L.T.bdo() + left.Delta.ToString(L.T.avb()));
            // Both intents are removed so the per-board pass does not read them a second time as
            // door thickness changes.
            remaining.Remove(left);
            remaining.Remove(right);
        }

        // Shared across all boards of this edit, so two boards that resolve to the same thickness
        // key cannot ask for different changes without raising a conflict.
        Dictionary<string, double> thickness = [];
        // Collects deltas that no spec parameter absorbed. After the rebuild they are measured
        // against where the faces actually ended up.
        List<(Board Board, Face Face, double Delta)> leftovers = [];

        // 抽屉按抽屉单元处理
        foreach (var unit in remaining
                     .Where(x => x.BoardId.StartsWith(L.T.avk(), StringComparison.Ordinal))
                     .GroupBy(x => CabinetIds.UnitOf(x.BoardId))
                     .ToList())
        {
            // Intents are grouped per drawer unit, so a drag that spans several boards of one
            // drawer becomes a single unit change. The ToList above builds the groups before the
            // loop mutates anything.
            if (!ApplyDrawerEdit(source, spec, unit.Key, unit.ToList(), notes, out var error))
                return Fail(source, error);
        }

        // 其余按板处理
        foreach (var group in remaining
                     .Where(x => !x.BoardId.StartsWith(L.T.avk(), StringComparison.Ordinal))
                     .GroupBy(x => x.BoardId))
        {
            // The lookup cannot come back null here, because the first loop already returned on
            // any missing board.
            var board = source.FindBoard(group.Key);
            Dictionary<Face, double> deltas = [];
            // If several intents name the same face, the last one wins.
            foreach (var intent in group)
                deltas[intent.Face] = intent.Delta;
            // ApplyBoardEdit removes the faces it turns into parameters from deltas; the rest go
            // into leftovers, and a thickness conflict fails the whole edit.
            if (!ApplyBoardEdit(cab, spec, board, deltas, notes, thickness, leftovers, out var error))
                return Fail(source, error);
        }

        // Cuts is false for whole translations and true for low-end resizes; both kinds move the
        // views, but only resizes move the cuts.
        List<(Axis Axis, double Delta, bool Cuts)> shifts = [];
        // Moves are applied after the board edits, so Grow also shifts the positions those edits
        // just wrote into spec, such as ShelfZ entries.
        foreach (var (axis, max, delta) in moves)
        {
            // A translation leaves Width, Depth and Height unchanged and is only recorded as a
            // shift.
            if (max is null)
            {
                shifts.Add((axis, delta, false));
                notes.Add(L.T.bdp() + delta.ToString(L.T.avb()));
            }
            else
                Grow(spec, axis, max.Value, delta, shifts);
        }

        // The rebuild works on a clone carrying the new spec, so a failure can return the source
        // exactly as it was.
        Product product = source.Clone();
        product.Cabinet = spec;
        foreach (var (axis, delta, cuts) in shifts)
        {
            // Views, and cuts when flagged, are shifted on the clone before the rebuild runs.
            product.ShiftViews(axis, delta);
            if (cuts)
                product.ShiftCuts(axis, delta);
        }
        if (!CabinetProducts.TryRebuild(product, out var failure))
            return Fail(source, failure);

        // 重建后还没到位的部分记成板面偏移
        bool changed = false;
        // For each leftover, the requested delta is compared with how far that face really moved
        // in the rebuilt product; a board that no longer exists is skipped.
        foreach (var (board, face, delta) in leftovers)
        {
            var built = product.FindBoard(board.Id);
            if (built == null)
                continue;
            var axis = FaceInfo.AxisOf(face);
            // Shifts on the same axis count as movement, because a whole-cabinet translation
            // leaves cabinet coordinates unchanged. Example: requested +5, built face 3 higher
            // than before, no shift: moved is 3, resid is 2, and +2 becomes an offset.
            double shifted = shifts.Where(x => x.Axis == axis).Sum(x => x.Delta);
            double moved = built.FaceCoord(face) - board.FaceCoord(face) + shifted;
            double resid = delta - moved;
            // A residual of 0.0001 or less counts as reached, and no offset is written.
            if (Math.Abs(resid) <= .0001) continue;

            // A new tweak carries the board name so Describe can label it.
            if (!spec.Tweaks.TryGetValue(board.Id, out var tweak))
                spec.Tweaks[board.Id] = tweak = new BoardTweak { Name = board.Name };
            // Offsets is padded with zeros to six entries so (int)face can index it; values
            // already stored are kept.
            if (tweak.Offsets.Length < 6)
                tweak.Offsets = tweak.Offsets.Concat(new double[6 - tweak.Offsets.Length]).ToArray();
            // The residual is added to the stored offset, so repeated edits on the same face
            // accumulate.
            tweak.Offsets[(int)face] += resid;

            notes.Add($"{board.Name}{FaceInfo.Name(face)}{L.T.ava()}{resid.ToString(L.T.avb())}{L.T.bdq()}");
            changed = true;
        }

        // The second rebuild only runs when offsets were written; otherwise the first rebuild's
        // product is final.
        if (changed)
        {
            product.Cabinet = spec;
            if (!CabinetProducts.TryRebuild(product, out failure))
                return Fail(source, failure);
        }

        // Revision goes up once per successful edit, even when two rebuilds ran.
        product.Revision++;

        // The sizes are compared after formatting, so a change below Fmt's precision produces no
        // size note.
        string before = $"{Fmt(cab.Width)}{L.T.bdr()}{Fmt(cab.Depth)}{L.T.bdr()}{Fmt(cab.Height)}";
        string after = $"{Fmt(spec.Width)}{L.T.bdr()}{Fmt(spec.Depth)}{L.T.bdr()}{Fmt(spec.Height)}";
        // When there is a size change, its note is put first, ahead of all other notes.
        if (before != after)
            notes.Insert(0, L.T.bds() + before + L.T.bdt() + after);

        // When no note was produced, the message is the string from L.T.bdu() rather than an empty
        // join.
        return new EditOutcome(true, product,
            notes.Count > 0 ? string.Join(L.T.bdv(), notes) : L.T.bdu());
    }

    /// <summary>一块板各面的增量换成柜体参数；用掉的面从 deltas 里拿走，剩下的进 leftovers。</summary>
    static bool ApplyBoardEdit(CabinetSpec before, CabinetSpec spec, Board board, Dictionary<Face, double> deltas,
        List<string> notes, Dictionary<string, double> thickness, List<(Board Board, Face Face, double Delta)> leftovers,
        out string error)
    {
        // conflict is only written by Thick, when two boards ask for different changes to one
        // thickness key, and it is checked after the switch.
        error = L.T.auy();
        string conflict = L.T.auy();
        bool added = CabinetIds.IsAdded(board.Id);
        // Added boards are edited through their AddedBoard entry in spec; if that entry is
        // missing, the edit fails.
        AddedBoard? extra = added ? spec.Added.FirstOrDefault(x => x.Id == board.Id) : null;
        if (added && extra == null)
        {
            error = L.T.bdw();
            return false;
        }
        // The tweak comes from the unedited spec, so an earlier face offset can be taken out of
        // the board's built position before the new drag is added.
        BoardTweak? tweak = before.Tweaks.TryGetValue(board.Id, out var found) ? found : null;

        // Cases are tested in order, so added shelves and uprights are caught by the first two
        // cases before any id-prefix case.
        switch (board.Role)
        {
            case BoardRole.Shelf when added:
                MoveAdded(Face.ZMin, Face.ZMax, L.T.auk());
                break;

            case BoardRole.Upright when added:
                MoveAdded(Face.XMin, Face.XMax, L.T.auo());
                break;

            // Shelves and uprights whose ids carry this prefix belong to a group in spec.Groups
            // and are handled by EditGroup.
            case BoardRole.Shelf or BoardRole.Upright when board.Id.StartsWith(L.T.avj(), StringComparison.Ordinal):
                EditGroup();
                break;

            case BoardRole.Shelf when board.Id.StartsWith(L.T.ave(), StringComparison.Ordinal):
            {
                var (lo, hi) = TakePair(Face.ZMin, Face.ZMax);
                // Example: Min.Z 500 with an earlier ZMin offset of 4 gives baseZ 496, and a ZMin
                // drag of +10 then stores 506 in ShelfZ.
                double baseZ = board.Min.Z - (tweak?.Offsets[(int)Face.ZMin] ?? 0);
                if (Math.Abs(lo) > Epsilon)
                {
                    spec.ShelfZ[board.Index.ToString()] = baseZ + lo;
                    notes.Add($"{board.Name}{L.T.bdx()}{lo.ToString(L.T.avb())}");
                }
                // The thickness change is hi − lo, so ZMin +10 with ZMax +10 moves the shelf
                // without changing its thickness.
                Thick(L.T.auk(), hi - lo);
                break;
            }

            case BoardRole.EndPanel:
            {
                // Only the two end panels whose ids equal L.T.bcd() or L.T.bcf() get depth
                // handling; any other end panel breaks out with its deltas left as leftovers.
                bool isLeft = board.Id.StartsWith(L.T.bcd(), StringComparison.Ordinal);
                if (!(isLeft && board.Id == L.T.bcd() || board.Id == L.T.bcf()))
                    break;
                double extend = Take(Face.YMax);
                if (Math.Abs(extend) <= Epsilon)
                    break;
                // The extension goes to the last end panel entry on the same side; if there is
                // none, the YMax delta has already been taken and is dropped.
                var panel = spec.EndPanels.LastOrDefault(x => x.Left == isLeft);
                if (panel == null)
                    break;
                // Depth is adjusted by the difference between the back allowance before and after
                // the change to BackExtra, so the overall depth follows the panel extension.
                double oldBack = CabinetBuilder.DepthAllowances(before).Item2;
                panel.BackExtra += extend;
                double newBack = CabinetBuilder.DepthAllowances(spec).Item2;
                spec.Depth += newBack - oldBack;
                notes.Add($"{board.Name}{L.T.bec()}{(panel.BackExtra >= 0 ? L.T.bed() : L.T.auy())}{Fmt(panel.BackExtra)}{L.T.ayf()}");
                break;
            }

            case BoardRole.Kick:
            {
                // The kick is handled in three ways chosen by board id. Every branch treats a ZMax
                // drag as raising the kick height.
                if (board.Id == L.T.awe())
                {
                    double rise = Take(Face.ZMax);
                    if (Math.Abs(rise) > Epsilon)
                        RaiseKick(rise);
                    var (front, back) = TakePair(Face.YMin, Face.YMax);
                    if (Math.Abs(back) > Epsilon)
                    {
                        // Pulling the back face outward (positive back) lowers RearKickInset by
                        // the same amount.
                        spec.RearKickInset = before.RearKickInset - back;
                        notes.Add($"{L.T.awd()}{Fmt(before.RearKickInset)}{L.T.bdt()}{Fmt(spec.RearKickInset)}");
                    }
                    // The thickness change is back − front. For example, YMin −2 with YMax 0 makes
                    // the kick 2 thicker.
                    Thick(L.T.aun(), back - front);
                }
                else if (board.Id.StartsWith(L.T.awg(), StringComparison.Ordinal))
                {
                    double rise = Take(Face.ZMax);
                    if (Math.Abs(rise) > Epsilon)
                        RaiseKick(rise);
                }
                else
                {
                    double rise = Take(Face.ZMax);
                    if (Math.Abs(rise) > Epsilon)
                    {
                        RaiseKick(rise);
                        // The bottom filler is cleared only when the resulting kick height is
                        // positive.
                        if (spec.KickHeight > Epsilon)
                            spec.BottomFiller = null;
                    }
                    var (front, back) = TakePair(Face.YMin, Face.YMax);
                    if (Math.Abs(front) > Epsilon)
                    {
                        // The new setback is the effective setback before the edit plus the front
                        // drag, stored as an explicit override.
                        spec.KickSetback = before.EffectiveKickSetback + front;
                        notes.Add($"{L.T.avx()}{Fmt(before.EffectiveKickSetback)}{L.T.bdt()}{Fmt(spec.KickSetback.Value)}");
                    }
                    Thick(L.T.aun(), back - front);
                }
                break;
            }

            case BoardRole.Door:
            {
                // 前后一起平移的门交给偏移处理
                if (deltas.ContainsKey(Face.YMin) && deltas.ContainsKey(Face.YMax) &&
                    Tolerance.Same(deltas[Face.YMin], deltas[Face.YMax]))
                    break;
                // If the switch gets here, the front and back deltas were not equal; their
                // difference becomes the door thickness change.
                var (front, back) = TakePair(Face.YMin, Face.YMax);
                Thick(L.T.aum(), back - front);
                break;
            }

            case BoardRole.SideLeft:
                // The left side's inner face is XMax, so a positive drag moves it inward: XMax +2
                // makes the side 2 thicker.
                Thick(L.T.aug(), Take(Face.XMax));
                break;

            case BoardRole.SideRight:
                // The right side's inner face is XMin, so the sign is flipped: XMin −2 makes the
                // side 2 thicker.
                Thick(L.T.auh(), -Take(Face.XMin));
                break;

            case BoardRole.Top:
                // The top's inner face is its lower face, so ZMin −3 makes the top 3 thicker.
                Thick(L.T.auj(), -Take(Face.ZMin));
                break;

            case BoardRole.Bottom:
            {
                var (lo, hi) = TakePair(Face.ZMin, Face.ZMax);
                // Moving the bottom's lower face raises the kick by the same amount, and hi − lo
                // changes the bottom's thickness.
                if (Math.Abs(lo) > Epsilon)
                    RaiseKick(lo);
                Thick(L.T.aui(), hi - lo);
                break;
            }

            case BoardRole.Back:
            {
                var (front, back) = TakePair(Face.YMin, Face.YMax);
                if (Math.Abs(back) > Epsilon)
                {
                    // Pulling the back toward the rear (positive) lowers BackInset by the same
                    // amount.
                    spec.BackInset -= back;
                    notes.Add($"{L.T.bef()}{Fmt(before.BackInset)}{L.T.bdt()}{Fmt(spec.BackInset)}");
                }
                Thick(L.T.aul(), back - front);
                break;
            }
        }

        // Checked only after the switch, so the first conflicting key fails the board without its
        // leftovers being recorded.
        if (conflict.Length > 0)
        {
            error = conflict;
            return false;
        }

        // Faces that no case took stay in deltas; the nonzero ones become leftovers.
        foreach (var (face, delta) in deltas)
            if (Math.Abs(delta) > Epsilon)
                leftovers.Add((board, face, delta));
        return true;

        // Taking a face removes it from deltas, which keeps it out of leftovers; a face with no
        // entry counts as 0.
        double Take(Face face)
        {
            if (!deltas.TryGetValue(face, out var value))
                return 0;
            deltas.Remove(face);
            return value;
        }

        (double, double) TakePair(Face low, Face high) => (Take(low), Take(high));

        // 同一个板厚键只能改一次；两处要求不一样就报冲突
        void Thick(string key, double delta, string? label = null)
        {
            // Zero changes are ignored, and the first board to set a key wins. A later request
            // that differs by more than 0.0001 records a conflict, while an equal one is accepted
            // without applying it twice.
            if (Math.Abs(delta) <= Epsilon)
                return;
            if (thickness.TryGetValue(key, out var previous))
            {
                if (Math.Abs(previous - delta) > .0001)
                    conflict = $"{ThickKeys.Name(key)}{L.T.bsg()}{Fmt(previous)}{L.T.bsh()}{Fmt(delta)}{L.T.azo()}";
                return;
            }
            thickness[key] = delta;
            // The new value is the unedited thickness plus delta, not the current spec value, so
            // it cannot compound.
            double old = before.T(key);
            spec.SetThickness(key, old + delta);
            notes.Add($"{label ?? ThickKeys.Name(key)}{L.T.ava()}{Fmt(old)}{L.T.bdt()}{Fmt(old + delta)}");
        }

        void RaiseKick(double rise)
        {
            // Each call sets the height from the unedited effective height, so across several
            // boards the last rise replaces the earlier ones instead of adding up.
            spec.KickHeight = before.EffectiveKickHeight + rise;
            notes.Add($"{L.T.bee()}{Fmt(before.EffectiveKickHeight)}{L.T.bdt()}{Fmt(spec.KickHeight.Value)}");
        }

        void MoveAdded(Face low, Face high, string key)
        {
            // lo moves the added board; hi − lo changes its thickness. An added board without its
            // own thickness starts from the shared thickness for key.
            var (lo, hi) = TakePair(low, high);
            if (Math.Abs(lo) > Epsilon)
            {
                extra!.Pos += lo;
                notes.Add($"{board.Name}{L.T.bdx()}{lo.ToString(L.T.avb())}");
            }
            if (Math.Abs(hi - lo) > Epsilon)
            {
                double old = extra!.Thickness ?? spec.T(key);
                extra.Thickness = old + hi - lo;
                notes.Add($"{board.Name}{L.T.bdy()}{Fmt(old)}{L.T.bdt()}{Fmt(extra.Thickness.Value)}");
            }
        }

        void EditGroup()
        {
            // Uprights use the X faces and shelves use the Z faces; any other face of a group
            // board stays in deltas.
            bool upright = board.Role == BoardRole.Upright;
            Face low = upright ? Face.XMin : Face.ZMin;
            Face high = upright ? Face.XMax : Face.ZMax;
            bool hasLow = deltas.ContainsKey(low);
            bool hasHigh = deltas.ContainsKey(high);
            var (lo, hi) = TakePair(low, high);
            var group = spec.Groups.FirstOrDefault(x => x.Id == CabinetIds.UnitOf(board.Id));

            // Equal deltas on both faces mean the board was moved, not resized.
            if (hasLow && hasHigh && Math.Abs(hi - lo) <= Epsilon)
            {
                if (Math.Abs(lo) <= Epsilon)
                    return;
                if (group != null && group.Mode == GroupMode.FromEdge)
                {
                    // For FromEdge groups the offset is counted from one end, so the sign depends
                    // on FromHigh. With FromHigh set, a move of +10 lowers Offset by 10.
                    group.Offset += group.FromHigh ? -lo : lo;
                    notes.Add($"{board.Name}{L.T.bdz()}{(group.FromHigh ? L.T.beb() : L.T.bea())}{L.T.ava()}{Fmt(group.Offset)}");
                    return;
                }
                // Moves that the group cannot express are kept as offsets on both faces.
                leftovers.Add((board, low, lo));
                leftovers.Add((board, high, lo));
                return;
            }

            if (Math.Abs(hi - lo) > Epsilon && group != null)
            {
                double old = group.Thickness ?? spec.T(upright ? L.T.auo() : L.T.auk());
                // The group thickness never goes below 1.
                group.Thickness = Math.Max(1, old + hi - lo);
                notes.Add($"{board.Name}{L.T.bdy()}{Fmt(old)}{L.T.bdt()}{Fmt(group.Thickness.Value)}");
            }
            // The face drags are also recorded as leftovers; after the rebuild, only the part the
            // new group thickness did not reach becomes an offset.
            if (hasLow && Math.Abs(lo) > Epsilon)
                leftovers.Add((board, low, lo));
            if (hasHigh && Math.Abs(hi) > Epsilon)
                leftovers.Add((board, high, hi));
        }
    }

    /// <summary>板下方最近的底板或搁板的上表面高度；下面没有板时为 0。</summary>
    public static double BelowTop(Product p, Board b)
    {
        double cx = (b.Min.X + b.Max.X) / 2;
        // Only Bottom and Shelf boards entirely below b, within Epsilon, that span b's horizontal
        // centre are candidates. Example: shelf tops at 300 and 700 under a board with Min.Z 900
        // give 700.
        return p.Boards.Where(q => q.Id != b.Id &&
                (q.Role is BoardRole.Bottom or BoardRole.Shelf) &&
                q.Max.Z <= b.Min.Z + Epsilon && q.Min.X <= cx && q.Max.X >= cx)
            .Select(q => q.Max.Z).DefaultIfEmpty(0).Max();
    }

    /// <summary>“类型:目标”形式的键（板离下方的高度、板厚、铰链位置）；不是这种键时返回 null。</summary>
    static EditOutcome? SetBoardValue(Product source, string key, double value)
    {
        // A key with no colon, or one that starts with a colon, is not a board key and returns
        // null, so Set goes on with its own keys.
        int colon = key.IndexOf(':');
        if (colon <= 0)
            return null;
        string kind = key.Substring(0, colon);
        string target = key.Substring(colon + 1);

        if (kind == L.T.beg())
        {
            var board = source.FindBoard(target);
            if (board == null)
                return Fail(source, L.T.bek());
            if (value < 0)
                return Fail(source, L.T.bel());
            // Example: top below at 100, requested height 300, Min.Z 350: delta is +50, so both
            // faces are moved up by 50.
            double delta = BelowTop(source, board) + value - board.Min.Z;
            if (Math.Abs(delta) <= Epsilon)
                return new EditOutcome(true, source, L.T.bem());
            var outcome = ProductEditor.Apply(source, new[]
            {
                new EditIntent(board.Id, Face.ZMin, delta),
                new EditIntent(board.Id, Face.ZMax, delta),
            });
            if (!outcome.Ok)
                return outcome;
            // On success, only the message is replaced; the rebuilt product is kept.
            return outcome with { Message = $"{board.Name}{L.T.ben()}{Fmt(value)}" };
        }

        if (kind == L.T.beh())
        {
            var board = source.FindBoard(target);
            if (board == null)
                return Fail(source, L.T.bek());
            // Non-finite values and values of zero or less are rejected before any change is made.
            if (!double.IsFinite(value) || value <= 0)
                return Fail(source, L.T.beo());

            // Roles with a shared thickness key go through Set; shelves only when their id carries
            // the L.T.ave() prefix.
            string? thickKey = board.Role switch
            {
                BoardRole.SideLeft => L.T.aug(),
                BoardRole.SideRight => L.T.auh(),
                BoardRole.Top => L.T.auj(),
                BoardRole.Bottom => L.T.aui(),
                BoardRole.Back => L.T.aul(),
                BoardRole.Kick => L.T.aun(),
                BoardRole.Door => L.T.aum(),
                BoardRole.Shelf when board.Id.StartsWith(L.T.ave(), StringComparison.Ordinal) => L.T.auk(),
                _ => null,
            };
            if (thickKey != null)
                return Set(source, thickKey, value);

            // Group boards and added boards keep their own thickness in spec and are changed
            // directly.
            if (board.Id.StartsWith(L.T.avj(), StringComparison.Ordinal))
            {
                var spec = source.Cabinet.Clone();
                var group = spec.Groups.FirstOrDefault(x => x.Id == CabinetIds.UnitOf(board.Id));
                if (group == null)
                    return Fail(source, L.T.bep());
                group.Thickness = value;
                return Apply(source, spec, $"{board.Name}{L.T.beq()}{Fmt(value)}");
            }

            if (board.Id.StartsWith(L.T.avi(), StringComparison.Ordinal))
            {
                var spec = source.Cabinet.Clone();
                var extra = spec.Added.FirstOrDefault(x => x.Id == board.Id);
                if (extra == null)
                    return Fail(source, L.T.bdw());
                extra.Thickness = value;
                return Apply(source, spec, $"{board.Name}{L.T.beq()}{Fmt(value)}");
            }

            // 其他板：最薄的方向就是厚度，拉不靠外框的那一面
            var axis = Enum.GetValues<Axis>().OrderBy(a => board.Size(a)).First();
            double delta = value - board.Size(axis);
            if (Math.Abs(delta) <= Epsilon)
                return new EditOutcome(true, source, L.T.bem());
            // If the high face lies on the cabinet frame, the low face is pulled instead, so the
            // frame does not move. The sign is negated for a low face so the board grows: delta 2
            // becomes YMin −2.
            var face = IsCabinetPiece(source.Cabinet, board, FaceInfo.Of(axis, true), out _)
                ? FaceInfo.Of(axis, false)
                : FaceInfo.Of(axis, true);
            var outcome = ProductEditor.Apply(source, new[]
            {
                new EditIntent(board.Id, face, FaceInfo.IsMax(face) ? delta : -delta),
            });
            if (!outcome.Ok)
                return outcome;
            return outcome with { Message = $"{board.Name}{L.T.beq()}{Fmt(value)}" };
        }

        if (kind == L.T.bei() || kind == L.T.bej())
        {
            // A hinge group must exist with a cup on a board the product has, and its name must
            // start with the L.T.ayx() prefix.
            var cup = source.Holes.FirstOrDefault(h => h.Group == target && h.Kind == HoleKind.HingeCup);
            var door = cup == null ? null : source.FindBoard(cup.BoardId);
            if (cup == null || door == null || !target.StartsWith(L.T.ayx(), StringComparison.Ordinal))
                return Fail(source, L.T.ber());
            if (value < 0)
                return Fail(source, L.T.bes());
            var spec = source.Cabinet.Clone();
            bool fromBottom = kind == L.T.bei();
            // The value is measured from the door edge. Example: door Min.Z 100 and value 80 store
            // 180 from the bottom; from the top, Max.Z 900 minus 80 stores 820.
            spec.HingeZ[target.Substring(L.T.ayx().Length)] = fromBottom ? door.Min.Z + value : door.Max.Z - value;
            return Apply(source, spec,
                $"{L.T.bet()}{(fromBottom ? L.T.bev() : L.T.beu())}{L.T.bew()}{Fmt(value)}{L.T.bex()}");
        }

        // null tells Set that the key is not one of the board keys handled here.
        return null;
    }

    /// <summary>去掉选中的孔位（按孔组）。</summary>
    public static EditOutcome RemoveHoles(Product source, IReadOnlyCollection<string> holeIds)
    {
        if (source.Cabinet == null)
            return Fail(source, L.T.bdf());
        var spec = source.Cabinet.Clone();
        List<string> kinds = [];
        foreach (string id in holeIds)
        {
            // An id may name a single hole or a whole hole group; either way the whole group is
            // removed.
            var hole = source.Holes.FirstOrDefault(h => h.Id == id || h.Group == id);
            // Add returns false for a group that is already removed, so repeated ids or earlier
            // removals are not counted again.
            if (hole != null && spec.RemovedHoleGroups.Add(hole.Group))
                kinds.Add(Hole.KindName(hole.Kind));
        }
        // If nothing new was removed, the call fails instead of rebuilding an unchanged product.
        if (kinds.Count == 0)
            return Fail(source, L.T.bey());
        return Apply(source, spec,
            $"{L.T.bez()}{string.Join(L.T.bfa(), kinds.Distinct())}{L.T.bfb()}{kinds.Count}{L.T.bfc()}");
    }

    /// <summary>按键改一个柜体参数。</summary>
    public static EditOutcome Set(Product source, string key, double value)
    {
        if (source.Cabinet == null)
            return Fail(source, L.T.bdf());
        // Board-related keys of the form "kind:target" are handled first; only when that returns
        // null are the keys below tried.
        if (SetBoardValue(source, key, value) is { } handled)
            return handled;

        var spec = source.Cabinet.Clone();
        if (key == L.T.bfd())
            spec.Width = value;
        else if (key == L.T.bfe())
            spec.Depth = value;
        else if (key == L.T.bff())
            spec.Height = value;
        else if (key == L.T.bfi())
            spec.Thickness = value;
        else if (key == L.T.bfk())
        {
            if (!double.IsFinite(value) || value < 0)
                return Fail(source, L.T.bft());
            // The value is rounded, so 2.6 gives 3 shelves. Stored shelf heights that are not
            // integer-keyed, or whose index is now out of range, are dropped.
            spec.ShelfCount = (int)Math.Round(value);
            foreach (string stale in spec.ShelfZ.Keys.Where(k => !int.TryParse(k, out var n) || n >= spec.ShelfCount).ToList())
                spec.ShelfZ.Remove(stale);
        }
        else if (key == L.T.bfn())
        {
            if (!double.IsFinite(value) || value < 0)
                return Fail(source, L.T.bfu());
            // Changing the door count drops the manual split and every manual hinge position.
            spec.DoorCount = (int)Math.Round(value);
            spec.DoorSplit = null;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfo())
            spec.DoorSplit = value;
        else if (key == L.T.bfg())
        {
            spec.KickHeight = value;
            if (value > Epsilon)
                spec.BottomFiller = null;
        }
        else if (key == L.T.bfh())
            spec.KickSetback = value;
        else if (key == L.T.bfq())
        {
            // Changing a hinge rule parameter drops the positions set by hand through HingeZ.
            spec.Hinge.BottomDistance = value;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfj())
        {
            spec.Hinge.TopDistance = value;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfs())
        {
            spec.Hinge.Spacing = value;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfr())
        {
            spec.Hinge.MinGapToTop = value;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfl())
            spec.Hinge.ShelfClearance = value;
        else if (key == L.T.bfp())
        {
            // Only exactly 0 or 1 is accepted before the value is cast to the enum.
            if (value != 0 && value != 1)
                return Fail(source, L.T.bfv());
            spec.Hinge.Layout = (HingeLayoutMode)(int)value;
            spec.HingeZ.Clear();
        }
        else if (key == L.T.bfm())
        {
            if (value != 0 && value != 1 && value != 2)
                return Fail(source, L.T.bfw());
            spec.Hinge.Avoid = (HingeAvoid)(int)value;
        }
        else if (ThickKeys.All.Contains(key))
            spec.SetThickness(key, value);
        else if (key.StartsWith(L.T.ave(), StringComparison.Ordinal) &&
                 int.TryParse(key.Substring(6), out var index) && index >= 0 && index < spec.ShelfCount)
        {
            // The shelf index is parsed from the key after its first six characters.
            var shelf = source.FindBoard(CabinetIds.Shelf(index));
            // The height is taken relative to the top of the board below. If the shelf is not in
            // the product, the kick height plus bottom thickness is used instead.
            double floor = shelf == null ? spec.EffectiveKickHeight + spec.T(L.T.aui()) : BelowTop(source, shelf);
            if (value < 0)
                return Fail(source, L.T.bel());
            // Example: a floor of 318 and a value of 400 store 718 as the absolute shelf height.
            spec.ShelfZ[index.ToString()] = floor + value;
        }
        else if (key.StartsWith(L.T.bfx(), StringComparison.Ordinal))
            spec.HingeZ[key.Substring(6)] = value;
        else
            return Fail(source, L.T.bfy() + key);

        return Apply(source, spec, $"{key}{L.T.bfz()}{Fmt(value)}");
    }

    /// <summary>整个换成新的柜体参数；超出层板数的搁板高度丢掉。</summary>
    public static EditOutcome Replace(Product source, CabinetSpec spec)
    {
        if (source.Cabinet == null)
            return Fail(source, L.T.bdf());
        // The incoming spec is cloned, so trimming its shelf heights and rebuilding do not change
        // the caller's object.
        var copy = spec.Clone();
        foreach (string key in copy.ShelfZ.Keys.Where(k => !int.TryParse(k, out var n) || n >= copy.ShelfCount).ToList())
            copy.ShelfZ.Remove(key);
        return Apply(source, copy, L.T.bga());
    }

    /// <summary>在给定中心位置加一块搁板或立板。</summary>
    public static EditOutcome AddCentered(Product source, AddedKind kind, double center, double refPos)
    {
        if (source.Cabinet is not { } template)
            return Fail(source, L.T.bdf());
        template = template.Clone();
        // n numbers the new board's name by counting the added boards of the same kind already
        // present, plus one.
        int n = template.Added.Count(x => x.Kind == kind) + 1;
        double thickness = kind == AddedKind.Shelf ? template.T(L.T.auk()) : template.T(L.T.auo());
        // The id is a prefix plus the first 8 characters of a new GUID.
        template.Added.Add(new AddedBoard
        {
            Id = L.T.avi() + Guid.NewGuid().ToString(L.T.bgb()).Substring(0, 8),
            Kind = kind,
            Name = kind == AddedKind.Shelf ? L.T.bgc() + n : L.T.azq() + n,
            Pos = center - thickness / 2,
            Ref = refPos,
        });
        return Apply(source, template, L.T.bgd() + template.Added[^1].Name + L.T.bge());
    }

    /// <summary>删除选中的板、灯带、挂衣杆、孔组和连接件。</summary>
    public static EditOutcome RemoveBoards(Product source, IReadOnlyCollection<string> ids)
    {
        if (source.Cabinet is not { } template)
            return Fail(source, L.T.bdf());
        template = template.Clone();
        List<string> names = [];
        // Ids are deduplicated; each category name is added to the message only once.
        foreach (string id in ids.Distinct())
        {
            if (id.StartsWith(L.T.bba(), StringComparison.Ordinal) || id.StartsWith(L.T.bbc(), StringComparison.Ordinal))
            {
                // The prefix that matched is cut by its own length.
                string lid = id.Substring((id.StartsWith(L.T.bba(), StringComparison.Ordinal) ? L.T.bba() : L.T.bbc()).Length);
                if (template.Lights.RemoveAll(x => x.Id == lid) > 0 && !names.Contains(L.T.ban()))
                    names.Add(L.T.ban());
                if (template.Rods.RemoveAll(x => x.Id == lid) > 0 && !names.Contains(L.T.bbd()))
                    names.Add(L.T.bbd());
            }
            else if (id.StartsWith(L.T.bgf(), StringComparison.Ordinal))
            {
                var hole = source.Holes.FirstOrDefault(h => h.Id == id.Substring(L.T.bgf().Length));
                if (hole != null && template.RemovedHoleGroups.Add(hole.Group) && !names.Contains(L.T.bgg()))
                    names.Add(L.T.bgg());
            }
            else if (id.StartsWith(L.T.bbt(), StringComparison.Ordinal))
            {
                var lowId = id.Substring(L.T.bbt().Length);
                int dot = lowId.LastIndexOf('.');
                // Only a dot after the first character cuts off the last dotted segment, leaving
                // the lower board's id.
                if (dot > 0)
                    lowId = lowId.Substring(0, dot);
                if (template.MlsJoints.RemoveAll(x => x.LowerId == lowId) > 0 && !names.Contains(L.T.bgh()))
                    names.Add(L.T.bgh());
            }
            else
            {
                Board? board = source.FindBoard(id);
                // Ids matching no board are skipped silently; the call only fails when nothing at
                // all was removed.
                if (board == null) continue;
                names.Add(board.Name);
                if (CabinetIds.IsAdded(id))
                {
                    // An added board is deleted together with any tweak it had.
                    template.Added.RemoveAll(x => x.Id == id);
                    template.Tweaks.Remove(id);
                }
                else if (id.StartsWith(L.T.avk(), StringComparison.Ordinal))
                {
                    // 抽屉板删的是整个抽屉单元
                    string unit = CabinetIds.UnitOf(id);
                    // Drawer boards remove their whole unit, and the message shows the unit name
                    // instead of the board name.
                    if (template.Drawers.RemoveAll(x => x.Id == unit) > 0) names[^1] = L.T.bac();
                }
                else if (id.StartsWith(L.T.avl(), StringComparison.Ordinal))
                {
                    // 格子门的板都删光了才去掉这扇格子门
                    if (!template.Tweaks.TryGetValue(id, out var tw))
                        template.Tweaks[id] = tw = new BoardTweak { Name = board.Name };
                    tw.Removed = true;
                    string unit = CabinetIds.UnitOf(id);
                    // Only the source boards sharing this unit's prefix are checked. Boards marked
                    // in earlier calls still count, because the check reads their tweaks in
                    // template.
                    var family = source.Boards.Where(x => x.Id.StartsWith(L.T.avl() + unit + L.T.avh(), StringComparison.Ordinal)).ToList();
                    // Once every board of the unit is marked removed, the cell door entry goes
                    // away and the per-board tweaks are cleared.
                    if (family.Count > 0 && family.All(x => template.Tweaks.TryGetValue(x.Id, out var t) && t.Removed))
                    {
                        template.CellDoors.RemoveAll(x => x.Id == unit);
                        foreach (var member in family) template.Tweaks.Remove(member.Id);
                    }
                }
                else
                {
                    if (!template.Tweaks.TryGetValue(id, out var tw))
                        template.Tweaks[id] = tw = new BoardTweak { Name = board.Name };
                    // Any other board is only marked Removed in its tweak, so RestoreBoard or
                    // RestoreFollow can bring it back.
                    tw.Removed = true;
                }
            }
        }
        if (names.Count == 0) return Fail(source, L.T.bgi());
        return Apply(source, template, L.T.bgj() + string.Join(L.T.bfa(), names) + L.T.bgk());
    }

    /// <summary>把一块板恢复成按规则生成的样子；板已被删掉时把它找回来。</summary>
    public static EditOutcome RestoreBoard(Product source, string boardId)
    {
        if (source.Cabinet is not { } template)
            return Fail(source, L.T.bdf());
        Board? board = source.FindBoard(boardId);
        // A board missing from the product can only come back if its tweak is marked Removed.
        if (board == null)
        {
            var dropped = template.Clone();
            if (!dropped.Tweaks.TryGetValue(boardId, out var deleted) || !deleted.Removed)
                return Fail(source, L.T.bek());
            deleted.Removed = false;
            // A tweak left with nothing else in it is deleted rather than kept as an empty entry.
            if (deleted.IsEmpty) dropped.Tweaks.Remove(boardId);
            var outcome = Apply(source, dropped, L.T.auy());
            if (!outcome.Ok) return outcome;
            Board? restored = outcome.Result.FindBoard(boardId);
            // The rebuilt product is searched so the message can use the restored board's name,
            // falling back to the id.
            return outcome with { Message = L.T.bgl() + (restored?.Name ?? boardId) };
        }

        var spec = template.Clone();
        // Dropping the tweak clears this board's face offsets and its removal mark.
        spec.Tweaks.Remove(boardId);

        switch (board.Role)
        {
            // Restoring one board also clears settings shared by its whole role. For example,
            // restoring a door clears DoorSplit and the door thickness override for every door.
            case BoardRole.Shelf or BoardRole.Upright when CabinetIds.IsAdded(boardId):
            {
                var extra = spec.Added.FirstOrDefault(x => x.Id == boardId);
                if (extra != null)
                    extra.Thickness = null;
                break;
            }
            case BoardRole.Shelf:
                if (board.Id.StartsWith(L.T.ave(), StringComparison.Ordinal))
                {
                    spec.ShelfZ.Remove(board.Index.ToString());
                    spec.ThicknessOverride.Remove(L.T.auk());
                }
                else if (board.Id.StartsWith(L.T.avj(), StringComparison.Ordinal))
                {
                    var group = spec.Groups.FirstOrDefault(x => x.Id == CabinetIds.UnitOf(board.Id));
                    if (group != null)
                        group.Thickness = null;
                }
                break;
            case BoardRole.Kick:
                spec.KickHeight = null;
                spec.KickSetback = null;
                spec.RearKickInset = 0;
                spec.ThicknessOverride.Remove(L.T.aun());
                break;
            case BoardRole.Door:
                spec.DoorSplit = null;
                spec.ThicknessOverride.Remove(L.T.aum());
                break;
            case BoardRole.SideLeft:
                spec.ThicknessOverride.Remove(L.T.aug());
                break;
            case BoardRole.SideRight:
                spec.ThicknessOverride.Remove(L.T.auh());
                break;
            case BoardRole.Top:
                spec.ThicknessOverride.Remove(L.T.auj());
                break;
            case BoardRole.Bottom:
                spec.ThicknessOverride.Remove(L.T.aui());
                break;
            case BoardRole.Back:
                spec.ThicknessOverride.Remove(L.T.aul());
                break;
        }

        return Apply(source, spec, board.Name + L.T.bgm());
    }

    /// <summary>把一个改过的参数恢复成跟随规则；也能一次恢复全部或找回全部删掉的板。</summary>
    public static EditOutcome RestoreFollow(Product source, string key)
    {
        if (source.Cabinet == null)
            return Fail(source, L.T.bdf());
        var spec = source.Cabinet.Clone();
        bool all = key == L.T.bgn();

        // This key brings back every board marked removed and every removed hole group, and fails
        // when there was nothing to bring back.
        if (key == L.T.bgo())
        {
            int restored = 0;
            foreach (var (id, tweak) in spec.Tweaks.ToList())
            {
                if (!tweak.Removed) continue;
                tweak.Removed = false;
                restored++;
                // Tweaks that held only the removal mark are deleted.
                if (tweak.IsEmpty)
                    spec.Tweaks.Remove(id);
            }
            int holes = spec.RemovedHoleGroups.Count;
            spec.RemovedHoleGroups.Clear();
            if (restored == 0 && holes == 0)
                return Fail(source, L.T.bgp());
            string boards = $"{L.T.bgq()}{restored}{L.T.bgr()}";
            string holePart = holes <= 0 ? L.T.auy() : $"{L.T.bfa()}{holes}{L.T.bgs()}";
            return Apply(source, spec, boards + holePart);
        }

        // The "all" key resets each of these four overrides as well as everything in the block
        // below.
        if (all || key == L.T.bfg()) spec.KickHeight = null;
        if (all || key == L.T.bfh()) spec.KickSetback = null;
        if (all || key == L.T.bfn()) spec.DoorCount = null;
        if (all || key == L.T.bfo()) spec.DoorSplit = null;

        if (all)
        {
            spec.ShelfZ.Clear();
            spec.HingeZ.Clear();
            spec.Tweaks.Clear();
            spec.ThicknessOverride.Clear();
            // Added boards are kept; only their own thickness goes back to the shared value.
            foreach (var extra in spec.Added)
                extra.Thickness = null;
        }
        else if (ThickKeys.All.Contains(key))
            spec.ThicknessOverride.Remove(key);
        else if (key.StartsWith(L.T.bgt(), StringComparison.Ordinal))
            spec.Tweaks.Remove(key.Substring(6));
        else if (key.StartsWith(L.T.bgu(), StringComparison.Ordinal))
        {
            // Removing a group, drawer unit, light, joint, rod or cell door returns at once with a
            // message of its own. The id is taken after a fixed number of characters for each
            // prefix.
            spec.Groups.RemoveAll(x => x.Id == key.Substring(6));
            return Apply(source, spec, L.T.bgv());
        }
        else if (key.StartsWith(L.T.bgw(), StringComparison.Ordinal))
        {
            spec.Drawers.RemoveAll(x => x.Id == key.Substring(7));
            return Apply(source, spec, L.T.bgx());
        }
        else if (key.StartsWith(L.T.bgy(), StringComparison.Ordinal))
        {
            spec.Lights.RemoveAll(x => x.Id == key.Substring(6));
            return Apply(source, spec, L.T.bgz());
        }
        else if (key.StartsWith(L.T.bha(), StringComparison.Ordinal))
        {
            spec.MlsJoints.RemoveAll(x => x.LowerId == key.Substring(4));
            return Apply(source, spec, L.T.bhb());
        }
        else if (key.StartsWith(L.T.bhc(), StringComparison.Ordinal))
        {
            spec.Rods.RemoveAll(x => x.Id == key.Substring(4));
            return Apply(source, spec, L.T.bhd());
        }
        else if (key.StartsWith(L.T.bhe(), StringComparison.Ordinal))
        {
            spec.CellDoors.RemoveAll(x => x.Id == key.Substring(9));
            return Apply(source, spec, L.T.bhf());
        }
        else if (key.StartsWith(L.T.ave(), StringComparison.Ordinal))
            spec.ShelfZ.Remove(key.Substring(6));
        else if (key.StartsWith(L.T.bfx(), StringComparison.Ordinal))
            spec.HingeZ.Remove(key.Substring(6));

        // Keys that match none of the branches above still rebuild, with an unchanged spec.
        return Apply(source, spec, all ? L.T.bhh() : key + L.T.bhg());
    }

    /// <summary>列出柜体可编辑的参数和它们当前的值与状态。</summary>
    public static IReadOnlyList<ParamInfo> Describe(Product p)
    {
        List<ParamInfo> list = [];
        var spec = p.Cabinet;
        if (spec == null)
            return list;

        // Width, depth, height and the limits are always listed as Fixed.
        list.Add(new ParamInfo(L.T.bfd(), L.T.bhi(), Fmt(spec.Width), ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bfe(), L.T.bhj(), Fmt(spec.Depth), ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bff(), L.T.bhk(), Fmt(spec.Height), ParamState.Fixed));
        var limits = spec.Limits;
        list.Add(new ParamInfo(L.T.bhl(), L.T.bhm(),
            $"{L.T.bhn()}{Fmt(limits.MinWidth)}{L.T.awq()}{Fmt(limits.MaxWidth)}" +
            $"{L.T.bho()}{Fmt(limits.MinDepth)}{L.T.awq()}{Fmt(limits.MaxDepth)}" +
            $"{L.T.bhp()}{Fmt(limits.MinHeight)}{L.T.awq()}{Fmt(limits.MaxHeight)}",
            ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bfi(), L.T.bhq(), Fmt(spec.Thickness), ParamState.Fixed));

        // Per-role thicknesses are listed only when overridden; door thickness is also listed as
        // Follow when it is not.
        foreach (string key in ThickKeys.All)
            if (spec.ThicknessOverride.ContainsKey(key))
                list.Add(new ParamInfo(key, ThickKeys.Name(key), Fmt(spec.T(key)), ParamState.Override));
        if (!spec.ThicknessOverride.ContainsKey(L.T.aum()))
            list.Add(new ParamInfo(L.T.aum(), L.T.auv(), Fmt(spec.T(L.T.aum())), ParamState.Follow));

        // Kick parameters appear only when the cabinet has a default kick or an explicit height.
        if (spec.KickHeightDefault > 0 || spec.KickHeight.HasValue)
        {
            list.Add(new ParamInfo(L.T.bfg(), L.T.bhr(), Fmt(spec.EffectiveKickHeight),
                spec.KickHeight.HasValue ? ParamState.Override : ParamState.Follow));
            list.Add(new ParamInfo(L.T.bfh(), L.T.bhs(), Fmt(spec.EffectiveKickSetback),
                spec.KickSetback.HasValue ? ParamState.Override : ParamState.Follow));
        }

        list.Add(new ParamInfo(L.T.bfn(), L.T.bht(), spec.EffectiveDoorCount.ToString(),
            spec.DoorCount.HasValue ? ParamState.Override : ParamState.Follow));
        // The split row is shown only for exactly two doors.
        if (spec.EffectiveDoorCount == 2)
            list.Add(new ParamInfo(L.T.bfo(), L.T.bhu(), Fmt(CabinetBuilder.RuleSplit(spec)),
                spec.DoorSplit.HasValue ? ParamState.Override : ParamState.Follow));
        list.Add(new ParamInfo(L.T.bfk(), L.T.bhv(), spec.ShelfCount.ToString(), ParamState.Fixed));

        foreach (var shelf in p.Boards.Where(b => b.Role == BoardRole.Shelf).OrderBy(b => b.Min.X).ThenBy(b => b.Min.Z))
        {
            bool ruled = shelf.Id.StartsWith(L.T.ave(), StringComparison.Ordinal);
            // Rule shelves use their index key; other shelves get a prefixed id and are always
            // reported as Override.
            string key = ruled ? CabinetIds.Shelf(shelf.Index) : L.T.bhw() + shelf.Id;
            var state = !ruled || spec.ShelfZ.ContainsKey(shelf.Index.ToString()) ? ParamState.Override : ParamState.Follow;
            // The value shown is the height above the top of the board below, which is the same
            // measure Set expects for shelf keys.
            list.Add(new ParamInfo(key, shelf.Name + L.T.bhx(), Fmt(shelf.Min.Z - BelowTop(p, shelf)), state));
        }

        foreach (var extra in spec.Added)
            list.Add(new ParamInfo(L.T.bhy() + extra.Id, extra.Name,
                extra.Kind == AddedKind.Shelf ? L.T.bia() + Fmt(extra.Pos) : L.T.bhz() + Fmt(extra.Pos),
                ParamState.Override));

        foreach (var (id, tweak) in spec.Tweaks)
            if (!tweak.IsEmpty)
                list.Add(new ParamInfo(L.T.bgt() + id, string.IsNullOrEmpty(tweak.Name) ? id : tweak.Name,
                    tweak.Describe(), ParamState.Override));

        // Each category numbers its entries from 1 again.
        int n = 0;
        foreach (var group in spec.Groups)
            list.Add(new ParamInfo(L.T.bgu() + group.Id,
                $"{L.T.azr()}{(group.Kind == default ? L.T.awk() : L.T.azq())}{++n}",
                group.Describe(), ParamState.Override));

        n = 0;
        foreach (var unit in spec.Drawers)
        {
            string height = unit.AutoHeight ? L.T.bic() : L.T.bia() + Fmt(unit.FaceHeight);
            list.Add(new ParamInfo(L.T.bgw() + unit.Id, L.T.bac() + ++n,
                $"{unit.Count}{L.T.bib()}{height}{L.T.avc()}{(unit.Mount == DrawerMount.Top ? L.T.bie() : L.T.bid())}",
                ParamState.Override));
        }

        n = 0;
        foreach (var light in spec.Lights)
            list.Add(new ParamInfo(L.T.bgy() + light.Id, L.T.ban() + ++n,
                $"{L.T.bif()}{Fitting.EdgeName(light.Edge)}{L.T.big()}{(light.FromRear ? L.T.baw() : L.T.bav())}{L.T.ava()}{Fmt(light.Distance)}{L.T.bih()}{Fmt(light.Width)}{L.T.bdr()}{Fmt(light.Depth)}",
                ParamState.Override));

        n = 0;
        foreach (var joint in spec.MlsJoints)
            list.Add(new ParamInfo(L.T.bha() + joint.LowerId, L.T.bgh() + ++n,
                $"{L.T.bii()}{joint.Style}{L.T.avc()}{p.FindBoard(joint.LowerId)?.Name ?? joint.LowerId}{L.T.bij()}{p.FindBoard(joint.UpperId)?.Name ?? joint.UpperId}",
                ParamState.Override));

        n = 0;
        foreach (var rod in spec.Rods)
            list.Add(new ParamInfo(L.T.bhc() + rod.Id, L.T.bbd() + ++n, L.T.bik() + Fmt(rod.Indent), ParamState.Override));

        n = 0;
        foreach (var door in spec.CellDoors)
            list.Add(new ParamInfo(L.T.bhe() + door.Id, L.T.bah() + ++n, $"{door.Count}{L.T.bil()}", ParamState.Override));

        var hinge = spec.Hinge;
        list.Add(new ParamInfo(L.T.bfp(), L.T.bim(), HingeSpec.LayoutName(hinge.Layout), ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bfq(), L.T.bin(), Fmt(hinge.BottomDistance), ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bfj(), L.T.bio(), Fmt(hinge.TopDistance), ParamState.Fixed));
        // Spacing and gap-to-top rows are listed only for the default hinge layout.
        if (hinge.Layout == default)
        {
            list.Add(new ParamInfo(L.T.bfs(), L.T.bip(), Fmt(hinge.Spacing), ParamState.Fixed));
            list.Add(new ParamInfo(L.T.bfr(), L.T.biq(), Fmt(hinge.MinGapToTop), ParamState.Fixed));
        }
        list.Add(new ParamInfo(L.T.bfl(), L.T.bir(), Fmt(hinge.ShelfClearance), ParamState.Fixed));
        list.Add(new ParamInfo(L.T.bfm(), L.T.bis(), HingeSpec.AvoidName(hinge.Avoid), ParamState.Fixed));

        foreach (var cup in p.Holes.Where(h => h.Kind == HoleKind.HingeCup).OrderBy(h => h.Group))
        {
            string group = cup.Group.Substring(6);
            var door = p.FindBoard(cup.BoardId);
            int dot = group.IndexOf('.');
            // The part after the first six characters of the group names the row. Text after a dot
            // is a zero-based index shown one-based, so "3.1" gives 2; a missing dot or an
            // unparsable index uses the string from L.T.bit().
            string number = dot < 0 || !int.TryParse(group.Substring(dot + 1), out var k)
                ? L.T.bit()
                : (k + 1).ToString();
            list.Add(new ParamInfo(L.T.ayx() + group, door?.Name + L.T.biu() + number, Fmt(cup.Center.Z), cup.State));
        }

        return list;
    }

    static EditOutcome Apply(Product source, CabinetSpec spec, string message)
    {
        // Shared ending for the parameter-level edits: clone the product, attach the spec,
        // rebuild, and raise Revision only when the rebuild succeeds.
        Product product = source.Clone();
        product.Cabinet = spec;
        if (!CabinetProducts.TryRebuild(product, out var failure))
            return Fail(source, failure);
        product.Revision++;
        return new EditOutcome(true, product, message);
    }

    /// <summary>抽屉单元：上下拉改面板高度或整体上下移，前面拉改内缩，后面拉改抽屉深度。</summary>
    static bool ApplyDrawerEdit(Product source, CabinetSpec spec, string unitId, IReadOnlyList<EditIntent> intents,
        List<string> notes, out string error)
    {
        error = L.T.auy();
        // The unit is looked up in the spec clone, so the changes below land in the new spec.
        var unit = spec.Drawers.FirstOrDefault(x => x.Id == unitId);
        if (unit == null)
        {
            error = L.T.biv();
            return false;
        }

        string prefix = L.T.avk() + unitId + L.T.avh();
        // Drawer-face boards take priority when a drag spans both faces and other parts of the
        // unit.
        bool IsFace(EditIntent x) => source.FindBoard(x.BoardId)?.Role == BoardRole.DrawerFace;

        var lows = intents.Where(x => x.Face == Face.ZMin).Select(x => x.Delta).ToList();
        var highs = intents.Where(x => x.Face == Face.ZMax).Select(x => x.Delta).ToList();
        var faces = source.Boards.Where(b => b.Id.StartsWith(prefix, StringComparison.Ordinal) && b.Role == BoardRole.DrawerFace).ToList();
        // The current face height comes from the first face board's Z size, falling back to the
        // stored FaceHeight when the unit has no face boards.
        double faceHeight = faces.Count > 0 ? faces[0].Size(Axis.Z) : unit.FaceHeight;

        if (lows.Count > 0 || highs.Count > 0)
        {
            double? low = null;
            double? high = null;
            if (lows.Count > 0)
            {
                var onFaces = intents.Where(x => x.Face == Face.ZMin && IsFace(x)).Select(x => x.Delta).ToList();
                var pick = onFaces.Count > 0 ? onFaces : lows;
                low = pick[0];
                // All chosen deltas on a side must agree; otherwise the edit fails.
                if (pick.Any(x => !Tolerance.Same(x, low.Value)))
                {
                    error = L.T.biw();
                    return false;
                }
            }
            if (highs.Count > 0)
            {
                var onFaces = intents.Where(x => x.Face == Face.ZMax && IsFace(x)).Select(x => x.Delta).ToList();
                var pick = onFaces.Count > 0 ? onFaces : highs;
                high = pick[0];
                if (pick.Any(x => !Tolerance.Same(x, high.Value)))
                {
                    error = L.T.biw();
                    return false;
                }
            }

            // Equal bottom and top deltas move the unit. AutoHeight is turned off and the current
            // height is frozen first, so the move does not change the face size.
            if (low.HasValue && high.HasValue && Tolerance.Same(low.Value, high.Value))
            {
                double move = low.Value;
                if (Math.Abs(move) > Epsilon)
                {
                    if (unit.AutoHeight)
                    {
                        unit.AutoHeight = false;
                        unit.FaceHeight = faceHeight;
                    }
                    unit.OffsetZ += move;
                    notes.Add(L.T.bix() + move.ToString(L.T.avb()));
                }
            }
            else
            {
                // A side that was not dragged counts as 0.
                double lo = low.GetValueOrDefault();
                double hi = high.GetValueOrDefault();
                double grow = hi - lo;
                if (Math.Abs(grow) > Epsilon)
                {
                    unit.AutoHeight = false;
                    // The growth is shared by all faces. Example: height 150, grow 60 and 3
                    // drawers give 170 each; Math.Max keeps a count of 0 from dividing by zero.
                    double height = faceHeight + grow / Math.Max(1, unit.Count);
                    // A resulting face height below 30 fails the edit.
                    if (height < 30)
                    {
                        error = L.T.biy() + height.ToString(L.T.avn()) + L.T.avo();
                        return false;
                    }
                    unit.FaceHeight = height;
                    // A bottom-mounted unit follows its lower edge and a top-mounted unit follows
                    // its upper edge, so the dragged edge stays where it was put.
                    if (unit.Mount == DrawerMount.Bottom && Math.Abs(lo) > Epsilon)
                        unit.OffsetZ += lo;
                    else if (unit.Mount == DrawerMount.Top && Math.Abs(hi) > Epsilon)
                        unit.OffsetZ += hi;
                    notes.Add(L.T.biz() + Fmt(height));
                }
            }
        }

        var fronts = intents.Where(x => x.Face == Face.YMin).ToList();
        var backs = intents.Where(x => x.Face == Face.YMax).ToList();

        // Only a front drag on a face board changes the recess, and the recess cannot go below 0.
        var front = fronts.FirstOrDefault(IsFace);
        if (front is not null && Math.Abs(front.Delta) > Epsilon)
        {
            unit.FrontRecess = Math.Max(0, unit.FrontRecess + front.Delta);
            notes.Add(L.T.bja() + Fmt(unit.FrontRecess));
        }

        var back = backs.FirstOrDefault(x => source.FindBoard(x.BoardId)?.Role is
            BoardRole.DrawerSide or BoardRole.DrawerBack or BoardRole.DrawerBottom);
        if (back is not null && Math.Abs(back.Delta) > Epsilon)
        {
            var side = source.Boards.FirstOrDefault(b => b.Id.StartsWith(prefix, StringComparison.Ordinal) && b.Role == BoardRole.DrawerSide);
            // The depth starts from the first side board's Y size, falling back to BoxDepth.
            double depth = side != null ? side.Size(Axis.Y) : unit.BoxDepth;
            unit.AutoDepth = false;
            // The box depth is held at 150 or more; 400 with a back drag of −300 gives 150.
            unit.BoxDepth = Math.Max(150, depth + back.Delta);
            notes.Add(L.T.bjb() + Fmt(unit.BoxDepth));
        }

        return true;
    }

    /// <summary>这一面是否就是柜体外框的那一面（侧板、顶底、背板、封板等贴着外形的面）。</summary>
    static bool IsCabinetPiece(CabinetSpec spec, Board board, Face face, out bool max)
    {
        // max is set before any return, so callers get it even when the answer is false.
        max = FaceInfo.IsMax(face);
        // Doors, added boards and boards with the L.T.avk() prefix are never part of the frame.
        if (board.Role == BoardRole.Door || CabinetIds.IsAdded(board.Id) ||
            board.Id.StartsWith(L.T.avk(), StringComparison.Ordinal))
            return false;

        Axis axis = FaceInfo.AxisOf(face);
        double at = board.FaceCoord(face);
        // A face lies on the frame when its coordinate is within Epsilon of the frame edge, minus
        // the allowance on that side.
        var (left, right, top, bottom) = CabinetBuilder.Allowances(spec);

        if (axis == Axis.X)
        {
            if (!max)
            {
                if (board.Role == BoardRole.SideLeft && Math.Abs(at - left) <= Epsilon)
                    return true;
                if (board.Role == BoardRole.EndPanel &&
                    (board.Id == L.T.bcd() || board.Id.StartsWith(L.T.bjc(), StringComparison.Ordinal)))
                {
                    // The end panel with the exact id sits at 0; any other panel with that prefix
                    // sits at the filler's wall gap, or 0 when there is no filler.
                    double gap = board.Id == L.T.bcd() ? 0 : spec.LeftFiller?.WallGap ?? 0;
                    return Math.Abs(at - gap) <= Epsilon;
                }
                return false;
            }
            if (board.Role == BoardRole.SideRight && Math.Abs(at - (spec.Width - right)) <= Epsilon)
                return true;
            if (board.Role == BoardRole.EndPanel &&
                (board.Id == L.T.bcf() || board.Id.StartsWith(L.T.bjd(), StringComparison.Ordinal)))
            {
                double gap = board.Id == L.T.bcf() ? 0 : spec.RightFiller?.WallGap ?? 0;
                return Math.Abs(at - (spec.Width - gap)) <= Epsilon;
            }
            return false;
        }

        if (axis == Axis.Z)
        {
            if (!max)
            {
                // Along Z, any role except end panels counts when it sits on the bottom or top
                // allowance.
                if (board.Role != BoardRole.EndPanel && Math.Abs(at - bottom) <= Epsilon)
                    return true;
                if (board.Role == BoardRole.EndPanel && board.Id.StartsWith(L.T.bje(), StringComparison.Ordinal))
                    return Math.Abs(at - (spec.BottomFiller?.WallGap ?? 0)) <= Epsilon;
                return false;
            }
            if (board.Role != BoardRole.EndPanel && Math.Abs(at - (spec.Height - top)) <= Epsilon)
                return true;
            if (board.Role == BoardRole.EndPanel && board.Id.StartsWith(L.T.bjf(), StringComparison.Ordinal))
                return Math.Abs(at - (spec.Height - (spec.TopFiller?.WallGap ?? 0))) <= Epsilon;
            return false;
        }

        // Along Y, end panels, doors and drawer faces never count.
        if (board.Role is BoardRole.EndPanel or BoardRole.Door or BoardRole.DrawerFace)
            return false;

        var (front, back) = CabinetBuilder.DepthAllowances(spec);
        // A Back board with a surface-style back also counts when its rear face is at the full
        // depth.
        if (max)
            return Math.Abs(at - (spec.Depth - back)) <= Epsilon ||
                   board.Role == BoardRole.Back && spec.BackStyle == BackStyle.Surface && Math.Abs(at - spec.Depth) <= Epsilon;
        return Math.Abs(at - front) <= Epsilon;
    }

    /// <summary>外框在某个方向上变大或变小；拉的是低端时，柜里按位置记的东西跟着平移。</summary>
    static void Grow(CabinetSpec spec, Axis axis, bool max, double delta, List<(Axis Axis, double Delta, bool Cuts)> shifts)
    {
        // A low-side drag counts the other way: XMin −50 widens the cabinet by 50.
        double change = max ? delta : -delta;
        switch (axis)
        {
            case Axis.X:
                spec.Width += change;
                break;
            case Axis.Y:
                spec.Depth += change;
                break;
            default:
                spec.Height += change;
                break;
        }
        // Growing at the high end leaves the origin in place, so nothing needs shifting.
        if (max)
            return;

        // At the low end the origin moves, so stored positions are shifted by the opposite of
        // delta. With XMin −50, every X position rises by 50 and keeps its place in space while
        // the left edge moves out.
        shifts.Add((axis, delta, true));

        if (axis == Axis.X)
        {
            if (spec.DoorSplit.HasValue)
                spec.DoorSplit -= delta;
            foreach (var extra in spec.Added)
            {
                // Uprights store X in Pos, while shelves keep X in Ref; along Z the roles swap, as
                // below.
                if (extra.Kind == AddedKind.Upright) extra.Pos -= delta;
                else extra.Ref -= delta;
            }
            foreach (var group in spec.Groups) group.SeedX -= delta;
            foreach (var unit in spec.Drawers) unit.SeedX -= delta;
            foreach (var door in spec.CellDoors) door.SeedX -= delta;
            foreach (var light in spec.Lights) light.SeedX -= delta;
            foreach (var rod in spec.Rods) rod.SeedX -= delta;
        }

        if (axis == Axis.Z)
        {
            foreach (string key in spec.ShelfZ.Keys.ToList()) spec.ShelfZ[key] -= delta;
            foreach (string key in spec.HingeZ.Keys.ToList()) spec.HingeZ[key] -= delta;
            foreach (var extra in spec.Added)
            {
                if (extra.Kind == AddedKind.Shelf) extra.Pos -= delta;
                else extra.Ref -= delta;
            }
            foreach (var group in spec.Groups) group.SeedZ -= delta;
            foreach (var unit in spec.Drawers) unit.SeedZ -= delta;
            foreach (var door in spec.CellDoors) door.SeedZ -= delta;
            foreach (var light in spec.Lights) light.SeedZ -= delta;
            foreach (var rod in spec.Rods) rod.SeedZ -= delta;
        }
    }

    /// <summary>这些改动的增量是否都一样；一样时给出那个增量，没有改动时为 null。</summary>
    static bool SameDelta(IEnumerable<EditIntent> intents, out double? delta)
    {
        // An empty sequence returns true with a null delta, which Apply reads as "this side was
        // not dragged".
        delta = null;
        foreach (var intent in intents)
        {
            if (!delta.HasValue)
                delta = intent.Delta;
            else if (!Tolerance.Same(delta.Value, intent.Delta))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The source product is returned unchanged together with the message.
    /// </summary>
    static EditOutcome Fail(Product source, string message) => new(false, source, message);

    /// <summary>
    /// Every number in messages and Describe is formatted with the same format string.
    /// </summary>
    internal static string Fmt(double value) => value.ToString(L.T.avy());
}
