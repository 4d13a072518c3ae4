/*
 * Describes one cabinet's parameters as settable defaults and derives the values builders read:
 * actual thickness through T, which prefers per-key overrides; groove size from back thickness
 * plus gaps; effective kick height and setback; and door count. Nullable fields such as
 * KickHeight, KickSetback, DoorCount and DoorSplit mean "use the default or compute it". Top and
 * bottom fillers are tagged as top/bottom when assigned. EffectiveDoorCount passes this spec to
 * CabinetBuilder.Allowances, so its result also depends on what that call reads.
 */
namespace Zennevio.Core;

/// <summary>
/// 橱柜规格。三段式厚度（板 Thickness / 后板 BackThickness / 门板 DoorThickness）+ 单板覆盖。
/// <see cref="BackThickness"/> 同时决定拉槽宽。
/// </summary>
public sealed class CabinetSpec
{
    #region 三段式厚度与拉槽

    public string TemplateId { get; set; } = 厨.金柜模板;
    public int TemplateVersion { get; set; } = 1;
    public string Name { get; set; } = 厨.新橱柜;

    /// <summary>外形宽。</summary>
    public double Width { get; set; } = 800;

    public double Depth { get; set; } = 560;

    /// <summary>外形高。</summary>
    public double Height { get; set; } = 720;

    public SizeLimits Limits { get; set; } = new();

    public double Thickness { get; set; } = 18;
    /// <summary>背板厚；拉槽宽随之改。</summary>
    public double BackThickness { get; set; } = 9;

    /// <summary>
    /// Per-key thickness that replaces DefaultThickness. It is read through T and kept minimal by
    /// SetThickness, which drops entries equal to the default.
    /// </summary>
    public Dictionary<string, double> ThicknessOverride { get; set; } = new();

    public double BackGroove { get; set; } = 8;
    public BackStyle BackStyle { get; set; }

    /// <summary>后板槽深余量。</summary>
    public double BackGrooveDepthGap { get; set; } = 1;
    /// <summary>后板槽宽余量。</summary>
    public double BackGrooveWidthGap { get; set; } = 1;

    /// <summary>
    /// With the defaults 8 + 1, the groove is 9 deep.
    /// </summary>
    public double BackGrooveDepth => BackGroove + BackGrooveDepthGap;
    /// <summary>拉槽宽 = 后板厚 + <see cref="BackGrooveWidthGap"/>。</summary>
    public double BackGrooveWidth => T(厨.厚_后板) + BackGrooveWidthGap;

    public double BackInset { get; set; } = 20;

    #endregion

    #region 底座与上盖

    /// <summary>默认底座高；每柜可单独设置。</summary>
    public double KickHeightDefault { get; set; } = 100;
    /// <summary>
    /// Null means use KickHeightDefault; see EffectiveKickHeight.
    /// </summary>
    public double? KickHeight { get; set; }

    /// <summary>默认底座内缩。</summary>
    public double KickSetbackDefault { get; set; } = 50;
    /// <summary>
    /// Null means use KickSetbackDefault.
    /// </summary>
    public double? KickSetback { get; set; }

    /// <summary>后底座。</summary>
    public bool RearKick { get; set; } = true;
    public double RearKickInset { get; set; }

    /// <summary>单根横地板的最大跨度。</summary>
    public double KickStretcherMaxSpan { get; set; } = 800;

    public bool ContinuousKick { get; set; }

    /// <summary>层板数（默认 1）。</summary>
    public int ShelfCount { get; set; } = 1;
    public Dictionary<string, double> ShelfZ { get; set; } = new();
    public double ShelfFrontSetback { get; set; } = 20;

    #endregion

    #region 门

    /// <summary>单门宽上限；扣除两侧余量后的宽度 ≤ 此值用 1 门。</summary>
    public double MaxSingleDoorWidth { get; set; } = 600;
    public int? DoorCount { get; set; }
    public DoorOverlay Overlay { get; set; }

    /// <summary>门与门、门与侧板间隙。</summary>
    public double DoorGap { get; set; } = 1.5;

    /// <summary>门顶缘预留量。</summary>
    public double DoorRevealTop { get; set; }
    /// <summary>门底缘预留量。</summary>
    public double DoorRevealBottom { get; set; }
    public double DoorRevealLeft { get; set; } = 1.5;
    public double DoorRevealRight { get; set; } = 1.5;

    public double DoorThickness { get; set; } = 18;
    public double DoorBackGap { get; set; } = 2;

    /// <summary>1 门时合页侧。</summary>
    public HingeSide SingleDoorHinge { get; set; }

    /// <summary>2 门分割。null=中分。</summary>
    public double? DoorSplit { get; set; }

    /// <summary>最小门宽。</summary>
    public double MinDoorWidth { get; set; } = 100;

