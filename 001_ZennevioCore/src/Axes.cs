/*
 * Lists every value of any enum type T through Enum.GetValues<T>.
 */
namespace Zennevio.Core;

public static class Axes
{
    /// <summary>枚举的全部取值（X、Y、Z）。</summary>
    public static T[] All<T>() where T : struct, Enum => Enum.GetValues<T>();
}
