/*
 * Turns a cabinet spec given in outer dimensions into a CabinetBuild: boxed boards (with optional
 * 2D cross-section profiles), holes, grooves, fittings, errors and warnings. X runs along the
 * width, Y runs from the carcass front (0) toward the back, with overlay doors at negative Y, and
 * Z is height. Build takes the space for end panels, fillers, doors and rear extras off the body,
 * moves stored seeds into body coordinates, runs RunBuild and then translates every result back.
 * RunBuild builds in stages: the carcass, kick, back and rule shelves first, then added boards,
 * groups, drawers, doors, fittings, fillers and grooves. Between stages it removes deleted boards
 * and applies user tweaks, and a shared set makes each board's tweak apply only once. Hinges,
 * handles and shelf pins are placed last, because they read the final door and shelf boxes.
 */
namespace Zennevio.Core;

/// <summary>柜体尺寸 → 板件、槽与打孔,按结构配方逐面生成。</summary>
public static class CabinetBuilder
{
    /// <summary>
    /// Length tolerance for comparisons throughout; offsets and overlaps at or below it count as
    /// zero.
    /// </summary>
    private const double Tol = 1e-6;
    /// <summary>
    /// Back-panel groove ids are this prefix plus L, R, T or B (see AddClippedGroove).
    /// </summary>
    public const string BackGroovePrefix = "bgv.";
    /// <summary>
    /// Core boards of a handleless joint get ids made of this prefix, the lower board's id, and
    /// ".1" or ".2".
    /// </summary>
    public const string HandlelessPrefix = "mls.";

    /// <summary>
    /// Keys into the spec's thickness table; s.T(key) returns the thickness for that board role.
    /// </summary>
    private const string LeftSideKey = ThickKeys.SideL;
    private const string RightSideKey = ThickKeys.SideR;
    private const string TopKey = ThickKeys.Top;
    private const string BottomKey = ThickKeys.Bottom;
    private const string ShelfKey = ThickKeys.Shelf;
    private const string KickKey = ThickKeys.Kick;
    private const string BackKey = ThickKeys.Back;
    private const string DoorKey = ThickKeys.Door;
    private const string UprightKey = ThickKeys.Upright;

    /// <summary>本体之外的占位:左右端板/收口条与上下收口条,与 Build 同口径。</summary>
    public static (double Left, double Right, double Top, double Bottom) Allowances(CabinetSpec s)
    {
        // Left and right take the larger of end-panel reach and filler reach plus wall gap; top
        // and bottom take only filler reach plus wall gap. Example: a filler with CabinetGap 2,
        // Width 30 and WallGap 5 reserves 37.
        return (SideAllowance(s, true), SideAllowance(s, false),
            FillerDepth(s.TopFiller), FillerDepth(s.BottomFiller));
    }

    /// <summary>本体之外的深度占位:门板(按覆盖方式)与后挡。</summary>
    public static (double Front, double Back) DepthAllowances(CabinetSpec s)
    {
        // Front space is reserved only when some door, cell door or drawer exists and the doors
        // are not inset: door thickness plus DoorBackGap, e.g. 18 + 2 = 20.
        double front = s.EffectiveDoorCount > 0 || s.CellDoors.Count > 0 || s.Drawers.Count > 0
            ? (s.Overlay == DoorOverlay.Inset ? 0 : s.T(DoorKey) + s.DoorBackGap) : 0;
        // q starts at the door allowance and can grow per side when a plain end panel projects
        // further forward; Haitang panels sit behind the door front and do not add to it.
        double q = front;
        double back = s.BackStyle == BackStyle.Surface ? s.T(BackKey) : 0;
        // Only the last end panel listed on each side counts, the same rule Validate and
        // ComputeFillers use.
        foreach (var e in s.EndPanels.GroupBy(e => e.Left).Select(g => g.Last()))
        {
            // Example: front 20 and FrontReveal 5 give q = 25; a negative reveal is clamped so it
            // never shrinks q below front.
            if (!e.Haitang) q = Math.Max(q, front + Math.Max(0, e.FrontReveal));
            double re = Math.Max(0, e.BackExtra);
            if (e.RearFiller)
            {
                // The rear filler uses its own width if one is set; otherwise it fills the wall
                // gap minus BackExtra minus 2. Example: WallGap 20 and BackExtra 3 give 15.
                double fill = e.RearFillerWidth > 0 ? e.RearFillerWidth
                    : Math.Max(0, s.WallGap - e.BackExtra - 2);
                // Fills of 0.5 or less count as none, matching ComputeFillers; the extra 1 is the
                // gap ComputeFillers leaves between the panel's back and the rear filler (20 → 3 +
                // 1 + 15 = 19 in the example above).
                if (fill > 0.5) re = Math.Max(re, Math.Max(0, e.BackExtra) + 1 + fill);
            }
            // The rear allowance is the largest of the surface back's thickness and each panel's
            // rear reach.
            back = Math.Max(back, re);
        }
        return (q, back);
    }

    /// <summary>对外入口:尺寸是外形口径,端板、收口条、门板与后挡占用的空间先从本体扣除,
    /// 本体按规则生成后再整体平移回外形中的位置。</summary>
    public static CabinetBuild Build(CabinetSpec s0)
    {
        var res = new CabinetBuild();
        // The outer spec is checked first, so invalid input returns before any subtraction.
        Validate(s0, res);
        if (!res.Ok) return res;
        var (l, r, t, b) = Allowances(s0);
        var (fwd, back) = DepthAllowances(s0);
        // Work is done on a clone, so the caller's spec keeps its outer-coordinate values.
        var s = s0.Clone();
        // With no allowances at all, the body is the outer shape and no shifting is needed.
        if (l + r + t + b + fwd + back <= Tol)
            return RunBuild(s);
        // Example: width 800 with 37 reserved on each side leaves a 726 body.
        s.Width -= l + r;
        s.Depth -= fwd + back;
        s.Height -= t + b;
        // A body shallower than 50 is rejected here, before RunBuild, so the message can speak of
        // the reserved depth.
        if (s.Depth < 50)
        {
            res.Errors.Add($"柜深 {s.Depth:0.##} 级角太深,留口后柜口都没有了——请先缩级口或级角相对墙面的进深。");
            return res;
        }
        // Limits move by the same amounts so that RunBuild's second Validate accepts exactly the
        // body sizes whose outer size passed the first check.
        s.Limits.MinWidth -= l + r; s.Limits.MaxWidth -= l + r;
        s.Limits.MinDepth -= fwd + back; s.Limits.MaxDepth -= fwd + back;
        s.Limits.MinHeight -= t + b; s.Limits.MaxHeight -= t + b;
        // Stored positions and seeds are in outer coordinates; they move left by l and down by b
        // into body coordinates. Y needs no shift here because seeds carry only X and Z.
        ShiftAdded(s, -l, -b);
        var res2 = RunBuild(s);
        if (!res2.Ok) return res2;
        // Body Y=0 lands at outer Y=fwd, so overlay doors at negative body Y end up inside the
        // outer depth.
        Translate(res2, l, fwd, b);
        return res2;
    }

    /// <summary>本体平移后,添加件与各种子坐标随之平移:立板的 Pos 沿宽、Ref 沿高,横板反之。</summary>
    private static void ShiftAdded(CabinetSpec s, double l, double b)
    {
        // DoorSplit is an X position, so only the width shift applies.
        if (s.DoorSplit.HasValue) s.DoorSplit = s.DoorSplit + l;
        foreach (AddedBoard a in s.Added)
        {
            // For uprights Pos is X and Ref is a Z probe; for shelves Pos is Z and Ref an X probe,
            // matching how ComputeAddedBoards reads them.
            if (a.Kind == AddedKind.Upright) { a.Pos += l; a.Ref += b; }
            else { a.Pos += b; a.Ref += l; }
        }
        // Seeds are X/Z points used by ResolveCell to find a cell when boundary ids fail.
        foreach (BoardGroup g in s.Groups) { g.SeedX += l; g.SeedZ += b; }
        foreach (DrawerUnit d in s.Drawers) { d.SeedX += l; d.SeedZ += b; }
        foreach (CellDoor c in s.CellDoors) { c.SeedX += l; c.SeedZ += b; }
        foreach (LightStrip lt in s.Lights) { lt.SeedX += l; lt.SeedZ += b; }
        foreach (ClothesRod rd in s.Rods) { rd.SeedX += l; rd.SeedZ += b; }
        // ShelfZ and HingeZ hold heights; the keys are copied first because the dictionary is
        // written inside the loop.
        foreach (string k in s.ShelfZ.Keys.ToList()) s.ShelfZ[k] += b;
        foreach (string k in s.HingeZ.Keys.ToList()) s.HingeZ[k] += b;
    }

    /// <summary>规则图已全部算完,这里只负责把本体整体平移到留口后的位置。</summary>
    private static void Translate(CabinetBuild res, double dx, double dy, double dz)
    {
        // Boxes shift on all three axes; profile points are 2D, so each coordinate takes the delta
        // of the axis that ProfileAxes maps it to for the extrusion axis.
        foreach (Board b in res.Boards)
        {
            b.Min = Shift(b.Min, dx, dy, dz);
            b.Max = Shift(b.Max, dx, dy, dz);
            if (b.Profile != null)
            {
                var (ua, va) = FaceInfo.ProfileAxes(b.Profile.ExtrudeAxis);
                for (int i = 0; i < b.Profile.Points.Count; i++)
                    b.Profile.Points[i] = new Vec2(b.Profile.Points[i].U + ProfileShift(ua, dx, dy, dz),
                        b.Profile.Points[i].V + ProfileShift(va, dx, dy, dz));
            }
        }
        // Holes, grooves and fitting cells are absolute coordinates too and move with the boards.
        foreach (Hole h in res.Holes) h.Center = Shift(h.Center, dx, dy, dz);
        foreach (Groove g in res.Grooves) { g.Min = Shift(g.Min, dx, dy, dz); g.Max = Shift(g.Max, dx, dy, dz); }
        foreach (Fitting f in res.Fittings) { f.CellMin = Shift(f.CellMin, dx, dy, dz); f.CellMax = Shift(f.CellMax, dx, dy, dz); }
    }

