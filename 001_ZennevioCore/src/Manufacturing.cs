/*
 * Stores the hole settings for shelf pins and handles: whether each is enabled, hole diameter and
 * depth, and distances from edges. Shelf pins are enabled by default.
 */
namespace Zennevio.Core;

/// <summary>棚受けダボの穴の指定</summary>
public sealed class ShelfPinSpec
{
    public bool Enabled { get; set; } = true;
    public double Diameter { get; set; } = 5;
    public double Depth { get; set; } = 12;
    public double FrontDistance { get; set; } = 37;
    public double BackDistance { get; set; } = 37;
    /// <summary>板からどれだけ離したところに掘るか</summary>
    public double BelowShelf { get; set; } = 5;
}

/// <summary>引手の穴の指定</summary>
public sealed class HandleSpec
{
    /// <summary>
    /// Handle holes start disabled unless set.
    /// </summary>
    public bool Enabled { get; set; }
    public HandlePosition Position { get; set; }
    public double HoleSpacing { get; set; } = 128;
    public double Diameter { get; set; } = 5;
    public double EdgeDistance { get; set; } = 40;
    /// <summary>端板からどれだけ離すか</summary>
    public double EndDistance { get; set; } = 80;
}
