/*
 * Holds handle-free groove settings: a joint between two front pieces, named by their ids, and an
 * overall style.
 */
namespace Zennevio.Core;

/// <summary>上下两块门/抽面之间的免拉手槽。</summary>
public sealed class MlsJoint
{
    public string LowerId { get; set; } = "";
    public string UpperId { get; set; } = "";
    /// <summary>1..3。</summary>
    public int Style { get; set; } = 1;
    public double Flat { get; set; } = 4;
    public double Bevel { get; set; } = 21;
    public double Reveal { get; set; } = 3;
    public double Board { get; set; } = 18;
    public double CoreHeight { get; set; } = 55;
}

/// <summary>免拉手设置。</summary>
public sealed class HandlelessSpec
{
    public HandlelessStyle Style { get; set; }
}
