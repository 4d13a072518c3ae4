/*
 * Every method calls Clone on the group, makes its change on the copy and returns that copy.
 * SetWallLength, SetWidth and SetMode each set one value. MoveBoundary reads current positions and
 * widths from an ElevationLayout, then writes fixed widths for two neighbouring members into the
 * copy. Insert and Remove add or drop members and adjust Order.
 */
namespace Zennevio.Core;

/// <summary>立面グループの編集操作。元のグループは変えずに複製を返す</summary>
public static class ElevationEdit
{
    public static ElevationGroup SetWallLength(ElevationGroup g, double length)
    {
        var c = g.Clone(); c.WallLength = length; return c;
    }

    /// <summary>右隣との境を d だけ動かす。両側とも固定寸法になる。
    /// どちらかの幅が 0 以下になるなら何もしない</summary>
    public static ElevationGroup MoveBoundary(ElevationGroup g, ElevationLayout lay,
        string leftProductId, double d, out string error, string? rightProductId = null)
    {
        // Default message for the case where no single right neighbour is found; each early return
        // below overwrites it, and a successful move empties it.
        error = Translation.Get().ElevationMoveNeedsTwo;
        var c = g.Clone();
        var A = lay.Find(leftProductId);
        if (A is null) { error = Translation.Get().ElevationNoId; return g; }
        // A right neighbour is any other placement whose left edge lies within 0.5 of A's right
        // edge and whose vertical span overlaps A's by more than 0.001; rightProductId, when
        // given, narrows this to that one product. For example, if A is at X=0 with Width=600,
        // only placements with X between 599.5 and 600.5 qualify.
        var right = lay.Places.Where(p => p.ProductId != leftProductId
                                        && Math.Abs(p.X - (A.X + A.Width)) <= .5
                                        && Math.Min(A.Z + A.Height, p.Z + p.Height) > Math.Max(A.Z, p.Z) + .001
                                        && (rightProductId == null || rightProductId == p.ProductId))
                        .ToArray();
        if (right.Length != 1) { error = right.Length == 0 ? Translation.Get().ElevationNoRight : Translation.Get().ElevationMultipleRight; return g; }
        var B = right[0];
        var mA = c.Find(A.ProductId); var mB = c.Find(B.ProductId);
        // Widths come from the layout and are written into the copy's members. For example, A=600,
        // B=400 and d=50 give 650 and 350.
        mA.Mode = WidthMode.Fixed; mA.FixedWidth = A.Width + d;
        mB.Mode = WidthMode.Fixed; mB.FixedWidth = B.Width - d;
        // Returning g drops the modified copy, so a rejected move leaves no changed widths behind;
        // d=-600 on A=600 gives 0 and is rejected.
        if (mA.FixedWidth <= 0 || mB.FixedWidth <= 0) { error = Translation.Get().ElevationMoveTooFar; return g; }
        error = "";
        return c;
    }
    public static ElevationGroup SetWidth(ElevationGroup g, string productId, double width)
    {
        var c = g.Clone();
        var m = c.Find(productId);
        // An unknown id returns the copy unchanged.
        if (m is not null) { m.Mode = WidthMode.Fixed; m.FixedWidth = width; }
        return c;
    }
    public static ElevationGroup SetMode(ElevationGroup g, string productId, WidthMode mode)
    {
        var c = g.Clone();
        var m = c.Find(productId);
        if (m is not null) m.Mode = mode;
        return c;
    }
    public static ElevationGroup Insert(ElevationGroup g, string productId, ElevationLayer layer,
        int order, WidthMode mode = WidthMode.Auto, double fixedWidth = 0)
    {
        var c = g.Clone();
        // Every member at or after the insertion point moves back one, whatever its layer. Orders
        // 0,1,2 with order=1 become 0,2,3, and the new member takes 1.
        foreach (var m in c.Members.Where(m => m.Order >= order))
            m.Order += 1;
        c.Members.Add(new ElevationMember
        {
            ProductId = productId, Layer = layer, Order = order,
            Mode = mode, FixedWidth = fixedWidth
        });
        return c;
    }
    public static ElevationGroup Remove(ElevationGroup g, string productId)
    {
        var c = g.Clone();
        // All members with this id are removed, and the remaining Order values are not renumbered.
        c.Members.RemoveAll(m => m.ProductId == productId);
        return c;
    }
}
