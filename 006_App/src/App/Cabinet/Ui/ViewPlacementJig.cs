/*
 * An AutoCAD drag jig that previews a product's projected view outline under the cursor while the
 * user picks its position. The constructor projects the edges once and takes a base point from the
 * section extents. Sampler tracks the cursor point, and WorldDraw redraws every edge shifted by
 * that point minus the base, with the X or Y shift held at zero when the placement's align axis
 * locks it.
 */
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Zennevio.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace App.Cabinet.Ui;

internal sealed class ViewPlacementJig : DrawJig
{
    private readonly System.Collections.Generic.List<Zennevio.Geometry2.EdgeSeg> edges;
    private readonly bool lockY;
    private readonly bool lockX;
    private readonly double baseX;
    private readonly double baseY;

    private Point3d picked;
    public Point3d Picked { get => picked; private set => picked = value; }

    public ViewPlacementJig(Product product, Zennevio.Core.ViewPlacement placement)
    {
        this.edges = Zennevio.Geometry2.ViewProjection.Project(product, placement).ToList();
        this.lockY = placement.AlignAxis == Localization.StringTable.cif();
        this.lockX = placement.AlignAxis == Localization.StringTable.chb();
        var extents = Zennevio.Geometry2.Sections.Extents(product, placement);
        this.baseX = extents.Item1;
        this.baseY = extents.Item2;
        // Starting at the base point gives a zero offset, so the first preview sits at the extents
        // position.
        this.Picked = new Point3d(extents.Item1, extents.Item2, 0);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(
            this.lockY ? Localization.StringTable.cii() : this.lockX ? Localization.StringTable.cih() : Localization.StringTable.cig());
        options.UserInputControls = UserInputControls.Accept3dCoordinates
                                    | UserInputControls.NoZeroResponseAccepted;
        var result = prompts.AcquirePoint(options);
        if (result.Status == PromptStatus.Cancel || result.Status == PromptStatus.Error)
            return SamplerStatus.Cancel;
        // Any other non-OK status keeps the drag going without updating the point.
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.OK;
        // Sub-micro moves return NoChange, which skips a redraw.
        if (result.Value.DistanceTo(this.Picked) < 1e-6)
            return SamplerStatus.NoChange;
        this.Picked = result.Value;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // With base (100,50) and picked (130,70), dx is 30 and dy is 20; if lockY is set, dy is 0
        // and the outline slides only horizontally.
        double dx = this.lockX ? 0 : this.Picked.X - this.baseX;
        double dy = this.lockY ? 0 : this.Picked.Y - this.baseY;
        foreach (var s in this.edges)
        {
            draw.Geometry.WorldLine(
                new Point3d(s.A.X + dx, s.A.Y + dy, 0),
                new Point3d(s.B.X + dx, s.B.Y + dy, 0));
        }
        return true;
    }
}
