namespace Zennevio.Core;

/// <summary>
/// The whole elevation assembly: elevation-level inputs, the member
/// collection, free boards, and every generated-source product belonging
/// to the group. A panel row is one <see cref="ElevationMember"/>; the
/// layer is a property of the member, not of the list.
/// </summary>
public sealed class ElevationGroup
{
    /// <summary>
    /// Persisted format marker; new instances always start at 2, so a loaded file carrying another
    /// value can be told apart from one built in memory.
    /// </summary>
    public int Schema { get; set; } = 2;

    /// <summary>
    /// A fresh 32-digit hex id per construction; Clone copies it, so a clone and its source share
    /// the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Elevation";

    /// <summary>Monotonic edit counter; a plan bank keys on it so an
    /// assignment made against a changed group is resolved loudly.</summary>
    public long Revision { get; set; }

    /// <summary>
    /// Lengths here share one unit with the defaults, e.g. a 3000 run under a 2400 height with a 10
    /// wall gap and 18 panels.
    /// </summary>
    public double WallLength { get; set; } = 3000;
    public double TotalHeight { get; set; } = 2400;

    /// <summary>null = auto: max(member depths) + <see cref="WallGap"/>.</summary>
    public double? TotalDepth { get; set; }

    /// <summary>null = auto: TotalDepth - WallGap - PanelThickness.</summary>
    public double? WallDepth { get; set; }

    /// <summary>Wall inner face to panel inner face; default 10.</summary>
    public double WallGap { get; set; } = 10;

    /// <summary>
    /// With TotalDepth set to 600 and defaults, auto WallDepth is 600 - 10 - 18 = 572.
    /// </summary>
    public double PanelThickness { get; set; } = 18;

    /// <summary>Run trims: units that cannot overlap a column or wall. The
    /// right trim also rests any solid unit that would meet an open end.</summary>
    public double LeftTrim { get; set; }
    /// <summary>
    /// Left and right trims default to zero, so a new run spans the whole WallLength.
    /// </summary>
    public double RightTrim { get; set; }

    /// <summary>Base layer base altitude.</summary>
    public double BaseHeight { get; set; } = 800;

    /// <summary>Fallback kick band for a unit without its own kick: units
    /// on the floor of their band each sit this far back to show a floor
    /// kick. null = no fallback kick.</summary>
    public double? KickHeight { get; set; }

    /// <summary>
    /// Has no default, so a KickHeight given without a setback leaves the setback unset.
    /// </summary>
    public double? KickSetback { get; set; }

    /// <summary>Base layer only: every kick recess joins ONE open strip
    /// across the run (its ends too) instead of one slot per unit.</summary>
    public bool ContinuousKick { get; set; }

    /// <summary>Members carry closed doors; layout adds a door allowance.</summary>
    public bool HandleEnabled { get; set; }

    /// <summary>Every tiled wall face of the group: material, grain,
    /// anchor, rotation, inset.</summary>
    public WallPreset Wall { get; set; }

    /// <summary>Layout adds the counter band above the base layer; a unit
    /// counter overhang that exceeds the band is a layout error.</summary>
    public bool CountertopEnabled { get; set; }
    /// <summary>
    /// Defaults to zero, so enabling the countertop without a thickness adds a band of no height.
    /// </summary>
    public double CounterThickness { get; set; }
    public double CountertopOverhang { get; set; } = 20;

    /// <summary>The base wall backing lives beneath the run, under the base
    /// layer's footprint only (the back of every cut is hollow). A base
    /// recess (kick or continuous kick) above its panel's top must be
    /// blocked by the backing or layout reports KickOpenBack.</summary>
    public bool WallBottomPanelEnabled { get; set; }
    /// <summary>
    /// Thickness defaults to one PanelThickness, 18.
    /// </summary>
    public double WallBottomPanelThickness { get; set; } = 18;

    /// <summary>First-group-wins appearance push, checked at generation
    /// finalize (never from the render tick). A group whose
    /// <c>SyncAppearance</c> stayed false after load keeps its own
    /// appearance and produces a sync report entry instead.</summary>
    public bool SyncAppearance { get; set; }

    /// <summary>
    /// WallBottom 1500 under TopLine 2200 gives a default upper band 700 tall.
    /// </summary>
    public double WallBottom { get; set; } = 1500;
    public double TopLine { get; set; } = 2200;
    /// <summary>
    /// Gap between adjacent doors; at 3, two doors over a 600 opening split 597 between them.
    /// </summary>
    public double DoorGapBetween { get; set; } = 3;

    /// <summary>Grid for optimizer and manual edits.</summary>
    public double Module { get; set; } = 50;

    /// <summary>Origin of the plan view.</summary>
    public double OriginX { get; set; }
    /// <summary>
    /// Together with OriginX, this places the plan view; both default to zero.
    /// </summary>
    public double OriginY { get; set; }

    /// <summary>Vertical gap between the plan and the elevation in the
    /// owner view, and the elevation's bottom altitude before anything
    /// is placed. The plan sits below the elevation; its near wall run
    /// (deepest member face + WallGap) meets that same face by
    /// construction, at every member depth.</summary>
    public double ViewGap { get; set; } = 500;

    /// <summary>
    /// Find returns the first member with a matching ProductId, so a duplicate id is never reached
    /// by lookup.
    /// </summary>
    public List<ElevationMember> Members { get; set; } = [];
    public List<ElevationFreeBoard> FreeBoards { get; set; } = [];

    /// <summary>Doors, their trim boards, the counter band: regenerable.</summary>
    public List<string> GeneratedProductIds { get; set; } = [];

    /// <summary>The generated elevation records, so a stale section cutting
    /// a group those products no longer belong to is adoptable via
    /// <see cref="ElevationRules"/>.<c>FindStaleGroupError</c>.</summary>
    public List<ViewPlacement> Sections { get; set; } = [];

    /// <summary>
    /// Returns null when no member carries the product id.
    /// </summary>
    public ElevationMember? Find(string productId) =>
        Members.Find(m => m.ProductId == productId);

    /// <summary>
    /// Deep copy through a JSON round trip, so only serialized state carries over to the copy.
    /// </summary>
    public ElevationGroup Clone() => ZennevioJson.Copy(this);

    /// <summary>
    /// Every layer not listed, including any value added later, is labeled as the top layer.
    /// </summary>
    public static string LayerName(ElevationLayer l) => l switch
    {
        ElevationLayer.Base      => "Base layer",
        ElevationLayer.Tall      => "Tall layer",
        ElevationLayer.MidDrawer => "Mid drawer",
        _                        => "Top layer",
    };
}
