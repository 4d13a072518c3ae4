// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface namespace: only the types and members the plug-in calls.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface;

public class Drawable : RXObject { }

public enum TransientDrawingMode
{
    DirectTopmost = 1,
    Contrast = 5,
}

/// <summary>Holds the transients it is handed; draws nothing.</summary>
public class TransientManager : RXObject
{
    private static readonly TransientManager current = new();
    internal readonly List<Drawable> Transients = new();

    public static TransientManager CurrentTransientManager => current;

    public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
    {
        Transients.Add(drawable);
        return true;
    }

    public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => Transients.Remove(drawable);

    public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers) { }
}

/// <summary>Records the lines a jig draws.</summary>
public class WorldGeometry
{
    internal readonly List<(Point3d Start, Point3d End)> Lines = new();
    public bool WorldLine(Point3d startPoint, Point3d endPoint) { Lines.Add((startPoint, endPoint)); return true; }
}

public class WorldDraw
{
    public WorldGeometry Geometry { get; } = new();
}
