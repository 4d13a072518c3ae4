/*
 * Shared comparison tolerances: Same and IsZero treat differences within 1e-6, inclusive, as equal
 * or zero.
 */
namespace Zennevio.Core;

/// <summary>统一容差:比较用 1e-6。</summary>
public static class Tolerance
{
    /// <summary>长度比较/判 0 容差。</summary>
    public const double Length = 1e-6;

    /// <summary>推导出的板件若任一边小于它就视为无效几何。</summary>
    public const double MinBoardSize = 1.0;

    public static bool Same(double a, double b) => Math.Abs(a - b) <= Length;
    public static bool IsZero(double v) => Math.Abs(v) <= Length;
}
