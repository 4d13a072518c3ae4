/*
 * Creates a product from a cabinet template and lays out its default drawing views. Create builds
 * the spec and rebuilds the product through CabinetProducts, and it attaches views only after that
 * succeeds. BuildDefaultViewsFromAnchor uses the same Build layout at an origin taken from an
 * existing view.
 */
namespace Zennevio.Core;

/// <summary>由柜型生成产品，并摆好默认视图。</summary>
public static class CabinetFactory
{
    /// <summary>默认视图之间的间距(mm)。</summary>
    const double Spacing = 500;

    /// <summary>
    /// Returns null with error set when the rebuild fails, and in that case no views are made.
    /// </summary>
    public static Product? Create(CabinetTemplate t, double? width, double? depth, double? height,
        double originX, double originY, out string error)
    {
        var spec = t.NewSpec(width, depth, height);
        var product = new Product { Name = spec.Name, Cabinet = spec };
        if (!CabinetProducts.TryRebuild(product, out error)) return null;
        product.Views = CreateDefaultViews(spec, originX, originY);
        return product;
    }

    /// <summary>正视（带门）、立面（不带门）、侧视依次向右排，俯视在正视下方。</summary>
    public static List<ViewPlacement> CreateDefaultViews(CabinetSpec spec, double originX, double originY) =>
        Build(spec, originX, originY, Spacing);

    /// <summary>以产品现有的正视图为锚点，按给定间距重排一套默认视图。</summary>
    public static List<ViewPlacement> BuildDefaultViewsFromAnchor(Product product, double spacing)
    {
        if (product.Cabinet == null) return new();
        // Uses the view whose Key equals the text Build gives the first view as Id. Failing that,
        // it uses the first front view with doors and no cut. With neither, the layout starts at
        // (0,0).
        var anchor = product.Views.FirstOrDefault(v => v.Key == j.fh.bnx())
            ?? product.Views.FirstOrDefault(v => v.Kind == ViewKind.Front && v.ShowDoors && !v.CutAt.HasValue);
        // A spacing of zero or less falls back to 500 mm.
        return Build(product.Cabinet, anchor?.OriginX ?? 0, anchor?.OriginY ?? 0, spacing > 0 ? spacing : Spacing);
    }

    /// <summary>
    /// Example with width 600, depth 560, origin (0,0) and gap 500: the front is at (0,0), the
    /// second front at (1100,0), the side at (2760,0) and the top at (0,-1060).
    /// </summary>
    static List<ViewPlacement> Build(CabinetSpec spec, double x, double y, double gap)
    {
        double w = spec.Width, d = spec.Depth;
        return new()
        {
            new ViewPlacement { Id = j.fh.bnx(), Label = ViewAxes.Name(ViewKind.Front), Kind = ViewKind.Front, OriginX = x, OriginY = y, ShowDoors = true },
            new ViewPlacement { Id = j.fh.bny(), Label = j.fh.boi(), Kind = ViewKind.Front, OriginX = x + w + gap, OriginY = y, ShowDoors = false },
            new ViewPlacement { Id = j.fh.bnz(), Label = ViewAxes.Name(ViewKind.Side), Kind = ViewKind.Side, OriginX = x + 2 * (w + gap) + d, OriginY = y },
            new ViewPlacement { Id = j.fh.avv(), Label = ViewAxes.Name(ViewKind.Top), Kind = ViewKind.Top, OriginX = x, OriginY = y - gap - d },
        };
    }
}
