/*
 * Provides interface texts through one shared instance. Each property returns its own name, so
 * every text equals its property name.
 */
namespace Zennevio.Core;

/// <summary>界面文字（按名取）。</summary>
public sealed class Translation
{
    /// <summary>
    /// Created once when the type is first used, and Get always returns this same object.
    /// </summary>
    static readonly Translation s_current = new();

    public static Translation Get() => s_current;

    /// <summary>
    /// Renaming a property changes the text it returns.
    /// </summary>
    public string Down => nameof(Down);
    public string ElevationMoveNeedsTwo => nameof(ElevationMoveNeedsTwo);
    public string ElevationMoveTooFar => nameof(ElevationMoveTooFar);
    public string ElevationMultipleRight => nameof(ElevationMultipleRight);
    public string ElevationNoId => nameof(ElevationNoId);
    public string ElevationNoRight => nameof(ElevationNoRight);
    public string HingeAvoidNone => nameof(HingeAvoidNone);
    public string HingeLayoutSpacing => nameof(HingeLayoutSpacing);
    public string HingeLayoutTable => nameof(HingeLayoutTable);
    public string Up => nameof(Up);
    public string ZoneBottom => nameof(ZoneBottom);
    public string ZoneLeft => nameof(ZoneLeft);
    public string ZoneRight => nameof(ZoneRight);
    public string ZoneTop => nameof(ZoneTop);
}