    /// <summary>按配方逐步生成本体:柜体、脚线、后板、层板、添加件、成组板、抽屉、门、配件、收口与槽孔。</summary>
    private static CabinetBuild RunBuild(CabinetSpec s)
    {
        var res = new CabinetBuild();
        // Validates the body spec; Build has already adjusted its size and limits.
        Validate(s, res);
        if (!res.Ok) return res;

        double w = s.Width, d = s.Depth, h = s.Height;
        double leftT = s.T(LeftSideKey);
        double rightT = s.T(RightSideKey);
        double topT = s.T(TopKey);
        double bottomT = s.T(BottomKey);
        double shelfT = s.T(ShelfKey);
        double kickT = s.T(KickKey);
        double backT = s.T(BackKey);

        // The inner space runs from the top of the bottom board to the underside of the top board.
        double feet = s.EffectiveKickHeight;
        double innerBottom = feet + bottomT;
        double innerTop = h - topT;
        // Sides stand full height unless the top or bottom covers them. Example: feet 100 and
        // bottom 18 with BottomCoversSides start the sides at 118.
        double sideBottom = s.BottomCoversSides ? feet + bottomT : 0;
        double sideTop = s.TopCoversSides ? h - topT : h;

        Board left = AddRuleBoard(res, CabinetIds.LeftSide, "左侧板", BoardRole.SideLeft, 0,
            new Vec3(0, 0, sideBottom), new Vec3(leftT, d, sideTop));
        Board right = AddRuleBoard(res, CabinetIds.RightSide, "右侧板", BoardRole.SideRight, 0,
            new Vec3(w - rightT, 0, sideBottom), new Vec3(w, d, sideTop));
        // Top and bottom span the full width when they cover the sides, otherwise only between
        // them; each may start behind the front by its own setback.
        AddRuleBoard(res, CabinetIds.Bottom, "地侧板", BoardRole.Bottom, 0,
            new Vec3(s.BottomCoversSides ? 0 : leftT, s.BottomFrontSetback, feet),
            new Vec3(s.BottomCoversSides ? w : w - rightT, d, feet + bottomT));
        AddRuleBoard(res, CabinetIds.Top, "顶侧板", BoardRole.Top, 0,
            new Vec3(s.TopCoversSides ? 0 : leftT, s.TopFrontSetback, h - topT),
            new Vec3(s.TopCoversSides ? w : w - rightT, d, h));

        // The kick and its stretchers are built only when there is a kick height.
        if (feet > Tol)
        {
            double setback = s.EffectiveKickSetback;
            // The kick must fit within the depth: setback plus kick thickness may not exceed d.
            if (setback < 0 || setback + kickT > d)
                res.Errors.Add($"脚线板后退 {setback:0.#} 太大。");
            else
            {
                // A continuous kick runs the full width in front of the sides, so each side gets a
                // YZ profile with the front-bottom corner cut away, leaving room for the kick.
                // Example: setback 50 and kick 18 cut a notch 68 deep and feet high. CheckGeometry
                // lets this kick/side overlap pass.
                bool cont = s.ContinuousKick && !s.BottomCoversSides;
                if (cont)
                {
                    double fl = setback + kickT;
                    // If the notch would reach within 1 of the back, an error is recorded and the
                    // sides stay plain boxes.
                    if (fl >= d - 1) res.Errors.Add("地脚板过脚退后会让截面顶前零碎,已按平板。");
                    else
                    {
                        var pf = new List<Vec2>
                        {
                            new(fl, 0), new(d, 0), new(d, sideTop), new(0, sideTop), new(0, feet), new(fl, feet)
                        };
                        left.Profile = new BoardProfile { ExtrudeAxis = Axis.X, Points = new(pf) };
                        right.Profile = new BoardProfile { ExtrudeAxis = Axis.X, Points = new(pf) };
                    }
                }
                // The kick spans the full width when continuous or when the bottom covers the
                // sides; otherwise it sits between the sides.
                double lx0 = cont || s.BottomCoversSides ? 0 : leftT;
                double lx1 = cont || s.BottomCoversSides ? w : w - rightT;
                AddRuleBoard(res, CabinetIds.Kick, "脚线板", BoardRole.Kick, 0,
                    new Vec3(lx0, setback, 0), new Vec3(lx1, setback + kickT, feet));
                // Without a rear kick the stretcher range would end one kick thickness from the
                // back, but stretchers require RearKick.
                double rearStart = setback + kickT;
                double rearEnd = d - kickT;
                if (s.RearKick)
                {
                    double inset = s.RearKickInset;
                    // The rear kick is inset from the back and must still lie behind the front
                    // kick.
                    if (inset < 0 || d - inset - kickT < rearStart + Tol)
                        res.Errors.Add($"后踢脚内收距离 {inset:0.#} 太大。");
                    else
                    {
                        rearEnd = d - inset - kickT;
                        AddRuleBoard(res, CabinetIds.RearKick, "后踢脚", BoardRole.Kick, 1,
                            new Vec3(lx0, rearEnd, 0), new Vec3(lx1, d - inset, feet));
                    }
                }

                // 前后脚线之间按最大跨度等分加拉档
                double span = lx1 - lx0;
                double maxSpan = s.KickStretcherMaxSpan;
                // Stretchers need a positive maximum span, a rear kick, and a gap between the two
                // kicks.
                if (maxSpan > Tol && s.RearKick && rearEnd - rearStart > Tol)
                {
                    // n = ceil(span / maxSpan) − 1 interior stretchers. Example: span 1200 and max
                    // 500 give ceil(2.4) − 1 = 2, at 400 and 800 from lx0. Subtracting Tol stops
                    // an exact 1000 / 500 from adding an extra one.
                    int n = (int)Math.Ceiling((span - Tol) / maxSpan) - 1;
                    for (int i = 1; i <= n; i++)
                    {
                        // Each stretcher is centred on x, one kick thickness wide, and runs from
                        // the front kick's back face to the rear kick's front face; its index
                        // continues after the rear kick's 1.
                        double x = lx0 + span * i / (n + 1);
                        AddRuleBoard(res, CabinetIds.KickStretcher + i, $"脚线板肠{i}", BoardRole.Kick, 1 + i,
                            new Vec3(x - kickT / 2, rearStart, 0), new Vec3(x + kickT / 2, rearEnd, feet));
                    }
                }
            }
        }

        // gz is how far the back enters the surrounding boards, and bz is its front face. Rabbet
        // sits flush with the rear, Surface hangs behind the carcass with no groove, and the
        // default is inset by BackInset. Example: d 560, back 5, inset 20 gives bz 535.
        double gz = s.BackGroove;
        double bz;
        switch (s.BackStyle)
        {
            case BackStyle.Rabbet: bz = d - backT; break;
            case BackStyle.Surface:
                gz = 0;
                bz = d;
                break;
            default: bz = d - s.BackInset - backT; break;
        }
        // A surface back covers the full width from the kick top to the full height; otherwise it
        // spans the inner opening grown by gz on all four sides.
        if (s.BackStyle == BackStyle.Surface)
            AddRuleBoard(res, CabinetIds.Back, "后挡板", BoardRole.Back, 0,
                new Vec3(0, d, feet), new Vec3(w, d + backT, h));
        else
            AddRuleBoard(res, CabinetIds.Back, "后挡板", BoardRole.Back, 0,
                new Vec3(leftT - gz, bz, innerBottom - gz), new Vec3(w - rightT + gz, bz + backT, innerTop + gz));

        var shelfZ = ComputeShelfPositions(s, innerBottom, innerTop, shelfT, res);
        // Shelves start behind an inset door's thickness plus their own setback, and end at the
        // back's front face bz.
        double shelfY = (s.Overlay == DoorOverlay.Inset ? s.T(DoorKey) : 0) + s.ShelfFrontSetback;
        for (int i = 0; i < shelfZ.Count; i++)
            AddRuleBoard(res, CabinetIds.Shelf(i), $"层板{i + 1}", BoardRole.Shelf, i,
                new Vec3(leftT, shelfY, shelfZ[i]),
                new Vec3(w - rightT, bz, shelfZ[i] + shelfT));
        // Shelf range and overlap errors stop the build here, after the faulty shelves have been
        // added.
        if (!res.Ok) return res;

        // Deleted rule boards are dropped before added boards look for supports, so a removed side
        // or shelf cannot hold one up.
        RemoveDeletedBoards(s, res);
        ComputeAddedBoards(s, res, shelfY, bz, innerBottom, innerTop, leftT, w - rightT);
        if (!res.Ok) return res;

        RemoveDeletedBoards(s, res);
        // Shared across every ApplyTweaks call in this build, so each board's offsets are applied
        // once even though tweaks run after several stages.
        var applied = new HashSet<string>();
        // Tweaks are applied before groups so that cells are found from the user-adjusted boards.
        ApplyTweaks(s, res, applied);
        var doneGroups = new HashSet<string>();
        // First pass: groups whose boundaries name drawer boards wait until ComputeDrawers has
        // made those boards.
        ComputeBoardGroups(s, res, applied, doneGroups, true);
        if (!res.Ok) return res;

        RemoveDeletedBoards(s, res);
        ComputeDrawers(s, res);
        if (!res.Ok) return res;

        RemoveDeletedBoards(s, res);
        // Second pass builds only the groups the first pass skipped; doneGroups carries over.
        ComputeBoardGroups(s, res, applied, doneGroups, false);
        if (!res.Ok) return res;

        RemoveDeletedBoards(s, res);
        // Whole-cabinet doors are built after every interior board, and their count drives the
        // hinge loop below.
        int doorCount = ComputeDoors(s, res, leftT, rightT, topT, bottomT);
        if (!res.Ok) return res;

        RemoveDeletedBoards(s, res);
        // Cell doors come after whole doors; ComputeCellDoors leaves doors out of its cell search.
        var cellDoors = ComputeCellDoors(s, res);
        if (!res.Ok) return res;

        ComputeFittings(s, res);
        if (!res.Ok) return res;

        // The end panels and fillers made here get their tweaks in the ApplyTweaks call that
        // follows.
        ComputeFillers(s, res);
        ApplyTweaks(s, res, applied);
        if (!res.Ok) return res;

        // This also adds the handleless core boards; the next ApplyTweaks reaches those new
        // boards.
        ComputeBackGrooves(s, res);
        if (!res.Ok) return res;

        ApplyTweaks(s, res, applied);
        if (!res.Ok) return res;

        // Side and shelf boards are read after every tweak, so hinge and pin holes follow the
        // final geometry.
        Board leftSide = FindBoard(res, CabinetIds.LeftSide);
        Board rightSide = FindBoard(res, CabinetIds.RightSide);
        var shelves = res.Boards.Where(sb => sb.Role == BoardRole.Shelf).ToList();
        // Mounting-plate holes on whole-door sides must lie between the bottom board's top and the
        // top board's underside; the inner bounds stand in if either board was removed.
        double hingeBottom = FindBoard(res, CabinetIds.Bottom)?.Max.Z ?? innerBottom;
        double hingeTop = FindBoard(res, CabinetIds.Top)?.Min.Z ?? innerTop;
        if (s.ShelfPin.Enabled)
            ComputeShelfPins(s, res, shelves);

        // Any door named as the lower or upper board of a handleless joint gets no handle holes.
        var handleless = new HashSet<string>(s.MlsJoints.SelectMany(mj => new[] { mj.LowerId, mj.UpperId }));
        for (int i = 0; i < doorCount; i++)
        {
            // A door can be missing if a tweak removed it.
            Board door = FindBoard(res, CabinetIds.Door(i));
            if (door == null) continue;
            HingeSide side = HingeSideOf(s, doorCount, i);
            bool hingeLeft = side == HingeSide.Left;
            Board plate = hingeLeft ? leftSide : rightSide;
            // Only shelves whose end touches the hinge-side plate matter for hinge clearance.
            var doorShelves = ShelvesBeside(shelves, plate, hingeLeft);
            AddHinges(s, res, door, i, side, doorShelves, hingeBottom, hingeTop, plate);
            if (s.Handle.Enabled && !handleless.Contains(door.Id))
                AddHandle(s, res, door, i, side);
        }
        // For cell doors the plate range is the door's own height. Plate is null for inner doors
        // of a multi-door cell, and AddHinges then only warns.
        foreach (var (door, index, side, plate) in cellDoors)
        {
            if (FindBoard(res, door.Id) == null) continue;
            bool hingeLeft = side == HingeSide.Left;
            var doorShelves = ShelvesBeside(shelves, plate, hingeLeft);
            AddHinges(s, res, door, index, side, doorShelves, door.Min.Z, door.Max.Z, plate);
            if (s.Handle.Enabled && !handleless.Contains(door.Id))
                AddHandle(s, res, door, index, side);
        }

        // The pairwise overlap check runs only when the user changed or added something; a plain
        // rule-built cabinet skips it.
        if (s.Tweaks.Count > 0 || s.Added.Count > 0 || s.Groups.Count > 0
            || s.Drawers.Count > 0 || s.CellDoors.Count > 0)
            CheckGeometry(s, res);
        // Removed hole groups are generated first and then filtered out.
        if (s.RemovedHoleGroups.Count > 0)
            res.Holes.RemoveAll(hole => s.RemovedHoleGroups.Contains(hole.Group));
        return res;
    }

    /// <summary>铰链一侧的层板:层板端面贴着铰链板。</summary>
    private static List<(double Bottom, double Top)> ShelvesBeside(List<Board> shelves, Board plate, bool hingeLeft) =>
        shelves.Where(sb => plate != null && (hingeLeft
                ? Math.Abs(sb.Min.X - plate.Max.X) <= 0.5
                : Math.Abs(sb.Max.X - plate.Min.X) <= 0.5))
            .Select(sb => (sb.Min.Z, sb.Max.Z)).ToList();

    /// <summary>整柜门的铰链侧:单门按设置,双门左门左铰、右门右铰。</summary>
    public static HingeSide HingeSideOf(CabinetSpec s, int doorCount, int index) =>
        doorCount == 1 ? s.SingleDoorHinge : (index == 0 ? HingeSide.Left : HingeSide.Right);

    /// <summary>双门的分缝位置:用户挪过就用存值,否则取两门外边的中点。</summary>
    public static double RuleSplit(CabinetSpec s)
    {
        // The result is in outer coordinates, so body positions are offset by the left allowance
        // l.
        var (l, r, _, _) = Allowances(s);
        double innerWidth = s.Width - l - r;
        double lt = s.T(LeftSideKey);
        double rt = s.T(RightSideKey);
        var (bodyLeft, bodyRight) = s.Overlay switch
        {
            DoorOverlay.Half => (l + lt / 2, l + innerWidth - rt / 2),
            DoorOverlay.Inset => (l + lt, l + innerWidth - rt),
            _ => (l, l + innerWidth)
        };
        // A stored split is returned as is; it is already in outer coordinates, which Build shifts
        // into body space.
        if (s.DoorSplit.HasValue) return s.DoorSplit.Value;
        bool inset = s.Overlay == DoorOverlay.Inset;
        double gapL = inset ? s.DoorGap : s.DoorRevealLeft;
        double gapR = inset ? s.DoorGap : s.DoorRevealRight;
        // Only Haitang end panels move a non-inset door edge. The door edge then sits at the
        // panel's outer face plus HaitangReveal. Example: l 20 (gap 2, thickness 18) with reveal 5
        // gives doorLeft 5.
        var leftP = EndPanelOf(s, left: true);
        var rightP = EndPanelOf(s, left: false);
        double doorLeft = !inset && leftP != null ? l - leftP.CabinetGap - leftP.Thickness + leftP.HaitangReveal : bodyLeft + gapL;
        double doorRight = !inset && rightP != null ? l + innerWidth + rightP.CabinetGap + rightP.Thickness - rightP.HaitangReveal : bodyRight - gapR;
        // The default split is the midpoint of the two outer door edges; ComputeDoors uses the
        // same rule in body coordinates.
        return (doorLeft + doorRight) / 2;
    }

    /// <summary>该侧最后一块端板,仅当它带海棠线时返回。</summary>
    internal static EndPanel EndPanelOf(CabinetSpec s, bool left) =>
        s.EndPanels.LastOrDefault(e => e.Left == left) is { Haitang: true } e ? e : null;

    /// <summary>按海棠端板改门板的截面:靠端板一侧的外边斜切,平边宽度保留。</summary>
    internal static void ApplyHaitang(Board b, CabinetBuild res, double? leftFlat, double? rightFlat)
    {
        // A null flat means that edge is left square.
        if (leftFlat == null && rightFlat == null) return;
        double x0 = b.Min.X, x1 = b.Max.X, y0 = b.Min.Y, y1 = b.Max.Y;
        double yh = y1 - y0;
        // dy is the total width taken by the bevels; each bevelled edge takes door thickness minus
        // its flat width.
        double dy = (leftFlat != null ? yh - leftFlat.Value : 0) + (rightFlat != null ? yh - rightFlat.Value : 0);
        // The door must be at least 10 wider than the total bevel width. Example: an 18 door with
        // flat 6 on both ends needs over 34.
        if (x1 - x0 < dy + 10)
        {
            res.Errors.Add($"{b.Name}过短,海棠样式四处腰与抹角的退让加起来比门口还宽——请加宽或取消一处。");
            return;
        }
        // The XY outline is extruded along Z. At a bevelled end the door keeps the flat width from
        // its front face (y0) and then slopes at 45° to the back face. Example: thickness 18, flat
        // 6 gives a bevel 12 wide and 12 deep.
        var pf = new List<Vec2> { new(x0, y0) };
        // A zero flat skips the duplicate corner point, so the bevel starts right at the front
        // corner.
        if (leftFlat is { } dl) { if (dl > Tol) pf.Add(new Vec2(x0, y0 + dl)); pf.Add(new Vec2(x0 + (yh - dl), y1)); }
        else pf.Add(new Vec2(x0, y1));
        if (rightFlat is { } dr) { pf.Add(new Vec2(x1 - (yh - dr), y1)); if (dr > Tol) pf.Add(new Vec2(x1, y0 + dr)); }
        else pf.Add(new Vec2(x1, y1));
        pf.Add(new Vec2(x1, y0));
        b.Profile = new BoardProfile { ExtrudeAxis = Axis.Z, Points = pf };
    }

