/*
 * A grip that carries a product reference alongside its point, so a grip overrule can tell which
 * product a dragged midpoint belongs to.
 */
using Zennevio.Core;
using Zennevio.Geometry2;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace App.Cabinet.Ui;

internal sealed class LineMidpointGripData : GripData
{
    private readonly ProductReference tag;
    public ProductReference Tag => tag;

    public LineMidpointGripData(ProductReference t, Point3d pt)
    {
        tag = t;
        GripPoint = pt;
    }
}
