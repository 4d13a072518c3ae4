/*
 * j.fh holds whatever L.T was when j was first used.
 */
using Zennevio.Core.Localization;

namespace Zennevio.Core;

/// <summary>同一张文字表（L.T）的另一个名字。</summary>
public static class j
{
    public static readonly TextTable fh = L.T;
}