    /// <summary>整柜门可用的左右边界,按覆盖方式让出侧板。</summary>
    private static (double Left, double Right) DoorBounds(CabinetSpec s, double leftT, double rightT)
    {
        // Half overlay covers half of each side (leftT 18 → 9), inset stays between the sides, and
        // full overlay covers both sides.
        switch (s.Overlay)
        {
            case DoorOverlay.Half: return (leftT / 2, s.Width - rightT / 2);
            case DoorOverlay.Inset: return (leftT, s.Width - rightT);
            default: return (0, s.Width);
        }
    }

    private static Board FindBoard(CabinetBuild res, string id) =>
        res.Boards.Find(b => b.Id == id);

    private static void Validate(CabinetSpec s, CabinetBuild res)
    {
        SizeLimits lim = s.Limits;
        // Finiteness is checked first and the method returns at once, so none of the later
        // comparisons sees NaN or infinity; every later check adds its own error and keeps going.
        if (IsInvalid(s.Width) || IsInvalid(s.Depth) || IsInvalid(s.Height) || IsInvalid(s.Thickness)
            || IsInvalid(s.DoorThickness) || IsInvalid(s.BackThickness) || IsInvalid(s.BackInset)
            || IsInvalid(s.BackGroove) || IsInvalid(s.DoorGap) || IsInvalid(s.DoorBackGap)
            || IsInvalid(s.DoorRevealTop) || IsInvalid(s.DoorRevealBottom) || IsInvalid(s.DoorRevealLeft)
            || IsInvalid(s.DoorRevealRight) || IsInvalid(s.TopFrontSetback) || IsInvalid(s.BottomFrontSetback)
            || IsInvalid(s.ShelfFrontSetback) || IsInvalid(s.RearKickInset) || IsInvalid(s.KickStretcherMaxSpan)
            || IsInvalid(s.WallGap) || IsInvalid(lim.MinWidth) || IsInvalid(lim.MaxWidth)
            || IsInvalid(lim.MinDepth) || IsInvalid(lim.MaxDepth) || IsInvalid(lim.MinHeight) || IsInvalid(lim.MaxHeight))
        {
            res.Errors.Add("尺寸参数里有非法数值。");
            return;
        }
        // Limits are checked for order, then each size against its limits with Tol slack.
        if (lim.MinWidth > lim.MaxWidth || lim.MinDepth > lim.MaxDepth || lim.MinHeight > lim.MaxHeight)
            res.Errors.Add("尺寸上下限设置颠倒。");
        if (s.Width < lim.MinWidth - Tol || s.Width > lim.MaxWidth + Tol)
            res.Errors.Add($"宽度 {s.Width:0.#} 不在允许范围 [{lim.MinWidth:0.#}, {lim.MaxWidth:0.#}] 内。");
        if (s.Depth < lim.MinDepth - Tol || s.Depth > lim.MaxDepth + Tol)
            res.Errors.Add($"深度 {s.Depth:0.#} 不在允许范围 [{lim.MinDepth:0.#}, {lim.MaxDepth:0.#}] 内。");
        if (s.Height < lim.MinHeight - Tol || s.Height > lim.MaxHeight + Tol)
            res.Errors.Add($"高度 {s.Height:0.#} 不在允许范围 [{lim.MinHeight:0.#}, {lim.MaxHeight:0.#}] 内。");
        // Every listed thickness must be finite and greater than Tol.
        foreach (string key in ThickKeys.All)
        {
            if (IsInvalid(s.T(key)) || s.T(key) <= Tol)
                res.Errors.Add(ThickKeys.Name(key) + "必须大于 0。");
        }
        double leftT = s.T(LeftSideKey);
        double rightT = s.T(RightSideKey);
        double topT = s.T(TopKey);
        double bottomT = s.T(BottomKey);
        // The inset back must end in front of the rear face.
        if (s.BackInset < 0 || s.BackInset + s.T(BackKey) >= s.Depth)
            res.Errors.Add("后板内缩不合法:后板会超出柜深。");
        // The groove must be shallower than the thinnest of the four carcass boards it cuts into.
        if (s.BackGroove < 0 || s.BackGroove >= Math.Min(Math.Min(leftT, rightT), Math.Min(topT, bottomT)))
            res.Errors.Add("后板入槽深度必须小于柜体板厚。");
        if (s.TopFrontSetback < 0 || s.TopFrontSetback >= s.Depth - 1)
            res.Errors.Add("顶板前缩不合法。");
        if (s.BottomFrontSetback < 0 || s.BottomFrontSetback >= s.Depth - 1)
            res.Errors.Add("底板前缩不合法。");
        if (s.ShelfFrontSetback < 0 || s.ShelfFrontSetback >= s.Depth - 1)
            res.Errors.Add("层板前缩不合法。");
        // 0 turns stretchers off; any other value must be at least 100.
        if (s.KickStretcherMaxSpan < 0 || s.KickStretcherMaxSpan > Tol && s.KickStretcherMaxSpan < 100)
            res.Errors.Add("脚线拉档最大跨度须为 0 或不小于 100。");
        if (s.WallGap < 0)
            res.Errors.Add("墙距不能为负。");
        if (s.ShelfCount < 0 || s.ShelfCount > 20)
            res.Errors.Add("层板数须在 0 到 20 之间。");
        HingeSpec hinge = s.Hinge;
        if (hinge.BottomDistance <= 0 || hinge.TopDistance <= 0)
            res.Errors.Add("铰链上下端距必须大于 0。");
        if (hinge.Layout == HingeLayoutMode.Spacing && hinge.Spacing < 100)
            res.Errors.Add("铰链间距不能小于 100。");
        if (hinge.MinGapToTop < 0 || hinge.ShelfClearance < 0 || hinge.MinHingeSpacing < 0)
            res.Errors.Add("铰链间距参数不能为负。");
        if (s.DoorGap < 0 || s.DoorRevealTop < 0 || s.DoorRevealBottom < 0 || s.DoorRevealLeft < 0
            || s.DoorRevealRight < 0 || s.DoorBackGap < 0)
            res.Errors.Add("门缝与留边不能为负。");
        // At least some inner height and width must remain after the carcass boards and the kick.
        if (s.Height - s.EffectiveKickHeight - bottomT - topT <= Tol)
            res.Errors.Add("柜高不足以容纳顶底板与脚线。");
        if (s.Width - leftT - rightT <= Tol)
            res.Errors.Add("柜宽不足以容纳两侧板。");
        // Only the last panel on each side is checked, the one the builders use. The Haitang flat
        // must not exceed the reveal and must be thinner than both the panel and the door, so each
        // bevel keeps a positive depth.
        foreach (EndPanel e in s.EndPanels.GroupBy(e => e.Left).Select(g => g.Last()))
        {
            if (!double.IsFinite(e.CabinetGap) || e.CabinetGap < 0)
                res.Errors.Add("端板与柜体间距不合法。");
            if (!double.IsFinite(e.Thickness) || e.Thickness <= 0)
                res.Errors.Add("端板厚度必须大于 0。");
            if (e.Haitang)
            {
                if (!double.IsFinite(e.HaitangReveal) || e.HaitangReveal <= 0)
                    res.Errors.Add("海棠凸出量必须大于 0。");
                if (!double.IsFinite(e.HaitangFlat) || e.HaitangFlat < 0)
                    res.Errors.Add("海棠平边不能为负。");
                if (e.HaitangFlat > e.HaitangReveal + Tol)
                    res.Errors.Add("海棠平边不能大于凸出量。");
                if (e.HaitangFlat >= e.Thickness - Tol)
                    res.Errors.Add("海棠平边必须小于端板厚。");
                if (e.HaitangFlat >= s.T(DoorKey) - Tol)
                    res.Errors.Add("海棠平边必须小于门板厚。");
            }
        }
    }

    /// <summary>规则层板的高度:默认等分,用户挪过的用存值。</summary>
    private static List<double> ComputeShelfPositions(CabinetSpec s, double bottom, double top, double thickness, CabinetBuild res)
    {
        int count = s.ShelfCount;
        var zs = new List<double>(count);
        // Even spacing leaves count + 1 equal gaps. Example: inner 118..782, two 18 shelves: gap =
        // (664 − 36) / 3 ≈ 209.33, so the shelves sit at 327.33 and 554.67. A count of 0 yields an
        // empty list.
        double gap = (top - bottom - count * thickness) / (count + 1);
        for (int k = 0; k < count; k++)
        {
            double def = bottom + (k + 1) * gap + k * thickness;
            // A stored height, keyed by the shelf index as text, replaces the default for that
            // shelf only.
            zs.Add(s.ShelfZ.TryGetValue(k.ToString(), out double z) ? z : def);
        }
        for (int k = 0; k < count; k++)
        {
            // Shelves that leave the inner space or overlap only add errors; the full list is
            // still returned and the caller stops after adding the boards.
            if (zs[k] < bottom - Tol || zs[k] + thickness > top + Tol)
                res.Errors.Add($"层板{k + 1}超出内部空间");
        }
        // Overlap is checked on shelves sorted by height, so stored heights in any order are
        // compared with their true neighbours.
        var order = Enumerable.Range(0, count).OrderBy(k => zs[k]).ToList();
        for (int i = 1; i < order.Count; i++)
        {
            if (zs[order[i]] < zs[order[i - 1]] + thickness - Tol)
                res.Errors.Add($"层板{order[i] + 1}与层板{order[i - 1] + 1}重叠");
        }
        return zs;
    }

    /// <summary>添加的层板与立板:层板左右找支撑,立板上下找支撑。</summary>
    private static void ComputeAddedBoards(CabinetSpec s, CabinetBuild res, double frontY, double backY,
        double bottom, double top, double left, double right)
    {
        // Added boards are handled in list order and each one is appended at once, so a later
        // added board can rest on an earlier one.
        foreach (AddedBoard a in s.Added)
        {
            if (a.Kind == AddedKind.Shelf)
            {
                double t = a.Thickness ?? s.T(ShelfKey);
                // An added shelf uses its own thickness if set, otherwise the shelf thickness; Pos
                // is its bottom face.
                double z0 = a.Pos, z1 = a.Pos + t;
                if (z0 < bottom - Tol || z1 > top + Tol)
                {
                    res.Errors.Add(a.Name + "超出内部空间");
                    continue;
                }
                // Supports are sides or uprights covering the shelf's whole thickness in Z. The
                // nearest one left of the probe Ref and the nearest one right of it set the
                // shelf's ends.
                var supports = res.Boards.Where(b => (IsSide(b) || b.Role == BoardRole.Upright)
                    && b.Min.Z <= z0 + Tol && b.Max.Z >= z1 - Tol).ToList();
                Board l = supports.Where(b => b.Max.X <= a.Ref + Tol).OrderByDescending(b => b.Max.X).FirstOrDefault();
                Board r = supports.Where(b => b.Min.X >= a.Ref - Tol).OrderBy(b => b.Min.X).FirstOrDefault();
                if (l == null || r == null)
                    res.Errors.Add(a.Name + "左右找不到支撑板");
                else
                    AddRuleBoard(res, a.Id, a.Name, BoardRole.Shelf, -1,
                        new Vec3(l.Max.X, frontY, z0), new Vec3(r.Min.X, backY, z1));
            }
            else
            {
                double t = a.Thickness ?? s.T(UprightKey);
                double x0 = a.Pos, x1 = a.Pos + t;
                if (x0 < left - Tol || x1 > right + Tol)
                {
                    res.Errors.Add(a.Name + "超出内部空间");
                    continue;
                }
                // Uprights work the other way round: top, bottom or shelves covering the upright's
                // X range, taking the nearest below and above the Z probe Ref.
                var supports = res.Boards.Where(b => (IsTopOrBottom(b) || b.Role == BoardRole.Shelf)
                    && b.Min.X <= x0 + Tol && b.Max.X >= x1 - Tol).ToList();
                Board below = supports.Where(b => b.Max.Z <= a.Ref + Tol).OrderByDescending(b => b.Max.Z).FirstOrDefault();
                Board above = supports.Where(b => b.Min.Z >= a.Ref - Tol).OrderBy(b => b.Min.Z).FirstOrDefault();
                if (below == null || above == null)
                    res.Errors.Add(a.Name + "上下找不到支撑板");
                else
                    AddRuleBoard(res, a.Id, a.Name, BoardRole.Upright, -1,
                        new Vec3(x0, frontY, below.Max.Z), new Vec3(x1, backY, above.Min.Z));
            }
        }
    }

