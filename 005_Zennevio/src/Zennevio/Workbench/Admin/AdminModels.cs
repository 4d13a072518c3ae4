namespace Zennevio.Workbench.Admin;

public enum ModuleKind
{
    Cabinet,
    Internal,
    DoorStyle,
    HandlelessStyle,
    Trim,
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
}

public enum DrawerMount
{
    Hanging,
    Bottom,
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
