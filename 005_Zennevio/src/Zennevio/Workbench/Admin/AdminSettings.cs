/*
 * Holds the admin-editable design defaults as plain mutable objects. Hardware presets are grouped
 * in HardwareLibrary, and board materials are held in BoardMaterial.Presets and MaterialLibrary.
 * Drawing-layer, module and cloud-sync settings are also kept here. Every field starts from a
 * built-in value, so a freshly constructed object is already a complete default configuration, and
 * HardwareLibrary and MaterialLibrary fill their lists by constructing the preset classes.
 * Properties only read or replace the backing field, with no validation or change notification.
 * Display text such as names and colours is taken from Localization.UiText when each object or
 * static list is initialised.
 */
using System.Collections.Generic;
using Zennevio.Workbench;

namespace Zennevio.Workbench.Admin;

/// <summary>
/// 层板托销孔 设计默认值。
/// 孔径 + 孔深 + 前后距板边 + 距板底。
/// </summary>
public sealed class ShelfPinPreset : IAdminPreset
{
    /// <summary>
    /// The name is read from localized factory text when the instance is built. IsDefault starts
    /// false, so a new preset is not a default until something sets it, as HardwareLibrary does for
    /// its first entry.
    /// </summary>
    private string _name = Localization.UiText.ShelfPinFactoryName();
    private bool _isDefault;
    /// <summary>
    /// Built-in pin-hole geometry is 5 in diameter, 12 deep, 37 in from the front and back edges
    /// and 5 below the board. The setters keep any value without a range check.
    /// </summary>
    private double _holeDiameter = 5.0;
    private double _holeDepth = 12.0;
    private double _frontBack = 37.0;
    private double _belowBoard = 5.0;

    public string Name
    {
        get => _name;
        set => _name = value;
    }
    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }
    public double HoleDiameter
    {
        get => _holeDiameter;
        set => _holeDiameter = value;
    }
    public double HoleDepth
    {
        get => _holeDepth;
        set => _holeDepth = value;
    }
    public double FrontBack
    {
        get => _frontBack;
        set => _frontBack = value;
    }
    public double BelowBoard
    {
        get => _belowBoard;
        set => _belowBoard = value;
    }
}

/// <summary>
/// 线轨/滑轨 设计默认值。
/// </summary>
public sealed class SlidePreset : IAdminPreset
{
    private string _name = Localization.UiText.SlideFactoryName();
    private bool _isDefault;
    /// <summary>
    /// Brand and kind start from localized text, and kind starts from the telescopic-slide label.
    /// </summary>
    private string _brand = Localization.UiText.Common();
    private string _kind = Localization.UiText.TelescopicSlideKind();
    /// <summary>
    /// This initializer runs once per instance, so each SlidePreset owns a separate list of eight
    /// ascending lengths from 240 to 540. The getter hands out that live list, so edits made
    /// through it change this preset.
    /// </summary>
    private List<int> _lengths = new() { 240, 260, 290, 340, 390, 440, 490, 540 };

    public string Name
    {
        get => _name;
        set => _name = value;
    }
    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }
    public string Brand
    {
        get => _brand;
        set => _brand = value;
    }
    public string Kind
    {
        get => _kind;
        set => _kind = value;
    }
    public List<int> Lengths
    {
        get => _lengths;
        set => _lengths = value;
    }
}

/// <summary>
/// 五金库: 铰链 + 把手 + 层板托销 + 滑轨 的设计默认值。
/// </summary>
public sealed class HardwareLibrary
{
    /// <summary>
    /// Only the hinge entry has its name set here. The handle, shelf pin and slide entries below
    /// keep the factory names from their own field initializers. Each of the four lists starts with
    /// exactly one entry, flagged IsDefault.
    /// </summary>
    private List<HingePreset> _hinges = new()
    {
        new HingePreset { Name = Localization.UiText.HingeFactoryName(), IsDefault = true }
    };

    /// <summary>
    /// Each list getter here returns the stored list itself, so Add or Remove through it changes
    /// this library directly. Each setter swaps in a whole new list.
    /// </summary>
    public List<HingePreset> Hinges
    {
        get => _hinges;
        set => _hinges = value;
    }

    private List<HandlePreset> _handles = new() { new HandlePreset { IsDefault = true } };

    public List<HandlePreset> Handles
    {
        get => _handles;
        set => _handles = value;
    }

    private List<ShelfPinPreset> _shelfPins = new() { new ShelfPinPreset { IsDefault = true } };

    public List<ShelfPinPreset> ShelfPins
    {
        get => _shelfPins;
        set => _shelfPins = value;
    }

    private List<SlidePreset> _slides = new() { new SlidePreset { IsDefault = true } };

    public List<SlidePreset> Slides
    {
        get => _slides;
        set => _slides = value;
    }
}

