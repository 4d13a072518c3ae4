/*
 * Edits a ComposerModel's cabinet groups and free boards. MoveBoundary works on a deep clone and
 * runs the layout check on it. On failure it hands back the untouched input model inside a
 * ComposerEditResult. QuickGenerate also returns a fresh clone, while the other edit methods
 * change the passed model in place and return the new or changed item or a success flag.
 * NewGroupId, NewBoardId and NextName scan the current lists, so each new item must be added
 * before the next ID or name is requested, or two items would get the same value.
 */
using System.Globalization;

namespace Zennevio.Workbench.Composer;

// 배치도의 비파괴 조작과 데이터 조립.

// ── 편집 결과 ──────────────────────────────────────────

public sealed record ComposerEditResult(bool Ok, string Message, ComposerModel? Model)
{
    /// <summary>
    /// These explicit properties replace the positional Ok and Message and take their values from
    /// the constructor arguments, so they read the same as the positional ones would; Model stays
    /// positional.
    /// </summary>
    public bool Ok { get; init; } = Ok;
    public string Message { get; init; } = Message;
}

public static class ComposerEdit
{
    /// <summary>두 함의 경계를 delta(mm, 오른쪽 양수)만큼 이동.
    /// 레이아웃 경계 목록에 없는 경계는 거부하고, 성공 시 새 모델을 반환(원본은 변경하지 않음).</summary>
    public static ComposerEditResult MoveBoundary(ComposerModel m, string leftId, string rightId, double delta)
    {
        // The layout gives the current computed widths (lp.Width, rp.Width), which the new fixed
        // width is built from, and the list of real boundaries between neighbours.
        var l = ComposerLayout.Compute(m);
        var lp = l.Find(leftId);
        var rp = l.Find(rightId);
        var lg = m.Find(leftId);
        var rg = m.Find(rightId);
        if (lp is null || rp is null || lg is null || rg is null)
            return new ComposerEditResult(false, ComposerMessages.Get("Composer.BoundaryNotFound"), m);
        // A pair can exist in the model and still not be adjacent in the layout; such a move is
        // refused with a message naming both groups.
        if (!l.Boundaries.Any(b => b.LeftId == leftId && b.RightId == rightId))
            return new ComposerEditResult(false,
                string.Format(
                    ComposerMessages.Get("Composer.DrawerStackBoundary"),
                    lg.Name, rg.Name),
                m);
        // With both sides fixed no auto group could absorb the change, so the move is refused.
        if (lg.WidthMode == ComposerWidthMode.Fixed && rg.WidthMode == ComposerWidthMode.Fixed)
            return new ComposerEditResult(false,
                string.Format(
                    ComposerMessages.Get("Composer.AutoBoundaryMove"),
                    lg.Name, rg.Name),
                m);
        // Math.Round uses banker's rounding, so a delta of 0.5 rounds to 0 and ends here as "no
        // change" with Ok true, while 0.6 rounds to 1 and moves.
        var d = Math.Round(delta);
        if (Math.Abs(d) < 1)
            return new ComposerEditResult(true, ComposerMessages.Get("Composer.BoundaryNoChange"), m);

        // All writes below go to the clone, so any later rejection can return the original m
        // unchanged.
        var clone = m.Clone();
        var left = clone.Find(leftId)!;
        var right = clone.Find(rightId)!;
        string applied;
        ComposerGroup moved;
        if (left.WidthMode == ComposerWidthMode.Fixed)
        {
            // Left fixed, right auto: for example lp.Width 600 and delta 49.6 give d 50 and
            // WidthValue 650, and the auto neighbour takes up the difference.
            left.WidthValue = Math.Round(lp.Width + d);
            moved = left;
            applied = string.Format(
                ComposerMessages.Get("Composer.FixedBoundaryNeighborAuto"),
                left.Name,
                ComposerLayout.Num(left.WidthValue),
                right.Name,
                ComposerText.Name(right.WidthMode));
        }
        else if (right.WidthMode == ComposerWidthMode.Fixed)
        {
            // The right group sits on the other side of the boundary, so it shrinks when the
            // boundary moves right: rp.Width 600 with d 50 gives 550.
            right.WidthValue = Math.Round(rp.Width - d);
            moved = right;
            applied = string.Format(
                ComposerMessages.Get("Composer.FixedBoundaryNeighborAuto"),
                right.Name,
                ComposerLayout.Num(right.WidthValue),
                left.Name,
                ComposerText.Name(left.WidthMode));
        }
        else
        {
            // Both auto: the left group is switched to fixed at its new width so the boundary has
            // a place to stay.
            left.WidthMode = ComposerWidthMode.Fixed;
            left.WidthValue = Math.Round(lp.Width + d);
            moved = left;
            applied = string.Format(
                ComposerMessages.Get("Composer.BothAutoFixedLeft"),
                left.Name,
                ComposerLayout.Num(left.WidthValue),
                right.Name);
        }
        // Only the resized group is checked against the minimum here; problems elsewhere are left
        // to the full layout recompute below.
        if (moved.WidthValue < clone.MinGroupWidth)
        {
            return new ComposerEditResult(false,
                string.Format(
                    ComposerMessages.Get("Composer.BoundaryMinWidth"),
                    moved.Name, ComposerLayout.Num(clone.MinGroupWidth)),
                m);
        }
        var check = ComposerLayout.Compute(clone);
        // Only the first layout error is reported, and the original model is returned.
        if (!check.Ok) return new ComposerEditResult(false, check.Errors[0], m);
        return new ComposerEditResult(true, applied, clone);
    }

