using System;
using System.Linq;
using Zennevio.Core;
using Text.Resources;

namespace Zennevio.Geometry2
{
    /// <summary>
    /// Builds section views for a product: picks the cut position, labels it, and places it
    /// relative to the reference elevation.
    /// </summary>
    public static class Sections
    {
        /// <summary>Reference elevation: the uncut view with the reference key if present,
        /// else the first uncut front view.</summary>
        public static ViewPlacement? ReferenceElevation(Product p)
            => p.Views.FirstOrDefault(a => a.Key == TextResources.GetText80() && a.CutAt == null)
               ?? p.Views.FirstOrDefault(a => a.Kind == ViewKind.Front && a.CutAt == null);

        /// <summary>(minX, minY, maxX, maxY) of the projected geometry, or the placement origin if empty.</summary>
        public static (double MinX, double MinY, double MaxX, double MaxY) Extents(Product p, ViewPlacement v)
        {
            var segs = ViewProjection.Project(p, v);
            // With no projected segments the box collapses to the origin point, so callers that
            // offset from it still get a finite position.
            if (segs.Count == 0) return (v.OriginX, v.OriginY, v.OriginX, v.OriginY);
            return (segs.Min(a => Math.Min(a.A.X, a.B.X)), segs.Min(a => Math.Min(a.A.Y, a.B.Y)),
                    segs.Max(a => Math.Max(a.A.X, a.B.X)), segs.Max(a => Math.Max(a.A.Y, a.B.Y)));
        }

        /// <summary>Build (but don't add yet) a section at the model position of model-point (px,py).</summary>
        public static bool TryCreate(Product source, string viewKey, double px, double py, bool verticalCut,
            out ViewPlacement sec, out string message)
        {
            // The message is set before any early exit, so every return path hands back some text.
            sec = new ViewPlacement(); message = TextResources.GetText4();
            var host = source.Views.FirstOrDefault(v => v.Key == viewKey);
            if (host == null) { message = TextResources.GetText39(); return false; }
            if (source.Boards.Count == 0) { message = TextResources.GetText40(); return false; }
            var (H, V) = ViewAxes.Of(host.Kind);
            Axis cutAxis = verticalCut ? H : V;
            double M = ViewProjection.ToModel(host, verticalCut, verticalCut ? px : py);
            double lo = source.Boards.Min(b => b.Min[cutAxis]), hi = source.Boards.Max(b => b.Max[cutAxis]);
            // The cut must fall strictly inside the overall board span along the cut axis, with a
            // 1e-6 margin, so a cut on an outer face is refused.
            if (M <= lo + 1e-6 || M >= hi - 1e-6) { message = TextResources.GetText41(); return false; }
            int nExisting = source.Views.Count(a => a.CutAt != null);
            // Letters wrap after 26 sections: the 27th existing section gives 'A' again, so labels
            // can repeat.
            string letter = ((char)('A' + nExisting % 26)).ToString();
            sec = new ViewPlacement { Id = TextResources.GetText42() + Guid.NewGuid().ToString(TextResources.GetText43()).Substring(0, 8),
                Label = TextResources.GetText44() + letter + TextResources.GetText3() + letter,
                Kind = ViewAxes.SectionKindFor(cutAxis), CutAt = M, ShowDoors = true };
            // A cut that projects to nothing is rejected even when it lies inside the board span.
            if (ViewProjection.Project(source, sec).Count == 0) { message = TextResources.GetText45(); return false; }

            // Place beside the reference elevation (or below it for a plan).
            var refEl = ReferenceElevation(source) ?? host;
            // Extents of every existing view, so the new section clears the whole drawing and not
            // only the reference.
            var all = source.Views.Select(v => Extents(source, v)).ToList();
            var sb = Extents(source, sec);                 // section's natural box at 0,0
            if (ViewAxes.Of(sec.Kind).v == Axis.Z)         // vertical cut → beside the elevation
            { sec.AlignTo = refEl.Key; sec.AlignAxis = TextResources.GetText46(); sec.OriginY = refEl.OriginY;
                // Subtracting sb.MinX puts the section's left edge, not its origin, 500 units
                // right of the rightmost view. For example, with max X 1200 and sb.MinX -50,
                // OriginX = 1750.
                sec.OriginX = all.Max(x => x.MaxX) + 500 - sb.MinX; }
            else                                           // horizontal cut → a plan → below the elevation
            { sec.AlignTo = refEl.Key; sec.AlignAxis = TextResources.GetText47(); sec.OriginX = refEl.OriginX;
                // Subtracting sb.MaxY puts the section's top edge 500 units below the lowest
                // view's bottom.
                sec.OriginY = all.Min(x => x.MinY) - 500 - sb.MaxY; }  // underneath, gap below the lowest view

            string axis = cutAxis switch { Axis.X => TextResources.GetText48(), Axis.Y => TextResources.GetText49(), _ => TextResources.GetText50() };
            string perp = cutAxis == Axis.Z ? TextResources.GetText53() : cutAxis == Axis.X ? TextResources.GetText52() : TextResources.GetText51();
            string aligned = sec.AlignAxis == TextResources.GetText46() ? TextResources.GetText55() : TextResources.GetText54();
            message = string.Format(TextResources.GetText56(), sec.Label, axis, M, perp, aligned); return true;
        }

        /// <summary>Shift a placed section so its natural box starts at (x,y) — honouring alignment.</summary>
        public static void PlaceAt(Product p, ViewPlacement sec, double x, double y)
        {
            var sb = Extents(p, sec);
            // A section locked on Y keeps the reference's OriginY, so only its X moves.
            if (sec.AlignAxis != TextResources.GetText46()) sec.OriginY += y - sb.MinY;   // free along Y unless its Y is locked to the reference
            if (sec.AlignAxis != TextResources.GetText47()) sec.OriginX += x - sb.MinX;   // free along X unless its X is locked to the reference
        }

        public static EditOutcome AddPlaced(Product source, ViewPlacement sec, string message)
        {
            // Works on a clone, so the source product stays unchanged and the result can replace
            // it as one edit. Alignment is enforced after the view is added so the new section
            // follows its reference.
            var p = source.Clone(); p.Views.Add(sec.Clone()); p.EnforceAlignment(); p.Revision++;
            return new EditOutcome(true, p, TextResources.GetText57() + message);
        }

        /// <summary>One-shot: create and place immediately.</summary>
        public static EditOutcome Add(Product source, string viewKey, double px, double py, bool verticalCut,
            double placeX, double placeY)
        {
            if (!TryCreate(source, viewKey, px, py, verticalCut, out var sec, out var msg)) return new EditOutcome(false, source, msg);
            // Placement runs against the source product, which does not yet contain the section;
            // Extents depends only on the section's own projection.
            PlaceAt(source, sec, placeX, placeY);
            return AddPlaced(source, sec, msg);
        }
    }
}
