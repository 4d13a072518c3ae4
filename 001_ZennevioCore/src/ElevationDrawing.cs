/*
 * Holds plain mutable data for an elevation layout. One class describes free boards with a
 * position, a size, a joint style and a material. The other places a product on a layer with a
 * width mode, an order, optional depth, elevation and height overrides, and side panel and filler
 * flags.
 */
namespace Zennevio.Core;

public sealed class ElevationFreeBoard
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// A new board starts 18 thick and 560 deep unless these are set.
    /// </summary>
    public double Thickness { get; set; } = 18;
    public double Depth { get; set; } = 560;
    public bool Rotated90 { get; set; }
    public ElevationBoardJoint Joint { get; set; } = ElevationBoardJoint.SideOverTop;
    public string MaterialId { get; set; }
    public ElevationFreeBoard Clone() => CloneSerializer.Clone(this);
}

public sealed class ElevationMember
{
    public string ProductId { get; set; } = "";
    public ElevationLayer Layer { get; set; }
    public WidthMode Mode { get; set; } = WidthMode.Auto;
    public double FixedWidth { get; set; }
    public int Order { get; set; }
    public double? DepthOverride { get; set; }
    public ElevationWallAlign WallAlign { get; set; }
    public double? ElevationOverride { get; set; }
    public double? HeightOverride { get; set; }
    public bool LeftPanel { get; set; }
    public bool RightPanel { get; set; }
    public bool LeftPanelRearFiller { get; set; }
    public bool RightPanelRearFiller { get; set; }
    /// <summary>
    /// This is the only member flag that defaults to true.
    /// </summary>
    public bool PanelWrapTopBottomFiller { get; set; } = true;
    public string StackGroup { get; set; }
    public string MaterialId { get; set; }
    public string DoorMaterialId { get; set; }
}
