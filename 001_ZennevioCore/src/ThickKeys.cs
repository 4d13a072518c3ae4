/*
 * Defines the string keys for board kinds such as sides, top, bottom, shelf, back, door, kick and
 * upright. Name maps each key to a display name, and All lists all nine.
 */
namespace Zennevio.Core;

/// <summary>板件 key 常量。</summary>
public static class ThickKeys
{
    public const string SideL   = "t.side.L";
    public const string SideR   = "t.side.R";
    public const string Top     = "t.top";
    public const string Bottom  = "t.bottom";
    public const string Shelf   = "t.shelf";
    public const string Back    = "t.back";
    public const string Door    = "t.door";
    public const string Kick    = "t.kick";
    /// <summary>
    /// A key added here must also be added to Name and All. Otherwise Name returns it unchanged and
    /// All leaves it out.
    /// </summary>
    public const string Upright = "t.upright";

    /// <summary>key→板件中文名(未知 key 原样返回)。</summary>
    public static string Name(string key) => key switch
    {
        SideL => j.fh.aup(), SideR => j.fh.auq(), Top => j.fh.aur(),
        Bottom => j.fh.aus(), Shelf => j.fh.aut(), Back => j.fh.auu(),
        Door => j.fh.auv(), Kick => j.fh.auw(), Upright => j.fh.aux(),
        _ => key,
    };

    /// <summary>全部 key 集。</summary>
    public static readonly string[] All =
        [SideL, SideR, Top, Bottom, Shelf, Back, Door, Kick, Upright];
}
