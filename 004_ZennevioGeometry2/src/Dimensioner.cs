using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zennevio.Core;

namespace Zennevio.Geometry2
{
    /// <summary>Text height and chain spacing, in drawing units.</summary>
    public sealed class DimOptions
    {
        public double TextHeight { get; set; } = 2.5;
        /// <summary>Distance from the view outline to the first chain, in text heights.</summary>
        public double FirstGapFactor { get; set; } = 2.5;
        /// <summary>Distance between stacked chains, in text heights.</summary>
        public double LayerGapFactor { get; set; } = 2.5;
    }

    /// <summary>
    /// One row of chained dimensions on one side of a view, in drawing coordinates. Each adjacent
    /// pair of Breaks is one dimension; extension lines start at ExtFrom, the dimension line lies at
    /// LinePos. Segments listed in Small get their text moved by TextOffset (away from the view)
    /// and TextShift (along the chain).
    /// </summary>
    public sealed class DimChain
    {
        public string Key { get; init; } = "";
        public DimCategory Category { get; init; }
        public bool Horizontal { get; init; }
        public DimSide Side { get; init; }
        public IReadOnlyList<double> Breaks { get; init; } = Array.Empty<double>();
        public double ExtFrom { get; init; }
        public double LinePos { get; init; }
        public IReadOnlyList<double> TextOffset { get; init; } = Array.Empty<double>();
        public IReadOnlyList<double> TextShift { get; init; } = Array.Empty<double>();
        public IReadOnlySet<int> Small { get; init; } = new HashSet<int>();
    }

    /// <summary>The dimension chains of each view of a product, from the projected boards.</summary>
    public static class Dimensioner
    {
        /// <summary>Stacking order from the view outwards: the overall chain is always outermost.</summary>
        static readonly DimCategory[] Order =
        {
            DimCategory.Holes, DimCategory.Door, DimCategory.Construction,
            DimCategory.Inner, DimCategory.Segment, DimCategory.Total,
        };

        /// <summary>Categories a view shows when the product stores none for it.</summary>
        public static IReadOnlyList<DimCategory> DefaultCategories(ViewPlacement v)
        {
            if (v.CutAt != null) return new[] { DimCategory.Total, DimCategory.Inner };
            return v.Kind switch
            {
                ViewKind.Front => v.ShowDoors
                    ? new[] { DimCategory.Total, DimCategory.Door }
                    : new[] { DimCategory.Total, DimCategory.Segment },
                ViewKind.Side => new[] { DimCategory.Total, DimCategory.Construction },
                _ => new[] { DimCategory.Total },
            };
        }

        /// <summary>
        /// Chains of every view, horizontal ones below (Door and Holes above) the view, vertical ones
        /// left (Door and Holes right) of it. A product whose dimensions are switched off has none.
        /// </summary>
        public static IReadOnlyList<DimChain> ForProduct(Product p, DimOptions o)
        {
            var chains = new List<DimChain>();
            if (p.Dims is { Enabled: false }) return chains;
            foreach (var v in p.Views)
            {
                IReadOnlyList<DimCategory> cats = p.Dims != null && p.Dims.Views.TryGetValue(v.Key, out var saved)
                    ? saved : DefaultCategories(v);
                var boxes = Boxes(p, v);
                if (boxes.Count == 0) continue;
                double u0 = boxes.Min(b => b.U0), u1 = boxes.Max(b => b.U1);
                double v0 = boxes.Min(b => b.V0), v1 = boxes.Max(b => b.V1);
                foreach (bool horizontal in new[] { true, false })
                {
                    double lo = horizontal ? u0 : v0, hi = horizontal ? u1 : v1;
                    int nearLayer = 0, farLayer = 0;
                    foreach (var cat in Order)
                    {
                        if (!cats.Contains(cat)) continue;
                        var breaks = Breaks(p, v, cat, horizontal, boxes, lo, hi);
                        // A part chain that only repeats the overall size adds nothing.
                        if (breaks.Count < 2 || (cat != DimCategory.Total && breaks.Count == 2
                            && Math.Abs(breaks[0] - lo) < Tol && Math.Abs(breaks[1] - hi) < Tol)) continue;
                        bool far = cat is DimCategory.Door or DimCategory.Holes;
                        int layer = far ? farLayer++ : nearLayer++;
                        double ext = horizontal ? (far ? v1 : v0) : (far ? u1 : u0);
                        double dist = o.TextHeight * (o.FirstGapFactor + layer * o.LayerGapFactor);
                        chains.Add(Chain(v.Key + "|" + (int)cat + (horizontal ? "H" : "V"), cat, horizontal,
                            horizontal ? (far ? DimSide.Top : DimSide.Bottom) : (far ? DimSide.Right : DimSide.Left),
                            breaks, ext, far ? ext + dist : ext - dist, o.TextHeight));
                    }
                }
            }
            return chains;
        }

