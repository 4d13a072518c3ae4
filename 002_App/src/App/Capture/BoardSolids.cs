/*
 * Builds AutoCAD 3D solids for the cabinet model: an extruded board from its 2D profile, an
 * axis-aligned box from min/max corners, and a cylinder for a drilled hole. Each builder creates
 * the solid at the origin, rotates it onto the right axis where needed, then moves it into place
 * plus a shared offset. Degenerate input yields null, and the caller receives the new solid.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace App.Cabinet.Ui;

/// <summary>三维 3D 实体:板件、候选盒、孔位。</summary>
internal static partial class BoardSolidBuilder
{
    public const string SolidLayer = "SJ2_三维";
    const string RevLinePrefix = "#rev";

    static Solid3d BoardSolid(Board b, Vector3d off)
    {
        BoardProfile profile = b.Profile;
        if (profile == null || profile.Points.Count < 3) return null;
        double extent = b.Size(profile.ExtrudeAxis);
        if (extent <= 1e-6) return null;
        // The closed polyline traces profile (U,V) in the XY plane; it only feeds region creation
        // and is disposed on exit.
        using var pl = new Polyline { Closed = true };
        for (int i = 0; i < profile.Points.Count; i++) pl.AddVertexAt(i, new Point2d(profile.Points[i].U, profile.Points[i].V), 0, 0, 0);
        using var curves = new DBObjectCollection();
        curves.Add(pl);
        using DBObjectCollection regs = Region.CreateFromCurves(curves);
        if (regs.Count == 0 || !(regs[0] is Region reg)) return null;
        using (reg)
        {
            var s = new Solid3d();
            // The extrusion runs along +Z from Z=0 to Z=extent; the rotations below turn that axis
            // onto the board's thickness axis.
            s.Extrude(reg, extent, 0);
            if (profile.ExtrudeAxis == Axis.X)
            {
                // Together the two rotations map profile U to Y, V to Z and the extrusion to +X,
                // so after the shift the solid spans minX..minX+extent.
                s.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.YAxis, Point3d.Origin));   // Z→X
                s.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin));
                s.TransformBy(Matrix3d.Displacement(new Vector3d(b.Min.X, 0, 0) + off));         // Z=0→minX
            }
            else if (profile.ExtrudeAxis == Axis.Y)
            {
                // This rotation sends the extrusion to -Y while U stays X and V becomes Z, so
                // anchoring Z=0 at maxY makes the solid span maxY-extent..maxY.
                s.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin));   // Z→Y
                s.TransformBy(Matrix3d.Displacement(new Vector3d(0, b.Max.Y, 0) + off));         // Z=0→maxY(朝后面)
            }
            else { s.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, b.Min.Z) + off)); }   // 横板
            return s;
        }
    }

    static Solid3d BoxSolid(Vec3 min, Vec3 max, Vector3d off)
    {
        double sx = max.X - min.X, sy = max.Y - min.Y, sz = max.Z - min.Z;
        if (sx <= 1e-6 || sy <= 1e-6 || sz <= 1e-6) return null;
        var s = new Solid3d();
        s.CreateBox(sx, sy, sz);
        // CreateBox centres the box on the origin, so it is moved to the min/max midpoint.
        s.TransformBy(Matrix3d.Displacement(new Vector3d((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2) + off));
        return s;
    }

    static Solid3d HoleSolid(Hole h, Vector3d off)
    {
        Axis ax = FaceInfo.AxisOf(h.Face);
        var c = new Solid3d();
        c.CreateFrustum(h.Depth, h.Diameter / 2, h.Diameter / 2, h.Diameter / 2);
        double sgn = FaceInfo.IsMax(h.Face) ? -1 : +1;                               // 该面向外
        Vector3d normal = ax == Axis.X ? Vector3d.XAxis : ax == Axis.Y ? Vector3d.YAxis : Vector3d.ZAxis;
        if (ax == Axis.X) c.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.YAxis, Point3d.Origin));
        else if (ax == Axis.Y) c.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin));
        // The frustum is centred on the origin along its axis, so shifting by half the depth away
        // from the face's outside puts one end on the hole centre; e.g. depth 12 on a max face
        // spans center-12..center along that axis.
        Vector3d plane = new Vector3d(h.Center.X, h.Center.Y, h.Center.Z)
                       + normal * (sgn * h.Depth / 2);
        c.TransformBy(Matrix3d.Displacement(plane + off));
        return c;
    }
}