    /// <summary>整柜门:单门或双门,返回门数。</summary>
    private static int ComputeDoors(CabinetSpec s, CabinetBuild res, double leftT, double rightT, double topT, double bottomT)
    {
        int count = s.EffectiveDoorCount;
        if (count <= 0) return 0;
        // Only one or two whole doors are supported; a larger count adds an error and no doors.
        if (count > 2)
        {
            res.Errors.Add("整柜门最多两扇。");
            return 0;
        }
        double h = s.Height;
        double feet = s.EffectiveKickHeight;
        double gap = s.DoorGap;
        double doorT = s.T(DoorKey);
        var (bodyLeft, bodyRight) = DoorBounds(s, leftT, rightT);
        double z0, z1, y0, y1;
        // Half overlay runs from the middle of the bottom board to the middle of the top; inset
        // runs between them with the door in the carcass front (Y 0..doorT); full overlay covers
        // from the kick top to the full height.
        switch (s.Overlay)
        {
            case DoorOverlay.Half:
                z0 = feet + bottomT / 2;
                z1 = h - topT / 2;
                y1 = -s.DoorBackGap;
                y0 = y1 - doorT;
                break;
            case DoorOverlay.Inset:
                z0 = feet + bottomT;
                z1 = h - topT;
                y0 = 0;
                y1 = doorT;
                break;
            default:
                z0 = feet;
                z1 = h;
                y1 = -s.DoorBackGap;
                y0 = y1 - doorT;
                break;
        }
        bool inset = s.Overlay == DoorOverlay.Inset;
        // Inset doors take DoorGap on all four edges; overlay doors use the four reveals.
        double gapL = inset ? gap : s.DoorRevealLeft;
        double gapR = inset ? gap : s.DoorRevealRight;
        double gapB = inset ? gap : s.DoorRevealBottom;
        double gapT = inset ? gap : s.DoorRevealTop;
        var leftP = !inset ? EndPanelOf(s, true) : null;
        var rightP = !inset ? EndPanelOf(s, false) : null;
        // With a Haitang panel the door runs out to the panel; see RuleSplit for a worked value.
        double doorLeft = leftP != null ? -leftP.CabinetGap - leftP.Thickness + leftP.HaitangReveal : bodyLeft + gapL;
        double doorRight = rightP != null ? s.Width + rightP.CabinetGap + rightP.Thickness - rightP.HaitangReveal : bodyRight - gapR;
        var spans = new List<(double X0, double X1)>();
        if (count == 1)
            spans.Add((doorLeft, doorRight));
        else
        {
            // Two doors share DoorGap on each side of the split. Example: edges 2..798 and gap 2
            // give 2..398 and 402..798.
            double split = s.DoorSplit ?? (doorLeft + doorRight) / 2;
            spans.Add((doorLeft, split - gap));
            spans.Add((split + gap, doorRight));
        }
        // The height is checked once for all doors, and a failure returns 0.
        if (z1 - gapT - (z0 + gapB) < 1 - Tol)
        {
            res.Errors.Add($"门高 {z1 - gapT - (z0 + gapB):0.##} 不足。");
            return 0;
        }
        for (int i = 0; i < spans.Count; i++)
        {
            var (x0, x1) = spans[i];
            // A door narrower than MinDoorWidth is skipped with an error, but the count is still
            // returned; RunBuild stops on the error.
            if (x1 - x0 < s.MinDoorWidth - Tol)
            {
                res.Errors.Add($"门{i + 1}宽度 {x1 - x0:0.##} 小于最小门宽 {s.MinDoorWidth:0.#}");
                continue;
            }
            Board door = AddRuleBoard(res, CabinetIds.Door(i), count == 1 ? "门板" : i == 0 ? "左门" : "右门",
                BoardRole.Door, i, new Vec3(x0, y0, z0 + gapB), new Vec3(x1, y1, z1 - gapT));
            // Only outer edges are bevelled: the first door's left and the last door's right.
            ApplyHaitang(door, res, i == 0 ? leftP?.HaitangFlat : null, i == spans.Count - 1 ? rightP?.HaitangFlat : null);
        }
        return count;
    }

    /// <summary>标记为删除的板件从结果中拿掉。</summary>
    private static void RemoveDeletedBoards(CabinetSpec s, CabinetBuild res)
    {
        // Rule stages add boards under fixed ids, so this runs after each stage to drop those the
        // user deleted; it does not touch the applied set.
        foreach (var (id, tw) in s.Tweaks)
        {
            if (!tw.Removed) continue;
            var b = FindBoard(res, id);
            if (b != null) res.Boards.Remove(b);
        }
    }

    /// <summary>板件被拉伸后,截面各点跟着离它较近的那一端移动。</summary>
    private static void ShiftProfile(BoardProfile p, Vec3 oldMin, Vec3 oldMax, Vec3 newMin, Vec3 newMax)
    {
        var (ua, va) = FaceInfo.ProfileAxes(p.ExtrudeAxis);
        for (int i = 0; i < p.Points.Count; i++)
        {
            var pt = p.Points[i];
            // Each point follows whichever old face it is nearer; see ShiftCoord.
            p.Points[i] = new Vec2(ShiftCoord(pt.U, ua, oldMin, oldMax, newMin, newMax),
                ShiftCoord(pt.V, va, oldMin, oldMax, newMin, newMax));
        }
    }

    /// <summary>把用户对板件的删除与六面偏移写回板体;每块板只处理一次。</summary>
    private static void ApplyTweaks(CabinetSpec s, CabinetBuild res, HashSet<string> applied)
    {
        foreach (var (id, tw) in s.Tweaks)
        {
            Board b = FindBoard(res, id);
            // Boards not yet built are not marked applied, so a later call applies their tweak
            // once they exist.
            if (b == null || !applied.Add(id)) continue;
            if (tw.Removed)
            {
                res.Boards.Remove(b);
                continue;
            }
            Vec3 oldMin = b.Min, oldMax = b.Max;
            // Offsets are indexed by the Face enum value; each one is added to that face's
            // coordinate, so a positive offset on a min face shrinks the board.
            for (int f = 0; f < 6 && f < tw.Offsets.Length; f++)
            {
                double off = tw.Offsets[f];
                if (Math.Abs(off) <= Tol) continue;
                Face face = (Face)f;
                Axis axis = FaceInfo.AxisOf(face);
                if (FaceInfo.IsMax(face)) b.Max = b.Max.With(axis, b.Max[axis] + off);
                else b.Min = b.Min.With(axis, b.Min[axis] + off);
            }
            // The profile is adjusted with the old and new boxes so its outline follows the moved
            // faces.
            if (b.Profile != null)
                ShiftProfile(b.Profile, oldMin, oldMax, b.Min, b.Max);
            foreach (Axis axis in Enum.GetValues<Axis>())
            {
                // Each axis must stay at least 1 thick after the offsets.
                if (b.Size(axis) < 1 - Tol)
                    res.Errors.Add($"{b.Name}调整后{FaceInfo.AxisName(axis)}向尺寸小于 1mm");
            }
        }
    }

    /// <summary>改动过或添加的板件与其他板的体积干涉检查;允许的搭接不报。</summary>
    private static void CheckGeometry(CabinetSpec s, CabinetBuild res)
    {
        for (int i = 0; i < res.Boards.Count; i++)
        {
            for (int k = i + 1; k < res.Boards.Count; k++)
            {
                Board a = res.Boards[i];
                Board b = res.Boards[k];
                // A pair is tested only if at least one board was tweaked, added or quick-placed;
                // untouched rule pairs are assumed to fit.
                if (!IsTouched(s, a) && !IsTouched(s, b)) continue;
                double ox = Overlap(a, b, Axis.X);
                double oy = Overlap(a, b, Axis.Y);
                double oz = Overlap(a, b, Axis.Z);
                // A pair overlaps only when the overlap is positive on all three axes; touching
                // faces pass.
                if (ox <= Tol || oy <= Tol || oz <= Tol) continue;
                // Bevelled Haitang doors and end panels interlock inside their bounding boxes, so
                // this pair is exempt when both carry Z-extruded profiles.
                if ((a.Role == BoardRole.EndPanel && b.Role == BoardRole.Door || a.Role == BoardRole.Door && b.Role == BoardRole.EndPanel)
                    && a.Profile != null && a.Profile.ExtrudeAxis == Axis.Z
                    && b.Profile != null && b.Profile.ExtrudeAxis == Axis.Z)
                    continue;
                // The continuous kick runs in front of the notched sides, so their boxes overlap
                // by design.
                if (s.ContinuousKick
                    && (a.Role == BoardRole.Kick && a.Id == CabinetIds.Kick && IsSide(b) && b.Profile != null
                        || b.Role == BoardRole.Kick && b.Id == CabinetIds.Kick && IsSide(a) && a.Profile != null))
                    continue;
                // A drawer bottom entering its own box side's groove may overlap by up to 10 in X.
                bool drawerJoint = (a.Role == BoardRole.DrawerBottom && b.Role == BoardRole.DrawerSide
                        || b.Role == BoardRole.DrawerBottom && a.Role == BoardRole.DrawerSide)
                    && CabinetIds.UnitOf(a.Id) == CabinetIds.UnitOf(b.Id) && ox <= 10 + Tol;
                if (drawerJoint) continue;
                // The back may overlap neighbours by up to the groove depth on its thinnest
                // overlap axis.
                bool backGroove = (a.Role == BoardRole.Back || b.Role == BoardRole.Back)
                    && Math.Min(ox, Math.Min(oy, oz)) <= s.BackGroove + Tol;
                if (backGroove) continue;
                // Overlaps are reported as warnings and do not fail the build.
                res.Warnings.Add(a.Name + "与" + b.Name + "重叠");
            }
        }
    }

    private static double Overlap(Board a, Board b, Axis axis) =>
        Math.Min(a.Max[axis], b.Max[axis]) - Math.Max(a.Min[axis], b.Min[axis]);

    /// <summary>门高范围内的铰链高度:按数量表等分,或按间距自下而上排,最上一颗固定在顶端距处。</summary>
    public static List<double> HingePositions(HingeSpec h, double dz0, double dz1, out string error)
    {
        error = null;
        double height = dz1 - dz0;
        // End distances are capped at a quarter of the door height, so short doors still get
        // ordered positions. Example: height 2000 with 100 at each end gives first dz0 + 100 and
        // last dz1 − 100.
        double first = dz0 + Math.Min(h.BottomDistance, height / 4);
        double last = dz1 - Math.Min(h.TopDistance, height / 4);
        var list = new List<double> { first };
        if (h.Layout == HingeLayoutMode.Table)
        {
            // Table mode puts count − 2 hinges between first and last at even steps. For count 4
            // they sit at one third and two thirds of the way.
            int count = h.CountFor(height);
            if (count < 0)
            {
                error = $"门高 {height:0.##} 超出铰链数量表范围";
                // On error the list holds only the first position; the caller checks the error
                // before using it.
                return list;
            }
            for (int i = 1; i < count - 1; i++)
                list.Add(first + i * (last - first) / (count - 1));
        }
        else
        {
            if (h.Spacing <= Tol)
            {
                error = "铰链间距必须大于 0";
                return list;
            }
            // An extra top hinge, TopPairSpacing below the last, is added only for tall enough
            // doors and only if it stays at least MinHingeSpacing above the first.
            bool pair = h.TopPairSpacing > Tol && height >= h.TopPairMinDoorHeight - Tol
                && last - h.TopPairSpacing - first >= h.MinHingeSpacing;
            double limit = pair ? last - h.TopPairSpacing : last;
            // Hinges go up from first in Spacing steps while they stay MinGapToTop below the
            // limit. Example: 100..1100, spacing 400, gap 100 gives 500 and 900, so the list is
            // [100, 500, 900, 1100].
            for (double z = first + h.Spacing; z <= limit - h.MinGapToTop + Tol; z += h.Spacing)
                list.Add(z);
            if (pair) list.Add(limit);
        }
        list.Add(last);
        return list;
    }

