/*
 * Holds the settings of a decorative end panel on a visible cabinet side.
 */
namespace Zennevio.Core;

/// <summary>见光侧的装饰侧板。</summary>
public sealed class EndPanel
{
    public bool Left { get; set; }
    /// <summary>
    /// The defaults are 18 thick and a gap of 1 to the cabinet, with a Haitang reveal of 5 and a
    /// flat of 4.
    /// </summary>
    public double Thickness { get; set; } = 18;
    public double CabinetGap { get; set; } = 1;
    public double FrontReveal { get; set; }
    public double BackExtra { get; set; }
    public double TopExtra { get; set; }
    public bool RearFiller { get; set; }
    /// <summary>≤ 0 时自动。</summary>
    public double RearFillerWidth { get; set; }
    public bool Haitang { get; set; }
    public double HaitangReveal { get; set; } = 5;
    public double HaitangFlat { get; set; } = 4;
}
