using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Core;

namespace App.Cabinet.Ui
{
    internal static partial class QuickDrawLayout
    {
        // 서랍 외곽선: drawerFace 가 고른 면(정면·측면·평면·단면)에서 본 각 부품의 사각형. 상세를 끄면 앞판만 그린다.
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
            if (drawerFace == StringTable.GetCachedString632())
            {
                // Side view: the gap width is the drawer depth, laid along X.
                layout = DrawerLayout.Compute(drawer, 0d, 600d, 0d, space.X1 - space.X0, space.Y0, space.Y1, faceThickness);
                project = v => new Point2d(space.X0 + v.Y, v.Z);
            }
            else if (drawerFace == StringTable.GetCachedString210())
            {
                // Plan view: one drawer, the gap height is the drawer depth.
                DrawerUnit single = drawer.Clone();
                single.Count = 1;
                layout = DrawerLayout.Compute(single, space.X0, space.X1, 0d, space.Y1 - space.Y0, 0d, 400d, faceThickness);
                project = v => new Point2d(v.X, space.Y0 + v.Y);
            }
            else
            {
                // Front and section views look along the depth.
                layout = DrawerLayout.Compute(drawer, space.X0, space.X1, 0d, 560d, space.Y0, space.Y1, faceThickness);
                project = v => new Point2d(v.X, v.Z);
            }

            if (!layout.Ok)
            {
                note = layout.Error;
                return outlines;
            }

            foreach (DrawerPiece piece in layout.Pieces)
            {
                if (!drawerDetail && piece.Part != DrawerPart.Face)
                {
                    continue;
                }

                // The side view shows the near side only.
                if (drawerFace == StringTable.GetCachedString632() && !piece.Left
                    && (piece.Part == DrawerPart.BoxSide || piece.Part == DrawerPart.InstallSide || piece.Part == DrawerPart.Rail))
                {
                    continue;
                }

                Point2d a = project(piece.Min);
                Point2d b = project(piece.Max);
                double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
                double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                if (x1 - x0 < 1e-6 || y1 - y0 < 1e-6)
                {
                    continue;
                }

                outlines.Add((
                    new[] { new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1) },
                    DrawerLayout.Layer2D(piece.Part, drawerFace)
                ));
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