        const double Tol = 1e-3;

        /// <summary>Drawing-space box of one board's visible outline in a view.</summary>
        readonly record struct Box(Board Board, double U0, double U1, double V0, double V1);

        static List<Box> Boxes(Product p, ViewPlacement v)
            => ViewProjection.Project(p, v).Where(s => !s.Feature).GroupBy(s => s.BoardId)
                .Select(g => (board: p.FindBoard(g.Key), segs: g.ToList()))
                .Where(x => x.board != null)
                .Select(x => new Box(x.board!,
                    x.segs.Min(s => Math.Min(s.A.X, s.B.X)), x.segs.Max(s => Math.Max(s.A.X, s.B.X)),
                    x.segs.Min(s => Math.Min(s.A.Y, s.B.Y)), x.segs.Max(s => Math.Max(s.A.Y, s.B.Y))))
                .ToList();

        static bool IsFront(Board b) => b.Role is BoardRole.Door or BoardRole.DrawerFace;

        static bool IsFrame(Board b) => b.Role is BoardRole.SideLeft or BoardRole.SideRight or BoardRole.Top
            or BoardRole.Bottom or BoardRole.Kick or BoardRole.Upright or BoardRole.EndPanel or BoardRole.Back;

        static List<double> Breaks(Product p, ViewPlacement v, DimCategory cat, bool horizontal, List<Box> boxes, double lo, double hi)
        {
            IEnumerable<double> Edges(Func<Box, bool> take)
                => boxes.Where(take).SelectMany(b => horizontal ? new[] { b.U0, b.U1 } : new[] { b.V0, b.V1 });
            IEnumerable<double> points = cat switch
            {
                DimCategory.Total => new[] { lo, hi },
                DimCategory.Segment => Edges(b => !IsFront(b.Board)),
                DimCategory.Construction => Edges(b => IsFrame(b.Board)),
                // Boards crossed by the middle line of the view across the chain.
                DimCategory.Inner => Edges(b => !IsFront(b.Board) && Crosses(b, horizontal, boxes)),
                DimCategory.Door => Edges(b => IsFront(b.Board)).Concat(new[] { lo, hi }),
                // Hole centres measured from the view's low edge.
                DimCategory.Holes => ViewMarks.For(p, v).Where(m => m.Kind == MarkKind.Hole)
                    .Select(m => horizontal ? m.Center.X : m.Center.Y).Prepend(lo),
                _ => Array.Empty<double>(),
            };
            var sorted = points.OrderBy(x => x).ToList();
            var res = new List<double>();
            foreach (var x in sorted)
                if (res.Count == 0 || x - res[^1] > Tol) res.Add(x);
            return res;
        }

        static bool Crosses(Box b, bool horizontal, List<Box> boxes)
        {
            double mid = horizontal
                ? (boxes.Min(x => x.V0) + boxes.Max(x => x.V1)) / 2
                : (boxes.Min(x => x.U0) + boxes.Max(x => x.U1)) / 2;
            return horizontal ? b.V0 <= mid && b.V1 >= mid : b.U0 <= mid && b.U1 >= mid;
        }

        /// <summary>
        /// A segment is small when its text, plus an arrow each side, does not fit; small texts are
        /// lifted one text height off the line and pushed along it so that neighbours don't overlap.
        /// </summary>
        static DimChain Chain(string key, DimCategory cat, bool horizontal, DimSide side, List<double> breaks,
            double extFrom, double linePos, double textHeight)
        {
            int n = breaks.Count - 1;
            var offset = new double[n];
            var shift = new double[n];
            var small = new HashSet<int>();
            double cursor = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                double len = breaks[i + 1] - breaks[i];
                double w = len.ToString("0.#", CultureInfo.InvariantCulture).Length * 0.7 * textHeight;
                double mid = (breaks[i] + breaks[i + 1]) / 2;
                if (len >= w + 2 * textHeight) { cursor = double.NegativeInfinity; continue; }
                small.Add(i);
                double centre = Math.Max(mid, cursor + w / 2 + textHeight / 2);
                offset[i] = textHeight;
                shift[i] = centre - mid;
                cursor = centre + w / 2;
            }
            return new DimChain
            {
                Key = key, Category = cat, Horizontal = horizontal, Side = side, Breaks = breaks,
                ExtFrom = extFrom, LinePos = linePos, TextOffset = offset, TextShift = shift, Small = small,
            };
        }
    }
}
