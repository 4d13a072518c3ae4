/*
 * Exposes one cabinet spec to a property grid: each public property reads or writes a field of the
 * wrapped spec, sorted into categories, and choice values pass through type converters and display
 * strings. End panels and side fillers on the same side exclude each other: enabling an end panel
 * sets that side's filler style to None, and choosing any non-None filler style removes that
 * side's end panels. Filler getters return a throwaway None-style default when the spec holds no
 * filler, so reading never changes the spec, while setters create and store the filler on first
 * write. Door count and hinge placement setters also clear stored hinge positions (and, for door
 * count, the door split), so edits here can reset state held elsewhere in the spec.
 */
using System.ComponentModel;
using Zennevio.Cad;
using Localization;
using ChoiceConverters;
using PropertyConverters;

namespace App.Cabinet.Ui;

/// <summary>柜体参数在属性面板里的显示与编辑。</summary>
internal sealed class CabinetPropertyAdapter
{
    /// <summary>
    /// Category names carry a numeric prefix so each group has a fixed place among the others; the
    /// filler group below has no such prefix.
    /// </summary>
    const string GroupOneDimensions = "1 外形尺寸";
    const string GroupTwoLimits = "2 尺寸限制";
    const string GroupThreeThickness = "3 板厚";
    const string GroupFourBackKick = "4 背板与踢脚";
    const string GroupFiveShelves = "5 层板";
    const string GroupSixDoors = "6 门";
    const string GroupSevenHinges = "7 铰链";
    const string GroupEightShelfPins = "8 层板托孔";
    const string GroupNineHandle = "9 拉手";
    const string GroupTenManual = "10 手动修改";
    /// <summary>
    /// The only state the adapter holds; every property goes straight to this instance, so edits
    /// are visible at once to any other holder of the same spec.
    /// </summary>
    readonly Zennevio.Core.CabinetSpec _spec;
    const string GroupFillers = "收口与安装";

    /// <summary>
    /// Stores the reference as given; nothing is copied or checked here.
    /// </summary>
    public CabinetPropertyAdapter(Zennevio.Core.CabinetSpec spec) { _spec = spec; }

    /// <summary>
    /// Turning a side off removes every end panel on that side, duplicates included. Turning it on
    /// clears that side's filler style and adds a panel only when none exists, so enabling twice
    /// still leaves one panel.
    /// </summary>
    static void SetEndPanel(Zennevio.Core.CabinetSpec spec, bool left, bool allow)
    {
        if (!allow) { spec.EndPanels.RemoveAll(p => p.Left == left); return; }
        // An existing filler keeps its widths and gaps and only loses its style; a missing filler
        // stays null rather than being created.
        var filler = left ? spec.LeftFiller : spec.RightFiller;
        if (filler != null) filler.Style = Zennevio.Core.FillerStyle.None;
        if (!spec.EndPanels.Any(p => p.Left == left))
        {
            spec.EndPanels.Add(new Zennevio.Core.EndPanel { Left = left });
        }
    }

    /// <summary>
    /// Gap overload: the negated test also rejects NaN, since NaN &gt;= 0 is false, and infinities
    /// fail IsFinite. Example: gap -1 throws; gap 2 on a side without a panel first adds one, which
    /// also clears that side's filler style, then gives it CabinetGap 2.
    /// </summary>
    static void SetEndPanel(Zennevio.Core.CabinetSpec spec, bool left, double gap)
    {
        if (!(gap >= 0 && double.IsFinite(gap))) throw new ArgumentException(StringTable.dck());
        SetEndPanel(spec, left, true);
        // The call above ensures a panel exists on this side, so Last finds one; it writes the
        // last matching panel, the same one the gap getters read with LastOrDefault.
        spec.EndPanels.Last(p => p.Left == left).CabinetGap = gap;
    }

    [Category("见光板")]
    [DisplayName("左侧启用")]
    [TypeConverter(typeof(OnOffConverter))]
    public bool LeftPanel
    {
        // True as soon as any left-side panel exists, however many there are.
        get => _spec.EndPanels.Any(p => p.Left);
        set => SetEndPanel(_spec, left: true, value);
    }
    [Category("见光板")]
    [DisplayName("右侧启用")]
    [TypeConverter(typeof(OnOffConverter))]
    public bool RightPanel
    {
        get => _spec.EndPanels.Any(p => !p.Left);
        set => SetEndPanel(_spec, left: false, value);
    }
    [Category("见光板")]
    [DisplayName("左间隙 (mm)")]
    public double LeftPanelGap
    {
        // Shows 1 when the side has no panel. Writing this property always enables the panel on
        // that side, so editing the gap alone turns the panel on and the filler off.
        get => _spec.EndPanels.LastOrDefault(p => p.Left)?.CabinetGap ?? 1;
        set => SetEndPanel(_spec, left: true, value);
    }

