/*
 * Turns a cabinet design model into millimetre positions for each group and board, collecting
 * errors and warnings in the result instead of throwing. Compute first checks heights. It then
 * snaps free boards to the side bounds and the top line, which narrows the usable span and can
 * lower the top line. Width is shared among non-wall groups that are not stack followers, laid
 * left to right with their side panels. Stack members are set on their lead's column, and
 * unstacked wall units fill the gaps between placed base units. Boundary, overlap and auto-board
 * passes run last because they read the finished Places list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zennevio.Workbench.Composer;

/// <summary>
/// 柜体布局引擎：把设计参数换算为各组件的布局坐标（毫米）。
///
/// 坐标约定：X 向右为正，Z 向上为正。
/// </summary>
public static class ComposerLayout
{
    /// <summary>
    /// Millimetre tolerance for most comparisons in this class, so values within 0.5 of a limit
    /// count as equal. Bands use 2 mm and boundary overlap uses 1 mm instead.
    /// </summary>
    private const double Eps = 0.5;

    /// <summary>
    /// Module width used when a Module-mode group's WidthValue is not above Eps.
    /// </summary>
    public const double DefaultModule = 50d;

    /// <summary>
    /// Rounds to one decimal and formats with the invariant culture, so messages always use a dot
    /// as the decimal separator; e.g. 12.345 gives "12.3" and 20.0 gives "20".
    /// </summary>
    public static string Num(double v) => Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Always returns a result, even with errors; callers read Ok. Places end up in model group
    /// order, not X order.
    /// </summary>
    public static ComposerLayoutResult Compute(ComposerModel m)
    {
        var r = new ComposerLayoutResult();

        if (m.TotalLength <= Eps) r.Errors.Add("柜体总长必须大于 0。");
        if (m.TotalHeight <= Eps) r.Errors.Add("柜体总高必须大于 0。");
        // Only an error when a wall group exists, because only wall units extend up to the top
        // line.
        if (m.TopLine <= m.WallBottom + Eps)
        {
            if (m.Groups.Any(g => g.Kind == ComposerKind.Wall))
                r.Errors.Add("顶部切口线 " + Num(m.TopLine) + "mm 不高于地柜墙板顶面 " + Num(m.WallBottom));
        }
        if (m.TopLine > m.TotalHeight + Eps)
            r.Errors.Add("顶部切口线 " + Num(m.TopLine) + "mm 高于柜体总高 " + Num(m.TotalHeight));
        // Only warns when both wall and base groups are present, since the overlap can only show
        // between them.
        if (m.WallBottom < m.BaseHeight - Eps)
        {
            if (m.Groups.Any(g => g.Kind == ComposerKind.Wall) && m.Groups.Any(g => g.Kind == ComposerKind.Base))
                r.Warnings.Add("地柜墙板顶面 " + Num(m.WallBottom) + "mm 低于地柜体顶面 " + Num(m.BaseHeight) + "mm，两者视图将重叠。");
        }

        // 可用宽度（吸附到边界的自由板会收窄可用范围）
        double left = m.LeftTrim;
        double right = m.TotalLength - m.RightTrim;
        double wallTop = m.TopLine;
        // Must run before the bounds are stored and widths are shared, because snapped boards move
        // left/right inward and can lower wallTop. E.g. length 3000, no trims, an 18 mm board
        // snapped left: left becomes 18 and availW 2982.
        SnapBoards(m, r, ref left, ref right, ref wallTop);
        r.CabinetLeft = left;
        r.CabinetRight = right;
        r.TopLine = wallTop;
        double availW = right - left;
        if (availW <= Eps && m.Groups.Count > 0) r.Errors.Add("削切量过大，没有可用宽度。");

        var places = new Dictionary<string, ComposerPlace>(StringComparer.Ordinal);

        // 构建共用立柱映射
        var stackMembers = new Dictionary<string, ComposerGroup>(StringComparer.Ordinal);
        // The first group in model order with a given StackGroup, of any kind, becomes its lead;
        // later groups with the same name are followers.
        foreach (var g in m.Groups)
        {
            if (string.IsNullOrEmpty(g.StackGroup)) continue;
            if (!stackMembers.ContainsKey(g.StackGroup)) stackMembers[g.StackGroup] = g;
        }
        bool IsFollower(ComposerGroup g) =>
            !string.IsNullOrEmpty(g.StackGroup)
            && stackMembers.TryGetValue(g.StackGroup, out var lead)
            && lead.Id != g.Id;

        // Only these groups share the horizontal span: non-wall groups that are either unstacked
        // or a stack lead. Wall units are placed later on columns or in gaps.
        var variable = m.Groups.Where(g => g.Kind != ComposerKind.Wall && !IsFollower(g)).ToList();
        var stackLead = new Dictionary<string, ComposerPlace>(StringComparer.Ordinal);
        var stackTopByGroup = new Dictionary<string, double>(StringComparer.Ordinal);

        if (variable.Count > 0)
        {
            // Clamping to 0 keeps a negative span from being distributed; the shortfall then shows
            // up as negative leftover.
            var widths = DistributeWidths(m, variable, Math.Max(0, availW), r, out double leftover, "间隔板");
            r.Leftover = leftover;

            if (leftover > Eps)
                r.Warnings.Add(variable.Any(g => g.WidthMode == ComposerWidthMode.Module)
                    ? "模数组合后有 " + Num(leftover) + "mm 剩余宽度，已铺开为板件间距。"
                    : "组合总宽小于可用宽度，有 " + Num(leftover) + "mm 剩余宽度，已铺开为板件间距。");
            if (leftover < -Eps)
                r.Errors.Add("组合已超出可用宽度 " + Num(-leftover) + "mm，超出部分被剪裁。");

            // 铺排主组件
            double cursor = left;
            for (int i = 0; i < variable.Count; i++)
            {
                var g = variable[i];
                double pl = g.LeftPanel ? m.PanelThickness : 0;
                double pr = g.RightPanel ? m.PanelThickness : 0;
                cursor += pl;

                var p = Place(m, g, cursor, widths[i], pl, pr, wallTop, r);
                places[g.Id] = p;
                // Records the lead's place and top so followers and stacked wall units can reuse
                // its column.
                if (!string.IsNullOrEmpty(g.StackGroup))
                {
                    stackLead[g.StackGroup] = p;
                    stackTopByGroup[g.StackGroup] = p.Top;
                }

                cursor += widths[i] + pr;
            }
        }

        // 共用立柱的后续非吊柜件依次叠放在立柱已排高度之上
        foreach (var g in m.Groups.Where(x => x.Kind != ComposerKind.Wall && IsFollower(x)))
        {
            // Followers whose lead was not placed among the main groups are skipped and get no
            // place.
            if (!stackLead.TryGetValue(g.StackGroup, out var holder)) continue;

            // An explicit Elevation wins; otherwise the unit sits on the running stack top,
            // updated below, so followers pile up in model order. E.g. lead top 720, follower
            // height 300: Z 720, and the next follower starts at 1020.
            double elevation = g.Elevation ?? stackTopByGroup[g.StackGroup];
            double height = m.HeightOf(g, wallTop);
            double depth = m.DepthOf(g);
            // Followers take the lead's X, width and panels, with no front-alignment offset on Y.
            double y = m.WallGap;
            if (elevation + height > m.TotalHeight + Eps)
                r.Errors.Add("「" + g.Name + "」顶面 " + Num(elevation + height) + "mm 超出柜体总高 " + Num(m.TotalHeight));

            var p = new ComposerPlace(g.Id, g.Kind, holder.X, holder.Width,
                elevation, height, y, depth, holder.PanelLeft, holder.PanelRight);
            places[g.Id] = p;
            stackTopByGroup[g.StackGroup] = p.Top;
        }

        // 共用立柱的吊柜：默认落在立柱已排高度与墙柜底线中较高者之上
        foreach (var g in m.Groups.Where(x => x.Kind == ComposerKind.Wall
                     && !string.IsNullOrEmpty(x.StackGroup)
                     && stackLead.ContainsKey(x.StackGroup)))
        {
            var holder = stackLead[g.StackGroup];

            // Sits on whichever is higher, the wall baseline or the stack. E.g. WallBottom 1400,
            // stack top 1020: support is 1400.
            double support = stackTopByGroup.TryGetValue(g.StackGroup, out double stackTop)
                ? Math.Max(m.WallBottom, stackTop)
                : m.WallBottom;
            double elevation = g.Elevation ?? support;
            // Without an explicit height, it fills up to the top line with a 150 mm floor. E.g.
            // top 2200 and elevation 1400 give 800; elevation 2100 gives 150.
            double height = g.Height ?? Math.Max(150, wallTop - elevation);
            double depth = m.DepthOf(g);
            // Front alignment moves the unit forward so its front meets the full depth. E.g.
            // TotalDepth 600 and depth 350 give an extra 250.
            double extra = g.WallAlign == ComposerWallAlign.Front
                ? m.TotalDepth - depth
                : 0;
            double y = m.WallGap + extra;
            if (elevation + height > m.TotalHeight + Eps)
                r.Errors.Add("「" + g.Name + "」顶面 " + Num(elevation + height) + "mm 超出柜体总高 " + Num(m.TotalHeight));

            // The stack top is not advanced here, so several stacked wall units in one group share
            // the same support unless they set Elevation.
            places[g.Id] = new ComposerPlace(g.Id, g.Kind, holder.X, holder.Width,
                elevation, height, y, depth, holder.PanelLeft, holder.PanelRight);
        }

        // 独立吊柜：按相邻地柜之间的空当分批铺排
        var standalone = new List<ComposerGroup>();
        // Tracks the outer right edge of the last placed base unit; unstacked wall units fill from
        // here to the next base unit.
        double cursorX = left;
        ComposerPlace? lastPlace = null;

        // 把积攒的独立件铺进 cursorX 到 x 之间，再为前后相接的组件记录分节边界。
        void Flush(double x, ComposerPlace? next)
        {
            if (standalone.Count > 0)
            {
                // The gap runs from the previous base unit's outer right edge to the next base
                // unit's outer left edge, or to the right bound.
                double avail = x - cursorX;
                if (avail <= Eps) r.Errors.Add("「" + standalone[0].Name + "」与前一连续件之间没有剩余空间。");

                var widths = DistributeWidths(m, standalone, Math.Max(0, avail), r, out double leftover, "独立件");
                if (leftover > Eps) r.Warnings.Add("「" + standalone[0].Name + "」一行内还有 " + Num(leftover) + "mm 剩余。");
                if (leftover < -Eps) r.Errors.Add("独立件超出可用宽度 " + Num(-leftover) + "mm，超出部分被剪裁。");

                double xx = cursorX;
                for (int i = 0; i < standalone.Count; i++)
                {
                    var g = standalone[i];
                    double pl = g.LeftPanel ? m.PanelThickness : 0;
                    double pr = g.RightPanel ? m.PanelThickness : 0;
                    xx += pl;
                    places[g.Id] = Place(m, g, xx, widths[i], pl, pr, wallTop, r);
                    xx += widths[i] + pr;
                }
            }

            // Chains previous base, batched wall units and next base, then tests each neighbouring
            // pair. This runs even with no wall units, so adjacent base units are tested too;
            // AddBoundary drops pairs that do not touch or overlap vertically.
            var chain = new List<ComposerPlace>();
            if (lastPlace != null) chain.Add(lastPlace);
            chain.AddRange(standalone.Select(g => places[g.Id]));
            if (next != null) chain.Add(next);
            for (int i = 0; i + 1 < chain.Count; i++)
                AddBoundary(r, chain[i], chain[i + 1]);

            // Emptied so the next gap starts a new batch.
            standalone.Clear();
        }

        // Groups are visited in model order, so wall units are batched by where they appear
        // between base groups in the list. Only Base groups close a batch; stacked wall units are
        // not batched.
        foreach (var g in m.Groups)
        {
            if (g.Kind == ComposerKind.Wall)
            {
                if (string.IsNullOrEmpty(g.StackGroup) || !stackLead.ContainsKey(g.StackGroup))
                    standalone.Add(g);
                continue;
            }

            // Base followers also have places by now, so they close a batch as well.
            if (g.Kind == ComposerKind.Base && places.TryGetValue(g.Id, out var bp))
            {
                Flush(bp.OuterX, bp);
                cursorX = bp.OuterRight;
                lastPlace = bp;
            }
        }
        // The last batch fills up to the right bound.
        Flush(right, null);

        // 主组件之间的分节边界
        var sorted = variable.Select(g => places[g.Id]).ToList();
        for (int i = 0; i + 1 < sorted.Count; i++)
            AddBoundary(r, sorted[i], sorted[i + 1]);

        // Only groups that received a place are added; skipped followers are absent.
        foreach (var g in m.Groups)
            if (places.TryGetValue(g.Id, out var pp))
                r.Places.Add(pp);

        // 未吸附的自由板：检查与柜体的重合及超高
        foreach (var board in r.Boards.Where(b => !b.Merged))
        {
            // Matches on X and Z overlap above Eps only; depth is not compared.
            var covered = r.Places.FirstOrDefault(p
                => Overlap(board.X, board.X + board.Width, p.OuterX, p.OuterRight) > Eps
                && Overlap(board.Z, board.Z + board.Height, p.Z, p.Top) > Eps);
            var free = m.FindBoard(board.BoardId);
            if (covered != null && free != null)
                r.Warnings.Add("台面板「" + free.Name + "」与柜体重合，绘图时「"
                    + m.Find(covered.GroupId)?.Name + "」将被台面遮挡。");
            if (board.Z + board.Height > m.TotalHeight + Eps && free != null)
                r.Errors.Add("台面板「" + free.Name + "」顶面 " + Num(board.Z + board.Height) + "mm 超出柜体总高 " + Num(m.TotalHeight));
        }

        // Runs last because it reads the filled Places list.
        AddAutoBoards(m, r);
        return r;
    }

    /// <summary>
    /// 生成自动板件：柜体表面台面与墙下窄墙板。
    /// </summary>
    private static void AddAutoBoards(ComposerModel m, ComposerLayoutResult r)
    {
        // 柜体表面台面
        if (m.CountertopEnabled)
        {
            // Non-positive thickness falls back to 20 with a 4 mm floor; e.g. 2 gives 4 and 0
            // gives 20.
            double thickness = Math.Max(4, m.CountertopThickness > 0 ? m.CountertopThickness : 20);
            double overhang = Math.Max(0, m.CountertopOverhang);
            // Sorted by outer left edge because ConsecutiveBands expects ascending order.
            var items = r.Places.Where(p => p.Kind == ComposerKind.Base).OrderBy(p => p.OuterX).ToList();
            foreach (var band in ConsecutiveBands(items))
            {
                double depth = band.Items.Max(p => p.Depth);
                double y = band.Items.Min(p => p.Y);
                // Spans the band's outer edges at its highest top, using the deepest member plus
                // overhang, with Y from the smallest member Y.
                r.AutoBoards.Add(new ComposerBoardPlace("cbtop-" + band.Index,
                    band.Left,
                    band.Top,
                    band.Right - band.Left,
                    thickness,
                    y,
                    depth + overhang,
                    true,
                    "柜体表面台面（顶视图）"));
            }
        }

        // 墙下窄墙板：按连续相接的吊柜分段，贴在其底面下方。
        if (m.WallBottomPanelEnabled)
        {
            // Same rule as the countertop thickness but with 18 as the fallback.
            double thickness = Math.Max(4, m.WallBottomPanelThickness > 0 ? m.WallBottomPanelThickness : 18);
            var items = r.Places.Where(p => p.Kind == ComposerKind.Wall).OrderBy(p => p.OuterX).ToList();
            foreach (var band in ConsecutiveBands(items))
            {
                double depth = band.Items.Max(p => p.Depth);
                double y = band.Items.Min(p => p.Y);
                // Placed just under the lowest wall unit in the band, so its top meets that unit's
                // bottom.
                double wallFaceZ = band.Items.Min(p => p.Z);
                r.AutoBoards.Add(new ComposerBoardPlace("wbp-" + band.Index,
                    band.Left,
                    wallFaceZ - thickness,
                    band.Right - band.Left,
                    thickness,
                    y,
                    depth,
                    true,
                    "墙下窄墙板（顶视图）"));
            }
        }
    }

    /// <summary>把连续相接（间距不超过 2mm）的组件归为一段；序号依次递增。</summary>
    private static List<(int Index, double Left, double Right, double Top, List<ComposerPlace> Items)> ConsecutiveBands(List<ComposerPlace> items)
    {
        // Expects items sorted by OuterX; an empty input gives an empty list.
        var result = new List<(int, double, double, double, List<ComposerPlace>)>();
        if (items.Count == 0) return result;

        int index = 0;
        double bandL = items[0].OuterX;
        double bandR = items[0].OuterRight;
        double bandTop = items[0].Top;
        var members = new List<ComposerPlace> { items[0] };
        for (int i = 1; i < items.Count; i++)
        {
            var p = items[i];
            // A gap of up to 2 mm, or an overlap, joins the band. E.g. band right 1218: OuterX
            // 1220 joins, OuterX 1221 starts a new band. Math.Max keeps the edge when a member
            // lies inside the band.
            if (p.OuterX <= bandR + 2)
            {
                bandR = Math.Max(bandR, p.OuterRight);
                bandTop = Math.Max(bandTop, p.Top);
                members.Add(p);
                continue;
            }

            result.Add((index++, bandL, bandR, bandTop, members));
            bandL = p.OuterX;
            bandR = p.OuterRight;
            bandTop = p.Top;
            members = new List<ComposerPlace> { p };
        }
        // The open band is only added after the loop, so the last band is not lost.
        result.Add((index, bandL, bandR, bandTop, members));
        return result;
    }

    private static ComposerPlace Place(ComposerModel m, ComposerGroup g, double x, double w, double pl, double pr, double topLine, ComposerLayoutResult r)
    {
        double elevation = m.ElevationOf(g);
        double height = m.HeightOf(g, topLine);
        double depth = m.DepthOf(g);
        // Front alignment applies only to Wall units here; other kinds stay at WallGap.
        double extra = g.Kind == ComposerKind.Wall && g.WallAlign == ComposerWallAlign.Front
            ? m.TotalDepth - depth
            : 0;
        double y = m.WallGap + extra;

        // The top overflow is checked only when the height is valid, so one bad height gives one
        // error.
        if (height <= Eps) r.Errors.Add("「" + g.Name + "」计算高度 " + Num(height) + "mm 无效。");
        else if (elevation + height > m.TotalHeight + Eps)
            r.Errors.Add("「" + g.Name + "」顶面 " + Num(elevation + height) + "mm 超出柜体总高 " + Num(m.TotalHeight));
        if (depth <= Eps) r.Errors.Add("「" + g.Name + "」深度 " + Num(depth) + "mm 无效。");
        if (g.Kind == ComposerKind.Wall && g.WallAlign == ComposerWallAlign.Front && depth > m.TotalDepth + Eps)
            r.Warnings.Add("「" + g.Name + "」深度超过底柜总深，将侵入底柜。");

        return new ComposerPlace(g.Id, g.Kind, x, w, elevation, height, y, depth, pl, pr);
    }

    /// <summary>
    /// 相邻两组件外沿相接且竖向重叠不小于 1mm 时，记录一条分节边界；同一对组件只记录一次。
    /// </summary>
    private static void AddBoundary(ComposerLayoutResult res, ComposerPlace left, ComposerPlace right)
    {
        // Outer edges must meet within Eps; a gap or overlap between the units gives no boundary.
        if (Math.Abs(left.OuterRight - right.OuterX) > Eps) return;

        // The boundary covers only the shared vertical span. E.g. base 100–820 next to wall
        // 1400–2200 gives a negative span, so none is added.
        double z0 = Math.Max(left.Z, right.Z);
        double z1 = Math.Min(left.Top, right.Top);
        if (z1 - z0 < 1) return;
        // Flush and the main pass can both test the same base-to-base pair, so duplicates are
        // dropped.
        if (res.Boundaries.Any(b => b.LeftId == left.GroupId && b.RightId == right.GroupId)) return;

        res.Boundaries.Add(new ComposerBoundary(left.GroupId, right.GroupId, left.OuterRight, z0, z1));
    }

    /// <summary>
    /// Positive result is the overlap length; zero or negative means touching or apart. E.g.
    /// (0,100) and (80,200) give 20.
    /// </summary>
    private static double Overlap(double a0, double a1, double b0, double b1)
        => Math.Min(a1, b1) - Math.Max(a0, b0);

    /// <summary>
    /// 自由板吸附：竖板贴近左右边界时并入边界并收窄可用宽度；
    /// 横板贴近顶部切口线时并入切口线；其余按原位放置。
    /// </summary>
    private static void SnapBoards(ComposerModel m, ComposerLayoutResult r, ref double left, ref double right, ref double top)
    {
        // A negative snap distance is treated as 0, so only exact contact snaps.
        double snap = Math.Max(0, m.SnapDistance);
        foreach (var board in m.Boards)
        {
            // Boards with an invalid size are not added to Boards at all.
            if (board.Width <= Eps || board.Height <= Eps)
            {
                r.Errors.Add("台面板「" + board.Name + "」尺寸无效。");
                continue;
            }

            // Board Y is relative to the wall gap.
            double y = m.WallGap + board.Y;
            double depth = board.Depth;
            // Square boards count as vertical.
            bool vertical = board.Height >= board.Width;

            if (vertical && Overlap(board.Z, board.Z + board.Height, 0, top) > Eps)
            {
                // Either edge within snap of the left bound counts. The board moves to the bound
                // and the bound advances by its width, so a later board snaps against the new
                // edge. E.g. left 0, X 5, width 18, snap 10: the board goes to 0 and left becomes
                // 18.
                if (Math.Abs(board.X - left) <= snap || Math.Abs(board.X + board.Width - left) <= snap)
                {
                    r.Boards.Add(new ComposerBoardPlace(board.Id, left, board.Z, board.Width, board.Height, y, depth, true, "左侧吸附板"));
                    left += board.Width;
                    continue;
                }
                if (Math.Abs(board.X + board.Width - right) <= snap || Math.Abs(board.X - right) <= snap)
                {
                    // The right bound moves first, so the board sits just inside the old bound.
                    right -= board.Width;
                    r.Boards.Add(new ComposerBoardPlace(board.Id, right, board.Z, board.Width, board.Height, y, depth, true, "右侧吸附板"));
                    continue;
                }
            }

            if (!vertical && Overlap(board.X, board.X + board.Width, left, right) > Eps)
            {
                // A board whose top is near the top line is moved just below it, and the line
                // drops. E.g. top 2200, Z 2170, height 30: top becomes 2170.
                if (Math.Abs(board.Z + board.Height - top) <= snap)
                {
                    top -= board.Height;
                    r.Boards.Add(new ComposerBoardPlace(board.Id, board.X, top, board.Width, board.Height, y, depth, true, "顶部吸附板"));
                    continue;
                }
                if (Math.Abs(board.Z - top) <= snap)
                {
                    // A board resting on the line that would pass the total height lowers the top
                    // line itself, so the board fits under the total height.
                    if (top + board.Height > m.TotalHeight + Eps)
                        top = m.TotalHeight - board.Height;
                    r.Boards.Add(new ComposerBoardPlace(board.Id, board.X, top, board.Width, board.Height, y, depth, true, "顶部吸附板"));
                    continue;
                }
            }

            // Unsnapped boards keep their coordinates and Merged is false; Compute checks them for
            // overlap and height later.
            r.Boards.Add(new ComposerBoardPlace(board.Id, board.X, board.Z, board.Width, board.Height, y, depth, false, "自由板"));
        }
    }

    /// <summary>
    /// 求解一组组件的宽度分配：显式宽度直接占用，其余均分（模数件按模数向下取整），
    /// 取整余量并入最后一个非模数件。
    /// </summary>
    /// <param name="model">柜体模型；用于读取侧板厚度与最小宽度。</param>
    /// <param name="components">待求解的组件序列。</param>
    /// <param name="fillable">可由组件及其侧板占用的总宽度。</param>
    /// <param name="r">诊断清单（错误/警告）。</param>
    /// <param name="leftover">输出：无法再分配的剩余宽度。</param>
    /// <param name="label">提示信息中对这组组件的称呼。</param>
    /// <returns>每个组件的宽度，与输入一一对应。</returns>
    internal static List<double> DistributeWidths(ComposerModel model, List<ComposerGroup> components,
        double fillable, ComposerLayoutResult r, out double leftover, string label)
    {
        var widths = new double[components.Count];

        // 显式宽度件直接占用；侧板厚度一并扣除
        double fixedSum = 0;
        double panels = 0;
        var splitIndexes = new List<int>();
        for (int i = 0; i < components.Count; i++)
        {
            var g = components[i];
            // Panels are counted for every component, explicit or not.
            panels += (g.LeftPanel ? model.PanelThickness : 0) + (g.RightPanel ? model.PanelThickness : 0);
            if (g.WidthMode == ComposerWidthMode.Explicit)
            {
                if (g.WidthValue <= Eps) r.Errors.Add("「" + g.Name + "」宽度必须大于 0。");
                // A negative explicit width is clamped to 0 after the error is reported.
                widths[i] = Math.Max(0, g.WidthValue);
                fixedSum += widths[i];
            }
            else splitIndexes.Add(i);
        }

        // E.g. fillable 2400, one explicit 600, three components each with two 18 mm panels:
        // panels 108 and free 1692.
        double free = fillable - fixedSum - panels;
        leftover = free;
        // With only explicit widths, leftover is whatever is still free, negative if they overrun.
        if (splitIndexes.Count == 0) return widths.ToList();

        double avg = free / splitIndexes.Count;
        // When the even share is below the minimum, each split width is floored to the share (at
        // least 0), and leftover is what stays unassigned.
        if (avg < model.MinGroupWidth - Eps)
        {
            r.Errors.Add(free > Eps
                ? $"{label}均分后约 {Num(free)}mm，均分到 {splitIndexes.Count} 个后低于最小宽度 {Num(model.MinGroupWidth)}"
                : label + "之间没有可分配宽度，缺少 " + Num(-free) + "mm。");
            foreach (int i in splitIndexes) widths[i] = Math.Max(0, Math.Floor(avg));
            leftover = free - splitIndexes.Sum(i => widths[i]);
            return widths.ToList();
        }

        // 模数拆分
        double usedByPlaced = 0;
        var flexible = new List<int>();
        foreach (int i in splitIndexes)
        {
            var g = components[i];
            if (g.WidthMode == ComposerWidthMode.Module)
            {
                double module = g.WidthValue > Eps ? g.WidthValue : DefaultModule;
                // Rounds down to whole modules; 1e-9 keeps an exact multiple from losing a module
                // to floating error. E.g. avg 846 and module 50 give 800.
                widths[i] = Math.Floor(avg / module + 1e-9) * module;
                if (widths[i] <= Eps)
                {
                    r.Errors.Add("「" + g.Name + "」无法放进，模数 " + Num(module) + "mm 过大。");
                    widths[i] = 0;
                }
            }
            else
            {
                widths[i] = Math.Floor(avg + 1e-9);
                flexible.Add(i);
            }
            usedByPlaced += widths[i];
        }

        double extra = free - usedByPlaced;
        if (flexible.Count > 0)
        {
            // The rounding remainder goes to the last flexible component. E.g. free 1692, module
            // 800 and flexible 846 leave 46, so the flexible width becomes 892 and leftover is 0.
            // With only module components, the 46 stays as leftover.
            widths[flexible[flexible.Count - 1]] += extra;
            extra = 0;
        }
        leftover = extra;

        for (int i = 0; i < components.Count; i++)
        {
            // Checked after the remainder is added; explicit widths and zero widths from failed
            // modules are skipped.
            if (widths[i] < model.MinGroupWidth - Eps
                && components[i].WidthMode != ComposerWidthMode.Explicit
                && widths[i] > Eps)
                r.Errors.Add("「" + components[i].Name + "」拆分宽度 " + Num(widths[i]) + "mm 低于最小宽度 " + Num(model.MinGroupWidth) + "mm。");
        }
        return widths.ToList();
    }
}
