/*
 * Defines the string ids and id prefixes for cabinet parts, plus small helpers that build ids or
 * classify them by prefix.
 */
using System;
using System.Text.Json;

namespace Zennevio.Core;

/// <summary>板 id 约定。</summary>
public static class CabinetIds
{
    public const string SideLeft = "side.L";
    public const string SideRight = "side.R";
    /// <summary>
    /// LeftSide and RightSide are the same strings as SideLeft and SideRight, so either name
    /// matches the same part.
    /// </summary>
    public const string LeftSide = SideLeft;
    public const string RightSide = SideRight;
    public const string Top = "top";
    public const string Bottom = "bottom";
    public const string Back = "back";
    public const string Kick = "kick";
    public const string RearKick = "kick.rear";
    public const string KickBarPrefix = "kick.bar.";
    /// <summary>
    /// KickStretcher equals KickBarPrefix, so it is a prefix, not a full id.
    /// </summary>
    public const string KickStretcher = KickBarPrefix;
    public const string AddedPrefix = "add.";
    public const string GroupPrefix = "grp.";
    public const string DrawerPrefix = "drw.";
    public const string CellDoorPrefix = "cdr.";
    public const string GroovePrefix = "grv.";
    public const string FittingPrefix = "fit.";

    public static string Shelf(int i) => $"{厨.片层板前缀}{i}";

    public static string Door(int i) => $"{厨.片门前缀}{i}";

    public static string Hinge(int door, int k) => $"{厨.片门脚前缀}{door}.{k}";

    public static bool IsAdded(string id) => id.StartsWith(厨.片额外前缀, StringComparison.Ordinal);

    /// <summary>
    /// Matches kick bars, cell doors and drawers by ordinal, case-sensitive prefix.
    /// </summary>
    public static bool IsQuick(string id) =>
        id.StartsWith(KickBarPrefix, StringComparison.Ordinal)
        || id.StartsWith(CellDoorPrefix, StringComparison.Ordinal)
        || id.StartsWith(DrawerPrefix, StringComparison.Ordinal);

    /// <summary>板 id 归属的单元号（id 按 '.' 分段后的第二段）。</summary>
    public static string UnitOf(string id)
    {
        // For example "side.L" yields "L", while "top" has no dot and falls back to 厨.金柜模板.
        var parts = id.Split('.');
        return parts.Length > 1 ? parts[1] : 厨.金柜模板;
    }
}
