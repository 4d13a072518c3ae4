/*
 * Plain data for one cabinet group and one free board, in mm. ComposerModel resolves a null Depth,
 * Elevation or Height to a kind-based default. Both Clone methods copy only value types and
 * strings, so a copy shares no mutable state with its source.
 */
namespace Zennevio.Workbench.Composer;

// ── 그룹(함) ───────────────────────────────────────────

public sealed class ComposerGroup
{
    public string Id { get; set; } = ComposerText.Empty;
    public string Name { get; set; } = ComposerText.Empty;
    public ComposerKind Kind { get; set; }
    public ComposerDoor Door { get; set; } = ComposerDoor.Double;
    public ComposerWidthMode WidthMode { get; set; } = ComposerWidthMode.Auto;
    /// <summary>
    /// MoveBoundary writes this when a group is fixed, setting it from the computed layout width.
    /// </summary>
    public double WidthValue { get; set; }
    /// <summary>
    /// Null falls back to ComposerModel.DepthOf: WallDepth for wall groups, TotalDepth otherwise.
    /// </summary>
    public double? Depth { get; set; }
    public ComposerWallAlign WallAlign { get; set; }
    /// <summary>
    /// Null falls back to ComposerModel.ElevationOf; SplitToStack sets it to 0 for the base part.
    /// </summary>
    public double? Elevation { get; set; }
    /// <summary>
    /// Null falls back to ComposerModel.HeightOf, which needs the caller's effective top.
    /// </summary>
    public double? Height { get; set; }
    public bool LeftPanel { get; set; }
    public bool RightPanel { get; set; }
    public bool LeftPanelRearFiller { get; set; }
    public bool RightPanelRearFiller { get; set; }
    public bool PanelWrapTopBottomFiller { get; set; } = true;
    /// <summary>세트 묶음 키.</summary>
    public string? StackGroup { get; set; }
    public string? MaterialId { get; set; }
    public string? DoorMaterialId { get; set; }

    public ComposerGroup Clone() => (ComposerGroup)MemberwiseClone();
}

// ── 자유 판(FreeBoard) ─────────────────────────────────

public sealed class FreeBoard
{
    public string Id { get; set; } = ComposerText.Empty;
    public string Name { get; set; } = ComposerText.Empty;
    public double X { get; set; }                 // 좌측선 오프셋(mm)
    public double Y { get; set; }                 // 정면에서의 깊이 오프셋(mm)
    public double Z { get; set; }                 // 바닥선 오프셋(mm)
    public double Width { get; set; }
    public double Height { get; set; }
    public double Thickness { get; set; } = 18;
    public double Depth { get; set; } = 560;      // 판재의 앞뒤 치수
    /// <summary>
    /// Only the Z-axis case of ComposerEdit.RotateBoardAxis toggles this, and it also swaps Width
    /// and Depth.
    /// </summary>
    public bool Rotated90 { get; set; }           // 폭↔깊이 교환 여부
    public FreeBoardJoint Joint { get; set; } = FreeBoardJoint.SideOverTop;
    public string? MaterialId { get; set; }    // 이 판 한정 자재

    public FreeBoard Clone() => (FreeBoard)MemberwiseClone();
}