    /// <summary>자동 폭 함 N개(1~40)로 일괄 구획.</summary>
    public static ComposerModel QuickGenerate(ComposerModel m, int count, ComposerDoor door,
        ComposerKind kind = ComposerKind.Tall)
    {
        var clone = m.Clone();
        clone.Groups = new List<ComposerGroup>();
        // Count is clamped to 1..40, so 0 or negative still yields one group and 100 yields 40.
        var n = Math.Max(1, Math.Min(40, count));
        for (int i = 0; i < n; i++)
        {
            // Each group is added before the next NewGroupId and NextName call, so IDs run g1, g2,
            // … and names run A, B, ….
            clone.Groups.Add(new ComposerGroup
            {
                Id = NewGroupId(clone),
                Name = NextName(clone),
                Kind = kind,
                Door = door,
                WidthMode = ComposerWidthMode.Auto,
            });
        }
        return clone;
    }

    /// <summary>선택 함 옆에 새 함 삽입 — 새 함은 자동 가변 폭.</summary>
    public static ComposerGroup Insert(ComposerModel m, string? refId, bool right)
    {
        // A null or unknown refId makes refIndex -1; the group is then appended and copies the
        // last group's settings.
        var refIndex = refId is null ? -1 : m.Groups.FindIndex(g => g.Id == refId);
        // With an empty group list the template is null, and the defaults Tall, Double and Back
        // apply.
        var template = refIndex >= 0 ? m.Groups[refIndex] : m.Groups.LastOrDefault();
        var g = new ComposerGroup
        {
            Id = NewGroupId(m),
            Name = NextName(m),
            Kind = template?.Kind ?? ComposerKind.Tall,
            Door = template?.Door ?? ComposerDoor.Double,
            WidthMode = ComposerWidthMode.Auto,
            WallAlign = template?.WallAlign ?? ComposerWallAlign.Back,
        };
        // right true inserts after the reference group, false inserts before it by taking its
        // index.
        if (refIndex < 0) m.Groups.Add(g);
        else m.Groups.Insert(right ? refIndex + 1 : refIndex, g);
        return g;
    }

