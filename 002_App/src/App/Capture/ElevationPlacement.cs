/*
 * Holds one member's outer X and Z within an elevation group, and these values are fixed after
 * construction. CloneForGroup copies the group and repoints the member to its counterpart in the
 * copy. ComputeExtent passes the stored values with a spec to ElevationEngine.
 */
using Zennevio.Core;

namespace App.Capture
{
    /// <summary>
    /// 立面グループ内での部材の配置位置を保持する。
    /// </summary>
    internal sealed class ElevationPlacement
    {
        private readonly ElevationGroup group;
        private readonly ElevationMember member;
        private readonly double memberOuterX;
        private readonly double memberZ;

        public ElevationGroup Group => group;

        public ElevationMember Member => member;

        public double MemberOuterX => memberOuterX;

        public double MemberZ => memberZ;

        public ElevationPlacement(ElevationGroup group, ElevationMember member, double memberOuterX, double memberZ)
        {
            this.group = group;
            this.member = member;
            this.memberOuterX = memberOuterX;
            this.memberZ = memberZ;
        }

        public ElevationPlacement CloneForGroup()
        {
            var clonedGroup = Group.Clone();
            // The member is looked up by ProductId in the copy. If it is not found, the original
            // member is kept, and it then does not belong to the cloned group.
            return new ElevationPlacement(clonedGroup, clonedGroup.Find(Member.ProductId) ?? Member, MemberOuterX, MemberZ);
        }

        public ElevationEngine.OuterExtent ComputeExtent(CabinetSpec spec)
        {
            return ElevationEngine.ComputeOuterExtent(Group, Member, spec, MemberOuterX, MemberZ);
        }
    }
}