    /// <summary>一扇门的铰链孔:门上杯孔与导孔,铰链侧板上的底座孔;碰到层板时按避让方向挪位。</summary>
    private static void AddHinges(CabinetSpec s, CabinetBuild res, Board door, int index, HingeSide side,
        List<(double Bottom, double Top)> shelves, double plateMin, double plateMax, Board plateSide)
    {
        HingeSpec hs = s.Hinge;
        double z0 = door.Min.Z;
        double z1 = door.Max.Z;
        double height = z1 - z0;
        var positions = HingePositions(hs, z0, z1, out var err);
        if (err != null)
        {
            res.Errors.Add(door.Name + ":" + err);
            return;
        }

        // Overridden and moved hinges must stay within lo..hi, inset by MinEndDistance (capped at
        // a quarter height).
        double end = Math.Min(hs.MinEndDistance, height / 4);
        double lo = z0 + end;
        double hi = z1 - end;
        bool isLeft = side == HingeSide.Left;
        double r = hs.CupDiameter / 2, bMin = door.Min.X, bMax = door.Max.X;
        var prof = door.Profile;
        // A bevelled door's back face is narrower than its box, so the cup's X is taken from the
        // profile points lying on the back face (V at Max.Y).
        if (prof != null && prof.ExtrudeAxis == Axis.Z && prof.Points is { Count: >= 3 } pts)
        {
            var xs = pts.Where(p => Math.Abs(p.V - door.Max.Y) <= 1e-4).Select(p => p.U).ToList();
            if (xs.Count >= 2) { bMin = xs.Min(); bMax = xs.Max(); }
        }
        // The cup centre sits CupEdgeDistance plus its radius in from the hinge edge. Example:
        // edge at 10, distance 3, cup 35 give 30.5; the pilots are offset toward the door's
        // middle.
        double cupX = isLeft ? bMin + hs.CupEdgeDistance + r : bMax - hs.CupEdgeDistance - r;
        double pilotX = isLeft ? cupX + hs.CupPilotOffset : cupX - hs.CupPilotOffset;
        double cupY = door.Max.Y;
        string plateId = plateSide?.Id ?? (isLeft ? CabinetIds.LeftSide : CabinetIds.RightSide);
        // Plate holes go on the plate's inner face (XMax for a left plate) at PlateSetback depth.
        double plateX = plateSide == null ? 0 : (isLeft ? plateSide.Max.X : plateSide.Min.X);
        Face plateFace = isLeft ? Face.XMax : Face.XMin;
        double plateY = hs.PlateSetback;
        if (plateSide == null) res.Warnings.Add(door.Name + ":铰链一侧没有可打底座孔的板");
        var placed = new List<double>();
        for (int i = 0; i < positions.Count; i++)
        {
            string hingeId = CabinetIds.Hinge(index, i);
            string who = $"{door.Name}第{i + 1}铰链";
            double pos = positions[i];
            var st = ParamState.Follow;
            // A stored height is used only inside lo..hi; a shelf conflict then brings just a
            // warning, because the user chose that height.
            if (s.HingeZ.TryGetValue(hingeId, out double stored))
            {
                if (stored >= lo - Tol && stored <= hi + Tol)
                {
                    pos = stored;
                    st = ParamState.Override;
                    if (Conflicts(pos, shelves, hs.ShelfClearance)) res.Warnings.Add($"{who}:手动位置与层板冲突");
                }
                else
                {
                    res.Warnings.Add($"{who}:手动位置 {stored:0.##}mm 超出铰链可用范围,已忽略");
                }
            }

            // Only computed positions are moved away from shelves; placed holds earlier hinges of
            // this door, so moves respect the minimum spacing.
            if (st == ParamState.Follow && Conflicts(pos, shelves, hs.ShelfClearance))
            {
                var moved = Resolve(pos, lo, hi, shelves, hs.ShelfClearance, hs.Avoid, placed, hs.MinHingeSpacing, out var usedOtherSide);
                if (moved == null) res.Warnings.Add($"{who}:与层板间距不足,也无可用位置");
                else
                {
                    if (usedOtherSide)
                    {
                        var avoid = HingeSpec.AvoidName(hs.Avoid);
                        var dir = moved.Value < pos ? "下" : "上";
                        res.Warnings.Add($"{who}{avoid}方向无处可让,已改为向{dir}避让");
                    }
                    pos = moved.Value;
                }
            }

            placed.Add(pos);
            // Plate holes lie half the pilot spacing above and below the hinge, and both must stay
            // within the plate range passed in.
            if (plateSide != null && (pos - hs.PlatePilotSpacing / 2 < plateMin || pos + hs.PlatePilotSpacing / 2 > plateMax))
                res.Warnings.Add($"{who}:底座孔超出侧板可用范围");

            // All holes of one hinge share a group, and its state says whether the position
            // follows the rule or was overridden.
            string group = "hg." + hingeId;
            AddHole(res, group + ".cup", door.Id, HoleKind.HingeCup, Face.YMax, new Vec3(cupX, cupY, pos), hs.CupDiameter, hs.CupDepth, group, st);
            AddHole(res, group + ".pilot1", door.Id, HoleKind.HingeCupPilot, Face.YMax, new Vec3(pilotX, cupY, pos - hs.CupPilotSpacing / 2), hs.CupPilotDiameter, hs.CupPilotDepth, group, st);
            AddHole(res, group + ".pilot2", door.Id, HoleKind.HingeCupPilot, Face.YMax, new Vec3(pilotX, cupY, pos + hs.CupPilotSpacing / 2), hs.CupPilotDiameter, hs.CupPilotDepth, group, st);
            if (plateSide != null)
            {
                AddHole(res, group + ".plate1", plateId, HoleKind.PlatePilot, plateFace, new Vec3(plateX, plateY, pos - hs.PlatePilotSpacing / 2), hs.PlatePilotDiameter, hs.PlatePilotDepth, group, st);
                AddHole(res, group + ".plate2", plateId, HoleKind.PlatePilot, plateFace, new Vec3(plateX, plateY, pos + hs.PlatePilotSpacing / 2), hs.PlatePilotDiameter, hs.PlatePilotDepth, group, st);
            }
        }
    }

    private static bool Conflicts(double pos, IReadOnlyList<(double Bottom, double Top)> shelves, double clearance) =>
        shelves.Any(sh => pos > sh.Bottom - clearance + Tol && pos < sh.Top + clearance - Tol);

    private static double? Resolve(
        double pos, double min, double max,
        IReadOnlyList<(double Bottom, double Top)> shelves, double clearance,
        HingeAvoid avoid, IReadOnlyList<double> placed, double minSpacing,
        out bool usedOtherSide)
    {
        // A candidate must lie within the allowed range, clear every shelf band, and keep the
        // minimum spacing from hinges already placed.
        bool ok(double z) => z >= min - Tol && z <= max + Tol
            && !Conflicts(z, shelves, clearance)
            && placed.All(q => Math.Abs(q - z) >= minSpacing - Tol);
        // Candidates are the band edges just below pos (nearest first) and just above pos (nearest
        // first); the first one that passes is taken.
        double? down = shelves.Select(sh => sh.Bottom - clearance).Where(z => z < pos).OrderByDescending(z => z).Where(ok).Cast<double?>().FirstOrDefault();
        double? up = shelves.Select(sh => sh.Top + clearance).Where(z => z > pos).OrderBy(z => z).Where(ok).Cast<double?>().FirstOrDefault();
        usedOtherSide = false;
        // Down or Up prefer that side and fall back to the other, setting usedOtherSide. The
        // default takes the nearer side, with down winning a tie. Example: pos 500, shelf
        // 490..508, clearance 20: down 470 is 30 away, up 528 is 28, so 528.
        switch (avoid)
        {
            case HingeAvoid.Down:
                if (down != null) return down;
                usedOtherSide = up != null;
                return up;
            case HingeAvoid.Up:
                if (up != null) return up;
                usedOtherSide = down != null;
                return down;
            default:
                if (down == null) return up;
                if (up == null) return down;
                return Math.Abs(down.Value - pos) <= Math.Abs(up.Value - pos) ? down : up;
        }
    }

    /// <summary>层板托孔:在层板左右贴着的立板上,各打前后两孔。</summary>
    private static void ComputeShelfPins(CabinetSpec s, CabinetBuild res, List<Board> shelves)
    {
        ShelfPinSpec pin = s.ShelfPin;
        foreach (Board shelf in shelves)
        {
            // A support must reach below the pin hole's lower edge and up to the shelf's top; the
            // boards touching the shelf ends within 0.5 receive the holes.
            var supports = res.Boards.Where(b => (IsSide(b) || b.Role == BoardRole.Upright)
                && b.Min.Z <= shelf.Min.Z - pin.BelowShelf - pin.Diameter / 2 + Tol
                && b.Max.Z >= shelf.Max.Z - Tol).ToList();
            Board leftB = supports.FirstOrDefault(b => Math.Abs(b.Max.X - shelf.Min.X) <= 0.5);
            Board rightB = supports.FirstOrDefault(b => Math.Abs(b.Min.X - shelf.Max.X) <= 0.5);
            // Rule shelves are grouped by index and others by board id. Pins follow the rule only
            // for rule shelves whose height was not stored and whose box was not tweaked.
            bool rule = shelf.Index >= 0 && !CabinetIds.IsAdded(shelf.Id);
            string group = rule ? $"pin.r{shelf.Index}" : "pin." + shelf.Id;
            var st = rule && !s.ShelfZ.ContainsKey(shelf.Index.ToString()) && !s.Tweaks.ContainsKey(shelf.Id)
                ? ParamState.Follow : ParamState.Override;
            // Pins sit BelowShelf under the shelf and are measured in from the shelf's own front
            // and back edges.
            double z = shelf.Min.Z - pin.BelowShelf;
            double yFront = shelf.Min.Y + pin.FrontDistance;
            double yBack = shelf.Max.Y - pin.BackDistance;
            if (leftB != null)
            {
                AddHole(res, group + ".lf", leftB.Id, HoleKind.ShelfPin, Face.XMax, new Vec3(leftB.Max.X, yFront, z), pin.Diameter, pin.Depth, group, st);
                AddHole(res, group + ".lb", leftB.Id, HoleKind.ShelfPin, Face.XMax, new Vec3(leftB.Max.X, yBack, z), pin.Diameter, pin.Depth, group, st);
            }
            if (rightB != null)
            {
                AddHole(res, group + ".rf", rightB.Id, HoleKind.ShelfPin, Face.XMin, new Vec3(rightB.Min.X, yFront, z), pin.Diameter, pin.Depth, group, st);
                AddHole(res, group + ".rb", rightB.Id, HoleKind.ShelfPin, Face.XMin, new Vec3(rightB.Min.X, yBack, z), pin.Diameter, pin.Depth, group, st);
            }
        }
    }

    /// <summary>拉手孔:开门一侧,按设置靠上、靠下或居中;单孔或一对孔。</summary>
    private static void AddHandle(CabinetSpec s, CabinetBuild res, Board door, int index, HingeSide side)
    {
        HandleSpec hs = s.Handle;
        // Handle holes go on the side opposite the hinge, EdgeDistance in from that edge.
        double x = side != HingeSide.Left ? door.Min.X + hs.EdgeDistance : door.Max.X - hs.EdgeDistance;
        double half = hs.HoleSpacing / 2;
        // Top and Bottom keep the whole hole pair EndDistance from the door end; Center puts the
        // middle of the pair at mid-height.
        double z = hs.Position switch
        {
            HandlePosition.Top => door.Max.Z - hs.EndDistance - half,
            HandlePosition.Bottom => door.Min.Z + hs.EndDistance + half,
            _ => (door.Min.Z + door.Max.Z) / 2
        };
        string group = $"handle.d{index}";
        double y = door.Min.Y;
        double r = hs.Diameter / 2;
        // Holes that reach past the door only bring a warning; they are still added.
        bool outside = x - r < door.Min.X - Tol || x + r > door.Max.X + Tol
            || (hs.HoleSpacing <= Tol
                ? z - r < door.Min.Z - Tol || z + r > door.Max.Z + Tol
                : z - half - r < door.Min.Z - Tol || z + half + r > door.Max.Z + Tol);
        if (outside) res.Warnings.Add(door.Name + ":拉手孔超出门板");
        if (hs.HoleSpacing <= Tol)
        {
            // Hole depth equals the door thickness, measured from the front face (YMin).
            AddHole(res, group + ".1", door.Id, HoleKind.Handle, Face.YMin, new Vec3(x, y, z), hs.Diameter, door.Size(Axis.Y), group, ParamState.Follow);
            return;
        }
        AddHole(res, group + ".1", door.Id, HoleKind.Handle, Face.YMin, new Vec3(x, y, z - half), hs.Diameter, door.Size(Axis.Y), group, ParamState.Follow);
        AddHole(res, group + ".2", door.Id, HoleKind.Handle, Face.YMin, new Vec3(x, y, z + half), hs.Diameter, door.Size(Axis.Y), group, ParamState.Follow);
    }

    /// <summary>
    /// Appends without checking for duplicate ids and returns the board so callers can attach a
    /// profile.
    /// </summary>
    private static Board AddRuleBoard(CabinetBuild res, string id, string name, BoardRole role, int index, Vec3 min, Vec3 max)
    {
        var b = new Board { Id = id, Name = name, Role = role, Index = index, Min = min, Max = max };
        res.Boards.Add(b);
        return b;
    }

    private static void AddHole(CabinetBuild res, string id, string boardId, HoleKind kind, Face face, Vec3 center,
        double diameter, double depth, string group, ParamState state)
    {
        res.Holes.Add(new Hole
        {
            Id = id, BoardId = boardId, Kind = kind, Face = face, Center = center,
            Diameter = diameter, Depth = depth, Group = group, State = state
        });
    }

    /// <summary>按边界板找格子;边界失效时退回按种子点找前方格子,并把新边界交回调用方。</summary>
    private static Cell ResolveCell(CabinetBuild res, IReadOnlyList<Board> boards, string[] bounds, double seedX, double seedZ,
        string label, Action<string[]> rebind, out string error)
    {
        // Stored boundary ids are tried first. When there are none, the first result is final.
        Cell cell = CellFinder.ResolveAttachment(boards, bounds, seedX, seedZ, out error);
        if (cell != null || bounds == null) return cell;
        // If stored bounds fail, the front cell at the seed point is tried. On success the new
        // bounds go back through rebind, a warning is added, and the error is cleared.
        Cell front = CellFinder.ResolveFront(boards, seedX, seedZ, 0, out string frontError);
        if (front == null)
        {
            error = error + "(按位置也找不到:" + frontError + ")";
            return null;
        }
        rebind(front.Bounds);
        res.Warnings.Add(label + "原边界已失效,已按位置重新定位");
        error = "";
        return front;
    }

