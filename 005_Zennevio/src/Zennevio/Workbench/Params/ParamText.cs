/*
 * Text helpers for parameter values. Display trims a value and maps a few recognized spellings,
 * ignoring case, to fixed display strings; IsOn builds on Display so any of those spellings can
 * count as on. The number helpers format and parse with the invariant culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace Zennevio.Workbench.Params;

public static class ParamText
{
    public const string On = "开";
    public const string Off = "关";

    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly Regex EnglishProcessTerm = new(UiText.eop(), RegexOptions.Compiled);

    public static string Display(string? value)
    {
        string s = (value ?? string.Empty).Trim();
        if (s.Equals(UiText.duu(), StringComparison.OrdinalIgnoreCase))
            return UiText.duh();
        if (s.Equals(UiText.eoi(), StringComparison.OrdinalIgnoreCase))
            return UiText.dug();
        if (s.Equals(UiText.eoj(), StringComparison.OrdinalIgnoreCase)
            || s.Equals(UiText.eok(), StringComparison.OrdinalIgnoreCase))
            return UiText.edv();
        if (s.Equals(UiText.eol(), StringComparison.OrdinalIgnoreCase))
            return UiText.ebz();
        return s;
    }

    public static bool IsOn(string? value)
    {
        string s = Display(value);
        // Compares the Display form, so input spellings that Display maps are normalized before
        // this test.
        return s == UiText.duh() || s == UiText.dut() || s == UiText.ebx();
    }

    public static bool HasEnglishWord(string? s) => s is { Length: > 0 } && EnglishProcessTerm.IsMatch(s);

    public static string Num(double v) =>
        v.ToString(UiText.eom(), Inv);

    /// <summary>
    /// The full-width comma and the ideographic full stop become '.', so "2，5" parses as 2.5. Text
    /// like "NaN" parses but is rejected by the checks after it.
    /// </summary>
    public static bool TryNum(string? text, out double v)
    {
        return double.TryParse((text ?? string.Empty).Trim()
                .Replace('，', '.').Replace('。', '.'),
            NumberStyles.Float, Inv, out v)
               && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>
    /// With both bounds it gives Num(min) + "~" + Num(max), with one bound a ≥ or ≤ prefix, and
    /// with neither an empty string.
    /// </summary>
    public static string Range(double? min, double? max)
    {
        if (min is not null && max is not null) return Num(min.Value) + "~" + Num(max.Value);
        if (min is not null) return "≥" + Num(min.Value);
        if (max is not null) return "≤" + Num(max.Value);
        return string.Empty;
    }
}
