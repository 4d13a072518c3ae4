namespace Zennevio.Core;

/// <summary>
/// Members take implicit values from zero in declaration order, so an uninitialised field holds the
/// first member. Reordering or inserting members changes the numbers of existing ones wherever they
/// are stored as integers.
/// </summary>
public enum AddedKind
{
    Shelf,
    Upright,
    PlateH = Shelf,
    PlateV = Upright,
}

public enum Axis
{
    X,
    Y,
    Z,
}

public enum BackStyle
{
    Groove,
    Rabbet,
    Surface,
}

/// <summary>
/// An unset role reads as Generic, because it is the zero value.
/// </summary>
public enum BoardRole
{
    Generic,
    SideLeft,
    SideRight,
    Top,
    Bottom,
    Back,
    Shelf,
    Door,
    Kick,
    Upright,
    DrawerFace,
    DrawerFront = DrawerFace,
    DrawerSide,
    DrawerBack,
    DrawerBottom,
    DrawerStrip,
    EndPanel,
    HandlelessCore,
    Drawer,
    Adjustable,
    LegCap,
    Removed,
    WallAgainst,
    Backer = EndPanel,
}

public enum CellEdge
{
    Top,
    Bottom,
    Left,
    Right,
}

public enum DimCategory
{
    Total,
    Segment,
    Inner,
    Construction,
    Door,
    Holes,
}

public enum DoorEdgeCover
{
    跟随柜体,
    跟随 = 跟随柜体,
    全盖,
    半盖,
    内嵌,
}

public enum DoorOverlay
{
    Full,
    Half,
    Inset,
}

public enum DrawerMount
{
    Top,
    Bottom,
}

public enum DrawerPart
{
    Face,
    InstallSide,
    Rail,
    BoxSide,
    BoxBottom,
    BoxBack,
    InnerFront,
    UpperShelf,
}

public enum ElevationBoardJoint
{
    Miter45,
    FrontOverSide,
    SideOverFront,
    SideOverTop,
    TopOverSide,
}

public enum ElevationLayer
{
    Base,
    Tall,
    Wall,
    MidDrawer,
}

public enum ElevationWallAlign
{
    Back,
    Front,
}

/// <summary>
/// The order pairs each axis minimum with its maximum, so a Face value divided by two equals the
/// matching Axis value, e.g. ZMax (5) / 2 = 2 = Z.
/// </summary>
public enum Face
{
    XMin,
    XMax,
    YMin,
    YMax,
    ZMin,
    ZMax,
}

public enum FillerStyle
{
    无,
    不做 = 无,
    收口条,
    L型收口,
}

public enum FittingKind
{
    Light,
    Rod,
}

public enum GroupMode
{
    Equal,
    FromEdge,
    Grow = FromEdge,
}

public enum HandlePosition
{
    Top,
    Middle,
    Bottom,
}

public enum HandlelessStyle
{
    Groove,
    Bevel,
}

public enum HingeAvoid
{
    Down,
    Up,
    Nearest,
}

public enum HingeLayoutMode
{
    Spacing,
    Table,
}

public enum HingeSide
{
    Left,
    Right,
}

public enum HoleKind
{
    HingeCup,
    HingeCupPilot,
    PlatePilot,
    ShelfPin,
    Handle,
    Hinge35 = HingeCup,
    CupHandle = Handle,
}

public enum MaterialSlot
{
    Carcass,
    Door,
    Back,
    Drawer,
}

/// <summary>
/// A default ParamState is Follow, because it is the zero value.
/// </summary>
public enum ParamState
{
    Follow,
    Fixed,
    Override,
}

public enum ViewKind
{
    Front,
    Side,
    Top,
}

public enum WallPreset
{
    无,
    仅后墙,
    左靠墙右见光,
    右靠墙左见光,
    左右靠墙,
    None = 无,
    Standard = 左右靠墙,
    Left = 左靠墙右见光,
    Right = 右靠墙左见光,
}

public enum WidthMode
{
    Fixed,
    Manual = Fixed,
    Auto,
    Module,
}
