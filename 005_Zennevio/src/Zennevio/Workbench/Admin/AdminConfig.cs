/*
 * Holds the admin configuration as plain classes of settable properties whose initializers supply
 * the defaults, so a freshly constructed object already carries a complete default set.
 * QuickDrawDefaults groups the per-feature default classes, and GeneralSettings turns its stored
 * theme mode into a concrete theme. The only static state is the Scales array. No class here
 * checks its values, so negative or out-of-range numbers are kept as given.
 */
using System.Collections.Generic;

namespace Zennevio.Workbench.Admin;

/// <summary>通用(全局)设置。</summary>
public sealed class GeneralSettings
{
    /// <summary>
    /// These text defaults come from Localization.UiText calls that run on each construction.
    /// DefaultScale uses the same call that produces the first entry of Scales.
    /// </summary>
    public string Unit { get; set; } = Localization.UiText.doz();
    public string DefaultScale { get; set; } = Localization.UiText.ffc();
    public string DimStyle { get; set; } = Localization.UiText.cvj();
    /// <summary>兼容旧配置:默认模板的名称(新建侧栏的模版 tab 读取)。</summary>
    public string DefaultTemplate { get; set; } = Localization.UiText.cvj();
    /// <summary>默认模板的箱体型号(TemplatePreset.Id)。插入时按它查模板。</summary>
    public string DefaultTemplateId { get; set; } = Localization.UiText.cvj();
    /// <summary>
    /// Theme has no initializer, so it starts at the enum's default value. ResolveTheme returns the
    /// fixed Dark or Light theme for those two modes. Any other mode returns whatever theme the
    /// caller passes in, so the caller decides what following AutoCAD means.
    /// </summary>
    public AdminThemeMode Theme { get; set; }
    /// <summary>画完一个板件后 ZENNEVIO 自动回 ZENNEVIO（可在侧栏反选临时关）。</summary>
    public bool AutoRecognize { get; set; } = true;
    /// <summary>面板默认收成图标条、鼠标移入展开（可随时反选钉住）。</summary>
    public bool PanelAutoHide { get; set; } = true;

    /// <summary>
    /// A static readonly field, so one array is shared by every GeneralSettings instance, and the
    /// field itself cannot be re-pointed after type initialization.
    /// </summary>
    public static readonly string[] Scales = { Localization.UiText.ffc(), Localization.UiText.ffd(), Localization.UiText.ffe(), Localization.UiText.fff() };

    /// <summary>把外观模式解析成实际主题。</summary>
    public Theme ResolveTheme(Theme followAutoCad) => Theme switch
    {
        AdminThemeMode.Dark => Workbench.Theme.Dark,
        AdminThemeMode.Light => Workbench.Theme.Light,
        _ => followAutoCad
    };
}

/// <summary>层板默认。</summary>
public sealed class ShelfDefaults
{
    /// <summary>
    /// Count starts at 2 and Thickness at 25. FollowProductThickness starts true. FrontInset and
    /// BackGap have no initializer, so both start at 0.
    /// </summary>
    public int Count { get; set; } = 2;
    public double Thickness { get; set; } = 25;
    public bool FollowProductThickness { get; set; } = true;
    public double FrontInset { get; set; }
    public double BackGap { get; set; }
}

/// <summary>立板默认(1 左 + 1 右);厚度跟旧品牌默认。</summary>
public sealed class UprightDefaults
{
    /// <summary>
    /// One upright per side by default, matching the 1 left + 1 right in the summary. The 18
    /// thickness is lower than the shelf default of 25.
    /// </summary>
    public int Count { get; set; } = 1;
    public double Thickness { get; set; } = 18;
}

/// <summary>抽屉模组默认。</summary>
public sealed class DrawerDefaults
{
    /// <summary>
    /// HeightMode has no initializer and starts at the enum's default value. UnitHeight defaults to
    /// 160 per module.
    /// </summary>
    public int Count { get; set; } = 2;
    public DrawerHeightMode HeightMode { get; set; }
    public double UnitHeight { get; set; } = 160;

    /// <summary>抽屉外框左右边板厚(搬自「抽屉模组」弹窗)。</summary>
    public double SideWidth { get; set; } = 25;
    /// <summary>模组顶部 / 模组间 / 底部间距(搬自「抽屉模组」弹窗)。</summary>
    public double TopGap { get; set; } = 10;
    /// <summary>
    /// The three module gaps default to 10 at the top, 5 between modules and 20 at the bottom.
    /// </summary>
    public double MidGap { get; set; } = 5;
    public double BottomGap { get; set; } = 20;

