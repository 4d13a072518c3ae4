/*
 * Holds the defaults CellEditor reads when it adds items to a cell. These are the shelf and
 * upright counts and sizes, a template drawer and door, the light-groove distance and sizes, and
 * the rod indent. The drawer template is cloned on each add, and the door's fields are copied into
 * a new CellDoor, so every added item is a separate object from these defaults.
 */
using Zennevio.Core.Framework;

namespace Zennevio.Core;

/// <summary>
/// 快捷加件的默认设置（新加的搁板、内立板、抽屉、门、灯槽、吊杆从这里取值）。
/// </summary>
public sealed class QuickDrawSettings
{
    /// <summary>搁板初始片数。</summary>
    public int ShelfCount { get; set; } = 2;

    /// <summary>新搁板厚度（2D 显示厚度，毫米）。</summary>
    public double ShelfThickness2D { get; set; } = 25;

    /// <summary>新搁板厚度（可空）。</summary>
    public double? ShelfThickness { get; set; }

    /// <summary>搁板前缘内缩，毫米。</summary>
    public double ShelfFrontInset { get; set; }

    /// <summary>搁板后缘间隙，毫米。</summary>
    public double ShelfRearGap { get; set; }

    /// <summary>内立板初始片数。</summary>
    public int UprightCount { get; set; } = 1;

    /// <summary>新内立板厚度（2D 显示厚度，毫米）。</summary>
    public double UprightThickness2D { get; set; } = 18;

    /// <summary>
    /// Nullable, like ShelfThickness. AddGroup uses it as the thickness of new uprights, and
    /// CellEditor does not read the 2D thickness values.
    /// </summary>
    public double? UprightThickness { get; set; }

    /// <summary>下一次加抽的默认配置（<see cref="DrawerUnit.Clone" /> 即时抓拍）。</summary>
    public DrawerUnit Drawer { get; set; } = new();

    /// <summary>下一次加门的默认配置。</summary>
    public CellDoor Door { get; set; } = new();

    /// <summary>下一次加灯槽的离前/后距离（毫米）。</summary>
    public double LightFromFront { get; set; } = 80;

    /// <summary>灯槽宽（毫米）。</summary>
    public double LightGrooveWidth { get; set; } = 16;

    /// <summary>灯槽深（毫米）。</summary>
    public double LightGrooveDepth { get; set; } = 13;

    /// <summary>灯槽距离是否从后端量起。</summary>
    public bool LightFromRear { get; set; }

    /// <summary>吊杆两端默认内退（毫米）。</summary>
    public double RodIndent { get; set; } = 10;

    public QuickDrawSettings Clone() => JsonSerializer.Clone(this);
}
