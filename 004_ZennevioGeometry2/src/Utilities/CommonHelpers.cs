using System;
using Zennevio.Core;

namespace Utilities;

/// <summary>数值夹取；整数交给 <see cref="Math2"/>。</summary>
internal static class CommonHelpers
{
    public static int ClampInt(int value, int min, int max) => Math2.Clamp(value, min, max);

    public static double ClampDouble(double value, double min, double max) => Math.Clamp(value, min, max);
}
