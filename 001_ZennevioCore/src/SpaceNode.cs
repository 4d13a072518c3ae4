/*
 * Represents one axis-aligned box in a tree of boxes, with the IDs of the boards bounding it and
 * of the content boards inside it. Contains tests a point with a tolerance, and FindLeafAt uses it
 * to descend to the leaf holding a point. Clone copies the whole subtree and its ID lists, so
 * editing the copy leaves the original tree unchanged.
 */
namespace Zennevio.Core;

/// <summary>执行空间树节点(Python 的 SpaceNode)。描述柜体内部被板件切出的矩形空间,
/// 沿 X/Z 递归分割;叶子 = 最终执行空间。</summary>
public sealed class SpaceNode
{
    /// <summary>节点 ID。</summary>
    public string Id { get; set; } = j.fh.bqg();
    /// <summary>节点标签。</summary>
    public string Label { get; set; } = j.fh.bqh();
    /// <summary>包围盒最小角。</summary>
    public Vec3 Min { get; set; }
    /// <summary>包围盒最大角。</summary>
    public Vec3 Max { get; set; }
    /// <summary>分割轴(Python 的 <c>split_axis</c>:'X'、'Z' 或 null)。</summary>
    public Axis? SplitAxis { get; set; }
    /// <summary>子节点。</summary>
    public List<SpaceNode> Children { get; set; } = new List<SpaceNode>();
    /// <summary>绑定板件(结构板件)ID(Python 的 <c>bound_board_ids</c>)。</summary>
    public List<string> BoundBoardIds { get; set; } = new List<string>();
    /// <summary>内容板件(标准内容板件)ID(Python 的 <c>content_board_ids</c>)。</summary>
    public List<string> ContentBoardIds { get; set; } = new List<string>();

    /// <summary>Python 的 <c>size(axis)</c>:该轴向的跨度。</summary>
    public double Size(Axis a) => Max[a] - Min[a];

    /// <summary>Python 的 <c>Contains</c>:点是否落在本节点包围盒内(含容差)。</summary>
    public bool Contains(Vec3 pt, double tol = 0.01)
    {
        // Each bound is widened by tol on both sides. With the default 0.01, a point at X = Max.X
        // + 0.005 still counts as inside.
        return pt.X >= Min.X - tol && pt.X <= Max.X + tol &&
               pt.Y >= Min.Y - tol && pt.Y <= Max.Y + tol &&
               pt.Z >= Min.Z - tol && pt.Z <= Max.Z + tol;
    }

    /// <summary>Python 的 <c>FindLeafAt</c>。</summary>
    public SpaceNode? FindLeafAt(Vec3 pt)
    {
        // Subtrees whose box misses the point are pruned. Children are tried in list order and the
        // first leaf found wins, which decides the case where a shared face matches two siblings
        // within the tolerance.
        if (!Contains(pt, 0.01))
        {
            return null;
        }

        foreach (SpaceNode child in Children)
        {
            SpaceNode? found = child.FindLeafAt(pt);
            if (found is not null)
            {
                return found;
            }
        }

        // An inner node whose children all miss the point returns null rather than itself, so only
        // leaves are ever returned.
        return Children.Count == 0 ? this : null;
    }

    /// <summary>Python 的 <c>__deepcopy__</c>:深拷贝整棵子树。</summary>
    public SpaceNode Clone()
    {
        return new SpaceNode
        {
            Id = Id,
            Label = Label,
            Min = Min,
            Max = Max,
            SplitAxis = SplitAxis,
            Children = Children.Select(c => c.Clone()).ToList(),
            BoundBoardIds = new List<string>(BoundBoardIds),
            ContentBoardIds = new List<string>(ContentBoardIds),
        };
    }
}