    public static ComposerGroup? Duplicate(ComposerModel m, string id)
    {
        var index = m.Groups.FindIndex(g => g.Id == id);
        if (index < 0) return null;
        // The group holds only value types and strings, so the memberwise copy shares no mutable
        // state with its source.
        var clone = m.Groups[index].Clone();
        clone.Id = NewGroupId(m);
        clone.Name = m.Groups[index].Name + ComposerMessages.Get("Composer.AddedSuffix");
        // The copy is placed directly after its source.
        m.Groups.Insert(index + 1, clone);
        return clone;
    }

    public static bool Remove(ComposerModel m, string id)
    {
        // The model always keeps at least one group; a single remaining group cannot be removed.
        if (m.Groups.Count <= 1) return false;
        // Every group with a matching Id is removed, and false is returned if none matched.
        return m.Groups.RemoveAll(g => g.Id == id) > 0;
    }

    /// <summary>하부장 함을 하단(BASE) + 선택 시 상서랍(MID_DRAWER) + 상장(WALL) 벽 붙박이 스택으로 분리.</summary>
    public static (ComposerGroup Base, ComposerGroup? MidDrawer, ComposerGroup Wall)? SplitToStack(
        ComposerModel m, string id, bool includeMidDrawer)
    {
        var index = m.Groups.FindIndex(g => g.Id == id);
        if (index < 0) return null;
        var src = m.Groups[index];
        // An existing set key is reused so the group stays in its set; otherwise a key is formed
        // from the prefix and a free group ID.
        var stack = string.IsNullOrEmpty(src.StackGroup) ? ComposerMessages.Get("Composer.StackGroupPrefix") + NewGroupId(m) : src.StackGroup!;
        // 원본은 하단부로 전환하고 세트 키를 잇는다.
        src.Kind = ComposerKind.Base;
        src.StackGroup = stack;
        // The source becomes the floor-standing lower part, so its elevation is pinned to 0.
        src.Elevation = 0;

        ComposerGroup? drawer = null;
        // The drawer and wall are inserted in order right after the source, keeping the set
        // contiguous as base, drawer, wall.
        var insertAt = index + 1;
        if (includeMidDrawer)
        {
            drawer = new ComposerGroup
            {
                Id = NewGroupId(m),
                Name = src.Name + ComposerMessages.Get("Composer.DrawerNameSuffix"),
                Kind = ComposerKind.MidDrawer,
                Door = ComposerDoor.Drawer,
                WidthMode = src.WidthMode,
                WidthValue = src.WidthValue,
                Depth = src.Depth,
                Elevation = m.BaseHeight,
                Height = 240,
                LeftPanel = src.LeftPanel,
                RightPanel = src.RightPanel,
                StackGroup = stack,
            };
            // Inserting the drawer first makes the later NewGroupId call for the wall skip the
            // drawer's ID.
            m.Groups.Insert(insertAt++, drawer);
        }

        // The wall must clear the 240 mm drawer: with BaseHeight 800 the floor is 1040, so the
        // default WallBottom of 1500 is kept.
        var wallBottom = includeMidDrawer ? Math.Max(m.WallBottom, m.BaseHeight + 240) : m.WallBottom;
        var wall = new ComposerGroup
        {
            Id = NewGroupId(m),
            Name = src.Name + ComposerMessages.Get("Composer.WallNameSuffix"),
            Kind = ComposerKind.Wall,
            Door = src.Door == ComposerDoor.Drawer ? ComposerDoor.Double : src.Door,
            WidthMode = src.WidthMode,
            WidthValue = src.WidthValue,
            WallAlign = ComposerWallAlign.Front,     // 벽장은 공간(앞) 정렬
            Elevation = wallBottom,
            Height = Math.Max(200, m.TopLine - wallBottom),
            LeftPanel = src.LeftPanel,
            RightPanel = src.RightPanel,
            StackGroup = stack,
        };
        m.Groups.Insert(insertAt, wall);
        return (src, drawer, wall);
    }

