using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Core;

namespace App.Cabinet.Ui
{
    internal static partial class QuickDrawLayout
    {
        /// <summary>
        /// The outline of each drawer part in one view of the gap, with its layer (the 002 build's
        /// BuildDrawerOutlines). drawerDetail mirrors the side view: the depth then runs leftward
        /// from X1.
        /// </summary>
        private static List<(Point2d[] Points, string Layer)> BuildDrawerOutlines(
            DrawerUnit drawer,
            SpaceRect space,
            string drawerFace,
            bool drawerDetail,
            out string note
        )
        {
            var outlines = new List<(Point2d[] Points, string Layer)>();
            double faceThickness = drawer.FaceThickness ?? 25d;
            DrawerLayout.Result layout;
            Func<Vec3, Point2d> project;
            DrawerPart[] parts;
            if (drawerFace == StringTable.GetCachedString632())
            {
                // In side view the drawer depth runs along Y over 0 to 600 and the gap width is
                // used as height. The projection then maps depth onto X.
                layout = DrawerLayout.Compute(drawer, 0d, 600d, 0d, space.X1 - space.X0, space.Y0, space.Y1, faceThickness);
                project = drawerDetail
                    ? v => new Point2d(space.X1 - v.Y, v.Z)
                    : v => new Point2d(space.X0 + v.Y, v.Z);
                parts = new[] { DrawerPart.Face, DrawerPart.BoxSide, DrawerPart.BoxBottom, DrawerPart.Rail, DrawerPart.InstallSide };
            }
            else if (drawerFace == StringTable.GetCachedString210())
            {
                // The plan view works on a clone, so the caller's drawer settings are left
                // unchanged. It is fixed to one side-mounted drawer with face height 160 and a
                // depth of 0 to 400.
                DrawerUnit single = drawer.Clone();
                single.Count = 1;
                single.AutoHeight = false;
                single.FaceHeight = 160;
                single.Mount = DrawerMount.SideRail;
                layout = DrawerLayout.Compute(single, space.X0, space.X1, 0d, space.Y1 - space.Y0, 0d, 400d, faceThickness);
                project = v => new Point2d(v.X, space.Y0 + v.Y);
                parts = new[] { DrawerPart.Face, DrawerPart.BoxBack, DrawerPart.BoxSide, DrawerPart.Rail, DrawerPart.InstallSide };
            }
            else if (drawerFace == StringTable.GetCachedString525())
            {
                layout = DrawerLayout.Compute(drawer, space.X0, space.X1, 0d, 560d, space.Y0, space.Y1, faceThickness);
                project = v => new Point2d(v.X, v.Z);
                parts = new[] { DrawerPart.BoxBack, DrawerPart.BoxSide, DrawerPart.BoxBottom, DrawerPart.Rail };
            }
            else
            {
                layout = DrawerLayout.Compute(drawer, space.X0, space.X1, 0d, 560d, space.Y0, space.Y1, faceThickness);
                project = v => new Point2d(v.X, v.Z);
                parts = new[] { DrawerPart.Face };
            }

            // On a failed layout no outlines are returned, and the layout's error becomes the note.
            if (!layout.Ok)
            {
                note = layout.Error;
                return outlines;
            }

            foreach (DrawerPiece piece in layout.Pieces)
            {
                if (!parts.Contains(piece.Part))
                {
                    continue;
                }

                // The side view shows the near box side only.
                if (piece.Part == DrawerPart.BoxSide && drawerFace == StringTable.GetCachedString632() && !piece.Left)
                {
                    continue;
                }

                Point2d a = project(piece.Min), b = project(piece.Max);
                double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
                double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                string layer = DrawerLayout.Layer2D(piece.Part, drawerFace);
                if (drawerFace == StringTable.GetCachedString525() && piece.Part == DrawerPart.BoxSide)
                {
                    // In section a box side carries the groove of the bottom board, open from
                    // the clearance below the bottom to the clearance above it, and cut from the
                    // inner face toward the outer face.
                    double grooveDepth = Math.Min(drawer.BoxBoardThickness, Math.Max(0, drawer.BottomGrooveDepth));
                    double clearance = Math.Max(0, drawer.BottomGrooveClearance);
                    double bottomY = y0 + Math.Max(0, drawer.BottomDrop);
                    double grooveLow = bottomY - clearance;
                    double grooveHigh = bottomY + drawer.BottomThickness + clearance;
                    double outer = piece.Left ? x0 : x1;
                    double inner = piece.Left ? x1 : x0;
                    double grooveX = piece.Left ? inner - grooveDepth : inner + grooveDepth;
                    outlines.Add((new[]
                    {
                        new Point2d(outer, y0), new Point2d(inner, y0), new Point2d(inner, grooveLow), new Point2d(grooveX, grooveLow),
                        new Point2d(grooveX, grooveHigh), new Point2d(inner, grooveHigh), new Point2d(inner, y1), new Point2d(outer, y1),
                    }, layer));
                }
                else
                {
                    outlines.Add((new[] { new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1) }, layer));
                }
            }

            note = drawer.Count
                + StringTable.CountSuffix()
                + StringTable.NoteSeparator()
                + layout.FaceHeight.ToString(StringTable.NumberFormat())
                + StringTable.SizeSeparator()
                + layout.BoxDepth.ToString(StringTable.NumberFormat());
            return outlines;
        }
    }
}
