namespace Zennevio.Core;

/// <summary>剖面平面里的二维点，(U,V) = FaceInfo.ProfileAxes(ExtrudeAxis)。</summary>
public readonly record struct Vec2(double U, double V);

/// <summary>异形板的轮廓多边形，沿 ExtrudeAxis 拉伸。</summary>
public sealed class BoardProfile
{
    public Axis ExtrudeAxis { get; set; }
    public List<Vec2> Points { get; set; } = new();

    public BoardProfile Clone() => new() { ExtrudeAxis = ExtrudeAxis, Points = new(Points) };
}

/// <summary>板上的一个孔（铰链杯、层板销、拉手孔……）。</summary>
public sealed class Hole
{
    public string Id { get; set; } = "";
    public string BoardId { get; set; } = "";
    public HoleKind Kind { get; set; }
    public Face Face { get; set; }
    public Vec3 Center { get; set; }
    public double Diameter { get; set; }
    public double Depth { get; set; }
    /// <summary>孔组 key：按组删除、铰链参数都按它找。</summary>
    public string Group { get; set; } = "";
    public ParamState State { get; set; }

    public Hole Clone() => new()
    {
        Id = Id, BoardId = BoardId, Kind = Kind, Face = Face, Center = Center,
        Diameter = Diameter, Depth = Depth, Group = Group, State = State,
    };

    /// <summary>孔类型的显示名。</summary>
    public static string KindName(HoleKind kind) => kind.ToString();
}

/// <summary>左/右/顶/底封板。</summary>
public sealed class FillerSpec
{
    public FillerStyle Style { get; set; } = FillerStyle.收口条;
    public double Width { get; set; } = 9;
    public double Depth { get; set; } = 80;
    public double Thickness { get; set; } = 18;
    public double CabinetGap { get; set; } = 1;
    public double WallGap { get; set; } = 1;
    public double Setback { get; set; }
    public bool SetbackFromCarcass { get; set; }
    /// <summary>顶/底封板（由 CabinetSpec.TopFiller/BottomFiller 赋值时标记）。</summary>
    public bool TopBottom { get; set; }
}

/// <summary>见光侧的装饰侧板。</summary>
public sealed class EndPanel
{
    public bool Left { get; set; }
    public double Thickness { get; set; } = 18;
    public double CabinetGap { get; set; } = 1;
    public double FrontReveal { get; set; }
    public double BackExtra { get; set; }
    public double TopExtra { get; set; }
    public bool RearFiller { get; set; }
    /// <summary>≤ 0 时自动。</summary>
    public double RearFillerWidth { get; set; }
    public bool Haitang { get; set; }
    public double HaitangReveal { get; set; } = 5;
    public double HaitangFlat { get; set; } = 4;
}

/// <summary>上下两块门/抽面之间的免拉手槽。</summary>
public sealed class MlsJoint
{
    public string LowerId { get; set; } = "";
    public string UpperId { get; set; } = "";
    /// <summary>1..3。</summary>
    public int Style { get; set; } = 1;
    public double Flat { get; set; } = 4;
    public double Bevel { get; set; } = 21;
    public double Reveal { get; set; } = 3;
    public double Board { get; set; } = 18;
    public double CoreHeight { get; set; } = 55;
}

/// <summary>免拉手设置。</summary>
public sealed class HandlelessSpec
{
    public HandlelessStyle Style { get; set; }
}