    /// <summary>成组层板/立板:按格子离边定位或等分。首轮跳过依附抽屉的组,等抽屉生成后再做。</summary>
    private static void ComputeBoardGroups(CabinetSpec s, CabinetBuild res, HashSet<string> applied, HashSet<string> done, bool firstPass)
    {
        // n counts every group, including those skipped or done, so labels stay the same across
        // both passes.
        int n = 0;
        foreach (BoardGroup g in s.Groups)
        {
            n++;
            if (done.Contains(g.Id)) continue;
            // Groups bounded by any drawer board are left for the second pass.
            if (firstPass && g.BoundaryIds != null
                && g.BoundaryIds.Any(id => id.StartsWith(CabinetIds.DrawerPrefix, StringComparison.Ordinal)))
                continue;
            done.Add(g.Id);

            bool IsRemoved(int k) =>
                s.Tweaks.TryGetValue($"{CabinetIds.GroupPrefix}{g.Id}.{k}", out var tw) && tw.Removed;

            // FromEdge makes one board; even mode makes Count boards, at least one.
            int total = g.Mode == GroupMode.FromEdge ? 1 : Math.Max(1, g.Count);
            // When every board of the group was deleted, the cell is not looked up, so a stale
            // cell brings no error.
            if (Enumerable.Range(0, total).All(IsRemoved)) continue;

            bool isShelf = g.Kind == AddedKind.Shelf;
            string kind = isShelf ? "层板" : "立板";
            Cell cell = ResolveCell(res, res.Boards, g.BoundaryIds, g.SeedX, g.SeedZ, $"成组{kind}第{n}组",
                b =>
                {
                    g.BoundaryIds = b;
                    res.ReboundBoundaries[CabinetIds.GroupPrefix + g.Id] = b;
                }, out string err);
            if (cell == null)
            {
                res.Errors.Add($"成组{kind}第{n}组:{err}");
                continue;
            }
            Axis axis = isShelf ? Axis.Z : Axis.X;
            double t = g.Thickness ?? s.T(isShelf ? ShelfKey : UprightKey);
            double lo = cell.Min[axis];
            double hi = cell.Max[axis];
            double span = hi - lo;
            var positions = new List<double>();
            if (g.Mode == GroupMode.FromEdge)
            {
                // FromEdge measures Offset from the low edge, or from the high edge to the board's
                // far face.
                double p = g.FromHigh ? hi - g.Offset - t : lo + g.Offset;
                if (p < lo - Tol || p + t > hi + Tol)
                {
                    res.Errors.Add($"{kind}距边 {g.Offset:0.#} 超出格子尺寸 {span:0.##}");
                    continue;
                }
                positions.Add(p);
            }
            else
            {
                int c = Math.Max(1, g.Count);
                if (c * t >= span - Tol)
                {
                    res.Errors.Add($"格子尺寸 {span:0.##} 放不下 {c} 块{kind}");
                    continue;
                }
                // The gap is rounded to whole units, and the rounding remainder ends up in the top
                // or right gap. Example: span 601 with two 18 boards gives (601 − 36) / 3 ≈ 188.33
                // → 188, so boards sit at 188 and 394 and the last gap is 189.
                double gap = Math.Round((span - c * t) / (c + 1));
                for (int k = 0; k < c; k++)
                    positions.Add(lo + gap * (k + 1) + t * k);
            }
            // Group shelves take the front inset and rear gap, group uprights the full cell depth;
            // both must be at least 20 deep.
            double y0 = cell.Min.Y + (isShelf ? g.FrontInset : 0);
            double y1 = cell.Max.Y - (isShelf ? g.RearGap : 0);
            if (y1 - y0 < 20)
            {
                res.Errors.Add(kind + "进深不足 20mm");
                continue;
            }
            for (int k = 0; k < positions.Count; k++)
            {
                // Deleted members are skipped but keep their index k, so the ids of the others do
                // not change.
                if (IsRemoved(k)) continue;
                string id = $"{CabinetIds.GroupPrefix}{g.Id}.{k}";
                string name = positions.Count <= 1 ? $"成组{kind}{n}" : $"成组{kind}{n}-{k + 1}";
                if (isShelf)
                    AddRuleBoard(res, id, name, BoardRole.Shelf, -1,
                        new Vec3(cell.Min.X, y0, positions[k]), new Vec3(cell.Max.X, y1, positions[k] + t));
                else
                    AddRuleBoard(res, id, name, BoardRole.Upright, -1,
                        new Vec3(positions[k], cell.Min.Y, cell.Min.Z), new Vec3(positions[k] + t, cell.Max.Y, cell.Max.Z));
            }
            // Tweaks apply after each group, so the next group's cell sees this group's adjusted
            // boards.
            ApplyTweaks(s, res, applied);
        }
    }

    /// <summary>抽屉组:按所在格子排布面板与箱体,箱侧板开底板槽。</summary>
    private static void ComputeDrawers(CabinetSpec s, CabinetBuild res)
    {
        int n = 0;
        foreach (DrawerUnit unit in s.Drawers)
        {
            n++;
            Cell cell = ResolveCell(res, res.Boards, unit.BoundaryIds, unit.SeedX, unit.SeedZ, $"抽屉{n}",
                b =>
                {
                    unit.BoundaryIds = b;
                    res.ReboundBoundaries[CabinetIds.DrawerPrefix + unit.Id] = b;
                }, out string err);
            if (cell == null)
            {
                res.Errors.Add($"抽屉{n}:{err}");
                continue;
            }
            double faceT = unit.FaceThickness ?? s.T(DoorKey);
            // DrawerLayout gives every piece's box from the cell and face thickness; a layout
            // error skips this unit only.
            var layout = DrawerLayout.Compute(unit, cell.Min.X, cell.Max.X, cell.Min.Y, cell.Max.Y, cell.Min.Z, cell.Max.Z, faceT);
            if (!layout.Ok)
            {
                res.Errors.Add($"抽屉{n}:{layout.Error}");
                continue;
            }
            int count = Math.Max(1, unit.Count);
            foreach (DrawerPiece p in layout.Pieces)
            {
                // Faces and other per-drawer pieces get a "-k" name suffix when the unit holds
                // several drawers; box sides, bottoms and the upper shelf do not.
                bool perDrawer = p.Index >= 0
                    && !(p.Part is DrawerPart.BoxSide or DrawerPart.BoxBottom or DrawerPart.UpperShelf);
                string prefix = !perDrawer || count <= 1 ? $"抽屉{n}" : $"抽屉{n}-{p.Index + 1}";
                // The id combines unit id, part number, index and side, which keeps every piece
                // distinct.
                string id = $"{CabinetIds.DrawerPrefix}{unit.Id}.{(int)p.Part}.{p.Index}.{(p.Left ? "L" : "R")}";
                BoardRole role = p.Part switch
                {
                    DrawerPart.Face => BoardRole.DrawerFace,
                    DrawerPart.BoxSide => BoardRole.DrawerSide,
                    DrawerPart.BoxBottom => BoardRole.DrawerBottom,
                    DrawerPart.BoxBack or DrawerPart.InnerFront => BoardRole.DrawerBack,
                    DrawerPart.UpperShelf => BoardRole.Shelf,
                    _ => BoardRole.DrawerStrip
                };
                AddRuleBoard(res, id, prefix + DrawerLayout.PartName(p.Part, p.Left), role, p.Index, p.Min, p.Max);
                if (p.Part == DrawerPart.BoxSide)
                {
                    // The bottom groove is cut on the box side's inner face, no deeper than the
                    // box board. It starts BottomDrop above the side's bottom and is as tall as
                    // the drawer bottom plus clearance each way. Example: side bottom 100, drop
                    // 12, bottom 8, clearance 0.5 give 111.5..120.5.
                    double depth = Math.Min(unit.BoxBoardThickness, Math.Max(0, unit.BottomGrooveDepth));
                    double clearance = Math.Max(0, unit.BottomGrooveClearance);
                    double z = p.Min.Z + Math.Max(0, unit.BottomDrop);
                    if (depth > Tol)
                    {
                        double x0 = p.Left ? p.Max.X - depth : p.Min.X;
                        double x1 = x0 + depth;
                        res.Grooves.Add(new Groove
                        {
                            Id = "dg." + id,
                            BoardId = id,
                            Face = p.Left ? Face.XMax : Face.XMin,
                            Name = prefix + "底板槽",
                            Min = new Vec3(x0, p.Min.Y, z - clearance),
                            Max = new Vec3(x1, p.Max.Y, z + unit.BottomThickness + clearance)
                        });
                    }
                }
            }
        }
    }

    /// <summary>格子门:按四边覆盖方式与留缝定外形,可分多扇;返回各门及其铰链侧与铰链板。</summary>
    private static List<(Board Door, int Index, HingeSide Side, Board Plate)> ComputeCellDoors(CabinetSpec s, CabinetBuild res)
    {
        var result = new List<(Board Door, int Index, HingeSide Side, Board Plate)>();
        int n = 0;
        // Cell doors are numbered from 100, which keeps their hinge and handle ids apart from the
        // whole doors' 0 and 1.
        int doorIndex = 100;
        double doorT = s.T(DoorKey);
        foreach (CellDoor cd in s.CellDoors)
        {
            n++;
            // Rebuilt for each cell door, so no door, including earlier cell doors, bounds a cell.
            var boards = res.Boards.Where(b => b.Role != BoardRole.Door).ToList();
            Cell cell = ResolveCell(res, boards, cd.BoundaryIds, cd.SeedX, cd.SeedZ, $"格子门{n}",
                b =>
                {
                    cd.BoundaryIds = b;
                    res.ReboundBoundaries[CabinetIds.CellDoorPrefix + cd.Id] = b;
                }, out string err);
            if (cell == null)
            {
                res.Errors.Add($"格子门{n}:{err}");
                continue;
            }
            Board lb = BoundaryBoard(res, cell, Face.XMin);
            Board rb = BoundaryBoard(res, cell, Face.XMax);
            Board bb = BoundaryBoard(res, cell, Face.ZMin);
            Board tb = BoundaryBoard(res, cell, Face.ZMax);
            // Each edge grows outward by how much of its boundary board it covers. Example: follow
            // on an 18 side in full overlay moves x0 18 left.
            double x0 = cell.Min.X - CoverOf(s, lb, Axis.X, IsSide(lb), cd.LeftCover);
            double x1 = cell.Max.X + CoverOf(s, rb, Axis.X, IsSide(rb), cd.RightCover);
            double z0 = cell.Min.Z - CoverOf(s, bb, Axis.Z, IsTopOrBottom(bb), cd.BottomCover);
            double z1 = cell.Max.Z + CoverOf(s, tb, Axis.Z, IsTopOrBottom(tb), cd.TopCover);
            // With follow on a bottom-board edge in full overlay, the door's lower edge is capped
            // at the kick height.
            if (cd.BottomCover == DoorEdgeCover.跟随 && s.Overlay == DoorOverlay.Full && bb != null && bb.Role == BoardRole.Bottom)
                z0 = Math.Min(z0, s.EffectiveKickHeight);
            // The door sits inside the cell front only when all four edges are inset.
            bool inset = IsInset(s, cd.LeftCover) && IsInset(s, cd.RightCover)
                && IsInset(s, cd.TopCover) && IsInset(s, cd.BottomCover);
            double gapL = RevealOf(s, cd.LeftCover, cd.RevealLeft);
            double gapR = RevealOf(s, cd.RightCover, cd.RevealRight);
            double gapB = RevealOf(s, cd.BottomCover, cd.RevealBottom);
            double gapT = RevealOf(s, cd.TopCover, cd.RevealTop);
            // Haitang edges apply only where the cell meets a carcass side and that edge is not
            // inset; the door then reaches out to the panel as whole doors do.
            EndPanel leftP = lb?.Role == BoardRole.SideLeft && !IsInset(s, cd.LeftCover) ? EndPanelOf(s, true) : null;
            EndPanel rightP = rb?.Role == BoardRole.SideRight && !IsInset(s, cd.RightCover) ? EndPanelOf(s, false) : null;
            x0 = leftP != null ? lb.Min.X - leftP.CabinetGap - leftP.Thickness + leftP.HaitangReveal : x0 + gapL;
            x1 = rightP != null ? rb.Max.X + rightP.CabinetGap + rightP.Thickness - rightP.HaitangReveal : x1 - gapR;
            z0 += gapB;
            z1 -= gapT;
            if (z1 - z0 < 1 - Tol)
            {
                res.Errors.Add($"格子门{n}扣除留缝后高度 {z1 - z0:0.##} 不足");
                continue;
            }
            // 1 to 12 doors. Widths are floored and the last door takes the remainder. Example:
            // 0..803, 3 doors, mid gap 3: 265, 265 and 267 wide.
            int count = Math.Max(1, Math.Min(12, cd.Count));
            double net = x1 - x0 - cd.MidGap * (count - 1);
            double width = Math.Floor(net / count);
            if (width < s.MinDoorWidth - Tol)
            {
                res.Errors.Add($"格子门{n}每扇宽度 {net / count:0.##} 小于最小门宽 {s.MinDoorWidth:0.#}");
                continue;
            }
            double y0, y1;
            if (inset)
            {
                y0 = cell.Min.Y;
                y1 = cell.Min.Y + doorT;
            }
            else
            {
                y1 = cell.Min.Y - s.DoorBackGap;
                y0 = y1 - doorT;
            }
            double x = x0;
            for (int k = 0; k < count; k++)
            {
                double dw = k == count - 1 ? x1 - x : width;
                // For an odd count the middle door hinges left; for an even count the left half
                // hinges left; a single door uses the spec setting.
                HingeSide side = count == 1 ? s.SingleDoorHinge : (k < (count + 1) / 2 ? HingeSide.Left : HingeSide.Right);
                if (count % 2 == 0)
                    side = k < count / 2 ? HingeSide.Left : HingeSide.Right;
                string name = count <= 1 ? $"格门{n}" : $"格门{n}-{k + 1}";
                Board door = AddRuleBoard(res, $"{CabinetIds.CellDoorPrefix}{cd.Id}.{k}", name, BoardRole.Door, doorIndex,
                    new Vec3(x, y0, z0), new Vec3(x + dw, y1, z1));
                ApplyHaitang(door, res, k == 0 ? leftP?.HaitangFlat : null, k == count - 1 ? rightP?.HaitangFlat : null);
                // Only the outermost door on its hinge side gets the cell's boundary board as
                // plate; inner doors get null.
                result.Add((door, doorIndex, side, side == HingeSide.Left ? (k == 0 ? lb : null) : (k == count - 1 ? rb : null)));
                doorIndex++;
                x += dw + cd.MidGap;
            }
        }
        return result;
    }

    private static Board BoundaryBoard(CabinetBuild res, Cell cell, Face face)
    {
        // Bounds are indexed by Face value; an empty id means no board on that edge.
        string id = cell.Bounds[(int)face];
        if (id == null || id.Length <= 0) return null;
        return FindBoard(res, id);
    }

    /// <summary>格子门在该边盖住边界板的量。</summary>
    private static double CoverOf(CabinetSpec s, Board board, Axis axis, bool carcass, DoorEdgeCover cover)
    {
        if (board == null) return 0;
        double size = board.Size(axis);
        switch (cover)
        {
            // Explicit full, half and inset cover all, half or none of the board's size on that
            // axis. Follow depends on the overlay: none when inset, all of a carcass board in full
            // overlay, otherwise half, which leaves half an interior board for the door on its
            // other side.
            case DoorEdgeCover.全盖: return size;
            case DoorEdgeCover.半盖: return size / 2;
            case DoorEdgeCover.内嵌: return 0;
            default:
                return s.Overlay == DoorOverlay.Inset ? 0
                    : s.Overlay == DoorOverlay.Full && carcass ? size : size / 2;
        }
    }

    private static bool IsInset(CabinetSpec s, DoorEdgeCover cover) =>
        cover == DoorEdgeCover.内嵌 || cover == DoorEdgeCover.跟随 && s.Overlay == DoorOverlay.Inset;

