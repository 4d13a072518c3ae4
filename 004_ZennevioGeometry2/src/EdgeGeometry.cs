/*
 * Defines a 2D point and an edge segment record tied to a board, face and part.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace Zennevio.Geometry2 {
 public readonly record struct P2(double X, double Y);
 public sealed record EdgeSeg(string BoardId, Zennevio.Core.Face Face, int Part, P2 A, P2 B, bool Cut=false, bool Feature=false);
}