    // ── 滑轨(弹窗「侧限定」搬来;所有模组共用)──
    /// <summary>抽屉框侧限定位:外侧槽板厚。</summary>
    public DrawerMount Mount { get; set; }
    /// <summary>面板面包门板;关掉后厚度取下面的值。</summary>
    public bool FaceFollowDoor { get; set; }
    /// <summary>
    /// FaceFollowDoor has no initializer, so it starts false and FaceThickness (25) is the value in
    /// effect by default. Mount also starts at its enum's default value.
    /// </summary>
    public double FaceThickness { get; set; } = 25;
    /// <summary>面板顶边相对面包门顶的后退量(向下退得看见框顶边)。</summary>
    public double FrontRecess { get; set; }
    /// <summary>有内面时,上托板自动退到内面后一个板厚。</summary>
    public bool HasInnerFront { get; set; }

    /// <summary>上层板厚;关掉内面时同步成「上层板厚」。</summary>
    public double UpperShelfThickness { get; set; } = 25;
    /// <summary>轨位展开竖板前沿距内面后沿的内缩;≈滑轨嵌入深度。</summary>
    public double RailFrontInset { get; set; } = 60;
    /// <summary>轨位展开竖板的下沿(距上托板底面);轨位的浅 Y。</summary>
    public double RailDepth { get; set; } = 80;

    // ── 抽屉盒(全抽屉共用)──
    public double BoxBoard { get; set; } = 18;
    /// <summary>
    /// From here down, the box settings apply to every drawer. Bottom board and box board both
    /// default to 18, with the bottom sunk 10.
    /// </summary>
    public double BottomBoard { get; set; } = 18;
    public double BottomSink { get; set; } = 10;
    public double BottomGroove { get; set; } = 5;
    /// <summary>
    /// The groove defaults are 5 wide and 6 deep. DepthSteps is a new list for each instance,
    /// holding eight depths in descending order from 540 to 240. The manual BoxDepth default of 440
    /// is one of those steps.
    /// </summary>
    public double BottomGrooveDepth { get; set; } = 6;
    /// <summary>侧滑轨占用 + 活动间隙。</summary>
    public double BoxSideGap { get; set; } = 5.5;

    /// <summary>进深:自动 = 后板到前脸板;手动模式用下面的固定值 + 自动深度阶梯。</summary>
    public bool AutoDepth { get; set; } = true;
    /// <summary>手动模式的固定盒子内净深。</summary>
    public double BoxDepth { get; set; } = 440;
    /// <summary>自动进深的优先阶梯(只在柜子够深时生效)。</summary>
    public List<int> DepthSteps { get; set; } = new() { 540, 490, 440, 390, 340, 290, 260, 240 };
}

/// <summary>对开门默认。</summary>
public sealed class DoorDefaults
{
    /// <summary>
    /// All four cover settings start from the same UiText call, so a new DoorDefaults has identical
    /// covers on every side.
    /// </summary>
    public string LeftCover { get; set; } = Localization.UiText.ffg();
    public string RightCover { get; set; } = Localization.UiText.ffg();
    /// <summary>只有单门用得到;上下盖相互覆盖。</summary>
    public string TopCover { get; set; } = Localization.UiText.ffg();
    public string BottomCover { get; set; } = Localization.UiText.ffg();
    /// <summary>
    /// Two doors by default. Side gaps are 1.5, the gap between doors is 3, and the top and bottom
    /// gap has no initializer, so it is 0.
    /// </summary>
    public int Count { get; set; } = 2;
    public double SideGap { get; set; } = 1.5;
    public double TopBottomGap { get; set; }
    public double MidGap { get; set; } = 3;
}

/// <summary>走线灯默认(弹窗「预设」)。</summary>
public sealed class LightDefaults
{
    /// <summary>灯槽反面距板前沿。</summary>
    public double FromFront { get; set; } = 80;
    /// <summary>
    /// The groove defaults to 16 wide and 13 deep. FromRear has no initializer and starts false.
    /// </summary>
    public double GrooveWidth { get; set; } = 16;
    public double GrooveDepth { get; set; } = 13;
    /// <summary>该层没有抽屉时,上下 /2 算从板前沿起而不是从板后沿起。</summary>
    public bool FromRear { get; set; }
}

/// <summary>挂衣通默认(普通通挂杆当吊码打)。</summary>
public sealed class RodDefaults
{
    /// <summary>
    /// The rod is inset 10. DropFromTop and Diameter are nullable and start null, which selects the
    /// fallbacks their summaries describe.
    /// </summary>
    public double Inset { get; set; } = 10;
    /// <summary>距上板下沿;空 = 挨着上板。</summary>
    public double? DropFromTop { get; set; }
    /// <summary>空 = 按 Ø28 / 挂衣通 Ø38。</summary>
    public double? Diameter { get; set; }
}

/// <summary>拉手条默认(图五五:写死的板条;弹窗「门-拉手槽」区 / 「抽屉-拉手槽」区)。</summary>
public sealed class HandlelessDefaults
{
    /// <summary>
    /// The 24–26 detection window brackets the 25 DoorDepth default.
    /// </summary>
    public double DetectMin { get; set; } = 24;
    public double DetectMax { get; set; } = 26;
    public double DoorDepth { get; set; } = 25;
    public double Bevel { get; set; } = 21;
    public double Flat { get; set; } = 4;
    public double Reveal { get; set; } = 3;
    public double Board { get; set; } = 18;
    /// <summary>光芯板的高度(固定 55;与 Bevel、门厚三块无关)。</summary>
    public double CoreHeight { get; set; } = 55;
}

