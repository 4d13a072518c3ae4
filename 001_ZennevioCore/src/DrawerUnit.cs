using System;
using System.Collections.Generic;

namespace Zennevio.Core;

/// <summary>
/// Settings of a plain pullout drawer unit (麻雀/抽斗).
/// </summary>
public sealed class DrawerUnit
{
    public string[] BoundaryIds { get; set; }
    public string Id { get; set; } = "";
    public double SeedX { get; set; }
    public double SeedZ { get; set; }
    public int Count { get; set; } = 1;
    // Drawer face height = AutoHeight ? (clear height - gaps) / count : FaceHeight.
    public bool AutoHeight { get; set; } = true;
    public double FaceHeight { get; set; } = 160;
    public double SideWidth { get; set; } = 25;
    public double TopGap { get; set; } = 10;
    public double MidGap { get; set; } = 5;
    public double BottomGap { get; set; } = 20;
    // Bottom stacks the drawers up from the cell floor; otherwise they hang from the top.
    public DrawerMount Mount { get; set; }
    /// <summary>
    /// Nullable, but Compute takes the face thickness as its own argument and does not read this.
    /// </summary>
    public double? FaceThickness { get; set; } = 25;
    // Extra recess (mm) from the opening front to the drawer face.
    public double FrontRecess { get; set; }
    public double FaceFrontGap { get; set; } = 2;
    public double InstallSideThickness { get; set; } = 18;
    public double BoxBoardThickness { get; set; } = 18;
    // 底板 sits BottomDrop above the lower edge of the box sides.
    public double BottomThickness { get; set; } = 18;
    public double BottomDrop { get; set; } = 10;
    public double BottomGrooveInsert { get; set; } = 5;
    public double BottomGrooveDepth { get; set; } = 6;
    public double BottomGrooveClearance { get; set; } = 0.5;
    public double BoxSideClearance { get; set; } = 5.5;
    public double BoxBottomOffset { get; set; }
    public double BoxTopClearance { get; set; }

    public double RailFrontInset { get; set; } = 60;
    public double RailDepth { get; set; } = 80;
    public double MinBackGap { get; set; } = 15;
    // Thickness of the upper shelf above the stack when mounted Bottom.
    public double UpperShelfThickness { get; set; } = 25;
    // Offset N mm up/down along the local Z — negative = down.
    public double OffsetZ { get; set; }
    // Box depth derived from the cell when true, else BoxDepth.
    public bool AutoDepth { get; set; } = true;
    public bool HasInnerFront { get; set; } = false;
    /// <summary>
    /// Used only when AutoDepth is false, and even then capped by the space the cell leaves.
    /// </summary>
    public double BoxDepth { get; set; } = 440;
    /// <summary>
    /// Candidate box depths. Depth picks the largest one that fits, so the order of this list does
    /// not matter.
    /// </summary>
    public List<double> DepthTiers { get; set; } =
        new() { 540, 490, 440, 390, 340, 290, 260, 240 };


    public double AutoFaceHeight(double cellHeight)
    {
        // A Count of zero or less is treated as one drawer.
        var n = Math.Max(1, Count);
        // Bottom mount also reserves BottomGap and the upper shelf. Top mount reserves only TopGap
        // and the gaps between rows.
        var gaps = TopGap + MidGap * (n - 1) +
                   (Mount == DrawerMount.Bottom
                       ? BottomGap + UpperShelfThickness
                       : 0);
        // Floored to whole mm and never below 1. With defaults, Count 3, top mount and a 600 mm
        // cell: gaps = 10 + 5*2 = 20, face = floor(580/3) = 193.
        return Math.Max(1, Math.Floor((cellHeight - gaps) / n));
    }

    public DrawerUnit Clone() => Serializer.DeepClone<DrawerUnit>(this);
}

/// <summary>
/// One solid of the drawer unit: an axis-aligned box in mm; Left marks the
/// left-hand piece of a mirrored pair.
/// </summary>
public sealed record DrawerPiece(
    DrawerPart Part, int Index, bool Left, Vec3 Min, Vec3 Max);
