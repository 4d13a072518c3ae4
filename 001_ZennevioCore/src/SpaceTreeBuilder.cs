/*
 * Builds the SpaceNode tree for a product. The root is the inner cavity bounded by the cabinet's
 * side, bottom, top and back boards, or the bounding box of all boards when there is no cabinet.
 * The private Build recurses from there. A box is split along X by uprights spanning its full
 * height, otherwise along Z by shelves spanning its full width. Each child receives a list of the
 * board IDs around it. Leaves, and nodes at depth 8, collect the door, drawer, adjustable and back
 * boards whose centre lies in them.
 */
namespace Zennevio.Core;

/// <summary>空间树构建器。对齐 Python 侧(SpaceTree.py 的 <c>build_space_tree</c>)。
/// 递归策略:先按 X 轴用竖板(立板)分割,再按 Z 轴用横板(层板)分割,最多 8 层。</summary>
public static class SpaceTreeBuilder
{
    /// <summary>
    /// Clearance used by every gap test: a box span must exceed it, and a splitter must sit more
    /// than this far inside the box.
    /// </summary>
    private const double MinGap = 0.5;

    /// <summary>从产品构建执行空间树。无柜体时以板件包围盒为根。</summary>
    public static SpaceNode? Build(Product p)
    {
        if (p.Boards.Count == 0)
        {
            return null;
        }

        List<string> boundIds = new List<string>();
        Vec3 rootMin, rootMax;

        if (p.Cabinet is not null)
        {
            Board? l = p.FindBoard(j.fh.avp());
            Board? r = p.FindBoard(j.fh.avr());
            Board? b = p.FindBoard(j.fh.avt());
            Board? t = p.FindBoard(j.fh.avv());
            Board? back = p.FindBoard(j.fh.awi());

            if (l is not null)
            {
                boundIds.Add(l.Id);
            }

            if (r is not null)
            {
                boundIds.Add(r.Id);
            }

            if (b is not null)
            {
                boundIds.Add(b.Id);
            }

            if (t is not null)
            {
                boundIds.Add(t.Id);
            }

            if (back is not null)
            {
                boundIds.Add(back.Id);
            }

            // A missing side falls back to the cabinet's outer extent. The bottom falls back to
            // the effective kick height rather than 0, which keeps the plinth out of the root. Y
            // always starts at 0.
            double innerMinX = l is not null ? l.Max.X : 0.0;
            double innerMaxX = r is not null ? r.Min.X : p.Cabinet.Width;
            double innerMinZ = b is not null ? b.Max.Z : p.Cabinet.EffectiveKickHeight;
            double innerMaxZ = t is not null ? t.Min.Z : p.Cabinet.Height;
            double innerMinY = 0.0;
            double innerMaxY = back is not null ? back.Min.Y : p.Cabinet.Depth;

            // For example, a 600-wide cabinet with 18-thick sides gives X from 18 to 582. The root
            // is rejected, returning null, only when some span is 0.5 or less.
            if (innerMaxX <= innerMinX + MinGap || innerMaxZ <= innerMinZ + MinGap || innerMaxY <= innerMinY + MinGap)
            {
                return null;
            }

            rootMin = new Vec3(innerMinX, innerMinY, innerMinZ);
            rootMax = new Vec3(innerMaxX, innerMaxY, innerMaxZ);
        }
        else
        {
            rootMin = new Vec3(
                p.Boards.Min(bd => bd.Min.X),
                p.Boards.Min(bd => bd.Min.Y),
                p.Boards.Min(bd => bd.Min.Z));
            rootMax = new Vec3(
                p.Boards.Max(bd => bd.Max.X),
                p.Boards.Max(bd => bd.Max.Y),
                p.Boards.Max(bd => bd.Max.Z));
        }

        // Only shelves and uprights can split a box; all boards are still passed down for content
        // assignment.
        List<Board> structBoards = p.Boards
            .Where(bd => bd.Role == BoardRole.Shelf || bd.Role == BoardRole.Upright)
            .ToList();

        return Build(j.fh.bqg(), j.fh.bqh(), rootMin, rootMax, boundIds, structBoards, p.Boards, 0);
    }

