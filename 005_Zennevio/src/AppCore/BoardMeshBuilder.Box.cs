using System.Windows.Media.Media3D;
using Zennevio.Workbench;

namespace AppCore
{
    internal sealed partial class BoardMeshBuilder
    {
        /// <summary>
        /// Adds an axis-aligned box: six faces of two triangles each, four vertices per face so every
        /// face shades flat. Texture coordinates follow world position as in AddPolygon. With a box
        /// the triangles get a range, so BoxAtTriangle and BoxAtVertex find it; without one (grid
        /// lines, edge bars) nothing is recorded.
        /// </summary>
        public void AddBox(double x0, double y0, double z0, double x1, double y1, double z1, Box3D? box)
        {
            var startTri = triangleCount;
            var startVertex = mesh.Positions.Count;
            var center = new Point3D((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2);
            Face(new(x0, y0, z0), new(x0, y1, z0), new(x0, y1, z1), new(x0, y0, z1));
            Face(new(x1, y0, z0), new(x1, y1, z0), new(x1, y1, z1), new(x1, y0, z1));
            Face(new(x0, y0, z0), new(x1, y0, z0), new(x1, y0, z1), new(x0, y0, z1));
            Face(new(x0, y1, z0), new(x1, y1, z0), new(x1, y1, z1), new(x0, y1, z1));
            Face(new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0));
            Face(new(x0, y0, z1), new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1));
            if (box != null)
            {
                BoxCount += 1;
                ranges.Add(new BoxRange(startTri, triangleCount, startVertex, mesh.Positions.Count, box));
            }

            void Face(Point3D a, Point3D b, Point3D c, Point3D d)
            {
                // The corners go round the face; the order is reversed when needed so the face
                // looks outward (counter-clockwise seen from outside).
                var outward = new Point3D((a.X + c.X) / 2, (a.Y + c.Y) / 2, (a.Z + c.Z) / 2) - center;
                if (Vector3D.DotProduct(Vector3D.CrossProduct(b - a, c - a), outward) < 0)
                    (b, d) = (d, b);
                var start = mesh.Positions.Count;
                foreach (var vertex in new[] { a, b, c, d })
                {
                    mesh.Positions.Add(vertex);
                    mesh.TextureCoordinates.Add(new System.Windows.Point((vertex.X + vertex.Y) / 400.0, (vertex.Z + vertex.Y) / 400.0));
                }
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start + 3);
                triangleCount += 2;
            }
        }

        /// <summary>The name Viewer3DView calls <see cref="AddBox"/> by.</summary>
        public void qd(double x0, double y0, double z0, double x1, double y1, double z1, Box3D? box) => AddBox(x0, y0, z0, x1, y1, z1, box);
    }
}
