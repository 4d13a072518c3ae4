namespace Zennevio.Core;

/// <summary>
/// Only two values exist. PlateH and Horizontal equal Shelf (0), and PlateV and Vertical equal
/// Upright (1), so a stored value cannot show which alias was used.
/// </summary>
public enum AddedKind
{
    Shelf,
    Upright,
    PlateH = Shelf,
    PlateV = Upright,
    Horizontal = Shelf,
    Vertical = Upright,
}

public enum Axis
{
    X,
    Y,
    Z,
}

/// <summary>
/// There are only three distinct values: Groove 0, Rabbet 1 and Surface 2. Every later name is an
/// alias of one of them, so a switch can have a case label for only one name per value.
/// </summary>
public enum BackStyle
{
    Groove,
    Rabbet,
    Surface,
    Inset = Groove,
    Flush = Groove,
    Solid = Groove,
    Cavity = Rabbet,
    Grooved = Rabbet,
    Wrap = Rabbet,
    Recessed = Rabbet,
    Standard = Surface,
    Applied = Surface,
    None = Surface,
    Overlay = Surface,
}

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
    /// <summary>
    /// DrawerFront shares 10 with DrawerFace, and DrawerSide continues from it at 11.
    /// </summary>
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
    LeftSide = SideLeft,
    RightSide = SideRight,
    Other = Generic,
    Divider = Upright,
    Plinth = Kick,
    /// <summary>
    /// The explicit +1 restarts numbering past WallAgainst (21), so Filler is 22. Without it,
    /// Filler would follow Plinth (8), get 9 and collide with Upright.
    /// </summary>
    Filler = WallAgainst + 1,
    Crown,
    DividerL,
    DividerR,
    Machining,
    LowerFrame,
    Bracket,
    Texture,
    Unspecified = Generic,
    Shelfs = Shelf,
    /// <summary>
    /// False is 30, one past Texture (29). Implicit numbering after Shelfs (6) would give 7 and
    /// clash with Door. Desk through Handle then run on to 36.
    /// </summary>
    False = Texture + 1,
    Desk,
    Board,
    Paint,
    DoorR,
    DoorS,
    Handle,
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
    OuterFrame = Total,
    InnerFrame = Inner,
    Rib = Construction,
    Sub = Segment,
    Cut = Door,
    HolePositions = Holes,
    /// <summary>
    /// HoleSizes has no alias partner. It follows HolePositions (5) and so gets the new value 6.
    /// </summary>
    HoleSizes,
}

public enum DoorEdgeCover
{
    跟随柜体,
    跟随 = 跟随柜体,
    全盖,
    半盖,
    内嵌,
    Auto = 跟随柜体,
    Cover = 全盖,
}

public enum DoorOverlay
{
    Full,
    Half,
    Inset,
    HalfCoverLeft = Full,
    HalfCoverRight = Half,
    FullCover = Inset,
}

public enum DrawerMount
{
    Top,
    Bottom,
    Rails = Top,
    SideRail = Top,
    Overlay = Top,
    SideDies = Bottom,
    CenterSlide = Bottom,
    Inset = Bottom,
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
    Counter = Base,
    Front = Base,
    WallUpper = Wall,
    Back = Wall,
    Box = MidDrawer,
    /// <summary>
    /// Hideout is 4, one past MidDrawer. Numbering after the Back alias (2) would have given 3 and
    /// clashed with MidDrawer. WallAuto and WallTall follow as 5 and 6.
    /// </summary>
    Hideout = MidDrawer + 1,
    WallAuto,
    WallTall,
}

public enum ElevationWallAlign
{
    Back,
    Front,
}

/// <summary>
/// For each axis the min member comes before the max member, in Axis order, so value / 2 gives the
/// matching Axis value. For example, YMax is 3, and 3 / 2 = 1 = Y.
/// </summary>
public enum Face
{
    XMin,
    XMax,
    YMin,
    YMax,
    ZMin,
    ZMax,
    Left = XMin,
    Right = XMax,
    Front = YMin,
    Back = YMax,
    Bottom = ZMin,
    Top = ZMax,
    X0 = XMin,
    Out = Front,
}

public enum FillerStyle
{
    无,
    不做 = 无,
    收口条,
    L型收口,
    None = 无,
    BackRail = 无,
    Strip = 收口条,
    Filler = 收口条,
    Standard = 收口条,
    SidePanel = 收口条,
    Panel = L型收口,
    Dual = L型收口,
    SideDoorCover = L型收口,
}

public enum FittingKind
{
    Light,
    Rod,
    LiftRod,
}

public enum GroupMode
{
    Equal,
    FromEdge,
    Grow = FromEdge,
    Even = Equal,
    Fixed = FromEdge,
    Manual = FromEdge,
}

public enum HandlePosition
{
    Top,
    Middle,
    Bottom,
    Center = Middle,
    Auto = Middle,
    Vertical = Top,
    Horizontal = Bottom,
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
    Shelf = Down,
    Allow = Down,
    Divider = Up,
    Split = Up,
    None = Nearest,
    Move = Nearest,
}

public enum HingeLayoutMode
{
    Spacing,
    Table,
    Auto = Spacing,
    Rule = Spacing,
    Fixed = Table,
    Total = Table,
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
    Hinge = HingeCup,
    VisiblePatch = HingeCup,
    /// <summary>
    /// Connect is 5, one past Handle, so Connect, Bottom (6) and Cavi (7) are new values rather
    /// than aliases of HingeCup.
    /// </summary>
    Connect = Handle + 1,
    Bottom,
    Cavi,
}

public enum MaterialSlot
{
    Carcass,
    Door,
    Back,
    Drawer,
}

public enum ParamState
{
    Follow,
    Fixed,
    Override,
    Editable = Fixed,
    Following = Follow,
}

public enum ViewKind
{
    Front,
    Side,
    Top,
    Elevation = Front,
    Outer = Front,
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
    /// <summary>
    /// Auto follows Manual, whose value is Fixed (0), so Auto is 1 and Module is 2.
    /// </summary>
    Auto,
    Module,
}