    private static SpaceNode Build(
        string nodeId,
        string label,
        Vec3 mn,
        Vec3 mx,
        List<string> boundIds,
        List<Board> structBoards,
        List<Board> allBoards,
        int depth)
    {
        SpaceNode node = new SpaceNode
        {
            Id = nodeId,
            Label = label,
            Min = mn,
            Max = mx,
            BoundBoardIds = boundIds,
        };

        // A node at depth 8 becomes a leaf even if more splitters would fit.
        const int MaxDepth = 8;
        if (depth >= MaxDepth)
        {
            AssignContent(node, allBoards);
            return node;
        }

        // X 分割优先(竖板),支持多竖板
        List<Board> uprights = structBoards
            .Where(b2 => b2.Role == BoardRole.Upright &&
                         b2.Min.X > mn.X + MinGap && b2.Max.X < mx.X - MinGap &&
                         b2.Min.Z <= mn.Z + MinGap && b2.Max.Z >= mx.Z - MinGap)
            .OrderBy(b2 => b2.Min.X)
            .ToList();

        // A qualifying upright lies inside the box in X by more than MinGap and covers its full Z
        // span; uprights are taken left to right. A shorter upright can still split a child box
        // after a shelf cut.
        if (uprights.Count > 0)
        {
            node.SplitAxis = Axis.X;
            double curMinX = mn.X;
            int cnt = 0;
            // prevId and poppedId are the parent's first two bounds, normally its left and right
            // boards. curId holds the board to the left of the next child.
            string prevId = boundIds.Count > 0 ? boundIds[0] : j.fh.auy();
            string poppedId = boundIds.Count > 1 ? boundIds[1] : j.fh.auy();
            string curId = prevId;

            // A child's bounds are its left and right boards, then the parent's other bounds in
            // order, without the parent's two X sides, empty IDs or duplicates.
            List<string> MergeNotPopped(string a, string b)
            {
                return new List<string> { a, b }
                    .Concat(boundIds.Where(id => id != prevId && id != poppedId))
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Distinct()
                    .ToList();
            }

            foreach (Board upright in uprights)
            {
                // A gap of MinGap or less, such as two touching uprights, yields no child, but the
                // upright still advances the edge and becomes the next left board.
                if (upright.Min.X > curMinX + MinGap)
                {
                    // cnt++ runs while the Id is built, so the first child gets the Id suffix _x0
                    // and the label #1.
                    node.Children.Add(Build(
                        $"{nodeId}_x{cnt++}",
                        $"竖分割#{cnt}",
                        new Vec3(curMinX, mn.Y, mn.Z),
                        new Vec3(upright.Min.X, mx.Y, mx.Z),
                        MergeNotPopped(curId, upright.Id),
                        structBoards,
                        allBoards,
                        depth + 1));
                }

                curMinX = upright.Max.X;
                curId = upright.Id;
            }

            // The last child runs from the final upright to the right edge and takes poppedId, the
            // parent's right board, as its right bound.
            if (mx.X > curMinX + MinGap)
            {
                node.Children.Add(Build(
                    $"{nodeId}_x{cnt++}",
                    $"竖分割#{cnt}",
                    new Vec3(curMinX, mn.Y, mn.Z),
                    new Vec3(mx.X, mx.Y, mx.Z),
                    MergeNotPopped(curId, poppedId),
                    structBoards,
                    allBoards,
                    depth + 1));
            }

            // Returning here means a node is never split along both axes.
            return node;
        }

        // Z 分割(横隔板)
        List<Board> shelves = structBoards
            .Where(b2 => b2.Role == BoardRole.Shelf && b2.Min.Z > mn.Z + MinGap &&
                         b2.Max.Z < mx.Z - MinGap && b2.Min.X <= mn.X + MinGap && b2.Max.X >= mx.X - MinGap)
            .OrderBy(b2 => b2.Min.Z)
            .ToList();

        if (shelves.Count > 0)
        {
            node.SplitAxis = Axis.Z;
            double curMinZ = mn.Z;
            int cnt = 0;
            // Indexes 2/3 hold bottom/top, since both merges keep the root order of the sides.
            string prevId = boundIds.Count > 2 ? boundIds[2] : j.fh.auy();
            string poppedId = boundIds.Count > 3 ? boundIds[3] : j.fh.auy();
            string curId = prevId;

            // This one keeps the parent's first two bounds (the X sides) in front, puts the new
            // bottom/top boards at index 2/3, and adds the parent's other bounds after them.
            List<string> MergeNotPopped(string a, string b)
            {
                return boundIds.Take(2)
                    .Concat(new[] { a, b })
                    .Concat(boundIds.Skip(2).Where(id => id != prevId && id != poppedId))
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Distinct()
                    .ToList();
            }

            // Same walk as for uprights, bottom to top; the final child takes poppedId, the
            // parent's top, as its upper bound.
            foreach (Board shelf in shelves)
            {
                if (shelf.Min.Z > curMinZ + MinGap)
                {
                    node.Children.Add(Build(
                        $"{nodeId}_z{cnt++}",
                        $"横分割#{cnt}",
                        new Vec3(mn.X, mn.Y, curMinZ),
                        new Vec3(mx.X, mx.Y, shelf.Min.Z),
                        MergeNotPopped(curId, shelf.Id),
                        structBoards,
                        allBoards,
                        depth + 1));
                }

                curMinZ = shelf.Max.Z;
                curId = shelf.Id;
            }

            if (mx.Z > curMinZ + MinGap)
            {
                node.Children.Add(Build(
                    $"{nodeId}_z{cnt++}",
                    $"横分割#{cnt}",
                    new Vec3(mn.X, mn.Y, curMinZ),
                    new Vec3(mx.X, mx.Y, mx.Z),
                    MergeNotPopped(curId, poppedId),
                    structBoards,
                    allBoards,
                    depth + 1));
            }

            return node;
        }

        AssignContent(node, allBoards);
        return node;
    }

    private static void AssignContent(SpaceNode node, List<Board> boards)
    {
        foreach (Board bd in boards)
        {
            // Shelves and uprights are never content; back boards are, even though the root can
            // also list the back among its bounds.
            if (bd.Role == BoardRole.Door || bd.Role == BoardRole.Drawer || bd.Role == BoardRole.DrawerFront || bd.Role == BoardRole.Adjustable || bd.Role == BoardRole.Back)
            {
                Vec3 center = new Vec3(
                    (bd.Min.X + bd.Max.X) / 2.0,
                    (bd.Min.Y + bd.Max.Y) / 2.0,
                    (bd.Min.Z + bd.Max.Z) / 2.0);
                // The 5.0 tolerance lets a centre up to 5 units outside a face still count, so a
                // board near a shared face can be listed in two adjacent leaves.
                if (node.Contains(center, 5.0))
                {
                    node.ContentBoardIds.Add(bd.Id);
                }
            }
        }
    }
}
