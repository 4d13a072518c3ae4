/*
 * Describes a shaped board as a 2D outline that is extruded along one axis.
 */
namespace Zennevio.Core;

/// <summary>剖面平面里的二维点，(U,V) = FaceInfo.ProfileAxes(ExtrudeAxis)。</summary>
public readonly record struct Vec2(double U, double V);

/// <summary>异形板的轮廓多边形，沿 ExtrudeAxis 拉伸。</summary>
public sealed class BoardProfile
{
    public Axis ExtrudeAxis { get; set; }
    public List<Vec2> Points { get; set; } = new();

    /// <summary>
    /// Clone copies the point list, so later edits to either list stay separate.
    /// </summary>
    public BoardProfile Clone() => new() { ExtrudeAxis = ExtrudeAxis, Points = new(Points) };
}
