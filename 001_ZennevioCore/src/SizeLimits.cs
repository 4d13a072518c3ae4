/*
 * Holds a cabinet's minimum and maximum width, depth and height in mm, defaulting to 300–1200,
 * 250–700 and 300–2600.
 */
namespace Zennevio.Core;

/// <summary>
/// 柜体尺寸边界(mm)。
/// </summary>
public sealed class SizeLimits
{
    public double MinWidth  { get; set; } = 300;
    public double MaxWidth  { get; set; } = 1200;
    public double MinDepth  { get; set; } = 250;
    public double MaxDepth  { get; set; } = 700;
    public double MinHeight { get; set; } = 300;
    public double MaxHeight { get; set; } = 2600;
}
