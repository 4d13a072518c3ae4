/*
 * Describes a fitting attached to one edge of a rectangular cell. Place turns its kind and edge
 * into a start point, length, rotation and mirror flag within the given cell bounds
 * (u0,v0)-(u1,v1). EdgeOf picks the edge nearest a point, and the result can be stored in Edge for
 * Place to use.
 */
namespace Zennevio.Core;

/// <summary>セルの辺に付ける取り付け部材</summary>
public sealed class Fitting
{
    public string Id { get; set; } = Gid.New();
    public FittingKind Kind { get; set; }
    public string Name { get; set; } = Gid.New();
    public CellEdge Edge { get; set; }
    public Vec3 CellMin { get; set; }
    public Vec3 CellMax { get; set; }
    /// <summary>棒: 両端からどれだけ離すか</summary>
    public double Indent { get; set; }

    public Fitting Clone() => new()
    {
        Id = Id, Kind = Kind, Name = Name, Edge = Edge,
        CellMin = CellMin, CellMax = CellMax, Indent = Indent
    };

    // セル平面での置き場: (始点 u, 始点 v, 長さ, 回転, 反転)
    public (double u, double v, double len, double rot, bool mirror) Place(
        double u0, double v0, double u1, double v1)
    {
        var w = u1 - u0; var h = v1 - v0;
        if (Kind == FittingKind.Rod)
        {
            // 棒は両端から Indent だけ詰める
            var d = Math.Max(0, Indent);
            // A rod ignores Edge and lies along the top edge v1, shortened by Indent at each end.
            // With u0=0, u1=1000 and Indent=10, it starts at u=10 with length 980. A negative
            // Indent counts as 0, and the length never goes below 0.
            return (u0 + d, v1, Math.Max(0, w - 2 * d), 0, false);
        }
        // Vertical edges are rotated by π/2. The right edge, which is also the fallback, starts at
        // u1 and is mirrored.
        return Edge switch
        {
            CellEdge.Top    => (u0, v1, w, 0, false),
            CellEdge.Bottom => (u0, v0, w, 0, true),   // 上下さかさま
            CellEdge.Left   => (u0, v0, h, Math.PI / 2, false),
            _               => (u1, v0, h, Math.PI / 2, true),
        };
    }

    /// <summary>点がセルのどの辺に近いか</summary>
    public static CellEdge EdgeOf(double u0, double v0, double u1, double v1, double u, double v)
    {
        var hw = (u1 - u0) / 2; var hh = (v1 - v0) / 2;
        // A cell with zero or negative size always reports Left.
        if (hw < 1e-6 || hh < 1e-6) return CellEdge.Left;
        // The point is scaled so the cell spans -1..1 on each axis, which compares distances
        // relative to cell size. In a cell 0..1000 × 0..200, the point (900,150) gives nu=0.8 and
        // nv=0.5, so the result is Right. Ties go to Top or Bottom.
        var nu = (u - (u0 + u1) / 2) / hw;
        var nv = (v - (v0 + v1) / 2) / hh;
        return Math.Abs(nu) > Math.Abs(nv) ? (nu > 0 ? CellEdge.Right : CellEdge.Left)
                                           : (nv > 0 ? CellEdge.Top : CellEdge.Bottom);
    }

    public static string EdgeName(CellEdge e) => e switch
    {
        CellEdge.Top => Translation.Get().ZoneTop,
        CellEdge.Bottom => Translation.Get().ZoneBottom,
        CellEdge.Left => Translation.Get().ZoneLeft,
        _ => Translation.Get().ZoneRight,
    };
}
