/*
 * Holds the settings for one group of door leaves that covers a single cell's front: a cover style
 * and reveal for each edge, the leaf count, and the gap between leaves. CellEditor.AddCellDoor
 * copies these values from the QuickDrawSettings.Door template and records which cell the door was
 * placed in.
 */
using Zennevio.Core.Framework;

namespace Zennevio.Core;

/// <summary>
/// 单格门：盖住一格前脸的门扇。一格一组，<see cref="Count" /> 为扇数；
/// 四边各有盖法与预留值，扇间留 <see cref="MidGap" />。
/// </summary>
public sealed class CellDoor
{
    /// <summary>左边的盖法。</summary>
    public DoorEdgeCover LeftCover { get; set; }

    /// <summary>右边的盖法。</summary>
    public DoorEdgeCover RightCover { get; set; }

    /// <summary>上边的盖法。</summary>
    public DoorEdgeCover TopCover { get; set; }

    /// <summary>下边的盖法。</summary>
    public DoorEdgeCover BottomCover { get; set; }

    /// <summary>圈住的板件 Id（采集时取到的闭合边界）。</summary>
    public string[] BoundaryIds { get; set; }

    /// <summary>
    /// Short id from CellEditor.NewId, set when the door is added; it is empty until then.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// This X/Z pick point is stored together with BoundaryIds. CellEditor passes both to
    /// CellFinder.ResolveAttachment to work out which cell an existing door occupies.
    /// </summary>
    public double SeedX { get; set; }
    public double SeedZ { get; set; }

    /// <summary>这一格几扇门。</summary>
    public int Count { get; set; } = 2;

    /// <summary>左边的预留值。</summary>
    public double RevealLeft { get; set; } = 1.5;

    /// <summary>右边的预留值。</summary>
    public double RevealRight { get; set; } = 1.5;

    /// <summary>上边的预留值。</summary>
    public double RevealTop { get; set; }

    /// <summary>下边的预留值。</summary>
    public double RevealBottom { get; set; }

    /// <summary>门缝。</summary>
    public double MidGap { get; set; } = 3;
}
