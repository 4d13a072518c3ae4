/*
 * Applies quick single-cell edits to a product. Each public method first rejects a product with no
 * generated cabinet. It then locates the front-view cell under (x, z) with CellFinder, changes a
 * cloned CabinetSpec, and hands that clone to Commit. Commit rebuilds a cloned product with
 * CabinetProducts.TryRebuild. Whenever a check or the rebuild fails, the caller gets the original
 * product back unchanged, together with a message. Drawers, cell doors and rods are limited to one
 * per cell: each existing item's cell is re-resolved and its boundary ids are compared with the
 * target cell's. Groups and lights get no such check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennevio.Core.Framework;

namespace Zennevio.Core;

/// <summary>
/// 单格快捷加件器：定格 → 加件 → 全量重建。
/// 同格已有同类抽屉/门/吊杆时不重复添加、返回说明。
/// </summary>
public static class CellEditor
{
    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens, and only the first 8 are kept, so ids are
    /// short and unique only with high probability.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>加搁板/内立板阵列入当前格。</summary>
    public static EditOutcome AddGroup(
        Product source, AddedKind kind, double x, double z, QuickDrawSettings q,
        GroupMode mode = GroupMode.Equal, bool fromHigh = false, double offset = 0, int? count = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var spec = source.Cabinet.Clone();
        // On failure this returns null along with a reason, and that reason becomes the rejection
        // message.
        var cell = CellFinder.ResolveFront(source.Boards, x, z, out var reason);

        if (cell == null)
        {
            return Reject(source, reason!);
        }

        // With FromEdge the count is always 1. Otherwise an explicit count or the shelf/upright
        // default is used, floored at 1. For example, count 0 gives 1, and count null for a shelf
        // with ShelfCount 2 gives 2.
        var group = new BoardGroup
        {
            Id = NewId(),
            BoundaryIds = cell.Bounds,
            Kind = kind,
            SeedX = x,
            SeedZ = z,
            Mode = mode,
            FromHigh = fromHigh,
            Offset = offset,
            Count = mode == GroupMode.FromEdge ? 1 : Math.Max(1, count ?? (kind == AddedKind.Shelf ? q.ShelfCount : q.UprightCount))
        };
        // The thickness may be null, because both settings are nullable. Front inset and rear gap
        // apply only to shelves; uprights get 0.
        group.Thickness = kind == AddedKind.Shelf ? q.ShelfThickness : q.UprightThickness;
        group.FrontInset = kind == AddedKind.Shelf ? q.ShelfFrontInset : 0;
        group.RearGap = kind == AddedKind.Shelf ? q.ShelfRearGap : 0;
        // The lower bound was already forced to 1 above, so the accepted range is 1 to 20. A count
        // of 21 is rejected and the spec is discarded.
        if (group.Count > 20)
        {
            return Reject(source, DomainTexts.CellGroup_Over20);
        }
        spec.Groups.Add(group);

        return Commit(source, spec, $"{DomainTexts.CellOp_Added}{group.Describe()}");
    }

    /// <summary>加抽屉：按默认配置加入本格（同格已有抽屉则拒绝）。</summary>
    public static EditOutcome AddDrawer(Product source, double x, double z, QuickDrawSettings q, int? count = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var cell = CellFinder.ResolveFront(source.Boards, x, z, out var reason);

        if (cell == null)
        {
            return Reject(source, reason!);
        }

        var spec = source.Cabinet.Clone();

        // Each existing drawer is resolved again against the current boards. It occupies this cell
        // only when its boundary ids match the cell's bounds in the same order. Drawers whose cell
        // no longer resolves are ignored.
        foreach (var existing in spec.Drawers)
        {
            var owner = CellFinder.ResolveAttachment(source.Boards, existing.BoundaryIds, existing.SeedX, existing.SeedZ, out _);

            if (owner != null && owner.Bounds.SequenceEqual(cell.Bounds))
            {
                return Reject(source, DomainTexts.CellDrawer_Occupied);
            }
        }

        // The template is cloned so the new drawer does not share the settings object. It keeps
        // the template's Count unless count is given, clamped to 1 to 20 (25 becomes 20).
        var drawer = q.Drawer.Clone();
        drawer.Id = NewId();
        drawer.SeedX = x;
        drawer.SeedZ = z;
        drawer.BoundaryIds = cell.Bounds;

        if (count is { } n)
        {
            drawer.Count = Math2.Clamp(n, 1, 20);
        }

        spec.Drawers.Add(drawer);

        return Commit(source, spec, $"{DomainTexts.CellOp_DrawerAdded}{drawer.Count}{DomainTexts.CellOp_DrawerLayers}");
    }

    /// <summary>加单格门：定格时不计整门扇，扇数 1~12；原有整门在无单格门时退出。</summary>
    public static EditOutcome AddCellDoor(Product source, double x, double z, QuickDrawSettings q, int? count = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var spec = source.Cabinet.Clone();
        // This is the suffix for the result message. It is switched to the "exited" text only when
        // whole doors are actually turned off below.
        var dropped = DomainTexts.CellOp_FullDoorCleared;

        // Placing the first cell door on a cabinet that still has whole doors sets DoorCount to 0.
        // Later cell doors leave DoorCount alone.
        if (spec.EffectiveDoorCount > 0 && spec.CellDoors.Count == 0)
        {
            spec.DoorCount = 0;
            dropped = DomainTexts.CellOp_FullDoorExited;
        }

        // source.Boards still holds the whole-door leaves from the last build, because DoorCount =
        // 0 only takes effect on rebuild. Those leaves are filtered out so the cell behind them
        // can be resolved. Door-role boards whose id lacks the prefix are kept.
        var enclosure = source.Boards.Where(b => b.Role != BoardRole.Door || !b.Id.StartsWith(ShellBuilder.DoorIdPrefix, StringComparison.Ordinal)).ToList();
        var cell = CellFinder.ResolveFront(enclosure, x, z, out var reason);

        if (cell == null)
        {
            return Reject(source, reason!);
        }

        foreach (var existing in spec.CellDoors)
        {
            var owner = CellFinder.ResolveAttachment(enclosure, existing.BoundaryIds, existing.SeedX, existing.SeedZ, out _);

            if (owner != null && owner.Bounds.SequenceEqual(cell.Bounds))
            {
                return Reject(source, DomainTexts.CellDoor_Occupied);
            }
        }

        var door = new CellDoor
        {
            Id = NewId(),
            BoundaryIds = cell.Bounds,
            SeedX = x,
            SeedZ = z,
            Count = Math.Max(1, Math.Min(12, count ?? q.Door.Count)),
            LeftCover = q.Door.LeftCover,
            RightCover = q.Door.RightCover,
            TopCover = q.Door.TopCover,
            BottomCover = q.Door.BottomCover,
            RevealLeft = q.Door.RevealLeft,
            RevealRight = q.Door.RevealRight,
            RevealTop = q.Door.RevealTop,
            RevealBottom = q.Door.RevealBottom,
            MidGap = q.Door.MidGap
        };
        spec.CellDoors.Add(door);

        return Commit(source, spec, $"{DomainTexts.CellOp_DoorAdded}{door.Count}{DomainTexts.CellOp_DoorLeaves}{dropped}");
    }

    /// <summary>加灯槽：靠哪条边（未给则按落点取最近边），离前/后距离与槽宽/深取自设置。</summary>
    public static EditOutcome AddLight(Product source, double x, double z, QuickDrawSettings q, CellEdge? edge = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var cell = CellFinder.ResolveFront(source.Boards, x, z, out var reason);

        if (cell == null)
        {
            return Reject(source, reason!);
        }

        // When no edge is given, Fitting.EdgeOf picks one from the cell's min/max X and Z and the
        // pick point.
        var resolved = edge ?? Fitting.EdgeOf(cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z);

        var spec = source.Cabinet.Clone();
        var light = new LightStrip
        {
            Id = NewId(),
            BoundaryIds = cell.Bounds,
            SeedX = x,
            SeedZ = z,
            Edge = resolved,
            FromRear = q.LightFromRear,
            Distance = q.LightFromFront,
            Width = q.LightGrooveWidth,
            Depth = q.LightGrooveDepth
        };
        spec.Lights.Add(light);

        // Numbers are shown with at most one decimal, so 80.25 displays as 80.3.
        return Commit(source, spec,
            $"{DomainTexts.CellOp_LightAdded}{Fitting.EdgeName(resolved)}{DomainTexts.CellOp_LightCountTemplate}{(light.FromRear ? DomainTexts.CellOp_End_Rear : DomainTexts.CellOp_End_Front)}{DomainTexts.CellOp_FrontSepTemplate}{light.Distance:0.#}{DomainTexts.CellOp_LightGapTemplate}{light.Width:0.#}{DomainTexts.CellOp_SlotDepthTemplate}{light.Depth:0.#}{DomainTexts.CellOp_QualityAppend}");
    }

    /// <summary>加吊杆：长为本格宽减两端内退（同格已有吊杆则拒绝）。</summary>
    public static EditOutcome AddRod(Product source, double x, double z, QuickDrawSettings q)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var cell = CellFinder.ResolveFront(source.Boards, x, z, out var reason);

        if (cell == null)
        {
            return Reject(source, reason!);
        }

        var spec = source.Cabinet.Clone();

        foreach (var existing in spec.Rods)
        {
            var owner = CellFinder.ResolveAttachment(source.Boards, existing.BoundaryIds, existing.SeedX, existing.SeedZ, out _);

            if (owner != null && owner.Bounds.SequenceEqual(cell.Bounds))
            {
                return Reject(source, DomainTexts.CellRod_Occupied);
            }
        }

        // The rod stores only its indent; its length is derived from the cell on rebuild.
        spec.Rods.Add(new ClothesRod { Id = NewId(), BoundaryIds = cell.Bounds, SeedX = x, SeedZ = z, Indent = q.RodIndent });

        // The reported length is the cell's X size minus both indents; for example, a cell 800
        // wide with indent 10 gives 780.
        return Commit(source, spec, $"{DomainTexts.CellOp_RodAdded}{cell.Size(Axis.X) - 2 * q.RodIndent:0.#}{DomainTexts.CellOp_QualityAppend}");
    }

    /// <summary>整门扇：门数 1~2 或自动（清掉 <see cref="CellDoor" />、门分割、铰位与门的 Tweak）。</summary>
    public static EditOutcome WholeDoors(Product source, int? count = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var spec = source.Cabinet.Clone();
        // The number of cleared cell doors is kept for the message before the list is emptied.
        var singlesCleared = spec.CellDoors.Count;
        spec.CellDoors.Clear();
        // A positive count is capped at 2 (3 becomes 2), while null or a value of 0 or less sets
        // null, meaning automatic.
        spec.DoorCount = count is > 0 ? Math.Min(2, count.Value) : null;
        spec.DoorSplit = null;
        spec.HingeZ.Clear();

        // ToList copies the matching keys first, because removing entries while enumerating Keys
        // would throw.
        foreach (var key in spec.Tweaks.Keys.Where(k => k.StartsWith(ShellBuilder.DoorIdPrefix, StringComparison.Ordinal)).ToList())
        {
            spec.Tweaks.Remove(key);
        }

        return Commit(source, spec, DomainTexts.CellOp_DoorsWhole + (singlesCleared > 0 ? $"{DomainTexts.CellOp_DoorsWhole_Cleared}{singlesCleared}{DomainTexts.CellOp_DoorsWhole_Full}" : DomainTexts.CellOp_DoorsWhole_Auto));
    }

    /// <summary>加缝处理：两板间加一处接缝（款式 1~3），参数取自默认值；涉及这两板的原有接缝先移除。</summary>
    public static EditOutcome AddMls(Product source, string lowerId, string upperId, int style, MlsJoint? defaults = null)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var lower = source.FindBoard(lowerId);
        var upper = source.FindBoard(upperId);

        if (lower == null || upper == null)
        {
            return Reject(source, DomainTexts.CellMls_NotFound);
        }

        var spec = source.Cabinet.Clone();
        var d = defaults ?? new MlsJoint();
        // The old joint is removed if it uses lowerId as its lower board or upperId as its upper
        // board. As a result, a board keeps at most one joint on each side.
        spec.MlsJoints.RemoveAll(j => j.LowerId == lowerId || j.UpperId == upperId);
        spec.MlsJoints.Add(new MlsJoint
        {
            LowerId = lowerId,
            UpperId = upperId,
            Style = Math2.Clamp(style, 1, 3),
            Flat = d.Flat,
            Bevel = d.Bevel,
            Reveal = d.Reveal,
            Board = d.Board,
            CoreHeight = d.CoreHeight
        });

        return Commit(source, spec, $"{DomainTexts.CellOp_MlsAdd}{style}{DomainTexts.CellOp_MlsAddLower}{lower.Name}{DomainTexts.CellOp_MlsAddUpper}{upper.Name}{(style == 2 ? DomainTexts.CellOp_MlsAddEnds : DomainTexts.CellOp_MlsAddSingle)}");
    }

    /// <summary>删缝处理：移除以该板为下板的接缝（没有则拒绝）。</summary>
    public static EditOutcome RemoveMls(Product source, string lowerId)
    {
        if (source.Cabinet == null)
        {
            return Reject(source, DomainTexts.Product_NotGeneratedProject);
        }

        var spec = source.Cabinet.Clone();

        // RemoveAll returns the number of joints removed, and 0 means this board had no joint as
        // lower board.
        if (spec.MlsJoints.RemoveAll(j => j.LowerId == lowerId) == 0)
        {
            return Reject(source, DomainTexts.CellMls_NoJoint);
        }

        return Commit(source, spec, DomainTexts.CellMls_Removed);
    }

    /// <summary>全量重建（失败不改原对象；成功则 Revision 加一）。</summary>
    private static EditOutcome Commit(Product source, CabinetSpec spec, string description)
    {
        // The product is cloned before the new spec is assigned, so a failed rebuild leaves source
        // untouched. Revision is incremented only after a successful rebuild.
        var next = source.Clone();
        next.Cabinet = spec;

        if (!CabinetProducts.TryRebuild(next, out var error))
        {
            return Reject(source, error!);
        }

        next.Revision++;

        return new EditOutcome(true, next, description);
    }

    /// <summary>
    /// The same source instance is returned, flagged as unsuccessful, with the message.
    /// </summary>
    private static EditOutcome Reject(Product source, string message) => new(false, source, message);
}
