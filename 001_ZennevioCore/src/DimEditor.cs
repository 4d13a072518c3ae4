/*
 * Defines an edit intent that moves one face of a board by a delta. Also defines the dimension
 * display settings: a master switch, a list of categories per view id, and a set of suppressed
 * line keys. Clone copies the settings through JsonSerializer.Clone. Name maps each listed
 * category to a panel label, and any other value falls to the last label.
 */
using System.Collections.Generic;
using Zennevio.Core.Framework;

namespace Zennevio.Core;

/// <summary>
/// 标注的编辑意图：把板件某一面移动 <c>Delta</c>。
/// </summary>
public sealed record EditIntent(string BoardId, Face Face, double Delta);

/// <summary>
/// 尺寸标注的设置：总开关、按视图的显示类别、被抑制的线。
/// </summary>
public sealed class DimSettings
{
    /// <summary>总开关。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>按视图记的显示类别（视图 id → 类别列表）。</summary>
    public Dictionary<string, List<DimCategory>> Views { get; set; } = new();

    /// <summary>被抑制的线键。</summary>
    public HashSet<string> Suppressed { get; set; } = new();

    public DimSettings Clone() => JsonSerializer.Clone(this);

    /// <summary>类别的中文名（面板文案）。</summary>
    public static string Name(DimCategory c) => c switch
    {
        DimCategory.Total => "壳体外缘",
        DimCategory.Segment => "分段",
        DimCategory.Inner => "内部净距",
        DimCategory.Construction => "构造与层级",
        DimCategory.Door => "门扇与预留",
        _ => "附属"
    };
}
