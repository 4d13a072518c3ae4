using System.Windows;

namespace Zennevio.Workbench;

/// <summary>
/// AABB (axis-aligned bounding box) in model space.
/// </summary>
/// <param name="X0">Minimum X coordinate.</param>
/// <param name="Y0">Minimum Y coordinate.</param>
/// <param name="Z0">Minimum Z coordinate.</param>
/// <param name="X1">Maximum X coordinate.</param>
/// <param name="Y1">Maximum Y coordinate.</param>
/// <param name="Z1">Maximum Z coordinate.</param>
/// <param name="Name">Identifier of the box.</param>
/// <param name="Kind">Category of box.</param>
/// <param name="Axis">Axis of the box (default 'Z').</param>
/// <param name="Outline">Optional outline polygon points (null for simple rectangles).</param>
/// <param name="GroupId">Optional: group ID if this box is a member of a group.</param>
/// <param name="BoardId">Optional: reference to the board's Id.</param>
/// <param name="IsFreeBoard">Optional: true if this panel is the free board panel.</param>
/// <param name="MaterialId">Optional: reference to the material's Id.</param>
public sealed record Box3D(
    double X0, double Y0, double Z0, double X1, double Y1, double Z1,
    string Name,
    Box3DKind Kind,
    char Axis = 'Z',
    IReadOnlyList<Point>? Outline = null,
    string? GroupId = null,
    string? BoardId = null,
    bool IsFreeBoard = false,
    string? MaterialId = null);
