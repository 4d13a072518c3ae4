using Zennevio.Core;

namespace Zennevio.Cad;

/// <summary>Thickness keys of the boards outside the carcass that CabinetSpec.T is asked for.</summary>
internal static class ExtKeys
{
    public const string ToeKickHeight = ThickKeys.Kick;
    public static string TopTrimHeight => Localizer.ThickKeyTopTrim;
}
