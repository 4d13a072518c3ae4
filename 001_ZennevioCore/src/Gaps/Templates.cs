using Zennevio.Core.Localization;

namespace Zennevio.Core;

/// <summary>内置柜型（地柜/吊柜/高柜）与本机保存的柜型合在一起的目录。</summary>
public static class TemplateCatalog
{
    public const string BaseId = "base";
    public const string WallId = "wall";
    public const string TallId = "tall";

    /// <summary>地柜：原型即默认柜体参数。</summary>
    public static CabinetTemplate Base() => new()
    {
        Id = BaseId, Name = nameof(Base),
        Prototype = new CabinetSpec(),
    };

    /// <summary>吊柜：浅、无底座。</summary>
    public static CabinetTemplate Wall() => new()
    {
        Id = WallId, Name = nameof(Wall),
        Prototype = new CabinetSpec { Depth = 350, KickHeightDefault = 0, RearKick = false },
    };

    /// <summary>高柜。</summary>
    public static CabinetTemplate Tall() => new()
    {
        Id = TallId, Name = nameof(Tall),
        Prototype = new CabinetSpec { Height = 2000, ShelfCount = 4 },
    };

    public static bool IsBuiltin(string id) =>
        string.Equals(id, BaseId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, WallId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, TallId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 内置柜型在前（本机 system/accessories/ 有同 id 的定义时用它），
    /// 其后是装配件和用户柜型；同 id 只列第一份。
    /// </summary>
    public static IReadOnlyList<CabinetTemplate> All
    {
        get
        {
            var list = new[] { Base(), Wall(), Tall() }
                .Select(b => TemplateStore.LoadSystem(b.Id) ?? b).ToList();
            foreach (var t in TemplateStore.ListSystem().Concat(TemplateStore.List()))
                if (!list.Any(x => string.Equals(x.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
                    list.Add(t);
            return list;
        }
    }

    public static CabinetTemplate? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>按 id 找默认柜型；id 为空时才按名称找。</summary>
    public static CabinetTemplate? FindDefault(string? id, string? name) =>
        !string.IsNullOrEmpty(id) ? Find(id)
        : All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
}

/// <summary>把刚写好的 .tmp 换成正式文件。</summary>
public static class TemplateVerifier
{
    public static void Adopt(string tempPath, string finalPath) => File.Move(tempPath, finalPath, overwrite: true);
}

/// <summary>折弯灌测的结果。</summary>
public sealed class BendReport
{
    public bool Ok => Failures.Count == 0;
    public int Cases { get; set; }
    public List<string> Failures { get; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>折弯灌测：在尺寸边界和原型尺寸的每种组合上生成柜体。</summary>
public static class TemplateBendTest
{
    public static BendReport Run(CabinetTemplate t)
    {
        var report = new BendReport();
        var p = t.Prototype;
        var lim = p.Limits;
        foreach (var w in new[] { lim.MinWidth, p.Width, lim.MaxWidth }.Distinct())
        foreach (var d in new[] { lim.MinDepth, p.Depth, lim.MaxDepth }.Distinct())
        foreach (var h in new[] { lim.MinHeight, p.Height, lim.MaxHeight }.Distinct())
        {
            report.Cases++;
            var size = $"{w:0.#}x{d:0.#}x{h:0.#}";
            var build = CabinetBuilder.Build(t.NewSpec(w, d, h));
            report.Failures.AddRange(build.Errors.Select(e => size + " " + e));
            report.Warnings.AddRange(build.Warnings.Select(e => size + " " + e));
        }
        return report;
    }
}

/// <summary>由柜型生成产品，并摆好默认视图。</summary>
public static class CabinetFactory
{
    /// <summary>默认视图之间的间距(mm)。</summary>
    const double Spacing = 500;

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
        var anchor = product.Views.FirstOrDefault(v => v.Key == j.fh.bnx())
            ?? product.Views.FirstOrDefault(v => v.Kind == ViewKind.Front && v.ShowDoors && !v.CutAt.HasValue);
        return Build(product.Cabinet, anchor?.OriginX ?? 0, anchor?.OriginY ?? 0, spacing > 0 ? spacing : Spacing);
    }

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
