/*
 * Describes where one view sits in document coordinates and which extras it shows. Product's
 * ShiftViews, ShiftCuts and EnforceAlignment edit OriginX/OriginY, AutoOriginX/AutoOriginY and
 * CutAt in place. Key identifies the view when another view names it in AlignTo.
 */
namespace Zennevio.Core;

using System.Collections.Generic;

/// <summary>
/// 单个视图在文档中的摆放位置与显示选项。
/// </summary>
public sealed class ViewPlacement
{
    /// <summary>
    /// May be empty; Key then falls back to the Kind name, so two views of the same kind with empty
    /// Ids share one key.
    /// </summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Kind selects, through ViewAxes, the screen axes, their signs and the depth axis used when
    /// shifting origins and cuts.
    /// </summary>
    public ViewKind Kind { get; set; }

    /// <summary>视图在文档坐标里的左边。</summary>
    public double OriginX { get; set; }

    /// <summary>视图在文档坐标里的纵向原点。</summary>
    public double OriginY { get; set; }

    /// <summary>视图中是否显示门板。</summary>
    public bool ShowDoors { get; set; } = true;

    /// <summary>剖切位置（null = 不剖切）。</summary>
    public double? CutAt { get; set; }

    /// <summary>对齐目标视图的 Key。非空时本视图按 AlignAxis 对齐它。</summary>
    public string AlignTo { get; set; } = "";

    /// <summary>对齐的轴向："Y" 对齐 OriginY，"X" 对齐 OriginX；其他值不对齐。</summary>
    public string AlignAxis { get; set; } = "";

    /// <summary>是否显示开口线。</summary>
    public bool ShowOpenLines { get; set; }

    /// <summary>是否显示凹槽轮廓。</summary>
    public bool ShowCavity { get; set; }

    /// <summary>是否显示孔位。</summary>
    public bool ShowHoles { get; set; }

    /// <summary>这个视图原点是否由用户显式摆放。</summary>
    public bool UserPlaced { get; set; }

    /// <summary>上一次排版写下的原点（null = 由用户摆放、或读入自文档）。
    /// 用来判断文档里存的原点是不是排版器写的。</summary>
    public double? AutoOriginX { get; set; }
    /// <summary>
    /// ShiftViews moves these together with OriginX/OriginY only when they are set, so comparing
    /// them with the stored origin still tells whether layout wrote it after a shift.
    /// </summary>
    public double? AutoOriginY { get; set; }

    /// <summary>本视图上被用户删掉的标注。</summary>
    public List<string> HiddenMarks { get; set; } = new();

    /// <summary>
    /// HiddenMarks is copied into a new list so changes to the clone's list do not reach the
    /// original; the other members are values or strings.
    /// </summary>
    public ViewPlacement Clone() => new()
    {
        Id = Id,
        Label = Label,
        Kind = Kind,
        OriginX = OriginX,
        OriginY = OriginY,
        ShowDoors = ShowDoors,
        CutAt = CutAt,
        AlignTo = AlignTo,
        AlignAxis = AlignAxis,
        ShowOpenLines = ShowOpenLines,
        ShowCavity = ShowCavity,
        ShowHoles = ShowHoles,
        UserPlaced = UserPlaced,
        AutoOriginX = AutoOriginX,
        AutoOriginY = AutoOriginY,
        HiddenMarks = new List<string>(HiddenMarks),
    };

    /// <summary>Id 为空时用 Kind 名。</summary>
    public string Key => string.IsNullOrEmpty(Id) ? Kind.ToString() : Id;
}
