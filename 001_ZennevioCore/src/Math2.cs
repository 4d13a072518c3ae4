/*
 * Clamps an int through Math.Clamp, which throws when min exceeds max.
 */
namespace Zennevio.Core;

public static class Math2
{
    public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
}