    private static double RevealOf(CabinetSpec s, DoorEdgeCover cover, double reveal) =>
        IsInset(s, cover) && reveal <= 0 ? s.DoorGap
            : s.Overlay == DoorOverlay.Inset && cover == DoorEdgeCover.跟随 ? s.DoorGap : reveal;

    /// <summary>灯带槽与挂衣杆。</summary>
    private static void ComputeFittings(CabinetSpec s, CabinetBuild res)
    {
        int n = 0;
        foreach (LightStrip lt in s.Lights)
        {
            n++;
            string label = $"灯带{n}";
            Cell cell = ResolveCell(res, res.Boards, lt.BoundaryIds, lt.SeedX, lt.SeedZ, label,
                b => lt.BoundaryIds = b, out string err);
            if (cell == null)
            {
                res.Errors.Add(label + ":" + err);
                continue;
            }
            // edgeFace picks the boundary board on the chosen cell edge; face is that board's side
            // facing into the cell (the board above the cell is cut on its ZMin face).
            Face edgeFace = lt.Edge switch
            {
                CellEdge.Top => Face.ZMax,
                CellEdge.Bottom => Face.ZMin,
                CellEdge.Left => Face.XMin,
                _ => Face.XMax
            };
            string boardId = cell.Bounds[(int)edgeFace];
            Board board = string.IsNullOrEmpty(boardId) ? null : FindBoard(res, boardId);
            if (board == null)
            {
                res.Errors.Add(label + "的" + Fitting.EdgeName(lt.Edge) + "边没有板");
                continue;
            }
            Face face = lt.Edge switch
            {
                CellEdge.Top => Face.ZMin,
                CellEdge.Bottom => Face.ZMax,
                CellEdge.Left => Face.XMax,
                _ => Face.XMin
            };
            Axis axis = FaceInfo.AxisOf(face);
            Axis across = axis == Axis.Z ? Axis.X : Axis.Z;
            double thick = board.Size(axis);
            double depth = board.Size(Axis.Y);
            // The groove must be shallower than the board and must fit within its depth from the
            // chosen front or rear edge.
            if (lt.Depth <= 0 || lt.Width <= 0)
                res.Errors.Add(label + "槽深与槽宽必须大于 0");
            else if (lt.Depth >= thick - Tol)
                res.Errors.Add($"{label}槽深 {lt.Depth:0.#} 不小于{board.Name}厚度 {thick:0.#}");
            else if (lt.Distance < 0 || lt.Distance + lt.Width > depth + Tol)
                res.Errors.Add($"{label}距{(lt.FromRear ? "后" : "前")}边 {lt.Distance:0.#} 加槽宽 {lt.Width:0.#} 超出{board.Name}深度 {depth:0.#}");
            else
            {
                double y = lt.FromRear ? board.Max.Y - lt.Distance - lt.Width : board.Min.Y + lt.Distance;
                double surface = FaceInfo.IsMax(face) ? board.Max[axis] : board.Min[axis];
                // The groove goes Depth into the board from the facing surface. Example: a board
                // above with its underside at 800 and depth 8 gives 800..808. Its length is the
                // cell's extent along the other axis.
                double a0 = FaceInfo.IsMax(face) ? surface - lt.Depth : surface;
                double a1 = a0 + lt.Depth;
                Vec3 min = new Vec3(0, y, 0).With(axis, a0).With(across, cell.Min[across]);
                Vec3 max = new Vec3(0, y + lt.Width, 0).With(axis, a1).With(across, cell.Max[across]);
                res.Grooves.Add(new Groove { Id = "lg." + lt.Id, BoardId = board.Id, Face = face, Min = min, Max = max, Name = label + "槽" });
                res.Fittings.Add(new Fitting { Id = "fit." + lt.Id, Kind = FittingKind.Light, Name = label, Edge = lt.Edge, CellMin = cell.Min, CellMax = cell.Max });
            }
        }
        n = 0;
        foreach (ClothesRod rd in s.Rods)
        {
            n++;
            string label = $"挂衣杆{n}";
            Cell cell = ResolveCell(res, res.Boards, rd.BoundaryIds, rd.SeedX, rd.SeedZ, label,
                b => rd.BoundaryIds = b, out string err);
            if (cell == null)
                res.Errors.Add(label + ":" + err);
            else if (cell.Size(Axis.X) - 2 * rd.Indent < 100)
                res.Errors.Add($"{label}所在格子宽 {cell.Size(Axis.X):0.##} 不足以安装");
            else
                res.Fittings.Add(new Fitting
                {
                    Id = "fit." + rd.Id, Kind = FittingKind.Rod, Name = label, Edge = CellEdge.Top,
                    CellMin = cell.Min, CellMax = cell.Max, Indent = rd.Indent
                });
        }
    }

    /// <summary>隐形拉手:上下板之间削斜边并加两块芯板。</summary>
    private static void AddHandlelessCore(CabinetBuild res, MlsJoint joint)
    {
        if (joint.Board <= 0 || joint.CoreHeight <= 0 || joint.Flat < 0)
        {
            res.Errors.Add("隐形拉手参数不合法。");
            return;
        }
        Board lower = FindBoard(res, joint.LowerId);
        Board upper = FindBoard(res, joint.UpperId);
        if (lower == null || upper == null)
        {
            res.Warnings.Add("隐形拉手找不到上下板,已跳过。");
            return;
        }
        // The gap is the vertical space between the boards; 1 or less skips the joint, and
        // anything outside 24..26 only warns.
        double gap = upper.Min.Z - lower.Max.Z;
        if (gap <= 1)
        {
            res.Warnings.Add($"隐形拉手:{lower.Name}与{upper.Name}之间没有间隙");
            return;
        }
        if (gap < 24 - Tol || gap > 26 + Tol)
            res.Warnings.Add($"隐形拉手:{lower.Name}与{upper.Name}间隙 {gap:0.##}mm,常规为 25mm");
        // Boards with Z-extruded (Haitang) profiles are not reshaped.
        if (lower.Profile != null && lower.Profile.ExtrudeAxis == Axis.Z
            || upper.Profile != null && upper.Profile.ExtrudeAxis == Axis.Z)
        {
            res.Warnings.Add($"隐形拉手:{lower.Name}或{upper.Name}已有海棠造型,无法加工");
            return;
        }
        double depth = lower.Size(Axis.Y);
        double flat = Math.Min(joint.Flat, depth);
        // The bevel must be positive and less than half the lower board's height.
        if (joint.Bevel <= 0 || joint.Bevel >= lower.Size(Axis.Z) / 2)
        {
            res.Errors.Add($"斜边 {joint.Bevel:0.#} 不适合{lower.Name}");
            return;
        }
        double y0 = lower.Min.Y, y1 = lower.Max.Y, z0 = lower.Min.Z, z1 = lower.Max.Z;
        List<Vec2> pts;
        var lp = lower.Profile;
        // A lower board already bevelled at its bottom by an earlier joint (five points, point 1
        // at its bottom, point 2 above it) keeps that bevel and gets six points. The merge relies
        // on the earlier joint appearing first in the list.
        if (lp != null && lp.ExtrudeAxis == Axis.X && lp.Points is { Count: 5 }
            && Math.Abs(lp.Points[1].V - z0) < 1e-4 && Math.Abs(lp.Points[2].V - z0) > 1e-4)
            pts = new List<Vec2>
            {
                lp.Points[0], lp.Points[1], lp.Points[2],
                new(y1, z1 - joint.Bevel), new(y0 + flat, z1), new(y0, z1)
            };
        else
            pts = new List<Vec2>
            {
                new(y0, z0), new(y1, z0), new(y1, z1 - joint.Bevel), new(y0 + flat, z1), new(y0, z1)
            };
        lower.Profile = new BoardProfile { ExtrudeAxis = Axis.X, Points = pts };

        // Style 2 also bevels the upper board's bottom edge, if the bevel is under half its
        // height, merging with a top bevel from an earlier joint in the same way.
        if (joint.Style == 2)
        {
            double uy0 = upper.Min.Y, uy1 = upper.Max.Y, uz0 = upper.Min.Z, uz1 = upper.Max.Z;
            double uflat = Math.Min(joint.Flat, upper.Size(Axis.Y));
            if (joint.Bevel < upper.Size(Axis.Z) / 2)
            {
                var up = upper.Profile;
                List<Vec2> upts;
                if (up != null && up.ExtrudeAxis == Axis.X && up.Points is { Count: 5 }
                    && Math.Abs(up.Points[2].V - uz1) > 1e-4 && Math.Abs(up.Points[3].V - uz1) < 1e-4)
                    upts = new List<Vec2>
                    {
                        new(uy0, uz0), new(uy0 + uflat, uz0), new(uy1, uz0 + joint.Bevel),
                        up.Points[2], up.Points[3], up.Points[4]
                    };
                else
                    upts = new List<Vec2>
                    {
                        new(uy0, uz0), new(uy0 + uflat, uz0), new(uy1, uz0 + joint.Bevel), new(uy1, uz1), new(uy0, uz1)
                    };
                upper.Profile = new BoardProfile { ExtrudeAxis = Axis.X, Points = upts };
            }
        }

        // Core boards span the X overlap of both boards, which must be at least 8.
        double x0 = Math.Max(lower.Min.X, upper.Min.X);
        double x1 = Math.Min(lower.Max.X, upper.Max.X);
        if (x1 - x0 < 8)
        {
            res.Warnings.Add("隐形拉手上下板横向重合不足 8mm,已跳过。");
            return;
        }
        // Two core boards of thickness Board stand one behind the other, starting Reveal behind
        // the lower board's back face.
        double ya = y0 + depth + joint.Reveal;
        double yb = ya + joint.Board;
        double yc = yb + joint.Board;
        double za, zb;
        // Style 2 runs the core from the lower board's depth below its top to that depth above the
        // upper board's bottom; style 3 raises the default core by 4. By default the core is
        // CoreHeight tall and ends at the upper board's bottom. Example: top 700, gap 25, core 60
        // gives 665..725.
        if (joint.Style == 2)
        {
            za = z1 - depth;
            zb = z1 + gap + depth;
        }
        else if (joint.Style == 3)
        {
            za = z1 + gap - joint.CoreHeight + 4;
            zb = z1 + gap + 4;
        }
        else
        {
            za = z1 + gap - joint.CoreHeight;
            zb = z1 + gap;
        }
        AddRuleBoard(res, HandlelessPrefix + lower.Id + ".1", lower.Name + "拉手芯板1", BoardRole.HandlelessCore, 0,
            new Vec3(x0, ya, za), new Vec3(x1, yb, zb));
        AddRuleBoard(res, HandlelessPrefix + lower.Id + ".2", lower.Name + "拉手芯板2", BoardRole.HandlelessCore, 1,
            new Vec3(x0, yb, za), new Vec3(x1, yc, zb));
    }

    /// <summary>端板(含海棠造型与后补板)与四周收口条。</summary>
    private static void ComputeFillers(CabinetSpec s, CabinetBuild res)
    {
        foreach (bool left in new[] { true, false })
        {
            FillerSpec filler = left ? s.LeftFiller : s.RightFiller;
            // An end panel and a filler on the same side end the whole method with an error, so no
            // end panel or filler is made at all.
            if (s.EndPanels.Any(e => e.Left == left) && filler != null && filler.Style != FillerStyle.无)
            {
                res.Errors.Add((left ? "左收口条" : "右收口条") + "与端板不能同时设置");
                return;
            }
        }
        bool wrap = s.FillerTopBottomCoversSides;
        double leftReach = PanelReach(s, true);
        double rightReach = PanelReach(s, false);
        double topReach = FillerReach(s.TopFiller);
        double bottomReach = FillerReach(s.BottomFiller);
        // Without wrap, end panels reach down past a bottom filler and up past a top filler; with
        // wrap, the top and bottom fillers pass across the end panels instead.
        double zLow = !wrap && bottomReach > 0 ? -bottomReach : 0;
        double zHigh = s.Height + (!wrap ? topReach : 0);
        // front is the door front plane, or the carcass front when there are no doors or they are
        // inset; panels and fillers measure their Y from it.
        double front = !(s.EffectiveDoorCount > 0 || s.CellDoors.Count > 0 || s.Drawers.Count > 0) || s.Overlay == DoorOverlay.Inset
            ? 0 : -(s.T(DoorKey) + s.DoorBackGap);
        foreach (EndPanel e in s.EndPanels.GroupBy(e => e.Left).Select(g => g.Last()))
        {
            if (!double.IsFinite(e.CabinetGap) || e.CabinetGap < 0)
            {
                res.Errors.Add("端板与柜体间距不合法。");
                continue;
            }
            if (e.Thickness <= 0)
            {
                res.Errors.Add("端板厚度必须大于 0。");
                continue;
            }
            // The panel height includes TopExtra and must be at least 100.
            double top = zHigh + e.TopExtra;
            if (top - zLow < 100)
            {
                res.Errors.Add("端板高度不足 100mm。");
                continue;
            }
            double back = s.Depth + e.BackExtra;
            // Each panel stands CabinetGap outside the carcass, left of 0 or right of the width.
            double x0 = e.Left ? -e.CabinetGap - e.Thickness : s.Width + e.CabinetGap;
            double x1 = x0 + e.Thickness;
            if (e.Haitang)
            {
                double reveal = e.HaitangReveal;
                double flat = e.HaitangFlat;
                double t = e.Thickness;
                // A Haitang panel starts Reveal behind the door front. Its front is bevelled at
                // 45° toward the cabinet, keeping Flat on the outer face, so it meets the door's
                // bevelled end.
                double y0 = front + reveal;
                if (y0 + t - flat >= back - 1)
                {
                    res.Errors.Add("海棠端板进深不足。");
                    continue;
                }
                if (e.Left)
                {
                    AddRuleBoard(res, "end.L", "左海棠端板", BoardRole.EndPanel, 0,
                        new Vec3(x0, y0, zLow), new Vec3(x1, back, top)).Profile = new BoardProfile
                    {
                        ExtrudeAxis = Axis.Z,
                        Points = new List<Vec2> { new(x0, y0), new(x0 + flat, y0), new(x1, y0 + t - flat), new(x1, back), new(x0, back) }
                    };
                }
                else
                {
                    AddRuleBoard(res, "end.R", "右海棠端板", BoardRole.EndPanel, 0,
                        new Vec3(x0, y0, zLow), new Vec3(x1, back, top)).Profile = new BoardProfile
                    {
                        ExtrudeAxis = Axis.Z,
                        Points = new List<Vec2> { new(x1, y0), new(x1, back), new(x0, back), new(x0, y0 + t - flat), new(x1 - flat, y0) }
                    };
                }
            }
            else
            {
                // A plain panel projects FrontReveal ahead of the front plane, the same amount
                // DepthAllowances reserved.
                double y0 = front - e.FrontReveal;
                if (back - y0 < 1)
                {
                    res.Errors.Add("端板进深不足。");
                    continue;
                }
                AddRuleBoard(res, e.Left ? "end.L" : "end.R", e.Left ? "左端板" : "右端板", BoardRole.EndPanel, 0,
                    new Vec3(x0, y0, zLow), new Vec3(x1, back, top));
            }
            if (e.RearFiller)
            {
                // Same width rule as DepthAllowances. The rear filler stands 1 behind the panel's
                // back and is as tall as the panel.
                double fill = e.RearFillerWidth > 0 ? e.RearFillerWidth : Math.Max(0, s.WallGap - e.BackExtra - 2);
                if (fill > 0.5)
                    AddRuleBoard(res, e.Left ? "end.L.rear" : "end.R.rear", e.Left ? "左端板后补板" : "右端板后补板", BoardRole.EndPanel, 0,
                        new Vec3(x0, back + 1, zLow), new Vec3(x1, back + 1 + fill, top));
                else
                    res.Warnings.Add((e.Left ? "左收口条" : "右收口条") + "墙距不足,未加后补板");
            }
        }
        double feet = s.EffectiveKickHeight;
        (double, double) vSpan = wrap ? (feet, s.Height) : (bottomReach > 0 ? -bottomReach : feet, s.Height + topReach);
        (double, double) hSpan = wrap ? (-leftReach, s.Width + rightReach) : (0, s.Width);
        AddFiller(res, s.LeftFiller, "L", "左收口条", Axis.X, 0, -1, vSpan, Axis.Z, front);
        AddFiller(res, s.RightFiller, "R", "右收口条", Axis.X, s.Width, 1, vSpan, Axis.Z, front);
        // A top or bottom filler can start from the carcass's own front setback instead of the
        // door front.
        AddFiller(res, s.TopFiller, "T", "顶收口条", Axis.Z, s.Height, 1, hSpan, Axis.X,
            s.TopFiller?.SetbackFromCarcass ?? false ? s.TopFrontSetback : front);
        AddFiller(res, s.BottomFiller, "B", "底收口条", Axis.Z, 0, -1, hSpan, Axis.X,
            s.BottomFiller?.SetbackFromCarcass ?? false ? s.BottomFrontSetback : front);
    }

