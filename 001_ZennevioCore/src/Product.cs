/*
 * Holds a whole project document: boards, views, holes, grooves, fittings, warnings and optional
 * cabinet, dimension and space-tree data. Besides lookup by board Id, it edits view placements in
 * place. ShiftViews moves view origins, and ShiftCuts moves section positions, when content moves
 * along an axis. EnforceAlignment copies an origin from each view's target view. Clone builds a
 * deep copy so edits to it leave the source unchanged.
 */
namespace Zennevio.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// <para>
/// 项目文档：板件（Boards）与视图（Views），以及孔、槽、五金件等附属数据。
/// </para>
/// <para>
/// 板件几何用 Min/Max 包围盒；Profile 字段描述侧板异形轮廓。
/// </para>
/// </summary>
public sealed class Product
{
    /// <summary>
    /// Defaults to 2, the only value ProductJson.Read leaves after accepting 1 or 2.
    /// </summary>
    public int Schema { get; set; } = 2;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";

    /// <summary>修订号。</summary>
    public long Revision { get; set; }

    public List<Board> Boards { get; set; } = new();
    public List<ViewPlacement> Views { get; set; } = new();
    public CabinetSpec? Cabinet { get; set; }

    /// <summary>板件孔。</summary>
    public List<Hole> Holes { get; set; } = new();
    /// <summary>板件槽。</summary>
    public List<Groove> Grooves { get; set; } = new();
    /// <summary>五金件。</summary>
    public List<Fitting> Fittings { get; set; } = new();

    /// <summary>文档中登记的警告。</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>尺寸设置。</summary>
    public DimSettings? Dims { get; set; }
    public Vec3? Solid3D { get; set; }

    /// <summary>空间树；读入时若缺失且有柜体参数则补建。</summary>
    public SpaceNode? SpaceTree { get; set; }

    // ── 查询 ─────────────────────────────────────────────

    public Board? FindBoard(string id) => Boards.Find(a => a.Id == id);

    /// <summary>
    /// 沿 axis 平移量 d(mm)：屏幕轴为 axis 的视图按视图符号平移 OriginX/OriginY，
    /// 已有的 AutoOriginX/AutoOriginY 同步平移。
    /// </summary>
    public void ShiftViews(Axis axis, double d)
    {
        foreach (var v in Views)
        {
            // Looks up which document axes this view shows on screen horizontal and vertical, and
            // their signs; only the side view has a horizontal sign of -1.
            var (asU, asV) = ViewAxes.Of(v.Kind);
            var (sx, sy) = ViewAxes.SignOf(v.Kind);

            // 水平轴 → 文档坐标 x
            if (asU == axis)
            {
                // E.g. shifting along Y by 50 moves the side view's OriginX by -50 (its horizontal
                // axis is Y with sign -1). It moves the top view's OriginY by +50 (its vertical
                // axis is Y). It leaves the front view alone (it shows X and Z).
                v.OriginX += sx * d;
                // AutoOriginX follows only when already set, so a null value stays null and still
                // marks an origin not written by layout.
                if (v.AutoOriginX != null) v.AutoOriginX += sx * d;
            }
            // 竖直轴 → 文档坐标 y
            if (asV == axis)
            {
                v.OriginY += sy * d;
                if (v.AutoOriginY != null) v.AutoOriginY += sy * d;
            }
        }
    }

    /// <summary>剖面位置只在深度轴等于 axis 的视图上反向跟随移动。</summary>
    public void ShiftCuts(Axis axis, double d)
    {
        foreach (var v in Views)
        {
            // Views without a section position are skipped.
            if (v.CutAt == null) continue;
            var (depth, _) = ViewAxes.DepthOf(v.Kind);
            // The cut moves opposite to d; e.g. a front view has depth Y, so shifting Y by 30
            // changes CutAt from 200 to 170.
            if (depth == axis) v.CutAt -= d;
        }
    }

    /// <summary>
    /// 按 AlignTo/AlignAxis 把视图对齐到目标视图："Y" 对齐 OriginY，"X" 对齐 OriginX。
    /// </summary>
    public void EnforceAlignment()
    {
        foreach (var v in Views)
        {
            if (string.IsNullOrEmpty(v.AlignTo)) continue;
            // The target is matched by Key, so a view with an empty Id is found by its kind name;
            // with duplicate keys the first wins.
            var b = Views.FirstOrDefault(o => o.Key == v.AlignTo);
            // A missing target or a view aligned to itself is skipped. Views are handled in list
            // order, so in a chain a view may copy its target's origin before that target is
            // itself realigned.
            if (b == null || b == v) continue;
            // AlignAxis is compared case-sensitively; any value other than "Y" or "X" leaves the
            // view unchanged.
            if (v.AlignAxis == "Y") v.OriginY = b.OriginY;
            else if (v.AlignAxis == "X") v.OriginX = b.OriginX;
        }
    }

    /// <summary>
    /// Every list is rebuilt and every element cloned, so the copy shares no mutable list with the
    /// source; Id and Revision are kept as they are.
    /// </summary>
    public Product Clone() => new()
    {
        Schema = Schema,
        Id = Id,
        Name = Name,
        Revision = Revision,
        Boards = Boards.Select(b => b.Clone()).ToList(),
        Views = Views.Select(v => v.Clone()).ToList(),
        Cabinet = Cabinet?.Clone(),
        Holes = Holes.Select(h => h.Clone()).ToList(),
        Grooves = Grooves.Select(g => g.Clone()).ToList(),
        Fittings = Fittings.Select(f => f.Clone()).ToList(),
        Warnings = new List<string>(Warnings),
        Dims = Dims?.Clone(),
        Solid3D = Solid3D,
        SpaceTree = SpaceTree?.Clone(),
    };
}
