/*
 * Basic geometry shared by boards and views: a 3D point indexable by axis, a face numbering that
 * packs an axis and a min/max end into one integer, and per-view tables. Those tables say which
 * document axes map to screen horizontal, vertical and depth, and with what sign. Board.FaceCoord
 * relies on FaceInfo. Product.ShiftViews and ShiftCuts rely on ViewAxes to decide which views move
 * when geometry moves along an axis.
 */
namespace Zennevio.Core;


/// <summary>
/// 轴对齐直角体的基础几何量（单位：mm）：三维点、面编号与视图轴向。
/// </summary>

// ─── 基本量 ──────────────────────────────────────────────

public readonly record struct Vec3(double X, double Y, double Z)
{
    /// <summary>
    /// Any axis value other than X and Y falls through to Z, so an out-of-range Axis reads Z
    /// instead of throwing.
    /// </summary>
    public double this[Axis a] => a switch { Axis.X => X, Axis.Y => Y, _ => Z };
    /// <summary>
    /// Returns a new point with one coordinate replaced and leaves the original unchanged; e.g.
    /// (1,2,3).With(Axis.Y, 9) gives (1,9,3).
    /// </summary>
    public Vec3 With(Axis a, double v) => a switch
    {
        Axis.X => this with { X = v }, Axis.Y => this with { Y = v }, _ => this with { Z = v },
    };
}

/// <summary>
/// Faces are numbered two per axis, value = axis*2 + (max end ? 1 : 0), and AxisOf/IsMax invert Of.
/// </summary>
public static class FaceInfo
{
    /// <summary>
    /// Integer division drops the end bit and the remainder keeps it; e.g. axis value 2 at the max
    /// end gives face 5, then 5/2 = 2 and 5%2 = 1.
    /// </summary>
    public static Axis AxisOf(Face f) => (Axis)((int)f / 2);
    public static bool IsMax(Face f) => (int)f % 2 == 1;

    /// <summary>由轴方向和"是不是 max 端"构造面编号。</summary>
    public static Face Of(Axis a, bool max) => (Face)((int)a * 2 + (max ? 1 : 0));

    /// <summary>面的可读名。</summary>
    public static string Name(Face f) => f switch
    {
        Face.XMin => "左侧",   Face.XMax => "右侧",
        Face.YMin => "前面",   Face.YMax => "背面",
        Face.ZMin => "底部",   _ => "顶部",
    };

    /// <summary>轴方向的可读名。</summary>
    public static string AxisName(Axis a) => a switch
    {
        Axis.X => "水平深度",
        Axis.Y => "水平",
        _ => "高度",
    };

    /// <summary>挤出方向之外的两条截面轴。</summary>
    public static (Axis u, Axis v) ProfileAxes(Axis extrude) => extrude switch
    {
        Axis.X => (Axis.Y, Axis.Z),
        Axis.Y => (Axis.X, Axis.Z),
        _ => (Axis.X, Axis.Y),
    };
}

/// <summary>视图在屏幕上的取向。</summary>
public static class ViewAxes
{
    /// <summary>(屏幕水平轴, 屏幕铅直轴)。屏幕 x 向右，屏幕 y 向上。</summary>
    public static (Axis u, Axis v) Of(ViewKind kind) => kind switch
    {
        // 前视图：y 为深度，屏幕上 x 向右，屏幕 y 向上。
        ViewKind.Front => (Axis.X, Axis.Z),
        // 侧视图：x 为深度，屏幕上 y 向右，屏幕 z 向上。
        ViewKind.Side => (Axis.Y, Axis.Z),
        // 俯视图：z 为深度，屏幕上 x 向右，屏幕 y 向上。
        _ => (Axis.X, Axis.Y),
    };

    /// <summary>给定视图类型，返回屏幕水平与铅直方向的符号；侧视图的水平方向取反。</summary>
    public static (int scaleResH, int scaleResV) SignOf(ViewKind kind) => kind switch
    {
        ViewKind.Side => (-1, 1),     // 侧视图：水平取反
        _ => (+1, +1),
    };

    /// <summary>
    /// 给定视图类型，返回深度轴与深度正方向：前视图沿 y、侧视图沿 x，深度正方向为 false；
    /// 俯视图沿 z，深度正方向为 true。
    /// </summary>
    public static (Axis depth, bool depthPositive) DepthOf(ViewKind kind) => kind switch
    {
        ViewKind.Front => (Axis.Y, false),
        ViewKind.Side => (Axis.X, false),
        _ => (Axis.Z, true),
    };

    /// <summary>剖面法线轴对应的视图类型。</summary>
    public static ViewKind SectionKindFor(Axis normal) => normal switch
    {
        Axis.X => ViewKind.Side,
        Axis.Y => ViewKind.Front,
        _ => ViewKind.Top,
    };

    /// <summary>视图的可读名。</summary>
    public static string Name(ViewKind kind) => kind switch
    {
        ViewKind.Front => "主视图",
        ViewKind.Side => "侧视图",
        _ => "俯视图",
    };
}
