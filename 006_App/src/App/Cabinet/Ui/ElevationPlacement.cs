/*
 * Pairs an elevation group with one of its members and that member's outer X and Z position.
 * Extent computation is passed to ElevationEngine with those stored values.
 */
using Zennevio.Core;

namespace App.Cabinet.Ui;

internal sealed class ElevationPlacement
{
    private readonly ElevationGroup _group;
    private readonly ElevationMember _member;
    private readonly double _memberOuterX;
    private readonly double _memberZ;

    public ElevationGroup Group => _group;
    public ElevationMember Member => _member;
    public double MemberOuterX => _memberOuterX;
    public double MemberZ => _memberZ;

    public ElevationPlacement(ElevationGroup group, ElevationMember member, double memberOuterX, double memberZ)
    {
        _group = group;
        _member = member;
        _memberOuterX = memberOuterX;
        _memberZ = memberZ;
    }

    /// <summary>
    /// Clones the group and finds the member again by ProductId inside the clone, so the copy
    /// points into its own group. If the member is not found, it falls back to the original member
    /// object.
    /// </summary>
    public ElevationPlacement Copy()
    {
        var group = Group.Clone();
        return new ElevationPlacement(
            group,
            group.Find(Member.ProductId) ?? Member,
            MemberOuterX,
            MemberZ);
    }

    public ElevationEngine.OuterExtent ComputeOuterExtent(CabinetSpec spec)
    {
        return ElevationEngine.ComputeOuterExtent(Group, Member, spec, MemberOuterX, MemberZ);
    }
}
