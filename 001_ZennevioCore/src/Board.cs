/*
 * Holds one board as an axis-aligned box given by two corner points, with an optional extra
 * outline, and derives per-axis sizes and face coordinates from those corners using FaceInfo's
 * face numbering.
 */
namespace Zennevio.Core;

using System;

/// <summary>
/// 一块板(单位：mm)。轴对齐直角体由 Min/Max 两个角点记录；侧板的异形轮廓
/// 用 Profile 字段。
/// </summary>
public sealed class Board
{
    /// <summary>
    /// Each new board gets a fresh GUID written as 32 hex digits without dashes ("N" format); Clone
    /// copies it, so a clone keeps the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public BoardRole Role { get; set; }

    /// <summary>板件序号。</summary>
    public int Index { get; set; }

    /// <summary>包围盒角点；沿 Min[a]→Max[a] 量出的就是该方向的尺寸。</summary>
    public Vec3 Min { get; set; }
    public Vec3 Max { get; set; }

    /// <summary>非 null 时，在 Min/Max 之外另绘异形侧板。</summary>
    public BoardProfile? Profile { get; set; }

    public string? MaterialId { get; set; }

    // ── 派生量 ──────────────────────────────────────────

    public double Size(Axis a) => Max[a] - Min[a];

    /// <summary>
    /// Reads the Max corner when IsMax is true for the face and the Min corner otherwise, on that
    /// face's axis; e.g. for a max-end Z face with Min.Z=0 and Max.Z=720 the result is 720.
    /// </summary>
    public double FaceCoord(Face f) => FaceInfo.IsMax(f) ? Max[FaceInfo.AxisOf(f)]
                                                         : Min[FaceInfo.AxisOf(f)];

    /// <summary>
    /// Profile is copied through its own Clone, while Min and Max are value structs copied by
    /// assignment.
    /// </summary>
    public Board Clone() => new()
    {
        Id = Id, Name = Name, Role = Role, Index = Index,
        Min = Min, Max = Max, Profile = Profile?.Clone(),
        MaterialId = MaterialId,
    };
}
