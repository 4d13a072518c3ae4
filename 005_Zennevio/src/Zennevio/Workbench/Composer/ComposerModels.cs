/*
 * Enumerations picking the composer's cabinet type, width handling, front, wall placement, edit
 * tool and board joint; later names are aliases sharing an earlier member's value.
 */
namespace Zennevio.Workbench.Composer;

public enum ComposerKind
{
    Tall,
    Base,
    Wall,
    MidDrawer,
    Box = MidDrawer,
}

public enum ComposerWidthMode
{
    Fixed,
    Auto,
    Module,
    /// <summary>An explicit width is a fixed one: it is never scaled.</summary>
    Explicit = Fixed,
}

public enum ComposerDoor
{
    Single,
    Double,
    None,
    Drawer,
    /// <summary>
    /// Doors equals Double and Left equals Single, so code comparing values cannot tell these names
    /// apart.
    /// </summary>
    Doors = Double,
    Drawers = Drawer,
    Open = None,
    Left = Single,
}

public enum ComposerWallAlign
{
    Back,
    Front,
}

public enum ComposerWallPreset
{
    None,
    Back,
    LeftBack,
    RightBack,
    LeftRightBack,
}

public enum EditTool3D
{
    Select,
    PushPull,
    Move,
    Rotate,
    Copy,
}

public enum FreeBoardJoint
{
    Miter45,
    SideOverTop,
    TopOverSide,
    FrontOverSide,
    SideOverFront,
}