    /// <summary>一条收口:平板式一块,L 形为面板加侧板两块。</summary>
    private static void AddFiller(CabinetBuild res, FillerSpec f, string suffix, string name, Axis axis, double edge, int dir,
        (double, double) span, Axis extrude, double front)
    {
        if (f == null || f.Style == FillerStyle.无) return;
        if (f.Width <= 0 || f.Depth <= 0 || f.Thickness <= 0)
        {
            res.Errors.Add(name + "的宽、深、厚必须大于 0");
            return;
        }
        if (f.CabinetGap < 0 || f.WallGap < 0 || f.Setback < 0)
        {
            res.Errors.Add(name + "的间距与后退不能为负");
            return;
        }
        // a0 is the inner face CabinetGap outside the cabinet edge, and a1 the outer face Width
        // further out; dir is −1 on the left and bottom, +1 on the right and top.
        double a0 = edge + dir * f.CabinetGap;
        double a1 = a0 + dir * f.Width;
        double y0 = front + f.Setback;
        // A flat filler is a single board Width wide and Depth deep.
        if (f.Style == FillerStyle.收口条)
        {
            AddRuleBoard(res, "fil." + suffix, name + "板", BoardRole.EndPanel, 0,
                FillerMin(a0, a1, y0, y0 + f.Depth, axis, span), FillerMax(a0, a1, y0, y0 + f.Depth, axis, span));
            return;
        }
        if (f.Width <= f.Thickness || f.Depth <= f.Thickness)
        {
            res.Errors.Add(name + "的宽与深必须大于板厚");
            return;
        }
        // The L style is a face panel across the full width, one thickness deep, plus a side panel
        // one thickness wide running Depth back against the cabinet.
        double b0 = a0;
        double b1 = a0 + dir * f.Thickness;
        double outer = a1;
        double y1 = y0 + f.Thickness;
        Board facePanel = AddRuleBoard(res, "fil." + suffix + ".f", name + "面板", BoardRole.EndPanel, 0,
            FillerMin(a0, a1, y0, y1, axis, span), FillerMax(a0, a1, y0, y1, axis, span));
        Board sidePanel = AddRuleBoard(res, "fil." + suffix + ".s", name + "侧板", BoardRole.EndPanel, 0,
            FillerMin(b0, b1, y0, y0 + f.Depth, axis, span), FillerMax(b0, b1, y0, y0 + f.Depth, axis, span));
        // Matching profiles give a 45° mitre: the face panel's inner end slopes from b0 at the
        // front to b1 at its back face, and the side panel fills the other side of that line.
        facePanel.Profile = new BoardProfile
        {
            ExtrudeAxis = extrude,
            Points = new List<Vec2>
            {
                FillerPoint2(outer, y0, axis), FillerPoint2(b0, y0, axis), FillerPoint2(b1, y1, axis), FillerPoint2(outer, y1, axis)
            }
        };
        sidePanel.Profile = new BoardProfile
        {
            ExtrudeAxis = extrude,
            Points = new List<Vec2>
            {
                FillerPoint2(b0, y0, axis), FillerPoint2(b0, y0 + f.Depth, axis), FillerPoint2(b1, y0 + f.Depth, axis), FillerPoint2(b1, y1, axis)
            }
        };
    }

    /// <summary>后板的入槽/止口:在左右侧板与顶底板上开槽。</summary>
    private static void ComputeBackGrooves(CabinetSpec s, CabinetBuild res)
    {
        Board back = FindBoard(res, CabinetIds.Back);
        if (back != null && s.BackStyle != BackStyle.Surface)
        {
            double depth = s.BackGrooveDepth;
            // The groove is BackGrooveWidth wide, centred on the back's thickness. Example: back
            // 535..540 with width 6 gives 534.5..540.5, which AddClippedGroove trims to the board.
            double extra = s.BackGrooveWidth - back.Size(Axis.Y);
            double y0 = back.Min.Y - extra / 2;
            double y1 = back.Max.Y + extra / 2;
            // A rabbet is open to the rear: it runs from just in front of the back to the carcass
            // depth.
            if (s.BackStyle == BackStyle.Rabbet)
            {
                y0 = back.Min.Y - extra;
                y1 = s.Depth;
            }
            string kind = s.BackStyle == BackStyle.Rabbet ? "止口" : "后板槽";
            Board left = FindBoard(res, CabinetIds.LeftSide);
            // Side grooves run the back's height and top/bottom grooves its width, each cut Depth
            // into the face toward the inside.
            if (left != null)
                AddClippedGroove(res, "L", "左侧板" + kind, left, Face.XMax,
                    new Vec3(left.Max.X - depth, y0, back.Min.Z), new Vec3(left.Max.X, y1, back.Max.Z));
            Board right = FindBoard(res, CabinetIds.RightSide);
            if (right != null)
                AddClippedGroove(res, "R", "右侧板" + kind, right, Face.XMin,
                    new Vec3(right.Min.X, y0, back.Min.Z), new Vec3(right.Min.X + depth, y1, back.Max.Z));
            Board top = FindBoard(res, CabinetIds.Top);
            if (top != null)
                AddClippedGroove(res, "T", "顶侧板" + kind, top, Face.ZMin,
                    new Vec3(back.Min.X, y0, top.Min.Z), new Vec3(back.Max.X, y1, top.Min.Z + depth));
            Board bottom = FindBoard(res, CabinetIds.Bottom);
            if (bottom != null)
                AddClippedGroove(res, "B", "地侧板" + kind, bottom, Face.ZMax,
                    new Vec3(back.Min.X, y0, bottom.Max.Z - depth), new Vec3(back.Max.X, y1, bottom.Max.Z));
        }
        // Handleless joints are added here, after the fillers, so the final ApplyTweaks in
        // RunBuild reaches their core boards.
        foreach (MlsJoint joint in s.MlsJoints)
            AddHandlelessCore(res, joint);
    }

    /// <summary>左右一侧在本体外占用的宽度:端板或收口条(含墙距),取大者。</summary>
    private static double SideAllowance(CabinetSpec s, bool left)
    {
        // The end panel's reach excludes wall gap, while the filler's includes it; the larger
        // wins.
        EndPanel panel = s.EndPanels.LastOrDefault(e => e.Left == left);
        FillerSpec filler = left ? s.LeftFiller : s.RightFiller;
        double f = 0;
        if (panel != null)
            f = Math.Max(f, panel.CabinetGap + panel.Thickness);
        if (filler != null && filler.Style != FillerStyle.无)
            f = Math.Max(f, filler.CabinetGap + filler.Width + filler.WallGap);
        return f;
    }

    internal static double FillerDepth(FillerSpec f)
    {
        // Includes the wall gap, since Build reserves this space inside the outer size.
        if (f == null || f.Style == FillerStyle.无) return 0;
        return f.CabinetGap + f.Width + f.WallGap;
    }

    private static Vec3 Shift(Vec3 p, double dx, double dy, double dz) =>
        new(p.X + dx, p.Y + dy, p.Z + dz);

    /// <summary>
    /// Maps a profile axis to its translation delta; any axis other than X or Y takes dz.
    /// </summary>
    private static double ProfileShift(Axis axis, double dx, double dy, double dz)
    {
        switch (axis)
        {
            case Axis.Y: return dy;
            case Axis.X: return dx;
        }
        return dz;
    }

    /// <summary>
    /// True for NaN and both infinities.
    /// </summary>
    internal static bool IsInvalid(double v) => !double.IsFinite(v);

    private static double ShiftCoord(double v, Axis axis, Vec3 oldMin, Vec3 oldMax, Vec3 newMin, Vec3 newMax)
    {
        // Example: old Z 0..100 with Max +20: a point at 80 moves to 100 and a point at 30 stays
        // put; a point exactly in the middle moves with Min.
        double dMin = newMin[axis] - oldMin[axis];
        double dMax = newMax[axis] - oldMax[axis];
        if (Math.Abs(dMin) <= Tol && Math.Abs(dMax) <= Tol) return v;
        return Math.Abs(v - oldMin[axis]) <= Math.Abs(oldMax[axis] - v) ? v + dMin : v + dMax;
    }

    private static bool IsTouched(CabinetSpec s, Board b) =>
        s.Tweaks.ContainsKey(b.Id) || CabinetIds.IsAdded(b.Id) || CabinetIds.IsQuick(b.Id);

    internal static bool IsSide(Board b) =>
        b != null && b.Role is BoardRole.SideLeft or BoardRole.SideRight;

    internal static bool IsTopOrBottom(Board b) =>
        b != null && b.Role is BoardRole.Top or BoardRole.Bottom;

    /// <summary>左右一侧端板或收口条伸出本体的距离(不含墙距)。</summary>
    private static double PanelReach(CabinetSpec s, bool left)
    {
        // Unlike SideAllowance, a panel wins outright here and wall gap is left out, because this
        // sets where the fillers' corners reach.
        EndPanel panel = s.EndPanels.LastOrDefault(e => e.Left == left);
        if (panel != null) return panel.CabinetGap + panel.Thickness;
        FillerSpec filler = left ? s.LeftFiller : s.RightFiller;
        if (filler != null && filler.Style != FillerStyle.无) return filler.CabinetGap + filler.Width;
        return 0;
    }

    internal static double FillerReach(FillerSpec f)
    {
        if (f == null || f.Style == FillerStyle.无) return 0;
        return f.CabinetGap + f.Width;
    }

    private static Vec3 FillerPoint(double along, double y, double spanValue, Axis axis) =>
        axis != Axis.X ? new Vec3(spanValue, y, along) : new Vec3(along, y, spanValue);

    private static Vec3 FillerMin(double a, double b, double y0, double y1, Axis axis, (double, double) span) =>
        FillerPoint(Math.Min(a, b), y0, span.Item1, axis);

    private static Vec3 FillerMax(double a, double b, double y0, double y1, Axis axis, (double, double) span) =>
        FillerPoint(Math.Max(a, b), y1, span.Item2, axis);

    private static Vec2 FillerPoint2(double along, double y, Axis axis) =>
        axis != Axis.X ? new Vec2(y, along) : new Vec2(along, y);

    private static void AddClippedGroove(CabinetBuild res, string suffix, string name, Board board, Face face, Vec3 min, Vec3 max)
    {
        // The groove box is clipped to the board; an empty result adds no groove.
        var lo = new Vec3(Math.Max(min.X, board.Min.X), Math.Max(min.Y, board.Min.Y), Math.Max(min.Z, board.Min.Z));
        var hi = new Vec3(Math.Min(max.X, board.Max.X), Math.Min(max.Y, board.Max.Y), Math.Min(max.Z, board.Max.Z));
        if (hi.X - lo.X <= Tol || hi.Y - lo.Y <= Tol || hi.Z - lo.Z <= Tol) return;
        res.Grooves.Add(new Groove { Id = BackGroovePrefix + suffix, BoardId = board.Id, Face = face, Min = lo, Max = hi, Name = name });
    }
}
