// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry namespace: only the types and members the plug-in calls.
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

internal static class Tol
{
    public const double Equal = 1e-10;
}

public struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }

    public bool IsEqualTo(Point2d a) => (this - a).Length <= Tol.Equal;
    public double GetDistanceTo(Point2d point) => (this - point).Length;

    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);
    public static Point2d operator -(Point2d p, Vector2d v) => new(p.X - v.X, p.Y - v.Y);
    public static Vector2d operator -(Point2d p1, Point2d p2) => new(p1.X - p2.X, p1.Y - p2.Y);
    public static bool operator ==(Point2d a, Point2d b) => a.IsEqualTo(b);
    public static bool operator !=(Point2d a, Point2d b) => !a.IsEqualTo(b);

    public bool Equals(Point2d other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override bool Equals(object? obj) => obj is Point2d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);

    public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);
    public bool IsEqualTo(Point3d a) => (this - a).Length <= Tol.Equal;
    public double DistanceTo(Point3d point) => (this - point).Length;

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d p1, Point3d p2) => new(p1.X - p2.X, p1.Y - p2.Y, p1.Z - p2.Z);

    public bool Equals(Point3d other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is Point3d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Length => Math.Sqrt(LengthSqrd);
    public double LengthSqrd => X * X + Y * Y;

    public Vector2d GetNormal()
    {
        double l = Length;
        return l == 0 ? this : new Vector2d(X / l, Y / l);
    }
    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;

    public static Vector2d operator *(Vector2d v, double d) => new(v.X * d, v.Y * d);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new(a.X - b.X, a.Y - b.Y);

    public bool Equals(Vector2d other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override bool Equals(object? obj) => obj is Vector2d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    internal double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    internal Vector3d Normal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
    internal Vector3d Cross(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    /// <summary>Rotates about an axis through the origin (right hand rule).</summary>
    public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));
    public Vector3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);
    public bool IsEqualTo(Vector3d a) => Minus(a).Length <= Tol.Equal;
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    internal Vector3d Minus(Vector3d b) => new(X - b.X, Y - b.Y, Z - b.Z);
    public static Vector3d operator *(Vector3d v, double d) => new(v.X * d, v.Y * d, v.Z * d);

    public bool Equals(Vector3d other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public struct Scale3d
{
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    internal double X { get; }
    public double Y { get; }
    internal double Z { get; }
}

public struct CoordinateSystem3d
{
    internal CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y, Vector3d z) { Origin = origin; Xaxis = x; Yaxis = y; Zaxis = z; }
    internal Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
    public Vector3d Zaxis { get; }
}

/// <summary>4x4 affine matrix, row-major, applied to column vectors (p' = M p).</summary>
public struct Matrix3d
{
    private readonly double[]? m;   // 16 values; null is the identity (default struct)

    private Matrix3d(double[] values) { m = values; }

    private double this[int r, int c] => m == null ? (r == c ? 1 : 0) : m[r * 4 + c];

    internal static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public CoordinateSystem3d CoordinateSystem3d => new(
        new Point3d(this[0, 3], this[1, 3], this[2, 3]),
        new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
        new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
        new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

    public Vector3d Translation => new(this[0, 3], this[1, 3], this[2, 3]);

    public static Matrix3d Displacement(Vector3d vector) =>
        new(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

    /// <summary>Rotation by angle (radians, right hand rule) about an axis through center.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.Normal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        double x = u.X, y = u.Y, z = u.Z;
        double r00 = t * x * x + c, r01 = t * x * y - s * z, r02 = t * x * z + s * y;
        double r10 = t * x * y + s * z, r11 = t * y * y + c, r12 = t * y * z - s * x;
        double r20 = t * x * z - s * y, r21 = t * y * z + s * x, r22 = t * z * z + c;
        // translation keeps center fixed: T = center - R*center
        double tx = center.X - (r00 * center.X + r01 * center.Y + r02 * center.Z);
        double ty = center.Y - (r10 * center.X + r11 * center.Y + r12 * center.Z);
        double tz = center.Z - (r20 * center.X + r21 * center.Y + r22 * center.Z);
        return new(new[] { r00, r01, r02, tx, r10, r11, r12, ty, r20, r21, r22, tz, 0, 0, 0, 1 });
    }

    /// <summary>Maps the plane with this normal (arbitrary axis algorithm for its X axis) to world.</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var n = normal.Normal();
        var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.Cross(n) : Vector3d.ZAxis.Cross(n)).Normal();
        var ay = n.Cross(ax).Normal();
        return new(new[] { ax.X, ay.X, n.X, 0, ax.Y, ay.Y, n.Y, 0, ax.Z, ay.Z, n.Z, 0, 0, 0, 0, 1 });
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

    internal Vector3d Apply(Vector3d v) => new(
        this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

    /// <summary>Uniform scale factor (length of the transformed X axis).</summary>
    internal double ScaleFactor => Apply(Vector3d.XAxis).Length;
}

public class Line2d
{
    private readonly Point2d p1, p2;
    public Line2d(Point2d p1, Point2d p2) { this.p1 = p1; this.p2 = p2; }

    /// <summary>Intersection of the two unbounded lines; null when they are parallel.</summary>
    public Point2d[]? IntersectWith(Line2d entity)
    {
        Vector2d d1 = p2 - p1, d2 = entity.p2 - entity.p1;
        double den = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(den) <= Tol.Equal * Math.Max(1.0, d1.Length * d2.Length)) return null;
        Vector2d w = entity.p1 - p1;
        double t = (w.X * d2.Y - w.Y * d2.X) / den;
        return new[] { p1 + d1 * t };
    }
}

public class IntegerCollection : IEnumerable<int>
{
    private readonly List<int> items = new();
    public IntegerCollection() { }
    internal IntegerCollection(IEnumerable<int> values) { items.AddRange(values); }
    public IEnumerator<int> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
