/*
 * Holds one added board entry: an id, a name, its kind, two position values and an optional
 * thickness.
 */
namespace Zennevio.Core;

/// <summary>增板条目。</summary>
public sealed class AddedBoard
{
    public string Id { get; set; } = j.fh.auy();
    public string Name { get; set; } = j.fh.auy();
    public AddedKind Kind { get; set; }
    public double Pos { get; set; }
    public double Ref { get; set; }
    /// <summary>厚度;可为空。</summary>
    public double? Thickness { get; set; }
}
