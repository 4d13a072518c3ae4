/*
 * Holds the size and gap settings of one filler strip beside, above or below a cabinet.
 */
namespace Zennevio.Core;

/// <summary>左/右/顶/底封板。</summary>
public sealed class FillerSpec
{
    /// <summary>
    /// The defaults give a strip 9 wide, 80 deep and 18 thick, with 1 mm gaps to the cabinet and
    /// the wall.
    /// </summary>
    public FillerStyle Style { get; set; } = FillerStyle.收口条;
    public double Width { get; set; } = 9;
    public double Depth { get; set; } = 80;
    public double Thickness { get; set; } = 18;
    public double CabinetGap { get; set; } = 1;
    public double WallGap { get; set; } = 1;
    public double Setback { get; set; }
    public bool SetbackFromCarcass { get; set; }
    /// <summary>顶/底封板（由 CabinetSpec.TopFiller/BottomFiller 赋值时标记）。</summary>
    public bool TopBottom { get; set; }
}
