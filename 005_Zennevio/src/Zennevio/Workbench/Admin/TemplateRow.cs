/*
 * Holds one template's id, labels, min/max dimensions and preview segments, and turns each min/max
 * pair into display text through FormatRange and FormatValue. The admin detail page and the bend
 * test labels reuse this formatting.
 */
using System;
using System.Globalization;

namespace Zennevio.Workbench.Admin;

/// <summary>템플릿 미리보기 선분.</summary>
public sealed record TemplateLine(double X1, double Y1, double X2, double Y2);

public sealed class TemplateRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Version { get; init; } = "";
    public double WidthMin { get; init; }
    public double WidthMax { get; init; }
    public double DepthMin { get; init; }
    public double DepthMax { get; init; }
    public double HeightMin { get; init; }
    public double HeightMax { get; init; }
    public int SpecCount { get; init; }
    public bool ReadOnly { get; init; }
    public TemplateLine[] Preview { get; init; } = Array.Empty<TemplateLine>();
    public string PreviewError { get; init; } = "숫자(범위) 판정";
    public string WidthRange => FormatRange(WidthMin, WidthMax);
    public string DepthRange => FormatRange(DepthMin, DepthMax);
    public string HeightRange => FormatRange(HeightMin, HeightMax);

    /// <summary>
    /// Returns a fixed placeholder when both bounds are at or below zero. Bounds within 1e-6 of
    /// each other collapse to one value (600/600 gives "600"); otherwise it prints a range such as
    /// "600 ~ 1200".
    /// </summary>
    internal static string FormatRange(double min, double max)
    {
        if (min <= 0 && max <= 0) return "범위 만료";
        if (Math.Abs(min - max) < 1e-6) return FormatValue(min);
        return $"{FormatValue(min)} ~ {FormatValue(max)}";
    }
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. "#.#" rounds to one decimal and
    /// drops a trailing zero, so 412.46 gives "412.5" and 600.0 gives "600".
    /// </summary>
    internal static string FormatValue(double v) => v.ToString("#.#", CultureInfo.InvariantCulture);
}
