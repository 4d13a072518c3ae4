namespace Zennevio.Workbench.Admin;

public enum ModuleKind
{
    Cabinet,
    Internal,
    DoorStyle,
    HandlelessStyle,
    Trim,
    Handleless = HandlelessStyle,
}

public enum MaterialUsage
{
    Cabinet,
    Door,
    Back,
}

public enum DrawerHeightMode
{
    Auto,
    Fixed,
    // The quick-draw page names them by what they do: a set height per unit, or equal shares.
    Unit = Fixed,
    Equal = Auto,
}

public enum DrawerMount
{
    Hanging,
    Bottom,
    // The quick-draw page names: side-mounted rails hang the drawer, hidden rails carry it from below.
    Side = Hanging,
    Hidden = Bottom,
    Rails = Hanging,
    SideDies = Bottom,
}

/// <summary>
/// FollowAutoCad has value 0 and is what an uninitialised theme field holds.
/// </summary>
public enum AdminThemeMode
{
    FollowAutoCad,
    Dark,
    Light,
}

/// <summary>
/// The contract itself does not limit how many presets in a list have IsDefault set.
/// </summary>
public interface IAdminPreset
{
    string Name { get; set; }
    bool IsDefault { get; set; }
}