    /// <summary>자유판 추가 — 가구 좌측 시작 위치, 상단선 높이에 가구 폭만큼의 18mm 판.</summary>
    public static FreeBoard AddBoard(ComposerModel m)
    {
        var l = ComposerLayout.Compute(m);
        var b = new FreeBoard
        {
            Id = NewBoardId(m),
            Name = ComposerMessages.Get("Composer.FreePanelPrefix") + (m.Boards.Count + 1),
            X = Math.Max(0, l.CabinetLeft),
            Z = Math.Min(l.TopLine, m.TotalHeight - 18),
            Width = Math.Max(100, l.CabinetRight - l.CabinetLeft),
            Height = 18,
            Thickness = 18,
            Depth = m.TotalDepth,
            Joint = FreeBoardJoint.SideOverTop,
        };
        m.Boards.Add(b);
        return b;
    }

    public static bool RemoveBoard(ComposerModel m, string id)
        => m.Boards.RemoveAll(b => b.Id == id) > 0;

    public static FreeBoard? DuplicateBoard(ComposerModel m, string id)
    {
        var src = m.FindBoard(id);
        if (src is null) return null;
        var c = src.Clone();
        c.Id = NewBoardId(m);
        c.Name = src.Name + ComposerMessages.Get("Composer.AddedSuffix");
        m.Boards.Add(c);
        return c;
    }

    /// <summary>회전 — Rotated90를 토글하고 폭·깊이를 교환(세로 판으로/되돌리기).
    /// 접합(Joint)은 유지된다.</summary>
    public static bool RotateBoard90(ComposerModel m, string id) => RotateBoardAxis(m, id, 'Z');

    /// <summary>축별 회전 — X: 높이-깊이, Y: 폭-높이, Z: 폭-깊이(Rotated90 토글).</summary>
    public static bool RotateBoardAxis(ComposerModel m, string id, char axis)
    {
        var b = m.FindBoard(id);
        if (b is null) return false;
        // The axis letter is case-insensitive, and any letter other than X or Y falls through to
        // the Z case.
        switch (char.ToUpperInvariant(axis))
        {
            case 'X':
                (b.Depth, b.Height) = (b.Height, b.Depth);
                break;
            case 'Y':
                (b.Width, b.Height) = (b.Height, b.Width);
                break;
            default:
                // Only the Z case toggles Rotated90; X and Y just swap dimensions.
                b.Rotated90 = !b.Rotated90;
                (b.Width, b.Depth) = (b.Depth, b.Width);
                break;
        }
        return true;
    }

    public static bool MoveBoard(ComposerModel m, string id, double dx, double dy, double dz)
    {
        var b = m.FindBoard(id);
        if (b is null) return false;
        // Positions are rounded to 0.1 mm; Y and Z are clamped at 0, but X may become negative.
        b.X = Math.Round(b.X + dx, 1);
        b.Y = Math.Max(0, Math.Round(b.Y + dy, 1));
        b.Z = Math.Max(0, Math.Round(b.Z + dz, 1));
        return true;
    }

    public static string NewGroupId(ComposerModel m)
    {
        int n = 1;
        while (!m.Groups.All(g => g.Id != "g" + n.ToString(CultureInfo.InvariantCulture))) n++;
        return "g" + n.ToString(CultureInfo.InvariantCulture);
    }

    public static string NewBoardId(ComposerModel m)
    {
        int n = 1;
        while (!m.Boards.All(b => b.Id != "b" + n.ToString(CultureInfo.InvariantCulture))) n++;
        return "b" + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A~Z 중 빈 이름, 모두 쓰였으면 접두어 + 27부터의 번호.</summary>
    public static string NextName(ComposerModel m)
    {
        for (int i = 0; i < 26; i++)
        {
            var n = ((char)('A' + i)).ToString();
            if (m.Groups.All(g => g.Name != n)) return n;
        }
        // Once A..Z are all taken, numbering resumes at 27, which follows the 26 letters.
        int k = 27;
        while (!m.Groups.All(g => g.Name != ComposerMessages.Get("Composer.Prefix") + k.ToString(CultureInfo.InvariantCulture))) k++;
        return ComposerMessages.Get("Composer.Prefix") + k.ToString(CultureInfo.InvariantCulture);
    }
}
