/*
 * Holds one layout: its overall dimensions in mm, shared line heights, closure settings, and the
 * lists of groups and free boards. Clone copies both lists item by item, so
 * ComposerEdit.MoveBoundary can change a clone and still return the original untouched. DepthOf,
 * ElevationOf and HeightOf turn a group's null overrides into defaults taken from its Kind and
 * these model values.
 */
using Localization;

namespace Zennevio.Workbench.Composer;

public sealed class ComposerModel
{
    public string Id { get; set; } = UiText.DefaultId();
    public string Name { get; set; } = UiText.DefaultName();
    public double TotalLength { get; set; } = 3600;
    public double TotalHeight { get; set; } = 2400;
    public double TotalDepth { get; set; } = 600;
    public double WallGap { get; set; } = 10;
    public double BaseHeight { get; set; } = 800;
    public double KickHeight { get; set; } = 100;
    public double KickSetback { get; set; } = 50;
    public bool ContinuousKick { get; set; } = false;
    public bool HandleEnabled { get; set; } = false;

    public ComposerWallPreset WallPreset { get; set; }
    public bool CountertopEnabled { get; set; } = false;
    public double CountertopThickness { get; set; } = 20;
    public double CountertopOverhang { get; set; } = 20;
    public bool WallBottomPanelEnabled { get; set; } = false;
    public double WallBottomPanelThickness { get; set; } = 18;
    public double WallBottom { get; set; } = 1500;
    public double TopLine { get; set; } = 2200;
    public double WallDepth { get; set; } = 350;
    public double PanelThickness { get; set; } = 18;
    public double LeftTrim { get; set; } = 0;
    public double RightTrim { get; set; } = 0;
    public string LeftClosure { get; set; } = UiText.None();
    public string RightClosure { get; set; } = UiText.None();
    public string TopClosure { get; set; } = UiText.None();
    public string BottomClosure { get; set; } = UiText.None();
    /// <summary>스냅 거리, mm</summary>
    public double SnapDistance { get; set; } = 5;
    /// <summary>
    /// ComposerEdit.MoveBoundary rejects a move that would leave the resized group narrower than
    /// this.
    /// </summary>
    public double MinGroupWidth { get; set; } = 150;
    public List<ComposerGroup> Groups { get; set; } = [];
    public List<FreeBoard> Boards { get; set; } = [];

    /// <summary>
    /// Returns the first match, so a later group with the same Id is never found.
    /// </summary>
    public ComposerGroup? Find(string id) => Groups.FirstOrDefault(g => g.Id == id);
    public FreeBoard? FindBoard(string id) => Boards.FirstOrDefault(b => b.Id == id);

    /// <summary>깊은 복제.</summary>
    public ComposerModel Clone()
    {
        // MemberwiseClone would share the two lists, so both are replaced next with lists of
        // cloned items.
        var copy = (ComposerModel)MemberwiseClone();
        copy.Groups = Groups.Select(g => g.Clone()).ToList();
        copy.Boards = Boards.Select(b => b.Clone()).ToList();
        return copy;
    }

    public double DepthOf(ComposerGroup g)
        => g.Depth ?? (g.Kind == ComposerKind.Wall ? WallDepth : TotalDepth);

    public double ElevationOf(ComposerGroup g)
        => g.Elevation ?? g.Kind switch { ComposerKind.Wall => WallBottom, ComposerKind.MidDrawer => BaseHeight, _ => 0 };

    public double HeightOf(ComposerGroup g, double effectiveTop)
        => g.Height ?? g.Kind switch
        {
            ComposerKind.Base => BaseHeight,
            ComposerKind.Wall => effectiveTop - WallBottom,
            ComposerKind.MidDrawer => 240,
            _ => effectiveTop,
        };
}
