/*
 * Builds a cabinet at each combination of minimum, prototype and maximum size, and gathers the
 * errors and warnings, each prefixed with its size.
 */
namespace Zennevio.Core;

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
        // Distinct drops repeated sizes, so there are 1 to 27 cases. For example, a prototype
        // width equal to the minimum width gives two widths.
        foreach (var w in new[] { lim.MinWidth, p.Width, lim.MaxWidth }.Distinct())
        foreach (var d in new[] { lim.MinDepth, p.Depth, lim.MaxDepth }.Distinct())
        foreach (var h in new[] { lim.MinHeight, p.Height, lim.MaxHeight }.Distinct())
        {
            report.Cases++;
            // Whole numbers print with no decimals, so a 600 by 560 by 720.5 case prints as
            // 600x560x720.5.
            var size = $"{w:0.#}x{d:0.#}x{h:0.#}";
            var build = CabinetBuilder.Build(t.NewSpec(w, d, h));
            report.Failures.AddRange(build.Errors.Select(e => size + " " + e));
            report.Warnings.AddRange(build.Warnings.Select(e => size + " " + e));
        }
        return report;
    }
}
