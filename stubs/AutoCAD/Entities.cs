// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices entities and overrules: only what the plug-in calls.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum AttachmentPoint
{
    TopLeft = 1,
    BottomLeft = 7,
}

public enum LineWeight
{
    ByLineWeightDefault = -3,
    LineWeight018 = 18,
    LineWeight025 = 25,
    LineWeight030 = 30,
    LineWeight050 = 50,
}

public enum BooleanOperationType
{
    BoolSubtract = 2,
}

public class Entity : DBObject
{
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public int ColorIndex { set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
    public string Layer { get; set; } = "0";
    internal string Linetype { get; set; } = "ByLayer";

    /// <summary>Layer "0", colour and linetype by layer.</summary>
    public void SetDatabaseDefaults(Database database)
    {
        // The database argument is ignored; AutoCAD takes layer, colour, linetype and the other
        // defaults from that database's current settings.
        Layer = "0";
        Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        Linetype = "ByLayer";
    }

    public void SetPropertiesFrom(Entity entity)
    {
        Layer = entity.Layer;
        Color = entity.Color;
        Linetype = entity.Linetype;
    }

    /// <summary>
    /// Empty here, so DBText, Solid3d and Region, which don't override it, stay where they are;
    /// AutoCAD transforms every entity's geometry.
    /// </summary>
    public virtual void TransformBy(Matrix3d transform) { }

    /// <summary>A copy that is not in any database (for cloning between databases).</summary>
    internal virtual Entity CloneEntity()
    {
        var c = (Entity)MemberwiseClone();
        c.Db = null; c.H = 0; c.Owner = ObjectId.Null; c.Erased = false; c.WriteOpen = false;
        return c;
    }
}

public class Curve : Entity { }

public class Line : Curve
{
    public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }

    public override void TransformBy(Matrix3d transform)
    {
        StartPoint = StartPoint.TransformBy(transform);
        EndPoint = EndPoint.TransformBy(transform);
    }
}

public class Circle : Curve
{
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
    public Point3d Center { get; internal set; }
    internal Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Radius { get; internal set; }

    public override void TransformBy(Matrix3d transform)
    {
        Center = Center.TransformBy(transform);
        Normal = Normal.TransformBy(transform);
        Radius *= transform.ScaleFactor;
    }
}

/// <summary>Lightweight polyline: 2D vertices (bulge, widths) in the plane at Elevation.</summary>
public class Polyline : Curve
{
    private List<(Point2d Pt, double Bulge, double StartWidth, double EndWidth)> vertices = new();

    public Polyline() { }
    public Polyline(int vertices) { }

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public bool Closed { get; set; }
    public double ConstantWidth
    {
        set { for (int i = 0; i < vertices.Count; i++) vertices[i] = (vertices[i].Pt, vertices[i].Bulge, value, value); }
    }
    public double Elevation { get; set; }
    public double Thickness { get; set; }
    public int NumberOfVertices => vertices.Count;
    public new string Linetype { set => base.Linetype = value; }

    public Point2d GetPoint2dAt(int value) => vertices[value].Pt;
    public Point3d GetPoint3dAt(int value)
    {
        var p = vertices[value].Pt;
        return new Point3d(p.X, p.Y, Elevation).TransformBy(Normal.IsEqualTo(Vector3d.ZAxis) ? default : Matrix3d.PlaneToWorld(Normal));
    }
    public double GetBulgeAt(int index) => vertices[index].Bulge;
    public double GetEndWidthAt(int index) => vertices[index].EndWidth;
    public double GetStartWidthAt(int index) => vertices[index].StartWidth;

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        vertices.Insert(index, (pt, bulge, startWidth, endWidth));

    /// <summary>Transforms in the XY plane (a plan view polyline stays in its plane).</summary>
    public override void TransformBy(Matrix3d transform)
    {
        // Normal is kept and the vertices are treated as world XY whatever the Normal; AutoCAD's
        // polyline carries its normal along with the transform.
        var x = Vector3d.XAxis.TransformBy(transform);
        var y = Vector3d.YAxis.TransformBy(transform);
        bool mirrored = x.X * y.Y - x.Y * y.X < 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            var v = vertices[i];
            var p = new Point3d(v.Pt.X, v.Pt.Y, Elevation).TransformBy(transform);
            vertices[i] = (new Point2d(p.X, p.Y), mirrored ? -v.Bulge : v.Bulge, v.StartWidth, v.EndWidth);
        }
        Elevation = new Point3d(0, 0, Elevation).TransformBy(transform).Z;
    }

    internal override Entity CloneEntity()
    {
        var c = (Polyline)base.CloneEntity();
        c.vertices = new(vertices);
        return c;
    }
}

public class DBText : Entity { }

public class MText : Entity
{
    public MText() { }
    public AttachmentPoint Attachment { internal get; set; } = AttachmentPoint.TopLeft;
    public Point3d Location { get; set; }
    public Vector3d Direction { internal get; set; } = Vector3d.XAxis;
    public Vector3d Normal { internal get; set; } = Vector3d.ZAxis;
    public double TextHeight { internal get; set; } = 2.5;
    public double Width { internal get; set; }
    public string Contents { internal get; set; } = "";