    [Category("见光板")]
    [DisplayName("右间隙 (mm)")]
    public double RightPanelGap
    {
        get => _spec.EndPanels.LastOrDefault(p => !p.Left)?.CabinetGap ?? 1;
        set => SetEndPanel(_spec, left: false, value);
    }

    /// <summary>
    /// Read-only lookup: when the spec has no filler, a fresh None-style filler is returned but not
    /// stored, so values written to it would be lost; setters use WriteFiller instead.
    /// </summary>
    Zennevio.Core.FillerSpec GetFiller(bool left)
        => (left ? _spec.LeftFiller : _spec.RightFiller) ??
           new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None };

    Zennevio.Core.FillerSpec WriteFiller(bool left)
    {
        // The ??= stores the new None-style filler in the spec and returns it, so later writes hit
        // the same object.
        return left ? _spec.LeftFiller ??= new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None }
                    : _spec.RightFiller ??= new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None };
    }

    /// <summary>
    /// Applies a side filler style and keeps the end-panel rule from the other direction.
    /// </summary>
    void SetFiller(bool left, Zennevio.Core.FillerStyle value)
    {
        var filler = WriteFiller(left);
        // Compared before Style is assigned, so the width is reset only on a real change to a
        // non-None style; choosing the style already set keeps a width the user typed.
        if (filler.Style != value && value != Zennevio.Core.FillerStyle.None)
        {
            // Example: None to Dual gives width 60; a change to any other non-None style gives 9.
            // Switching to None keeps the previous width.
            filler.Width = value == Zennevio.Core.FillerStyle.Dual ? 60 : 9;
        }
        filler.Style = value;
        // Any non-None style removes that side's end panels; setting None leaves panels as they
        // are.
        if (value != Zennevio.Core.FillerStyle.None) _spec.EndPanels.RemoveAll(p => p.Left == left);
    }

    // ---------------- 收口与安装 ----------------
    [Category(GroupFillers)]
    [DisplayName("柜体离后墙 (mm)")]
    public double WallGap
    {
        get => _spec.WallGap;
        // Same check as the end panel gap: negative, NaN and infinite values throw before the spec
        // is touched.
        set { if (!(value >= 0 && double.IsFinite(value))) throw new ArgumentException(StringTable.dcl()); _spec.WallGap = value; }
    }

    [Category(GroupFillers)]
    [DisplayName("左 收口形式")]
    [TypeConverter(typeof(ChineseEnumConverter))]
    public Zennevio.Core.FillerStyle LeftStyle { get => GetFiller(true).Style; set => SetFiller(true, value); }
    /// <summary>
    /// Width, depth and gap setters store any value as entered; writing one when no filler exists
    /// creates a filler with style None, so the side stays without a filler style.
    /// </summary>
    [Category(GroupFillers)]
    [DisplayName("左 面宽 (mm)")]
    public double LeftFillerWidth { get => GetFiller(true).Width; set => WriteFiller(true).Width = value; }
    [Category(GroupFillers)]
    [DisplayName("左 进深 (mm)")]
    public double LeftFillerDepth { get => GetFiller(true).Depth; set => WriteFiller(true).Depth = value; }
    [Category(GroupFillers)]
    [DisplayName("左 柜侧缝 (mm)")]
    public double LeftFillerCabinetGap { get => GetFiller(true).CabinetGap; set => WriteFiller(true).CabinetGap = value; }
    [Category(GroupFillers)]
    [DisplayName("左 墙侧预留 (mm)")]
    public double LeftFillerWallGap { get => GetFiller(true).WallGap; set => WriteFiller(true).WallGap = value; }

    [Category(GroupFillers)]
    [DisplayName("右 收口形式")]
    [TypeConverter(typeof(ChineseEnumConverter))]
    public Zennevio.Core.FillerStyle RightStyle { get => GetFiller(false).Style; set => SetFiller(false, value); }
    [Category(GroupFillers)]
    [DisplayName("右 面宽 (mm)")]
    public double RightFillerWidth { get => GetFiller(false).Width; set => WriteFiller(false).Width = value; }
    [Category(GroupFillers)]
    [DisplayName("右 进深 (mm)")]
    public double RightFillerDepth { get => GetFiller(false).Depth; set => WriteFiller(false).Depth = value; }
    [Category(GroupFillers)]
    [DisplayName("右 柜侧缝 (mm)")]
    public double RightFillerCabinetGap { get => GetFiller(false).CabinetGap; set => WriteFiller(false).CabinetGap = value; }
    [Category(GroupFillers)]
    [DisplayName("右 墙侧预留 (mm)")]
    public double RightFillerWallGap { get => GetFiller(false).WallGap; set => WriteFiller(false).WallGap = value; }

    /// <summary>
    /// Setback goes through the same GetFiller and WriteFiller pair as the other side filler
    /// values.
    /// </summary>
    [Category(GroupFillers)]
    [DisplayName("左 正面内退 (mm)")]
    [Description("单条收口默认比门面退 9；L 型收口默认 0")]
    public double LeftFillerSetback { get => GetFiller(true).Setback; set => WriteFiller(true).Setback = value; }
    [Category(GroupFillers)]
    [DisplayName("右 正面内退 (mm)")]
    [Description("单条收口默认比门面退 9；L 型收口默认 0")]
    public double RightFillerSetback { get => GetFiller(false).Setback; set => WriteFiller(false).Setback = value; }

    // ---------------- 顶 / 底 收口 ----------------
    static Zennevio.Core.FillerSpec GetTopBottomFiller(bool top, Zennevio.Core.CabinetSpec spec)
        => (top ? spec.TopFiller : spec.BottomFiller) ??
           new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None, TopBottom = true };

    /// <summary>
    /// Static counterpart of WriteFiller for top and bottom: takes the spec explicitly and stores a
    /// new None-style filler in TopFiller or BottomFiller on first write.
    /// </summary>
    static Zennevio.Core.FillerSpec WriteTopBottomFiller(bool top, Zennevio.Core.CabinetSpec spec)
    {
        if (top) return spec.TopFiller ??= new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None };
        return spec.BottomFiller ??= new Zennevio.Core.FillerSpec { Style = Zennevio.Core.FillerStyle.None };
    }

    /// <summary>
    /// Same width defaults as SetFiller (Dual 60, other non-None styles 9, only on a real change),
    /// but top and bottom fillers do not touch end panels.
    /// </summary>
    void SetTopBottomFiller(bool top, Zennevio.Core.FillerStyle value)
    {
        var filler = WriteTopBottomFiller(top, _spec);
        if (filler.Style != value && value != Zennevio.Core.FillerStyle.None)
        {
            filler.Width = value == Zennevio.Core.FillerStyle.Dual ? 60 : 9;
        }
        filler.Style = value;
    }

    [Category(GroupFillers)]
    [DisplayName("顶 收口形式")]
    [TypeConverter(typeof(ChineseEnumConverter))]
    public Zennevio.Core.FillerStyle TopStyle { get => GetTopBottomFiller(true, _spec).Style; set => SetTopBottomFiller(true, value); }
    [Category(GroupFillers)]
    [DisplayName("顶 面宽 (mm)")]
    public double TopFillerWidth { get => GetTopBottomFiller(true, _spec).Width; set => WriteTopBottomFiller(true, _spec).Width = value; }
    [Category(GroupFillers)]
    [DisplayName("顶 进深 (mm)")]
    public double TopFillerDepth { get => GetTopBottomFiller(true, _spec).Depth; set => WriteTopBottomFiller(true, _spec).Depth = value; }
    [Category(GroupFillers)]
    [DisplayName("顶 正面内退 (mm)")]
    [Description("单条收口默认比顶板前口退 2")]
    public double TopFillerSetback { get => GetTopBottomFiller(true, _spec).Setback; set => WriteTopBottomFiller(true, _spec).Setback = value; }
    [Category(GroupFillers)]
    [DisplayName("顶 柜侧缝 (mm)")]
    public double TopFillerCabinetGap { get => GetTopBottomFiller(true, _spec).CabinetGap; set => WriteTopBottomFiller(true, _spec).CabinetGap = value; }
    [Category(GroupFillers)]
    [DisplayName("顶 天花预留 (mm)")]
    public double TopFillerWallGap { get => GetTopBottomFiller(true, _spec).WallGap; set => WriteTopBottomFiller(true, _spec).WallGap = value; }

    [Category(GroupFillers)]
    [DisplayName("底 收口形式")]
    [TypeConverter(typeof(ChineseEnumConverter))]
    public Zennevio.Core.FillerStyle BottomStyle { get => GetTopBottomFiller(false, _spec).Style; set => SetTopBottomFiller(false, value); }
    [Category(GroupFillers)]
    [DisplayName("底 面宽 (mm)")]
    public double BottomFillerWidth { get => GetTopBottomFiller(false, _spec).Width; set => WriteTopBottomFiller(false, _spec).Width = value; }
    [Category(GroupFillers)]
    [DisplayName("底 进深 (mm)")]
    public double BottomFillerDepth { get => GetTopBottomFiller(false, _spec).Depth; set => WriteTopBottomFiller(false, _spec).Depth = value; }
    [Category(GroupFillers)]
    [DisplayName("底 正面内退 (mm)")]
    [Description("单条收口默认比底板前口退 2")]
    public double BottomFillerSetback { get => GetTopBottomFiller(false, _spec).Setback; set => WriteTopBottomFiller(false, _spec).Setback = value; }
    [Category(GroupFillers)]
    [DisplayName("底 柜侧缝 (mm)")]
    public double BottomFillerCabinetGap { get => GetTopBottomFiller(false, _spec).CabinetGap; set => WriteTopBottomFiller(false, _spec).CabinetGap = value; }
    [Category(GroupFillers)]
    [DisplayName("底 地面预留 (mm)")]
    public double BottomFillerWallGap { get => GetTopBottomFiller(false, _spec).WallGap; set => WriteTopBottomFiller(false, _spec).WallGap = value; }

    /// <summary>
    /// Hidden from the grid; lets callers reach the same spec instance the adapter edits.
    /// </summary>
    [Browsable(false)]
    public Zennevio.Core.CabinetSpec Spec => _spec;

    [Category(GroupOneDimensions)][DisplayName("宽")][Description("柜体总宽，mm")]
    public double Width { get => _spec.Width; set => _spec.Width = value; }
    [Category(GroupOneDimensions)][DisplayName("深")][Description("柜体总深（不含门），mm")]
    public double Depth { get => _spec.Depth; set => _spec.Depth = value; }
    [Category(GroupOneDimensions)][DisplayName("高")][Description("柜体总高（含踢脚），mm")]
    public double Height { get => _spec.Height; set => _spec.Height = value; }

    /// <summary>
    /// Each limit is stored on its own; the adapter does not compare minimum with maximum.
    /// </summary>
    [Category(GroupTwoLimits)][DisplayName("最小宽")]
    public double MinW { get => _spec.Limits.MinWidth; set => _spec.Limits.MinWidth = value; }
    [Category(GroupTwoLimits)][DisplayName("最大宽")]
    public double MaxW { get => _spec.Limits.MaxWidth; set => _spec.Limits.MaxWidth = value; }
    [Category(GroupTwoLimits)][DisplayName("最小深")]
    public double MinD { get => _spec.Limits.MinDepth; set => _spec.Limits.MinDepth = value; }
    [Category(GroupTwoLimits)][DisplayName("最大深")]
    public double MaxD { get => _spec.Limits.MaxDepth; set => _spec.Limits.MaxDepth = value; }
    [Category(GroupTwoLimits)][DisplayName("最小高")]
    public double MinH { get => _spec.Limits.MinHeight; set => _spec.Limits.MinHeight = value; }
    [Category(GroupTwoLimits)][DisplayName("最大高")]
    public double MaxH { get => _spec.Limits.MaxHeight; set => _spec.Limits.MaxHeight = value; }

    /// <summary>
    /// Fallback thickness used by every part whose own thickness has not been set.
    /// </summary>
    [Category(GroupThreeThickness)][DisplayName("柜体板厚（默认）")]
    [Description("侧板、顶底板、层板、踢脚、立板没有单独设置时都用这个")]
    public double Thick { get => _spec.Thickness; set => _spec.Thickness = value; }
    [Category(GroupThreeThickness)][DisplayName("左侧板厚")]
    public double TSideL { get => _spec.T(StringTable.GetCachedString190()); set => _spec.SetThickness(StringTable.GetCachedString190(), value); }
    [Category(GroupThreeThickness)][DisplayName("右侧板厚")]
    public double TSideR { get => _spec.T(StringTable.GetCachedString192()); set => _spec.SetThickness(StringTable.GetCachedString192(), value); }
    [Category(GroupThreeThickness)][DisplayName("顶板厚")]
    public double TTop { get => _spec.T(StringTable.GetCachedString194()); set => _spec.SetThickness(StringTable.GetCachedString194(), value); }
    [Category(GroupThreeThickness)][DisplayName("底板厚")]
    public double TBottom { get => _spec.T(StringTable.GetCachedString196()); set => _spec.SetThickness(StringTable.GetCachedString196(), value); }
    [Category(GroupThreeThickness)][DisplayName("层板厚")]
    public double TShelf { get => _spec.T(StringTable.GetCachedString36()); set => _spec.SetThickness(StringTable.GetCachedString36(), value); }
    [Category(GroupThreeThickness)][DisplayName("立板厚")]
    public double TUpright { get => _spec.T(StringTable.GetCachedString199()); set => _spec.SetThickness(StringTable.GetCachedString199(), value); }
    [Category(GroupThreeThickness)][DisplayName("踢脚板厚")]
    public double TKick { get => _spec.T(StringTable.GetCachedString204()); set => _spec.SetThickness(StringTable.GetCachedString204(), value); }
    [Category(GroupThreeThickness)][DisplayName("门板厚")]
    public double TDoor { get => _spec.T(StringTable.GetCachedString34()); set => _spec.SetThickness(StringTable.GetCachedString34(), value); }
    [Category(GroupThreeThickness)][DisplayName("背板厚")]
    public double TBack { get => _spec.T(StringTable.GetCachedString202()); set => _spec.SetThickness(StringTable.GetCachedString202(), value); }

    [Category(GroupFourBackKick)][DisplayName("背板样式")]
    [TypeConverter(typeof(StyleValuesConverter))]
    [Description("内退进槽：背板在柜内，插进侧板和顶底板的槽；齐平开缺口：背板和柜体后边齐平，柜体开缺口；外贴：背板不进槽，贴在柜体后面")]
    public string BackStyleText
    {
        // Flush and Grooved each have their own display string; any other back style shows the
        // third string.
        get => _spec.BackStyle switch
        {
            Zennevio.Core.BackStyle.Flush => StringTable.GetCachedString61(),
            Zennevio.Core.BackStyle.Grooved => StringTable.GetCachedString62(),
            _ => StringTable.GetCachedString63()
        };
        // Text matching neither known string becomes Applied, so the third display string
        // round-trips to Applied.
        set => _spec.BackStyle = value switch
        {
            _ when value == StringTable.GetCachedString61() => Zennevio.Core.BackStyle.Flush,
            _ when value == StringTable.GetCachedString62() => Zennevio.Core.BackStyle.Grooved,
            _ => Zennevio.Core.BackStyle.Applied
        };
    }
    [Category(GroupFourBackKick)][DisplayName("背板入槽深度")]
    public double Groove { get => _spec.BackGroove; set => _spec.BackGroove = value; }
    [Category(GroupFourBackKick)][DisplayName("槽深间隙")]
    [Description("槽深 = 入槽深度 + 间隙，例如入槽 8 → 槽深 9")]
    public double GrooveDepthGap { get => _spec.BackGrooveDepthGap; set => _spec.BackGrooveDepthGap = value; }
    [Category(GroupFourBackKick)][DisplayName("槽宽间隙")]
    [Description("槽宽 = 背板厚 + 间隙，例如背板 9 → 槽宽 10")]
    public double GrooveWidthGap { get => _spec.BackGrooveWidthGap; set => _spec.BackGrooveWidthGap = value; }
    [Category(GroupFourBackKick)][DisplayName("背板离柜后边")]
    public double BackInset { get => _spec.BackInset; set => _spec.BackInset = value; }

    [Category(GroupFourBackKick)][DisplayName("踢脚高")]
    [Description("0 表示没有踢脚")]
    public double Kick
    {
        get => _spec.EffectiveKickHeight;
        // A value within 1e-6 of KickHeightDefault stores null instead of the number; the grid
        // always shows EffectiveKickHeight. Example: if the default is 100, entering 100 stores
        // null and entering 80 stores 80.
        set => _spec.KickHeight = Math.Abs(value - _spec.KickHeightDefault) < 1e-6 ? null : value;
    }
    [Category(GroupFourBackKick)][DisplayName("踢脚退进")]
    public double KickBack
    {
        get => _spec.EffectiveKickSetback;
        // Same rule as the kick height, against KickSetbackDefault.
        set => _spec.KickSetback = Math.Abs(value - _spec.KickSetbackDefault) < 1e-6 ? null : value;
    }
    [Category(GroupFourBackKick)][DisplayName("后踢脚")]
    [TypeConverter(typeof(OnOffConverter))]
    public bool RearKick { get => _spec.RearKick; set => _spec.RearKick = value; }
    [Category(GroupFourBackKick)][DisplayName("后踢脚离柜后边")]
    public double RearKickInset { get => _spec.RearKickInset; set => _spec.RearKickInset = value; }

    [Category(GroupFourBackKick)][DisplayName("拉条最大跨度")]
    [Description("前后踢脚之间加横撑：内宽每超过这个跨度加一根，均分；0 = 不加")]
    public double KickBarSpan { get => _spec.KickStretcherMaxSpan; set => _spec.KickStretcherMaxSpan = value; }

    [Category(GroupFiveShelves)][DisplayName("层板数")]
    [Description("按规则均分的层板；在图上快画加的层板另算")]
    public int Shelves { get => _spec.ShelfCount; set => _spec.ShelfCount = value; }
    [Category(GroupFiveShelves)][DisplayName("层板前缩进")]
    public double ShelfFront { get => _spec.ShelfFrontSetback; set => _spec.ShelfFrontSetback = value; }

    [Category(GroupSixDoors)][DisplayName("门数")]
    [TypeConverter(typeof(ModeValuesConverter))]
    [Description("自动：宽度超过“自动双门宽度”做双门")]
    public string Doors
    {
        // A null count shows one fixed string, 0 shows another, and any other count shows its
        // decimal text.
        get => _spec.DoorCount is null ? StringTable.GetCachedString173() : _spec.DoorCount == 0 ? StringTable.GetCachedString174() : _spec.DoorCount.ToString()!;
        set
        {
            // The two fixed strings map back to null and 0; any other text goes to int.Parse,
            // which throws on non-numeric input before the split and hinges below are touched.
            _spec.DoorCount = value == StringTable.GetCachedString173() ? null : value == StringTable.GetCachedString174() ? 0 : int.Parse(value);
            // A changed door count drops any custom split and the stored hinge positions.
            _spec.DoorSplit = null;
            _spec.HingeZ.Clear();
        }
    }
    [Category(GroupSixDoors)][DisplayName("自动双门宽度")]
    public double SingleMax { get => _spec.MaxSingleDoorWidth; set => _spec.MaxSingleDoorWidth = value; }
    [Category(GroupSixDoors)][DisplayName("盖法")]
    [TypeConverter(typeof(AlignValuesConverter))]
    public string Overlay
    {
        // Full and Half have their own strings; any other overlay shows the third, and unmatched
        // text is stored as Inset.
        get => _spec.Overlay switch { Zennevio.Core.DoorOverlay.Full => StringTable.GetCachedString58(), Zennevio.Core.DoorOverlay.Half => StringTable.GetCachedString59(), _ => StringTable.GetCachedString60() };
        set => _spec.Overlay = value switch
        { _ when value == StringTable.GetCachedString58() => Zennevio.Core.DoorOverlay.Full, _ when value == StringTable.GetCachedString59() => Zennevio.Core.DoorOverlay.Half, _ => Zennevio.Core.DoorOverlay.Inset };
    }
    [Category(GroupSixDoors)][DisplayName("单门开向")]
    [TypeConverter(typeof(OrientationValuesConverter))]
    public string HingeSide
    {
        // Any hinge side other than Right shows as the first string.
        get => _spec.SingleDoorHinge != Zennevio.Core.HingeSide.Right ? StringTable.dcm() : StringTable.dcn();
        // Text starting with the table prefix means Left; anything else, an empty string included,
        // means Right.
        set => _spec.SingleDoorHinge = value.StartsWith(StringTable.GetCachedString290()) ? Zennevio.Core.HingeSide.Left : Zennevio.Core.HingeSide.Right;
    }
    [Category(GroupSixDoors)][DisplayName("上边缩进")]
    [Description("门上边比柜体顶面低多少，0 = 平齐")]
    public double RevealTop { get => _spec.DoorRevealTop; set => _spec.DoorRevealTop = value; }
    [Category(GroupSixDoors)][DisplayName("下边缩进")]
    public double RevealBottom { get => _spec.DoorRevealBottom; set => _spec.DoorRevealBottom = value; }
    [Category(GroupSixDoors)][DisplayName("左边缩进")]
    public double RevealLeft { get => _spec.DoorRevealLeft; set => _spec.DoorRevealLeft = value; }
    [Category(GroupSixDoors)][DisplayName("右边缩进")]
    public double RevealRight { get => _spec.DoorRevealRight; set => _spec.DoorRevealRight = value; }
    [Category(GroupSixDoors)][DisplayName("门与柜体间隙")]
    [Description("全盖 / 半盖门背面离柜体前边的距离，门不贴紧柜体")]
    public double DoorBackGap { get => _spec.DoorBackGap; set => _spec.DoorBackGap = value; }

    [Category(GroupSixDoors)][DisplayName("中缝（单边）")]
    [Description("双门中缝总宽 = 2 倍；内嵌门四周也用这个缝")]
    public double Gap { get => _spec.DoorGap; set => _spec.DoorGap = value; }
    [Category(GroupSixDoors)][DisplayName("中缝位置")]
    [Description("双门中缝离柜体左边的距离")]
    public double Split { get => Zennevio.Core.CabinetBuilder.RuleSplit(_spec); set => _spec.DoorSplit = value; }

    [Category(GroupSevenHinges)][DisplayName("排列方式")]
    [TypeConverter(typeof(DisplayValuesConverter))]
    public string Layout
    {
        get => Zennevio.Core.HingeSpec.LayoutName(_spec.Hinge.Layout);
        // One table string selects Total; any other text selects Rule. Stored hinge positions are
        // cleared either way.
        set { _spec.Hinge.Layout = value == StringTable.bzr() ? Zennevio.Core.HingeLayoutMode.Total : Zennevio.Core.HingeLayoutMode.Rule; _spec.HingeZ.Clear(); }
    }
    [Category(GroupSevenHinges)][DisplayName("下铰链离门下边")]
    public double HBottom { get => _spec.Hinge.BottomDistance; set { _spec.Hinge.BottomDistance = value; _spec.HingeZ.Clear(); } }
    [Category(GroupSevenHinges)][DisplayName("上铰链离门上边")]
    public double HTop { get => _spec.Hinge.TopDistance; set { _spec.Hinge.TopDistance = value; _spec.HingeZ.Clear(); } }
    [Category(GroupSevenHinges)][DisplayName("中间铰链间距")]
    public double HSpacing { get => _spec.Hinge.Spacing; set { _spec.Hinge.Spacing = value; _spec.HingeZ.Clear(); } }
    [Category(GroupSevenHinges)][DisplayName("中间铰链离上铰链至少")]
    public double HGap { get => _spec.Hinge.MinGapToTop; set { _spec.Hinge.MinGapToTop = value; _spec.HingeZ.Clear(); } }
    /// <summary>
    /// Unlike the four placement settings above, this setter and the drilling values below leave
    /// HingeZ as is.
    /// </summary>
    [Category(GroupSevenHinges)][DisplayName("离层板至少")]
    public double HClear { get => _spec.Hinge.ShelfClearance; set => _spec.Hinge.ShelfClearance = value; }
    [Category(GroupSevenHinges)][DisplayName("碰到层板时")]
    [TypeConverter(typeof(UnitValuesConverter))]
    public string Avoid
    {
        get => Zennevio.Core.HingeSpec.AvoidName(_spec.Hinge.Avoid);
        // Two table strings map to Allow and Split; any other text becomes Move.
        set => _spec.Hinge.Avoid = value == StringTable.bzl() ? Zennevio.Core.HingeAvoid.Allow : value == StringTable.bzn() ? Zennevio.Core.HingeAvoid.Split : Zennevio.Core.HingeAvoid.Move;
    }
    [Category(GroupSevenHinges)][DisplayName("杯孔直径")]
    public double CupDiameter { get => _spec.Hinge.CupDiameter; set => _spec.Hinge.CupDiameter = value; }
    [Category(GroupSevenHinges)][DisplayName("杯孔深")]
    public double CupDepth { get => _spec.Hinge.CupDepth; set => _spec.Hinge.CupDepth = value; }
    [Category(GroupSevenHinges)][DisplayName("杯孔边距门边（K）")]
    public double CupEdgeDistance { get => _spec.Hinge.CupEdgeDistance; set => _spec.Hinge.CupEdgeDistance = value; }
    [Category(GroupSevenHinges)][DisplayName("门铰引孔孔距")]
    public double PilotSp { get => _spec.Hinge.CupPilotSpacing; set => _spec.Hinge.CupPilotSpacing = value; }
    [Category(GroupSevenHinges)][DisplayName("门铰引孔偏移")]
    public double PilotOff { get => _spec.Hinge.CupPilotOffset; set => _spec.Hinge.CupPilotOffset = value; }
    [Category(GroupSevenHinges)][DisplayName("铰链座离柜前边")]
    public double PlateSet { get => _spec.Hinge.PlateSetback; set => _spec.Hinge.PlateSetback = value; }
    [Category(GroupSevenHinges)][DisplayName("铰链座孔距")]
    public double PlateSp { get => _spec.Hinge.PlatePilotSpacing; set => _spec.Hinge.PlatePilotSpacing = value; }

    [Category(GroupEightShelfPins)][DisplayName("启用")]
    [TypeConverter(typeof(OnOffConverter))]
    public bool PinOn { get => _spec.ShelfPin.Enabled; set => _spec.ShelfPin.Enabled = value; }
    [Category(GroupEightShelfPins)][DisplayName("孔径")]
    public double PinD { get => _spec.ShelfPin.Diameter; set => _spec.ShelfPin.Diameter = value; }
    [Category(GroupEightShelfPins)][DisplayName("孔深")]
    public double PinDepth { get => _spec.ShelfPin.Depth; set => _spec.ShelfPin.Depth = value; }
    [Category(GroupEightShelfPins)][DisplayName("离层板前边")]
    public double PinF { get => _spec.ShelfPin.FrontDistance; set => _spec.ShelfPin.FrontDistance = value; }
    [Category(GroupEightShelfPins)][DisplayName("离层板后边")]
    public double PinB { get => _spec.ShelfPin.BackDistance; set => _spec.ShelfPin.BackDistance = value; }
    [Category(GroupEightShelfPins)][DisplayName("低于层板底面")]
    public double PinBelow { get => _spec.ShelfPin.BelowShelf; set => _spec.ShelfPin.BelowShelf = value; }

    [Category(GroupNineHandle)][DisplayName("启用")]
    [TypeConverter(typeof(OnOffConverter))]
    public bool HandleOn { get => _spec.Handle.Enabled; set => _spec.Handle.Enabled = value; }
    [Category(GroupNineHandle)][DisplayName("位置")]
    [TypeConverter(typeof(ScaleValuesConverter))]
    public string HandlePos
    {
        // Vertical and Horizontal each have a string; any other position shows the third, and
        // unmatched text is stored as Auto.
        get => _spec.Handle.Position switch { Zennevio.Core.HandlePosition.Vertical => StringTable.bzf(), Zennevio.Core.HandlePosition.Horizontal => StringTable.dco(), _ => StringTable.dcp() };
        set => _spec.Handle.Position = value == StringTable.bzf() ? Zennevio.Core.HandlePosition.Vertical : value == StringTable.dco() ? Zennevio.Core.HandlePosition.Horizontal : Zennevio.Core.HandlePosition.Auto;
    }
    [Category(GroupNineHandle)][DisplayName("孔距")]
    [Description("0 表示单孔拉手")]
    public double HandleSp { get => _spec.Handle.HoleSpacing; set => _spec.Handle.HoleSpacing = value; }
    [Category(GroupNineHandle)][DisplayName("孔径")]
    public double HandleD { get => _spec.Handle.Diameter; set => _spec.Handle.Diameter = value; }
    [Category(GroupNineHandle)][DisplayName("离门开启边")]
    public double HandleEdge { get => _spec.Handle.EdgeDistance; set => _spec.Handle.EdgeDistance = value; }
    [Category(GroupNineHandle)][DisplayName("离门上（下）边")]
    public double HandleEnd { get => _spec.Handle.EndDistance; set => _spec.Handle.EndDistance = value; }

    [Category(GroupTenManual)][DisplayName("单板修改")][ReadOnly(true)]
    [Description("在图上单独改过、删除过的板。用 SJ2_FOLLOW 恢复")]
    public string Tweaks
    {
        // With no entries the placeholder string is shown; otherwise each entry whose value is not
        // empty is listed as its name, a separator and its own description. If every entry is
        // empty, the result is an empty string, not the placeholder.
        get => _spec.Tweaks.Count == 0 ? StringTable.GetCachedString162() :
               string.Join(StringTable.cji(), _spec.Tweaks.Where(c => !c.Value.IsEmpty)
                                                 .Select(c => c.Value.Name + StringTable.bxf() + c.Value.Describe()));
    }
    [Category(GroupTenManual)][DisplayName("加的板")][ReadOnly(true)]
    [Description("在图上快画加的层板、立板。ERASE 可删除")]
    public string Added
    {
        // Lists only the names of added parts, joined with a table separator; an empty list shows
        // the same placeholder as Tweaks.
        get => _spec.Added.Count == 0 ? StringTable.GetCachedString162() : string.Join(StringTable.GetCachedString92(), _spec.Added.Select(c => c.Name));
    }
}