/// <summary>柜角条默认(弹窗「则-角条」区;宽度 = 板厚,判定到背板线 -6)。</summary>
public sealed class CornerDefaults
{
    /// <summary>
    /// The reveal is 3 and the board 18, the same as the handleless defaults.
    /// </summary>
    public double DetectPixels { get; set; } = 70;
    public double Reveal { get; set; } = 3;
    public double Board { get; set; } = 18;
}

/// <summary>偏移图元默认(弹窗「则-偏移」区)。</summary>
public sealed class OffsetDefaults
{
    /// <summary>
    /// The default offset of 18 equals the 18 board thickness used by several groups above.
    /// </summary>
    public double Distance { get; set; } = 18;
}

/// <summary>快捷作图默认(新版「快捷设置」,可保存的设置;替换旧弹窗的 AutoCAD 图层 / 默认资料 / 键位三区)。</summary>
public sealed class QuickDrawDefaults
{
    /// <summary>
    /// Each group is created inline, so a new QuickDrawDefaults never holds a null group unless one
    /// is assigned later. Every instance owns separate group objects, so editing one instance's
    /// groups does not affect another's.
    /// </summary>
    public HandlelessDefaults Handleless { get; set; } = new();
    public CornerDefaults Corner { get; set; } = new();
    public OffsetDefaults Offset { get; set; } = new();
    public ShelfDefaults Shelf { get; set; } = new();
    public UprightDefaults Upright { get; set; } = new();
    public DrawerDefaults Drawer { get; set; } = new();
    public DoorDefaults Door { get; set; } = new();
    public LightDefaults Light { get; set; } = new();
    public RodDefaults Rod { get; set; } = new();
}

/// <summary>
/// 铰链孔预设:一套合页品牌的孔位规则,尺寸都是「离板边的距离」(毫米,
/// 跟配置-厂商-五金是一个单位),靠孔的朝向当词条的底板坐标用。
/// 方向(5 选 1):
///   - CupOutFront — 柜门板,接缝边靠前沿;
///   - CupOutRear  — 柜门板,接缝边靠后沿(对向门);
///   - MountBack   — 立柱 / 横隔板,孔凿在背面(接缝边靠板后);
///   - MountFront  — 立柱 / 横隔板,孔凿在正面(接缝边靠板前);
///   - InnerFace   — 柜门板,孔凿在门板内表面(门轴杯头铰链)。
/// 立铰:板侧所有孔按间距均分,首尾两个固定占底端 / 顶端的 EndBottom / EndTop,
/// 间距超过 MaxSpacing 就加中间孔。螺钉相对杯孔中心错开 PilotOffset(沿高度方向)。
/// </summary>
public sealed class HingePreset : IAdminPreset
{
    /// <summary>
    /// IsDefault starts false. Name and Brand come from UiText calls.
    /// </summary>
    public string Name { get; set; } = Localization.UiText.fok();
    public bool IsDefault { get; set; }
    /// <summary>
    /// Direction is a plain string rather than an enum, so any text is accepted. Its default comes
    /// from a UiText call.
    /// </summary>
    public string Brand { get; set; } = Localization.UiText.cvj();
    /// <summary>杯孔直径。</summary>
    public double CupDiameter { get; set; } = 35;
    /// <summary>杯孔深。</summary>
    public double CupDepth { get; set; } = 12;
    /// <summary>杯孔中心到装配侧边缘的距离。</summary>
    public double K { get; set; } = 5;
    /// <summary>两颗螺钉孔的中心距。</summary>
    public double PilotSpacing { get; set; } = 45;
    /// <summary>螺钉段离杯孔中心的距离(沿板高度方向)。</summary>
    public double PilotOffset { get; set; } = 9.5;
    /// <summary>铰链板前沿到固定螺钉孔中心的距离。</summary>
    public double PlateFront { get; set; } = 37;
    /// <summary>铰链板固定螺钉孔孔距(前后两个孔的中心距)。</summary>
    public double PlatePitch { get; set; } = 32;
    /// <summary>顶端那个孔距离板上缘。</summary>
    public double EndTop { get; set; } = 80;
    /// <summary>底端那个孔距离板下缘。</summary>
    public double EndBottom { get; set; } = 80;
    /// <summary>相邻孔最大常规间距(超过就加中间孔)。</summary>
    public double MaxSpacing { get; set; } = 640;
    /// <summary>底端 / 顶端孔跟开口(或拉手条开口)缝在高度方向留的间隙;0 = 维持旧的平分算法。</summary>
    public double ShelfAvoid { get; set; } = 30;
    /// <summary>孔朝向。</summary>
    public string Direction { get; set; } = Localization.UiText.ecv();
}
