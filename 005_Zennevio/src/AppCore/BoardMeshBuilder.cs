/*
 * Builds one WPF MeshGeometry3D for board geometry: extruded 2D profiles, framed box outlines,
 * edge bars and outline strips are all appended to the same mesh and the same running triangle
 * counter. Each extruded profile records its triangle and vertex spans, so a triangle or vertex
 * index can later be mapped back to its Box3D. CreateModel freezes the mesh, so it must come after
 * the last Add call. Static helpers resolve board colors from presets, admin settings or hex text,
 * and build frozen solid or procedural wood-grain materials that are cached by color, alpha and
 * grain style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Localization;
using Zennevio.Workbench;

namespace AppCore
{
    internal sealed partial class BoardMeshBuilder
    {
        /// <summary>
        /// Every Add method appends to this mesh. Vertices are never shared between triangles, and
        /// each vertex gets one texture coordinate, so Positions and TextureCoordinates stay the
        /// same length.
        /// </summary>
        private readonly System.Windows.Media.Media3D.MeshGeometry3D mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
        /// <summary>
        /// Spans recorded by AddPolygon are appended in emission order, so both start indices
        /// ascend; BoxAtTriangle and BoxAtVertex rely on that order for their binary searches.
        /// </summary>
        private readonly List<BoxRange> ranges = new System.Collections.Generic.List<BoxRange>();
        /// <summary>
        /// Advanced by every triangle-emitting helper, so it always equals TriangleIndices.Count /
        /// 3; it supplies the start and end of each recorded span.
        /// </summary>
        private int triangleCount = 0;
        private int boxCount = 0;

        /// <summary>
        /// Incremented once per AddPolygon call that emitted at least one triangle, and once per
        /// AddProfileEdges call that had at least three points.
        /// </summary>
        public int BoxCount
        {
            get => boxCount;
            private set
            {
                boxCount = value;
            }
        }

        public IReadOnlyList<BoxRange> Ranges => ranges;

        /// <summary>
        /// Binary search over the half-open [StartTri, EndTri) spans. For example, with spans
        /// [0,12) and [20,30), index 15 goes to mid 0 (15 ≥ 12, so low becomes 1), then to mid 1
        /// (15 &lt; 20, so high becomes 0), and the loop ends with null.
        /// </summary>
        public Box3D BoxAtTriangle(int triangleIndex)
        {
            int low = 0;
            int high = ranges.Count - 1;
            while (low <= high)
            {
                var mid = (low + high) >> 1;
                var range = ranges[mid];
                if (triangleIndex < range.StartTri) high = mid - 1;
                else if (triangleIndex >= range.EndTri) low = mid + 1;
                else return range.Box;
            }
            // Null when no span holds the index, which includes triangles from AddBeveledBox and
            // AddProfileEdges, since neither appends a range.
            return null;
        }

        /// <summary>
        /// Same search over the [StartVertex, EndVertex) spans, which ascend for the same reason as
        /// the triangle spans.
        /// </summary>
        public Box3D BoxAtVertex(int vertexIndex)
        {
            int low = 0;
            int high = ranges.Count - 1;
            while (low <= high)
            {
                var mid = (low + high) >> 1;
                var range = ranges[mid];
                if (vertexIndex < range.StartVertex) high = mid - 1;
                else if (vertexIndex >= range.EndVertex) low = mid + 1;
                else return range.Box;
            }
            return null;
        }

        /// <summary>
        /// Extrudes a 2D profile between the box's min and max planes on box.Axis. It emits a wall
        /// quad per edge, then caps on both planes by ear clipping, then records one span for
        /// everything added.
        /// </summary>
        public void AddPolygon(Box3D box, IReadOnlyList<System.Windows.Point> points)
        {
            // Fewer than three points enclose no area, so nothing is emitted and no span is
            // recorded.
            if (points.Count < 3) return;
            var startTri = triangleCount;
            var startVertex = mesh.Positions.Count;
            // order holds indices into points, so reversing and clipping work on this list while
            // points stays untouched.
            var order = Enumerable.Range(0, points.Count).ToList();
            // The fan cross products from point 0 sum to twice the signed area, and a negative sum
            // means a clockwise walk. For example, (0,0),(0,1),(1,1),(1,0) sums to -1 + -1 + 0 =
            // -2 and is reversed, making the walk counterclockwise as the ear test expects.
            if (order.Sum(q => FanTriangleArea(q)) < 0)
                order.Reverse();

            // The Y mapping puts profile coordinates into X and Z, an odd permutation of the axes
            // compared with the X and Z mappings. Inverting flip for Y keeps the emitted windings
            // consistent across all three axes.
            var flip = box.Axis != 'Y';
            // Each edge n→p becomes two triangles spanning both planes; the modulo joins the last
            // point back to the first.
            for (int m = 0; m < order.Count; m++)
            {
                var n = points[order[m]];
                var p = points[order[(m + 1) % order.Count]];
                AddTriangle(ToPoint3D(n, !flip), ToPoint3D(p, !flip), ToPoint3D(p, flip));
                AddTriangle(ToPoint3D(n, !flip), ToPoint3D(p, flip), ToPoint3D(n, flip));
            }

            // Each pass clips one ear and emits its cap triangle on both planes, so a k-point
            // profile yields k-2 triangles per cap when every pass finds an ear.
            while (order.Count >= 3)
            {
                var count = order.Count;
                for (int n = 0; n < count; n++)
                {
                    var prev = order[(n + count - 1) % count];
                    var cur = order[n];
                    var next = order[(n + 1) % count];
                    // With counterclockwise order, a convex corner has positive doubled area;
                    // reflex, collinear and near-degenerate corners below 1e-8 are skipped.
                    if (TriangleArea(prev, cur, next) <= 1e-8) continue;

                    // A corner is an ear only if no other vertex lies inside its triangle or on
                    // its edges, since -1e-8 counts boundary points as inside. For the unit square
                    // at corner 0, vertex 2 gives -1 on the third test, so corner 0 is clipped.
                    bool containsOtherVertex = order.Any(other =>
                        other != prev && other != cur && other != next &&
                        TriangleArea(prev, cur, other) >= -1e-8 &&
                        TriangleArea(cur, next, other) >= -1e-8 &&
                        TriangleArea(next, prev, other) >= -1e-8);
                    if (containsOtherVertex) continue;
                    // One plane gets the triangle in counterclockwise order and the other gets it
                    // reversed, so the two caps face opposite ways.
                    AddTriangle(ToPoint3D(points[prev], flip), ToPoint3D(points[cur], flip), ToPoint3D(points[next], flip));
                    AddTriangle(ToPoint3D(points[next], !flip), ToPoint3D(points[cur], !flip), ToPoint3D(points[prev], !flip));
                    // Removing the clipped corner and breaking restarts the scan at index 0 on the
                    // shorter list.
                    order.RemoveAt(n);
                    break;
                }
                // A full pass with no ear, as with a self-intersecting remainder, ends clipping
                // with partial caps instead of looping forever.
                if (order.Count == count) break;
            }
            // The unit square gives 8 wall and 4 cap triangles, so its span covers 12 triangles
            // and 36 vertices.
            if (triangleCount > startTri)
            {
                BoxCount += 1;
                ranges.Add(new BoxRange(startTri, triangleCount, startVertex, mesh.Positions.Count, box));
            }

            // Places the profile point on the two axes other than box.Axis; far picks X1/Y1/Z1
            // over X0/Y0/Z0, and any axis other than X or Y is handled as Z.
            System.Windows.Media.Media3D.Point3D ToPoint3D(System.Windows.Point point, bool far)
            {
                switch (box.Axis)
                {
                    case 'X':
                        return new System.Windows.Media.Media3D.Point3D(far ? box.X1 : box.X0, point.X, point.Y);
                    case 'Y':
                        return new System.Windows.Media.Media3D.Point3D(point.X, far ? box.Y1 : box.Y0, point.Y);
                    default:
                        return new System.Windows.Media.Media3D.Point3D(point.X, point.Y, far ? box.Z1 : box.Z0);
                }
            }

            void AddTriangle(System.Windows.Media.Media3D.Point3D a, System.Windows.Media.Media3D.Point3D b, System.Windows.Media.Media3D.Point3D c)
            {
                var start = mesh.Positions.Count;
                foreach (var vertex in new[] { a, b, c })
                {
                    mesh.Positions.Add(vertex);
                    // Planar texture projection from world position scaled by 1/400. For example,
                    // vertex (100, 40, 200) gets (0.35, 0.6).
                    mesh.TextureCoordinates.Add(new System.Windows.Point((vertex.X + vertex.Y) / 400.0, (vertex.Z + vertex.Y) / 400.0));
                }
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 2);
                triangleCount += 1;
            }

            double TriangleArea(int i0, int i1, int i2)
            {
                // The z component of the 2D cross product is twice the signed triangle area,
                // positive when i0, i1, i2 turn counterclockwise.
                return System.Windows.Vector.CrossProduct(points[i1] - points[i0], points[i2] - points[i0]);
            }

            double FanTriangleArea(int index)
            {
                // Fan triangle anchored at point 0; index 0 and the last index both contribute
                // zero because one edge collapses onto point 0.
                return TriangleArea(0, index, (index + 1) % points.Count);
            }
        }

        /// <summary>
        /// Twelve bars, one per edge of the axis-aligned box, each with a square cross-section
        /// thickness wide centered on its edge. Each bar overhangs its corners by half the
        /// thickness, so bars overlap where they meet. With the default 0.9, m is 0.45.
        /// </summary>
        public void AddEdgeBars(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, double thickness = 0.9)
        {
            var m = thickness / 2.0;
            // These four run along X at the four (Y, Z) corner pairs, passing null for the last
            // argument.
            AddBox(minX - m, minY - m, minZ - m, maxX + m, minY + m, minZ + m, null);
            AddBox(minX - m, maxY - m, minZ - m, maxX + m, maxY + m, minZ + m, null);
            AddBox(minX - m, minY - m, maxZ - m, maxX + m, minY + m, maxZ + m, null);
            AddBox(minX - m, maxY - m, maxZ - m, maxX + m, maxY + m, maxZ + m, null);
            // These four run along Y at the four (X, Z) corner pairs.
            AddBox(minX - m, minY - m, minZ - m, minX + m, maxY + m, minZ + m, null);
            AddBox(maxX - m, minY - m, minZ - m, maxX + m, maxY + m, minZ + m, null);
            AddBox(minX - m, minY - m, maxZ - m, minX + m, maxY + m, maxZ + m, null);
            AddBox(maxX - m, minY - m, maxZ - m, maxX + m, maxY + m, maxZ + m, null);
            // These four run along Z at the four (X, Y) corner pairs.
            AddBox(minX - m, minY - m, minZ - m, minX + m, minY + m, maxZ + m, null);
            AddBox(maxX - m, minY - m, minZ - m, maxX + m, minY + m, maxZ + m, null);
            AddBox(minX - m, maxY - m, minZ - m, minX + m, maxY + m, maxZ + m, null);
            AddBox(maxX - m, maxY - m, minZ - m, maxX + m, maxY + m, maxZ + m, null);
        }

        public void AddBeveledBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, double bevel = 0.65)
        {
            // A zero or inverted extent on any axis adds nothing.
            if (maxX <= minX || maxY <= minY || maxZ <= minZ) return;

            // Corner names give X, Y, Z in order, where 1 means the max value on that axis.
            var c000 = new System.Windows.Media.Media3D.Point3D(minX, minY, minZ);
            var c100 = new System.Windows.Media.Media3D.Point3D(maxX, minY, minZ);
            var c110 = new System.Windows.Media.Media3D.Point3D(maxX, maxY, minZ);
            var c010 = new System.Windows.Media.Media3D.Point3D(minX, maxY, minZ);
            var c001 = new System.Windows.Media.Media3D.Point3D(minX, minY, maxZ);
            var c101 = new System.Windows.Media.Media3D.Point3D(maxX, minY, maxZ);
            var c111 = new System.Windows.Media.Media3D.Point3D(maxX, maxY, maxZ);
            var c011 = new System.Windows.Media.Media3D.Point3D(minX, maxY, maxZ);

            // Corners are listed so that (p1-p0)×(p3-p0) points along the given normal. Here +Y ×
            // +X = -Z, so AddQuad's counterclockwise triangles face outward.
            AddBevelFace(c000, c010, c110, c100, new System.Windows.Media.Media3D.Vector3D(0, 0, -1));
            AddBevelFace(c001, c101, c111, c011, new System.Windows.Media.Media3D.Vector3D(0, 0, 1));
            AddBevelFace(c000, c100, c101, c001, new System.Windows.Media.Media3D.Vector3D(0, -1, 0));
            AddBevelFace(c100, c110, c111, c101, new System.Windows.Media.Media3D.Vector3D(1, 0, 0));
            AddBevelFace(c110, c010, c011, c111, new System.Windows.Media.Media3D.Vector3D(0, 1, 0));
            AddBevelFace(c010, c000, c001, c011, new System.Windows.Media.Media3D.Vector3D(-1, 0, 0));

            void AddBevelFace(System.Windows.Media.Media3D.Point3D p0,
                       System.Windows.Media.Media3D.Point3D p1, System.Windows.Media.Media3D.Point3D p2,
                       System.Windows.Media.Media3D.Point3D p3, System.Windows.Media.Media3D.Vector3D normal)
            {
                // Lengths are measured before the corners are moved, and a face shorter than 1 in
                // either direction gets no frame.
                var edgeU = p1 - p0;
                var edgeV = p3 - p0;
                double lengthU = edgeU.Length;
                double lengthV = edgeV.Length;
                if (lengthU < 1 || lengthV < 1) return;

                var dirU = edgeU / lengthU;
                var dirV = edgeV / lengthV;
                // Each corner moves 0.15 off the face along its normal and 0.15 outward within the
                // face plane, so the frame sits slightly beyond the box surface.
                var lift = normal * 0.15;
                p0 += lift - dirU * 0.15 - dirV * 0.15;
                p1 += lift + dirU * 0.15 - dirV * 0.15;
                p2 += lift + dirU * 0.15 + dirV * 0.15;
                p3 += lift - dirU * 0.15 + dirV * 0.15;

                // Strip width is the bevel capped at 18% of the side: bevel 0.65 on a 2-unit side
                // gives min(0.65, 0.36) = 0.36, and on a 10-unit side it stays 0.65.
                double stripU = Math.Min(bevel, lengthU * 0.18);
                double stripV = Math.Min(bevel, lengthV * 0.18);
                var alongU = dirU * stripU;
                var alongV = dirV * stripV;

                // The four quads form a frame with an open center. The first two are full-width
                // bands along p0-p1 and p3-p2, and the last two fill only the gap between them, so
                // no corner is covered twice.
                AddQuad(p0, p1, p1 + alongV, p0 + alongV);
                AddQuad(p3 - alongV, p2 - alongV, p2, p3);
                AddQuad(p0 + alongV, p0 + alongV + alongU, p3 - alongV + alongU, p3 - alongV);
                AddQuad(p1 - alongU + alongV, p1 + alongV, p2 - alongV, p2 - alongV - alongU);
            }

            void AddQuad(System.Windows.Media.Media3D.Point3D a,
                               System.Windows.Media.Media3D.Point3D b,
                               System.Windows.Media.Media3D.Point3D c,
                               System.Windows.Media.Media3D.Point3D d)
            {
                // A quad becomes triangles (a,b,c) and (a,c,d) over four new vertices; each vertex
                // gets the default texture coordinate so TextureCoordinates stays aligned with
                // Positions.
                var start = mesh.Positions.Count;
                mesh.Positions.Add(a);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(b);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(c);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(d);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));

                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start + 3);
                triangleCount += 2;
            }
        }

        /// <summary>
        /// Draws thin strips along each profile edge on both planes, plus one strip per vertex
        /// running along the extrusion axis.
        /// </summary>
        public void AddProfileEdges(Box3D box, IReadOnlyList<System.Windows.Point> points, double thickness = 0.7)
        {
            if (points.Count < 3) return;

            // Unit vector of the extrusion axis, chosen the same way as ToPoint3D, where anything
            // other than X or Y means Z.
            var axis = box.Axis == 'X' ? new System.Windows.Media.Media3D.Vector3D(1, 0, 0)
                : (box.Axis == 'Y' ? new System.Windows.Media.Media3D.Vector3D(0, 1, 0) : new System.Windows.Media.Media3D.Vector3D(0, 0, 1));

            // Average of the points, not the area centroid, placed on the far plane; its axis
            // component is zeroed out later, so only the in-plane position matters.
            var centerX = points.Average(q => q.X);
            var centerY = points.Average(q => q.Y);
            var center = ToPoint3D(new System.Windows.Point(centerX, centerY), true);

            for (int m = 0; m < points.Count; m++)
            {
                var n = points[m];
                var p = points[(m + 1) % points.Count];

                foreach (var far in new[] { false, true })
                {
                    // The near outline is pushed -0.15 along the axis and the far outline +0.15,
                    // keeping both just outside the planes.
                    var start = ToPoint3D(n, far) + (far ? axis * 0.15 : -axis * 0.15);
                    var end = ToPoint3D(p, far) + (far ? axis * 0.15 : -axis * 0.15);
                    var edge = end - start;
                    // Edges of length 0.5 or less (squared length 0.25) are skipped, which matches
                    // the bound in AddStrip.
                    if (edge.LengthSquared <= 0.25) continue;

                    // edge × axis lies in the profile plane, perpendicular to the edge. Its sign
                    // follows the point order; the strip is shifted 0.12 along it and given its
                    // width along it.
                    var normal = System.Windows.Media.Media3D.Vector3D.CrossProduct(edge, axis);
                    if (normal.LengthSquared <= 1e-6) continue;
                    normal.Normalize();
                    AddStrip(start + normal * 0.12, end + normal * 0.12, normal);
                }

                var nearPoint = ToPoint3D(n, false);
                var farPoint = ToPoint3D(n, true);
                var outward = new System.Windows.Media.Media3D.Vector3D(
                    farPoint.X - center.X,
                    farPoint.Y - center.Y,
                    farPoint.Z - center.Z);
                // Zeroing the axis component leaves the in-plane direction from the center to this
                // vertex; a vertex at the center has no direction and gets no axial strip.
                outward = new System.Windows.Media.Media3D.Vector3D(
                    outward.X * (box.Axis == 'X' ? 0 : 1),
                    outward.Y * (box.Axis == 'Y' ? 0 : 1),
                    outward.Z * (box.Axis == 'Z' ? 0 : 1));
                if (outward.LengthSquared <= 1e-6) continue;
                outward.Normalize();

                // axis and outward are perpendicular unit vectors, so side is already unit length
                // and lies tangent to the profile at the vertex.
                var side = System.Windows.Media.Media3D.Vector3D.CrossProduct(axis, outward);
                if (side.LengthSquared > 1e-6) side.Normalize();
                AddStrip(nearPoint + outward * 0.15, farPoint + outward * 0.15, side);
            }
            // Counted as one box for the call, but no span is appended, so these strips map to
            // null in BoxAtTriangle.
            BoxCount += 1;

            System.Windows.Media.Media3D.Point3D ToPoint3D(System.Windows.Point point, bool far)
            {
                switch (box.Axis)
                {
                    case 'X':
                        return new System.Windows.Media.Media3D.Point3D(far ? box.X1 : box.X0, point.X, point.Y);
                    case 'Y':
                        return new System.Windows.Media.Media3D.Point3D(point.X, far ? box.Y1 : box.Y0, point.Y);
                    default:
                        return new System.Windows.Media.Media3D.Point3D(point.X, point.Y, far ? box.Z1 : box.Z0);
                }
            }

            void AddStrip(System.Windows.Media.Media3D.Point3D start, System.Windows.Media.Media3D.Point3D end, System.Windows.Media.Media3D.Vector3D direction)
            {
                // Segments shorter than 0.5 are dropped.
                if ((end - start).Length < 0.5) return;
                // The strip is thickness × 1.1 wide, centered on the segment; with the default 0.7
                // it extends 0.385 to each side.
                var offset = direction * (thickness * 0.55);
                var first = mesh.Positions.Count;
                mesh.Positions.Add(start - offset);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(end - offset);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(end + offset);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.Positions.Add(start + offset);
                mesh.TextureCoordinates.Add(default(System.Windows.Point));
                mesh.TriangleIndices.Add(first);
                mesh.TriangleIndices.Add(first + 1);
                mesh.TriangleIndices.Add(first + 2);
                mesh.TriangleIndices.Add(first);
                mesh.TriangleIndices.Add(first + 2);
                mesh.TriangleIndices.Add(first + 3);
                triangleCount += 2;
            }
        }

        public static System.Windows.Media.Color GetFaceColor(Box3DKind kind, bool highlighted = false)
        {
            // Highlighting overrides the kind; any kind other than Front, Back or Inner gets the
            // last color.
            if (highlighted)
                return System.Windows.Media.Color.FromRgb(210, 214, 218);

            return kind switch
            {
                Box3DKind.Front => System.Windows.Media.Color.FromRgb(235, 233, 228),
                Box3DKind.Back => System.Windows.Media.Color.FromRgb(224, 224, 220),
                Box3DKind.Inner => System.Windows.Media.Color.FromRgb(238, 237, 232),
                _ => System.Windows.Media.Color.FromRgb(246, 245, 241)
            };
        }

        public System.Windows.Media.Media3D.GeometryModel3D CreateModel(System.Windows.Media.Media3D.Material material, bool doubleSided = false)
        {
            // Null when nothing was added.
            if (mesh.TriangleIndices.Count == 0) return null;
            // A frozen Freezable is read-only in WPF, so any Add call on this builder after this
            // point throws InvalidOperationException; this must be the last step.
            mesh.Freeze();
            var model = new System.Windows.Media.Media3D.GeometryModel3D(mesh, material);
            // Back faces get the same material, so triangles wound away from the camera also
            // render.
            if (doubleSided) model.BackMaterial = material;
            return model;
        }

        public static System.Windows.Media.Media3D.Material CreateSolidMaterial(System.Windows.Media.Color color, bool emissive = false)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            // Frozen brushes and materials can be shared across models and threads, which the
            // material cache depends on.
            brush.Freeze();
            System.Windows.Media.Media3D.Material material = emissive
                ? new System.Windows.Media.Media3D.EmissiveMaterial(brush)
                : new System.Windows.Media.Media3D.DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }

        public static System.Windows.Media.Media3D.Material CreateDefaultWoodMaterial(System.Windows.Media.Color color, System.Windows.Media.Color secondary)
        {
            // Passes the color's own alpha and the default grain style, so the result goes through
            // the shared material cache.
            return CreateWoodGrainMaterial(color, UiText.drq(), color.A);
        }

        public static IReadOnlyDictionary<string, Zennevio.Workbench.Admin.BoardMaterial> BuildMaterialLookup()
        {
            // Keys are compared without case and stored trimmed, so names and color strings match
            // regardless of case or surrounding spaces.
            var lookup = new System.Collections.Generic.Dictionary<string, Zennevio.Workbench.Admin.BoardMaterial>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var preset in Zennevio.Workbench.Admin.BoardMaterial.Presets)
                {
                    // For presets the first entry wins when two share a key; names and colors
                    // share one key space.
                    if (!string.IsNullOrWhiteSpace(preset.Name) && !lookup.ContainsKey(preset.Name.Trim())) lookup[preset.Name.Trim()] = preset;
                    if (!string.IsNullOrWhiteSpace(preset.Color) && !lookup.ContainsKey(preset.Color.Trim())) lookup[preset.Color.Trim()] = preset;
                }
                var settings = Zennevio.Workbench.Admin.AdminSettings.Load(null);
                foreach (var board in settings.Materials.Boards)
                {
                    // Boards from admin settings overwrite presets and any earlier board with the
                    // same key.
                    if (!string.IsNullOrWhiteSpace(board.Name)) lookup[board.Name.Trim()] = board;
                    if (!string.IsNullOrWhiteSpace(board.Color)) lookup[board.Color.Trim()] = board;
                }
            }
            catch
            {
            }
            // Any exception while reading presets or settings ends the build, and the entries
            // collected so far (possibly none) are returned.
            return lookup;
        }

        public static (System.Windows.Media.Color Color, string Grain) ResolveBoardColor(string material,
            Box3DKind kind,
            IReadOnlyDictionary<string, Zennevio.Workbench.Admin.BoardMaterial> lookup = null,
            System.Windows.Media.Color? fallback = null)
        {
            // Resolution order: a lookup hit with a parsable Color, then the material text itself
            // as hex, then the fallback, then the per-kind default.
            if (!string.IsNullOrWhiteSpace(material))
            {
                var key = material.Trim();
                // A lookup hit whose Color fails to parse falls through to parsing the material
                // text; a blank GrainStyle takes the default style.
                if (lookup != null && lookup.TryGetValue(key, out var board) && TryParseHexColor(board.Color, out var boardColor))
                    return (boardColor, string.IsNullOrWhiteSpace(board.GrainStyle) ? UiText.drq() : board.GrainStyle);

                if (TryParseHexColor(key, out var parsed))
                    return (parsed, UiText.drq());
            }
            if (fallback != null) return (fallback.Value, UiText.drq());

            // Each kind gets its own default color when no material or fallback yields one.
            return kind switch
            {
                Box3DKind.Front => (System.Windows.Media.Color.FromRgb(198, 152, 102), UiText.drq()),
                Box3DKind.Back => (System.Windows.Media.Color.FromRgb(224, 206, 178), UiText.drq()),
                Box3DKind.Inner => (System.Windows.Media.Color.FromRgb(210, 182, 142), UiText.drq()),
                _ => (System.Windows.Media.Color.FromRgb(222, 198, 162), UiText.drq())
            };
        }

        public static bool TryParseHexColor(string text, out System.Windows.Media.Color color)
        {
            // On any failure color stays at its default value and false is returned.
            color = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var value = text.Trim();
            if (value.StartsWith(UiText.drr(), System.StringComparison.Ordinal))
            {
                // Seven characters are read as red, green and blue, two hex digits each, starting
                // at index 1.
                if (value.Length == 7 &&
                    byte.TryParse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte r1) &&
                    byte.TryParse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte g1) &&
                    byte.TryParse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte b1))
                {
                    color = System.Windows.Media.Color.FromRgb(r1, g1, b1);
                    return true;
                }
                // Nine characters put alpha first; for example, digits 80 at index 1 give alpha
                // 128.
                if (value.Length == 9 &&
                    byte.TryParse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte a2) &&
                    byte.TryParse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte r2) &&
                    byte.TryParse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte g2) &&
                    byte.TryParse(value.Substring(7, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out byte b2))
                {
                    color = System.Windows.Media.Color.FromArgb(a2, r2, g2, b2);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 板材材质纹理工厂：按（颜色 + 纹理类型 + 透明度）生成程序化纹理材质。
        /// 结果缓存（同参数复用），纹理与材质均冻结。
        /// </summary>
        public static System.Windows.Media.Media3D.Material CreateWoodGrainMaterial(System.Windows.Media.Color color, string grain = "木纹", byte alpha = 255)
        {
            // A blank grain takes the default style; trimming lets variants that differ only in
            // outer spaces share one cache entry.
            var grainStyle = string.IsNullOrWhiteSpace(grain) ? UiText.drq() : grain.Trim();
            // Key built from alpha, R, G and B with one shared format, then a separator, then the
            // grain style, so each distinct combination of color, alpha and style has its own
            // entry.
            var cacheKey = alpha.ToString(UiText.drs()) + color.R.ToString(UiText.drs()) + color.G.ToString(UiText.drs())
                + color.B.ToString(UiText.drs()) + UiText.drt() + grainStyle;
            // The Dictionary is not thread-safe, so each access takes the lock; the material
            // itself is built with the lock released.
            lock (materialCacheLock)
            {
                if (materialCache.TryGetValue(cacheKey, out var cached)) return cached;
            }
            // The solid style skips the bitmap and keeps the requested alpha.
            if (grainStyle == UiText.dru())
            {
                var solid = CreateSolidMaterial(System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B), false);
                lock (materialCacheLock)
                {
                    materialCache[cacheKey] = solid;
                }
                return solid;
            }

            // 512×512 premultiplied BGRA at 96 DPI; the buffer holds 4 bytes per pixel, 2048 bytes
            // per row.
            var wb = new System.Windows.Media.Imaging.WriteableBitmap(512, 512, 96, 96,
                          System.Windows.Media.PixelFormats.Pbgra32, null);
            var buffer = new byte[512 * 512 * 4];
            bool isFineGrain = grainStyle == UiText.drv();
            // Shadow darkens by 14 to 17 percent; for example, R 200 becomes 172.
            var shadow = System.Windows.Media.Color.FromRgb(
                (byte)Math.Max(0, color.R * 0.86),
                (byte)Math.Max(0, color.G * 0.85),
                (byte)Math.Max(0, color.B * 0.83));
            // Highlight moves 6 to 8 percent toward 255; for example, R 200 becomes 204.
            var highlight = System.Windows.Media.Color.FromRgb(
                (byte)Math.Min(255, color.R + (255 - color.R) * 0.08),
                (byte)Math.Min(255, color.G + (255 - color.G) * 0.07),
                (byte)Math.Min(255, color.B + (255 - color.B) * 0.06));

            // u and v span [0,1) and every noise period is an integer, so the image wraps without
            // seams, which suits the tiled brush.
            for (int y = 0; y < 512; y++)
            {
                double v = y / 512.0;
                for (int x = 0; x < 512; x++)
                {
                    double u = x / 512.0;
                    double t;
                    if (isFineGrain)
                    {
                        // Weights sum to 1, so the noise mix lies in [0,1] and t lies in [-0.35,
                        // 0.35].
                        t = (ValueNoise(u, v, 8, 8) * 0.55 + ValueNoise(u, v, 20, 20) * 0.30 + ValueNoise(u, v, 48, 48) * 0.15 - 0.5) * 0.70;
                    }
                    else
                    {
                        // Many cells across and few down make features that stretch along y,
                        // giving streaks; this weighted mix also lies in [0,1].
                        double checkerU = ValueNoise(u, v, 48, 3) * 0.55 + ValueNoise(u, v, 96, 6) * 0.30 + ValueNoise(u, v, 192, 12) * 0.15;
                        double directLinesV = ValueNoise(u, v, 160, 24) - 0.5;
                        double thinLinesU = ValueNoise(u, v, 6, 2) - 0.5;
                        // |t| is at most 0.675 + 0.175 + 0.125 = 0.975, so the clamps below never
                        // reach 1 for this style.
                        t = (checkerU - 0.5) * 1.35 + directLinesV * 0.35 + thinLinesU * 0.25;
                    }

                    byte rC, gC, bC;
                    // Positive t blends toward highlight and negative t toward shadow. With R 200,
                    // t = 0.5 gives 202 and t = -0.5 gives 186.
                    if (t >= 0)
                    {
                        double lerpT = Math.Min(1.0, t);
                        rC = (byte)(color.R + (highlight.R - color.R) * lerpT);
                        gC = (byte)(color.G + (highlight.G - color.G) * lerpT);
                        bC = (byte)(color.B + (highlight.B - color.B) * lerpT);
                    }
                    else
                    {
                        double lerpT = Math.Min(1.0, -t);
                        rC = (byte)(color.R + (shadow.R - color.R) * lerpT);
                        gC = (byte)(color.G + (shadow.G - color.G) * lerpT);
                        bC = (byte)(color.B + (shadow.B - color.B) * lerpT);
                    }

                    int idx = (y * 512 + x) * 4;
                    // Pbgra32 channels are premultiplied by alpha here. For example, with alpha
                    // 128, a blue of 200 becomes 100.
                    buffer[idx] = (byte)(bC * alpha / 255);
                    buffer[idx + 1] = (byte)(gC * alpha / 255);
                    buffer[idx + 2] = (byte)(rC * alpha / 255);
                    buffer[idx + 3] = alpha;
                }
            }

            // Stride is 512 × 4 bytes, and the whole bitmap is written in one call.
            wb.WritePixels(new System.Windows.Int32Rect(0, 0, 512, 512), buffer, 512 * 4, 0);
            wb.Freeze();

            var brush = new System.Windows.Media.ImageBrush(wb);
            brush.TileMode = System.Windows.Media.TileMode.Tile;
            // With absolute units the bitmap repeats every 1.4 units of brush coordinates, which
            // AddTriangle derives from world positions.
            brush.Viewport = new System.Windows.Rect(0, 0, 1.4, 1.4);
            brush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
            brush.Freeze();

            var material = new System.Windows.Media.Media3D.DiffuseMaterial(brush);
            material.Freeze();
            lock (materialCacheLock)
            {
                materialCache[cacheKey] = material;
            }
            return material;
        }

        /// <summary>
        /// Shared by all builders and keyed by the exact key string; entries are added and replaced
        /// but never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Media3D.Material> materialCache
            = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Media3D.Material>(System.StringComparer.Ordinal);
        private static readonly object materialCacheLock = new object();

        // 纹理底层 hash
        internal static double Hash2D(int x, int y)
        {
            // Mixes both coordinates with multiplies, xors and logical right shifts, using C#'s
            // default wrapping int arithmetic. It keeps the low 16 bits and scales them to [0,1],
            // so equal inputs always give equal values and the textures are deterministic.
            int e = x * 374761393 + y * 668265263;
            int f = (e ^ (e >>> 13)) * 1274126177;
            uint g = (uint)((f ^ (f >>> 16)) & 0xFFFF);
            return g / 65535.0;
        }

        // 程序化 2D 格子噪声
        internal static double ValueNoise(double u, double v, int periodX, int periodY)
        {
            // Scales u and v into a grid of periodX × periodY cells and interpolates the four
            // corner hashes. For example, u = 0.5 with periodX 8 lands exactly on cell 4, so fx is
            // 0.
            double scaledX = u * periodX;
            double scaledY = v * periodY;
            int cellX = (int)Math.Floor(scaledX);
            int cellY = (int)Math.Floor(scaledY);
            double fx = scaledX - cellX;
            double fy = scaledY - cellY;
            // Smoothstep 3f² − 2f³ keeps 0.5 at 0.5 but turns 0.25 into 0.15625, flattening the
            // slope at cell borders.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            // Indices wrap into [0, period), so cell period−1 blends into cell 0 and the noise
            // tiles; a zero period makes the modulo throw DivideByZeroException.
            int x0 = ((cellX % periodX) + periodX) % periodX;
            int x1 = (x0 + 1) % periodX;
            int y0 = ((cellY % periodY) + periodY) % periodY;
            int y1 = (y0 + 1) % periodY;
            double n00 = Hash2D(x0, y0);
            double n10 = Hash2D(x1, y0);
            double n01 = Hash2D(x0, y1);
            double n11 = Hash2D(x1, y1);
            // Bilinear blend: along x on each row first, then between the two rows along y.
            return (n00 + (n10 - n00) * fx) * (1 - fy) + (n01 + (n11 - n01) * fx) * fy;
        }

        /// <summary>
        /// Half-open spans [StartTri, EndTri) and [StartVertex, EndVertex) of the triangles and
        /// vertices emitted for one Box3D.
        /// </summary>
        public readonly struct BoxRange : System.IEquatable<BoxRange>
        {
            private readonly int startTri;
            private readonly int endTri;
            private readonly int startVertex;
            private readonly int endVertex;
            private readonly Box3D box;
            public BoxRange(int startTri, int endTri, int startVertex, int endVertex, Box3D box)
            {
                this.startTri = startTri;
                this.endTri = endTri;
                this.startVertex = startVertex;
                this.endVertex = endVertex;
                this.box = box;
            }

            /// <summary>
            /// init accessors allow changes only in object initializers and with-expressions, so
            /// the struct stays immutable after that.
            /// </summary>
            public int StartTri { get => startTri; init => startTri = value; }
            public int EndTri { get => endTri; init => endTri = value; }
            public int StartVertex { get => startVertex; init => startVertex = value; }
            public int EndVertex { get => endVertex; init => endVertex = value; }
            public Box3D Box { get => box; init => box = value; }

            public override string ToString()
            {
                StringBuilder a = new StringBuilder();
                a.Append(UiText.fkr());
                a.Append(UiText.cuu());
                // PrintMembers always returns true, so a space always comes before the closing
                // brace.
                if (PrintMembers(a)) a.Append(' ');
                a.Append('}');
                return a.ToString();
            }

            private bool PrintMembers(StringBuilder a)
            {
                a.Append(UiText.fks());
                a.Append(StartTri.ToString());
                a.Append(UiText.fkt());
                a.Append(EndTri.ToString());
                a.Append(UiText.fku());
                a.Append(StartVertex.ToString());
                a.Append(UiText.fkv());
                a.Append(EndVertex.ToString());
                a.Append(UiText.fkw());
                a.Append(Box);
                return true;
            }

            public static bool operator !=(BoxRange a, BoxRange d)
            {
                return !(a == d);
            }

            public static bool operator ==(BoxRange a, BoxRange d)
            {
                return a.Equals(d);
            }

            public override int GetHashCode()
            {
                // Each field hash is folded in by multiplying the running value by a constant and
                // adding the next hash, in the same field order that Equals compares.
                return (((EqualityComparer<int>.Default.GetHashCode(startTri) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(endTri)) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(startVertex)) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(endVertex)) * -1521134295 +
                    EqualityComparer<Box3D>.Default.GetHashCode(box);
            }

            public override bool Equals(object obj)
            {
                // Boxed comparisons succeed only for another BoxRange and then use the typed
                // overload.
                return obj is BoxRange && Equals((BoxRange)obj);
            }

            public bool Equals(BoxRange other)
            {
                // Two ranges are equal only when all four indices match and the boxes are equal
                // under Box3D's default equality.
                return EqualityComparer<int>.Default.Equals(startTri, other.startTri) &&
                    EqualityComparer<int>.Default.Equals(endTri, other.endTri) &&
                    EqualityComparer<int>.Default.Equals(startVertex, other.startVertex) &&
                    EqualityComparer<int>.Default.Equals(endVertex, other.endVertex) &&
                    EqualityComparer<Box3D>.Default.Equals(box, other.box);
            }

            /// <summary>
            /// Allows positional deconstruction into the same five values, in constructor order.
            /// </summary>
            public void Deconstruct(out int startTri, out int endTri, out int startVertex, out int endVertex, out Box3D box)
            {
                startTri = StartTri;
                endTri = EndTri;
                startVertex = StartVertex;
                endVertex = EndVertex;
                box = Box;
            }
        }
    }
}
