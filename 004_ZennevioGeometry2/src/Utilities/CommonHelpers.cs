using System;

namespace Utilities;

/// <summary>数值夹取。</summary>
internal static class CommonHelpers
{
    /// <summary>把整数夹在 [min, max] 之间。</summary>
    public static int ClampInt(int value, int min, int max) =>
        Math.Clamp(value, min, max);

    /// <summary>把浮点数夹在 [min, max] 之间。</summary>
    public static double ClampDouble(double value, double min, double max) =>
        Math.Clamp(value, min, max);
}
