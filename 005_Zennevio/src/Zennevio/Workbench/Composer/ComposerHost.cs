/*
 * Holds the callbacks that drive the composer. Each callback takes the current ComposerModel, plus
 * any ids or numbers it needs, and returns an Ok flag, a message and a ComposerModel, so each
 * edit's outcome comes back as a model value.
 */
namespace Zennevio.Workbench.Composer;

public sealed class ComposerHost
{
    /// <summary>
    /// Apply is the only callback whose type is not nullable. Every other callback may be left
    /// null, so a caller has to check it before invoking.
    /// </summary>
    public Func<ComposerModel, (bool Ok, string Message, ComposerModel Model)> Apply { get; init; }
    public Func<ComposerModel, (bool Ok, string Message, ComposerModel Model)>? InsertToDrawing { get; init; }
    public Func<ComposerModel, string, (bool Ok, string Message, ComposerModel Model)>? EditGroupParams { get; init; }
    public Func<ComposerModel, string, string, double, double, double, (bool Ok, string Message, ComposerModel Model)>? EditBoardPiece { get; init; }
    public Func<ComposerModel, string, string, int, double, (bool Ok, string Message, ComposerModel Model)>? EditBoardFace { get; init; }
    public Func<ComposerModel, string, string, double, double, double, (bool Ok, string Message, ComposerModel Model)>? MoveBoardPiece { get; init; }
    public Func<ComposerModel, string, string, string, (bool Ok, string Message, ComposerModel Model)>? SetGroupMaterial { get; init; }
    public Func<ComposerModel, string, string, string, (bool Ok, string Message, ComposerModel Model)>? SetBoardMaterial { get; init; }
    /// <summary>
    /// Preview3D returns a list of boxes instead of the result tuple, so it carries no Ok flag or
    /// message.
    /// </summary>
    public Func<ComposerModel, IReadOnlyList<Box3D>>? Preview3D { get; init; }
}
