/*
 * Holds a cabinet template: a prototype CabinetSpec plus named width/depth/height size variants.
 * NewSpec clones the prototype, stamps it with the template's Id, Version and Name, applies any
 * dimensions passed in and resets the per-cabinet overrides, so every derived spec starts from the
 * template defaults.
 */
namespace Zennevio.Core;

/// <summary>定制弹窗中一条可选尺寸规格(名称 + 宽/深/高)。
/// 对齐 MVP 旧版 <c>SizeVariant</c>。</summary>
public sealed class SizeVariant
{
    /// <summary>规格名,如"标准"、"加深"。</summary>
    public string Name { get; set; } = j.fh.auy();

    /// <summary>规格宽 W。</summary>
    public double Width { get; set; }

    /// <summary>规格深 D。</summary>
    public double Depth { get; set; }

    /// <summary>规格高 H。</summary>
    public double Height { get; set; }
}

/// <summary>柜体模板(对齐旧版 <c>CabinetTemplate</c>)。以一份 <see cref="CabinetSpec"/> 作原型,
/// 附带若干可选尺寸规格;用户点击"定制"弹窗选规格后下发 API 改现有柜体,模板仅用于生成参数栏。</summary>
public sealed class CabinetTemplate
{
    /// <summary>模板 ID,如 "B4"、"B2"。</summary>
    public string Id { get; set; } = j.fh.auy();

    /// <summary>模板名称,如"矮柜"。</summary>
    public string Name { get; set; } = j.fh.auy();

    /// <summary>模板分类(地柜/高柜/飘窗柜/其他柜等)。</summary>
    public string Category { get; set; } = j.fh.auy();

    /// <summary>模板版本号,递增。</summary>
    public int Version { get; set; } = 1;

    /// <summary>原型柜体(一份默认参数 + 可调参数范围)。</summary>
    public CabinetSpec Prototype { get; set; } = new CabinetSpec();

    /// <summary>可选尺寸规格列表。</summary>
    public List<SizeVariant> Variants { get; set; } = new List<SizeVariant>();

    /// <summary>以原型为底派生一份新柜体规格(可选改尺寸),清空所有覆盖/局部微调。
    /// 对齐旧版 <c>CabinetTemplate.new_spec(width, depth, height)</c>。</summary>
    public CabinetSpec NewSpec(double? width = null, double? depth = null, double? height = null)
    {
        // Works on a clone so the prototype is never changed. A null argument keeps the
        // prototype's own value, so NewSpec(width: 600) keeps the prototype depth and height and
        // sets only the width.
        CabinetSpec spec = Prototype.Clone();
        spec.TemplateId = Id;
        spec.TemplateVersion = Version;
        spec.Name = Name;
        if (width is not null)
        {
            spec.Width = width.Value;
        }

        if (depth is not null)
        {
            spec.Depth = depth.Value;
        }

        if (height is not null)
        {
            spec.Height = height.Value;
        }

        // Door split, shelf and hinge positions, tweaks and added parts are cleared even if the
        // prototype carries them, so a derived spec always starts without local overrides.
        spec.DoorSplit = null;
        spec.ShelfZ.Clear();
        spec.HingeZ.Clear();
        spec.Tweaks.Clear();
        spec.Added.Clear();
        return spec;
    }

    /// <summary>深拷贝。</summary>
    public CabinetTemplate Clone() => n.ed.akw<CabinetTemplate>(this);
}