/// <summary>
/// 材质种类的设计 (物料库)。
/// </summary>
public sealed class BoardMaterial : IAdminPreset
{
    /// <summary>
    /// A new BoardMaterial is 18 thick, with localized common text for name and colour.
    /// CadColorIndex stays at 0 and Usage at the enum's default value until an initializer sets
    /// them.
    /// </summary>
    private string _name = Localization.UiText.Common();
    private double _thickness = 18.0;
    private string _color = Localization.UiText.Common();
    private string _grainStyle = Localization.UiText.GrainOff(); // 花纹方向
    private int _cadColorIndex; // ACI 颜色色号
    private MaterialUsage _usage; // 柜身 / 门板 / 背板
    private bool _isDefault;

    public string Name
    {
        get => _name;
        set => _name = value;
    }
    public double Thickness
    {
        get => _thickness;
        set => _thickness = value;
    }
    public string Color
    {
        get => _color;
        set => _color = value;
    }
    public string GrainStyle
    {
        get => _grainStyle;
        set => _grainStyle = value;
    }
    public int CadColorIndex
    {
        get => _cadColorIndex;
        set => _cadColorIndex = value;
    }
    public MaterialUsage Usage
    {
        get => _usage;
        set => _usage = value;
    }
    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }

    /// <summary>
    /// 內置標準預設。
    /// </summary>
    public static IReadOnlyList<BoardMaterial> Presets { get; } = new[]
    {
        new BoardMaterial
        {
            // These nine instances are shared and built once when the type initialises, so their
            // localized text is fixed at that point and any change to them is seen by every
            // reader. IsDefault is true on exactly one entry per usage: the first for Cabinet, the
            // fifth for Door and the ninth for Back. A default therefore belongs to a usage rather
            // than to the whole list.
            Name = Localization.UiText.BoardName1(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor1(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 41,
            Usage = MaterialUsage.Cabinet,
            IsDefault = true
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName2(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor4(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 34,
            Usage = MaterialUsage.Door
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName3(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor2(),
            GrainStyle = Localization.UiText.GrainAZ(),
            CadColorIndex = 7,
            Usage = MaterialUsage.Cabinet
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName4(),
            Thickness = 18,
            Color = Localization.UiText.PresetColor4(),
            GrainStyle = Localization.UiText.GrainAZ(),
            CadColorIndex = 253,
            Usage = MaterialUsage.Cabinet
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName5(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor3(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 51,
            Usage = MaterialUsage.Door,
            IsDefault = true
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName6(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor5(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 24,
            Usage = MaterialUsage.Door
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName7(),
            Thickness = 18,
            Color = Localization.UiText.PresetColor7(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 32,
            Usage = MaterialUsage.Door
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName8(),
            Thickness = 20,
            Color = Localization.UiText.PresetColor8(),
            GrainStyle = Localization.UiText.GrainOnOff(),
            CadColorIndex = 251,
            Usage = MaterialUsage.Cabinet
        },
        new BoardMaterial
        {
            Name = Localization.UiText.PresetName9(),
            Thickness = 9,
            Color = Localization.UiText.PresetColor9(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 42,
            Usage = MaterialUsage.Back,
            IsDefault = true
        }
    };
}

/// <summary>材质库。</summary>
public sealed class MaterialLibrary
{
    /// <summary>
    /// Each MaterialLibrary builds six new boards of its own rather than reusing
    /// BoardMaterial.Presets, so edits here leave the static presets untouched. As there, exactly
    /// one entry per usage (Cabinet, Door, Back) carries IsDefault. The board with CadColorIndex 7
    /// is 25 thick here, against 18 in Presets.
    /// </summary>
    private List<BoardMaterial> _boards = new()
    {
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName1(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor1(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 41,
            Usage = MaterialUsage.Cabinet,
            IsDefault = true
        },
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName2(),
            Thickness = 25,
            Color = Localization.UiText.BoardColor2(),
            GrainStyle = Localization.UiText.GrainAZ(),
            CadColorIndex = 7,
            Usage = MaterialUsage.Cabinet
        },
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName3(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor3(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 51,
            Usage = MaterialUsage.Door,
            IsDefault = true
        },
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName4(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor4(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 34,
            Usage = MaterialUsage.Door
        },
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName5(),
            Thickness = 18,
            Color = Localization.UiText.BoardColor5(),
            GrainStyle = Localization.UiText.GrainOff(),
            CadColorIndex = 24,
            Usage = MaterialUsage.Door
        },
        new BoardMaterial
        {
            Name = Localization.UiText.BoardName6(),
            Thickness = 9,
            Color = Localization.UiText.BoardColor6(),
            GrainStyle = Localization.UiText.GrainAZ(),
            CadColorIndex = 42,
            Usage = MaterialUsage.Back,
            IsDefault = true
        }
    };

    public List<BoardMaterial> Boards
    {
        get => _boards;
        set => _boards = value;
    }
}

/// <summary>
/// Describes one drawing layer. A new style starts at colour 7 and line weight -1, and it is
/// plotted. The value -1 is the first entry of DrawingSettings.LineWeights, so the default fits
/// that selectable list.
/// </summary>
public sealed class LayerStyle
{
    private string _name = Localization.UiText.Common();
    private string _purpose = Localization.UiText.Common();
    private int _color = 7;
    private double _lineWeight = -1;
    private bool _plot = true;

    public string Name
    {
        get => _name;
        set => _name = value;
    }
    public string Purpose
    {
        get => _purpose;
        set => _purpose = value;
    }
    public int Color
    {
        get => _color;
        set => _color = value;
    }

    /// <summary>线重（毫米）。</summary>
    public double LineWeight
    {
        get => _lineWeight;
        set => _lineWeight = value;
    }

    /// <summary>打印时是否打印该图层。</summary>
    public bool Plot
    {
        get => _plot;
        set => _plot = value;
    }
}

/// <summary>模块设置: 团队共享路径。</summary>
public sealed class ModuleSettings
{
    /// <summary>
    /// The path is kept as plain text with no format check.
    /// </summary>
    private string _teamSharePath = Localization.UiText.Common();

    public string TeamSharePath
    {
        get => _teamSharePath;
        set => _teamSharePath = value;
    }
}

/// <summary>雲端同步设置:同步範圍开关。</summary>
public sealed class CloudSyncSettings
{
    /// <summary>
    /// All three sync scopes start enabled, so a new CloudSyncSettings covers settings, templates
    /// and modules until each is switched off.
    /// </summary>
    private bool _syncSettings = true;
    private bool _syncTemplates = true;
    private bool _syncModules = true;

    public bool SyncSettings
    {
        get => _syncSettings;
        set => _syncSettings = value;
    }

    public bool SyncTemplates
    {
        get => _syncTemplates;
        set => _syncTemplates = value;
    }

    public bool SyncModules
    {
        get => _syncModules;
        set => _syncModules = value;
    }
}

/// <summary>
/// 施工图图层设置: 图层表 + 视图间距 + 标注图层系数。
/// </summary>
public sealed class DrawingSettings
{
    /// <summary>线重可选列表 (毫米)。</summary>
    public static readonly double[] LineWeights =
    {
        -1, 0, 0.05, 0.09, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30,
        0.35, 0.40, 0.50, 0.53, 0.60, 0.70, 0.80, 0.90, 1.00,
        1.06, 1.20, 1.40, 1.58, 2.00, 2.11
    };

    /// <summary>预设图层：名称 / 用途 / 颜色索引 / 线重。</summary>
    public static List<LayerStyle> DefaultLayers() => new()
    {
        new LayerStyle { Name = Localization.UiText.LayerFrame(), Purpose = Localization.UiText.PurposeFrame(), Color = 7, LineWeight = 0.25 },
        new LayerStyle { Name = Localization.UiText.LayerCabinet(), Purpose = Localization.UiText.PurposeCabinet(), Color = 7, LineWeight = 0.5 },
        new LayerStyle { Name = Localization.UiText.LayerRailTop(), Purpose = Localization.UiText.PurposeRailTop(), Color = 3, LineWeight = 0.18 },
        new LayerStyle { Name = Localization.UiText.LayerRailBase(), Purpose = Localization.UiText.PurposeRailBase(), Color = 3, LineWeight = 0.18 },
        new LayerStyle { Name = Localization.UiText.LayerBoardLine(), Purpose = Localization.UiText.PurposeBoardLine(), Color = 4, LineWeight = 0.13 },
        new LayerStyle { Name = Localization.UiText.LayerDrawer(), Purpose = Localization.UiText.PurposeDrawer(), Color = 8, LineWeight = 0.13 },
        new LayerStyle { Name = Localization.UiText.LayerFurniture(), Purpose = Localization.UiText.PurposeFurniture(), Color = 2, LineWeight = 0.13 },
        new LayerStyle { Name = Localization.UiText.LayerAppliance(), Purpose = Localization.UiText.PurposeAppliance(), Color = 6, LineWeight = 0.13 }
    };

    /// <summary>
    /// DefaultLayers builds a fresh list of eight new LayerStyle objects on every call, so each
    /// DrawingSettings owns separate layers, and calling it again yields an untouched default
    /// table. Each weight used there (0.25, 0.5, 0.18 and 0.13) appears in LineWeights, which runs
    /// in ascending order over 25 values from -1 to 2.11.
    /// </summary>
    private List<LayerStyle> _layers = DefaultLayers();
    /// <summary>
    /// View spacing starts at 500 mm and the dimension-layer factor at 2.5, and neither setter
    /// checks the value it is given.
    /// </summary>
    private double _viewSpacing = 500;
    private double _dimLayerFactor = 2.5;

    /// <summary>预设图层表（含线重）。</summary>
    public List<LayerStyle> Layers
    {
        get => _layers;
        set => _layers = value;
    }

    /// <summary>相邻视图间距 (毫米)。</summary>
    public double ViewSpacing
    {
        get => _viewSpacing;
        set => _viewSpacing = value;
    }

    /// <summary>标注图层系数。</summary>
    public double DimLayerFactor
    {
        get => _dimLayerFactor;
        set => _dimLayerFactor = value;
    }
}
