/*
 * Maps composer enum values to localized UiText labels and back, and supplies label arrays for
 * pickers. Each Name method picks a label with a switch, and each parse method compares a string
 * against the same labels in a chain. A string that matches nothing falls to a fixed default
 * instead of failing. The arrays are filled once, when the class is first used, while the Name and
 * parse methods call UiText on every call.
 */
using Localization;

namespace Zennevio.Workbench.Composer;

public static class ComposerText
{
    /// <summary>Default id and name of a new group or board.</summary>
    public const string Empty = "";

    /// <summary>
    /// Kinds holds the same four labels that Name(ComposerKind) can return, so Kind(Name(k)) gives
    /// back k as long as those four labels differ.
    /// </summary>
    public static readonly string[] Kinds = [UiText.BaseCabinet(), UiText.WallCabinet(), UiText.TallCabinet(), UiText.DrawerCabinet()];
    public static readonly string[] Doors = [UiText.Single(), UiText.Double(), UiText.NoDoor(), UiText.Drawer()];
    public static readonly string[] WidthModes = [UiText.Fixed(), UiText.Auto(), UiText.Module()];
    public static readonly string[] WallAligns = [UiText.Back(), UiText.Front()];
    public static readonly string[] Joints = [UiText.Miter45(), UiText.FrontOverSide(), UiText.SideOverFront(), UiText.SideOverTop(), UiText.TopOverSide()];
    public static readonly string[] WallPresets = [UiText.None(), UiText.BackWall(), UiText.LeftBack(), UiText.RightBack(), UiText.LeftRightBack()];

    public static string Name(ComposerKind k) => k switch { ComposerKind.Base => UiText.BaseCabinet(), ComposerKind.Wall => UiText.WallCabinet(), ComposerKind.MidDrawer => UiText.DrawerCabinet(), _ => UiText.TallCabinet() };
    public static string Name(ComposerDoor d) => d switch { ComposerDoor.Single => UiText.Single(), ComposerDoor.None => UiText.NoDoor(), ComposerDoor.Drawer => UiText.Drawer(), _ => UiText.Double() };
    public static string Name(ComposerWidthMode m) => m switch { ComposerWidthMode.Fixed => UiText.Fixed(), ComposerWidthMode.Module => UiText.Module(), _ => UiText.Auto() };
    public static string Name(ComposerWallAlign a) => a == ComposerWallAlign.Front ? UiText.Front() : UiText.Back();
    /// <summary>
    /// The discard arm returns the SideOverTop label, which matches the fallback in Joint.
    /// </summary>
    public static string Name(FreeBoardJoint j) => j switch { FreeBoardJoint.Miter45 => UiText.Miter45(), FreeBoardJoint.FrontOverSide => UiText.FrontOverSide(), FreeBoardJoint.SideOverFront => UiText.SideOverFront(), FreeBoardJoint.TopOverSide => UiText.TopOverSide(), _ => UiText.SideOverTop() };
    public static string Name(ComposerWallPreset w) => w switch { ComposerWallPreset.Back => UiText.BackWall(), ComposerWallPreset.LeftBack => UiText.LeftBack(), ComposerWallPreset.RightBack => UiText.RightBack(), ComposerWallPreset.LeftRightBack => UiText.LeftRightBack(), _ => UiText.None() };

    /// <summary>
    /// Example: an empty or unknown string fails all three comparisons and yields
    /// ComposerKind.Tall, the value whose label is Name's default arm.
    /// </summary>
    public static ComposerKind Kind(string s) => s == UiText.BaseCabinet() ? ComposerKind.Base : s == UiText.WallCabinet() ? ComposerKind.Wall : s == UiText.DrawerCabinet() ? ComposerKind.MidDrawer : ComposerKind.Tall;
    public static ComposerDoor Door(string s) => s == UiText.Single() ? ComposerDoor.Single : s == UiText.NoDoor() ? ComposerDoor.None : s == UiText.Drawer() ? ComposerDoor.Drawer : ComposerDoor.Double;
    public static ComposerWidthMode WidthMode(string s) => s == UiText.Fixed() ? ComposerWidthMode.Fixed : s == UiText.Module() ? ComposerWidthMode.Module : ComposerWidthMode.Auto;
    public static ComposerWallAlign WallAlign(string s) => s == UiText.Front() ? ComposerWallAlign.Front : ComposerWallAlign.Back;
    /// <summary>
    /// Both the Miter45 label and the Compat label map to Miter45. Name only ever returns the
    /// Miter45 label, so Compat is accepted on input only.
    /// </summary>
    public static FreeBoardJoint Joint(string s) => s == UiText.Miter45() || s == UiText.Compat() ? FreeBoardJoint.Miter45
        : s == UiText.FrontOverSide() ? FreeBoardJoint.FrontOverSide
        : s == UiText.SideOverFront() ? FreeBoardJoint.SideOverFront
        : s == UiText.TopOverSide() ? FreeBoardJoint.TopOverSide : FreeBoardJoint.SideOverTop;
    /// <summary>
    /// Unknown strings fall through to ComposerWallPreset.None, and so does the UiText.None()
    /// label.
    /// </summary>
    public static ComposerWallPreset WallPreset(string s) => s == UiText.BackWall() ? ComposerWallPreset.Back
        : s == UiText.LeftBack() ? ComposerWallPreset.LeftBack
        : s == UiText.RightBack() ? ComposerWallPreset.RightBack
        : s == UiText.LeftRightBack() ? ComposerWallPreset.LeftRightBack : ComposerWallPreset.None;
}
