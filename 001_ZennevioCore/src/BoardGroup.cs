/*
 * Holds the settings for a group of added shelves or doors, and builds a short Japanese label for
 * the group.
 */
namespace Zennevio.Core;

public sealed class BoardGroup
{
    public string Id { get; set; } = "";
    public AddedKind Kind { get; set; }
    public double SeedX { get; set; }
    public double SeedZ { get; set; }
    public int Count { get; set; } = 2;
    public GroupMode Mode { get; set; }
    public bool FromHigh { get; set; }
    public double Offset { get; set; }
    public double? Thickness { get; set; }
    public double FrontInset { get; set; }
    public double RearGap { get; set; }
    public string[] BoundaryIds { get; set; }

    /// <summary>
    /// In Grow mode the label gives a direction, picked by FromHigh and worded differently for
    /// shelves and doors, plus Offset rounded to a whole number. Any other mode gives Count
    /// instead.
    /// </summary>
    public string Describe() => Mode == GroupMode.Grow
        ? $"{(Kind == AddedKind.Shelf ? "棚" : "扉")} {(Kind == AddedKind.Shelf ? (FromHigh ? "あとから上へ" : "あとから下へ") : (FromHigh ? "上から順に" : "下から順に"))} 離して置く {Offset:0}"
        : $"{(Kind == AddedKind.Shelf ? "棚" : "扉")} を {Count} 個並べる";
}