    #endregion

    public HingeSpec Hinge { get; set; } = new();
    public ShelfPinSpec ShelfPin { get; set; } = new();
    public HandleSpec Handle { get; set; } = new();

    public Dictionary<string, double> HingeZ { get; set; } = new();

    #region 内部设施

    public List<BoardGroup> Groups { get; set; } = new();
    public List<DrawerUnit> Drawers { get; set; } = new();
    public List<CellDoor> CellDoors { get; set; } = new();
    public List<LightStrip> Lights { get; set; } = new();
    public List<ClothesRod> Rods { get; set; } = new();
    public List<EndPanel> EndPanels { get; set; } = new();

    #endregion

    #region 封板

    public FillerSpec? LeftFiller { get; set; }
    public FillerSpec? RightFiller { get; set; }

    private FillerSpec? _top;
    public FillerSpec? TopFiller
    {
        get => _top;
        // Assigning a non-null filler sets TopBottom on that same object; assigning null clears
        // the slot without touching the old filler. Left and right fillers are stored as given.
        set { _top = value; if (value != null) { value.TopBottom = true; } }
    }
    private FillerSpec? _bottom;
    public FillerSpec? BottomFiller
    {
        get => _bottom;
        set { _bottom = value; if (value != null) { value.TopBottom = true; } }
    }

    public bool TopCoversSides { get; set; } = false;
    public bool BottomCoversSides { get; set; } = false;

    public bool FillerTopBottomCoversSides { get; set; } = false;

    public double TopFrontSetback { get; set; }
    public double BottomFrontSetback { get; set; }

    public HashSet<string> RemovedHoleGroups { get; set; } = new();

    #endregion

    /// <summary>左右间隙（默认 10）。</summary>
    public double WallGap { get; set; } = 10;
    public WallPreset? Wall { get; set; }
    public double WallThickness { get; set; } = 120;

    public HandlelessSpec Handleless { get; set; } = new();

    public List<MlsJoint> MlsJoints { get; set; } = new();

    /// <summary>附加板。</summary>
    public List<AddedBoard> Added { get; set; } = new();

    /// <summary>单板覆盖。</summary>
    public Dictionary<string, BoardTweak> Tweaks { get; set; } = new();
    /// <summary>板材通表；各件经 <see cref="PartMaterials"/> 引用。</summary>
    public CabinetMaterials Materials { get; set; } = new();
    /// <summary>件 id → 族名。</summary>
    public Dictionary<string, string> PartMaterials { get; set; } = new();

    /// <summary>
    /// A kick exists only when there is no bottom filler or its style is 无. Negative heights clamp
    /// to 0, so KickHeight -5 gives 0, and null gives 100 with the defaults. Any other bottom
    /// filler style gives 0.
    /// </summary>
    public double EffectiveKickHeight =>
        BottomFiller?.Style is FillerStyle.无 or null
            ? Math.Max(0, KickHeight ?? KickHeightDefault)
            : 0;

    public double EffectiveKickSetback => KickSetback ?? KickSetbackDefault;

    public int EffectiveDoorCount
    {
        get
        {
            // An explicit DoorCount is returned as given, with no width check.
            if (DoorCount is { } n)
            {
                return n;
            }
            var (la, ra, _, _) = CabinetBuilder.Allowances(this);
            // Otherwise the width left after the side allowances decides. If the allowances sum to
            // 3, width 800 leaves 797 > 600 and gives 2 doors, while 603 leaves exactly 600 and
            // gives 1. The 1e-6 keeps rounding noise at the limit from adding a door.
            return Width - la - ra > MaxSingleDoorWidth + 1e-6 ? 2 : 1;
        }
    }

    /// <summary>该板的缺省厚度。</summary>
    public double DefaultThickness(string key) => key switch
    {
        厨.厚_门 or ThickKeys.Door => DoorThickness,
        厨.厚_后板 or ThickKeys.Back => BackThickness,
        _ => Thickness,
    };

    /// <summary>实际厚度 = 覆盖 ?? 缺省。</summary>
    public double T(string key) => ThicknessOverride.TryGetValue(key, out var v) ? v : DefaultThickness(key);

    public void SetThickness(string key, double value)
    {
        // A value within 1e-6 of the current default drops the override, so T returns the default
        // and later changes to Thickness, BackThickness or DoorThickness flow through. With
        // Thickness 18, setting 18 removes the key and setting 16 stores it.
        if (Math.Abs(value - DefaultThickness(key)) <= 1e-6)
        {
            ThicknessOverride.Remove(key);
        }
        else
        {
            ThicknessOverride[key] = value;
        }
    }

    public CabinetSpec Clone()
    {
        return Cloner.DeepClone(this);
    }
}
