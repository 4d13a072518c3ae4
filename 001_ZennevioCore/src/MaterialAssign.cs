/*
 * Resolves and assigns board materials in three layers: the board's own MaterialId, then the
 * cabinet's PartMaterials keyed by board id, then the cabinet's per-category table chosen by the
 * board's role. Resolve reads the layers in that order. Assign writes the first two layers for
 * chosen boards. AssignSlot writes the category table and clears the first two layers for every
 * board in that category so the table takes effect. Without a cabinet, only a board's own
 * MaterialId counts.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Core;

/// <summary>
/// 材料分配。面板自带 MaterialId 为覆盖,
/// 无自带时回退柜体分配表 PartMaterials[板件 Id],再回退分类数据。
///
/// role → 分类:
///  Door/DrawerFace → Door;Back(后板)→ Back;
///  抽侧/抽背/抽底/抽屉条带 → Drawer;
///  其余 → Carcass。
/// </summary>
public static class MaterialAssign
{
    /// <summary>按 BoardRole 归入分类。</summary>
    public static MaterialSlot SlotOf(BoardRole role) => role switch
    {
        BoardRole.Door or BoardRole.DrawerFace        => MaterialSlot.Door,
        BoardRole.Back                                => MaterialSlot.Back,
        BoardRole.DrawerSide or BoardRole.DrawerBack
            or BoardRole.DrawerBottom or BoardRole.DrawerStrip => MaterialSlot.Drawer,
        _                                             => MaterialSlot.Carcass,
    };

    /// <summary>解析一块板的有效材料 id(null=保持原板名)。</summary>
    public static string? Resolve(Product p, Board b)
    {
        if (!string.IsNullOrWhiteSpace(b.MaterialId)) return b.MaterialId; // 面板自带覆盖
        var c = p.Cabinet;
        // With no cabinet there is nothing to fall back on, so null is returned.
        if (c is null) return null;
        // A blank PartMaterials entry is skipped and resolution falls through to the category
        // table.
        if (c.PartMaterials is not null
            && c.PartMaterials.TryGetValue(b.Id, out var assigned)
            && !string.IsNullOrWhiteSpace(assigned)) return assigned;
        return c.Materials?.Get(SlotOf(b.Role)); // 分类数据回退
    }

    /// <summary>给一组板设定材料(写板自带覆盖;有箱体时同步写部件分配表)。
    /// 返回受影响板数。</summary>
    public static int Assign(Product p, IEnumerable<string> boardIds, string? materialId)
    {
        // A blank id is normalized to null, which clears the override instead of storing blank
        // text.
        var id = string.IsNullOrWhiteSpace(materialId) ? null : materialId;
        var n = 0;
        // Distinct makes a repeated id count once in the returned total.
        foreach (var bid in boardIds.Distinct())
        {
            var b = p.FindBoard(bid);
            // Unknown board ids are skipped and not counted.
            if (b is null) continue;
            b.MaterialId = id;
            if (p.Cabinet is { } cab)
            {
                cab.PartMaterials ??= new Dictionary<string, string>();
                // Removing the entry, rather than storing null, lets Resolve fall back to the
                // category table.
                if (id is null)
                    cab.PartMaterials.Remove(bid);
                else
                    cab.PartMaterials[bid] = id;
            }
            n++;
        }
        return n;
    }

    /// <summary>按材质分类赋材。有箱体时写 Materials 表并清本类
    /// PartMaterials 与板自带覆盖;无箱体退化为逐板覆盖。
    /// 返回受影响板数。</summary>
    public static int AssignSlot(Product p, MaterialSlot slot, string? materialId)
    {
        var id = string.IsNullOrWhiteSpace(materialId) ? null : materialId;
        var n = 0;
        if (p.Cabinet is { } cab)
        {
            cab.Materials ??= new CabinetMaterials();
            p.Cabinet.Materials.Set(slot, id);
            // 清本类下部件覆盖(否则表不生效)
            p.Cabinet.PartMaterials ??= new Dictionary<string, string>();
            // The count includes every board in this category, whether or not it had an override.
            foreach (var b in p.Boards)
            {
                if (SlotOf(b.Role) != slot) continue;
                p.Cabinet.PartMaterials.Remove(b.Id);
                b.MaterialId = null;
                n++;
            }
        }
        else
        {
            // With no cabinet there is no table, so the material is written onto each matching
            // board.
            foreach (var b in p.Boards)
            {
                if (SlotOf(b.Role) != slot) continue;
                b.MaterialId = id;
                n++;
            }
        }
        return n;
    }
}
