/*
 * Result types for the layout. ComposerPlace holds a group's inner box and side panel thicknesses,
 * with derived outer edges and top. Boundaries and board placements are plain records, and
 * ComposerLayoutResult collects the lists and bounds that ComposerLayout.Compute fills.
 */
namespace Zennevio.Workbench.Composer;

public sealed record ComposerPlace(
    string GroupId, ComposerKind Kind,
    double X, double Width, double Z, double Height, double Y, double Depth,
    double PanelLeft, double PanelRight)
{
    /// <summary>
    /// Outer edges include the panels; e.g. X 18, width 600 and 18 mm panels give OuterX 0 and
    /// OuterRight 636.
    /// </summary>
    public double OuterX => X - PanelLeft;
    public double OuterRight => X + Width + PanelRight;
    public double Top => Z + Height;
}

public sealed record ComposerBoundary(string LeftId, string RightId, double X, double Z0, double Z1);

public sealed record ComposerBoardPlace(
    string BoardId, double X, double Z, double Width, double Height,
    double Y, double Depth, bool Merged, string Side);

public sealed class ComposerLayoutResult
{
    public List<ComposerPlace> Places { get; } = [];
    public List<ComposerBoundary> Boundaries { get; } = [];
    public List<ComposerBoardPlace> Boards { get; } = [];
    public List<ComposerBoardPlace> AutoBoards { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Errors { get; } = [];
    /// <summary>
    /// Depends only on errors; warnings do not make the result fail.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public double CabinetLeft { get; set; }
    public double CabinetRight { get; set; }
    public double TopLine { get; set; }
    public double Leftover { get; set; }

    public ComposerPlace? Find(string groupId) =>
        Places.FirstOrDefault(p => p.GroupId == groupId);

    public ComposerBoardPlace? FindBoard(string boardId) =>
        Boards.FirstOrDefault(b => b.BoardId == boardId);

    public string Summary
    {
        get
        {
            // Shows the first error, then a leftover notice when leftover is above 0.5, otherwise
            // a default message.
            if (Errors.Count > 0) return Errors[0];
            if (Leftover > 0.5) return "餘寬 " + ComposerLayout.Num(Leftover) + " cm — 適合的折彎板件集限制寬度 。";
            return "－自動擺放在「左壁 → 中間今欽柜子(用光剩下的寬度) → 右壁」，並在衔接處出示折彎。－";
        }
    }
}