    private string[] Lines => (Contents ?? "").Replace("\\P", "\n").Split('\n');
    /// <summary>Estimate: a character is 0.7 text heights wide; a line is 1.667 text heights.</summary>
    public double ActualWidth => Lines.Max(l => l.Length) * TextHeight * 0.7;
    /// <summary>
    /// AutoCAD measures the laid-out text in its font; here only \P breaks lines and any other
    /// format code counts as characters.
    /// </summary>
    public double ActualHeight => Lines.Length * TextHeight * 1.667 - TextHeight * 0.667;

    public override void TransformBy(Matrix3d transform)
    {
        Location = Location.TransformBy(transform);
        Direction = Direction.TransformBy(transform);
        TextHeight *= transform.ScaleFactor;
    }
}

public class DynamicBlockReferenceProperty
{
    internal DynamicBlockReferenceProperty(string name, object value, bool readOnly) { PropertyName = name; Value = value; ReadOnly = readOnly; }
    public bool ReadOnly { get; }
    public object Value { get; set; }
    public string PropertyName { get; }
}

public class DynamicBlockReferencePropertyCollection : IEnumerable
{
    internal readonly List<DynamicBlockReferenceProperty> Items = new();
    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    internal ObjectId BlockTableRecord { get; }
    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new();
    public Point3d Position { get; set; }
    public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
    public bool IsDynamicBlock => (BlockTableRecord.Object as BlockTableRecord)?.IsDynamicBlock == true;
    public double Rotation { get; set; }

    public override void TransformBy(Matrix3d transform)
    {
        // ScaleFactors are left as they are, so a scaling transform moves the reference without
        // resizing it; AutoCAD scales them too.
        Position = Position.TransformBy(transform);
        var x = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis).TransformBy(transform);
        Rotation = Math.Atan2(x.Y, x.X);
    }
}

/// <summary>A dimension with its own overrides of the style's values.</summary>
public class Dimension : Entity
{
    public ObjectId DimensionStyle { get; set; }
    public ObjectId TextStyleId { get; internal set; }
    public Point3d TextPosition { internal get; set; }
    public bool UsingDefaultTextPosition { get; set; } = true;
    public double Dimasz { get; internal set; } = 2.5;
    public double Dimexo { get; internal set; } = 0.625;
    public double Dimscale { get; internal set; } = 1.0;
    public double Dimtxt { get; internal set; } = 2.5;
    public int Dimtmove { internal get; set; }

    public void SetDimstyleData(DimStyleTableRecord style)
    {
        // Only these values and the text style are copied; AutoCAD copies every variable of the
        // style.
        Dimscale = style.Dimscale; Dimtxt = style.Dimtxt; Dimasz = style.Dimasz; Dimexo = style.Dimexo;
        TextStyleId = style.Dimtxsty;
    }
}

public class RotatedDimension : Dimension
{
    public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
    {
        // dimensionText is ignored; AutoCAD keeps it as the dimension's text override.
        Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint;
        DimensionStyle = dimensionStyle;
        if (dimensionStyle.Object is DimStyleTableRecord style) SetDimstyleData(style);
    }
    public Point3d DimLinePoint { get; set; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    public double Rotation { get; set; }

    public override void TransformBy(Matrix3d transform)
    {
        XLine1Point = XLine1Point.TransformBy(transform);
        XLine2Point = XLine2Point.TransformBy(transform);
        DimLinePoint = DimLinePoint.TransformBy(transform);
        TextPosition = TextPosition.TransformBy(transform);
        var x = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis).TransformBy(transform);
        Rotation = Math.Atan2(x.Y, x.X);
    }
}

/// <summary>Holder only: the modelling calls are taken and not carried out.</summary>
public class Solid3d : Entity
{
    public Solid3d() { }
    public void BooleanOperation(BooleanOperationType operation, Solid3d solid) { }
    public void CreateBox(double xLen, double yLen, double zLen) { }
    public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius) { }
    public void Extrude(Region region, double height, double taperAngle) { }
}

/// <summary>Holder only: keeps the curves it was made from.</summary>
public class Region : Entity
{
    internal readonly List<DBObject> Curves = new();

    /// <summary>One region made from all the given curves.</summary>
    public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
    {
        // AutoCAD makes one region per closed loop and rejects curves that close none; here any
        // non-empty set gives exactly one region.
        var region = new Region();
        foreach (DBObject c in curveSegments) region.Curves.Add(c);
        var result = new DBObjectCollection();
        if (region.Curves.Count > 0) result.Add(region);
        return result;
    }
}

// ---- grips and overrules ----

[Flags]
public enum GetGripPointsFlags { }

[Flags]
public enum MoveGripPointsFlags { }

public class GripData : RXObject
{
    public Point3d GripPoint { get; set; }
}

public class GripDataCollection : IEnumerable<GripData>
{
    private readonly List<GripData> items = new();
    public void Add(GripData value) => items.Add(value);
    public IEnumerator<GripData> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public class GripOverrule : Overrule
{
    /// <summary>
    /// Adds no grips; AutoCAD's base overrule hands this and MoveGripPointsAt on to the entity,
    /// which supplies and moves its own grips.
    /// </summary>
    public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) { }

    public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) { }

    /// <summary>Moves a line's start (index 0) and end (index 1) by the offset.</summary>
    public virtual void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (entity is not Line line) return;
        foreach (int i in indices)
        {
            if (i == 0) line.StartPoint += offset;
            else if (i == 1) line.EndPoint += offset;
        }
    }
}

public class TransformOverrule : Overrule
{
    public virtual void TransformBy(Entity entity, Matrix3d transform) => entity.TransformBy(transform);
}
