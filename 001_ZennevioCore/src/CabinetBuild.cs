/*
 * Holds the output of one cabinet build in get-only lists that callers fill in place.
 */
namespace Zennevio.Core;

/// <summary>
/// 生成结果。
/// </summary>
public sealed class CabinetBuild
{
    public List<Board> Boards { get; } = new();
    public List<Hole> Holes { get; } = new();
    public List<Groove> Grooves { get; } = new();
    public List<Fitting> Fittings { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();
    public Dictionary<string, string[]> ReboundBoundaries { get; } = new();

    /// <summary>
    /// Warnings never affect success; only a non-empty Errors list does.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}
