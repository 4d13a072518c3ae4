/*
 * Describes one hole on a board, placed by face and centre, with a group key for working on holes
 * in batches.
 */
namespace Zennevio.Core;

/// <summary>板上的一个孔（铰链杯、层板销、拉手孔……）。</summary>
public sealed class Hole
{
    public string Id { get; set; } = "";
    public string BoardId { get; set; } = "";
    public HoleKind Kind { get; set; }
    public Face Face { get; set; }
    public Vec3 Center { get; set; }
    /// <summary>
    /// Diameter and Depth have no defaults or range checks here.
    /// </summary>
    public double Diameter { get; set; }
    public double Depth { get; set; }
    /// <summary>孔组 key：按组删除、铰链参数都按它找。</summary>
    public string Group { get; set; } = "";
    public ParamState State { get; set; }

    /// <summary>
    /// Copies every property one by one into a new Hole.
    /// </summary>
    public Hole Clone() => new()
    {
        Id = Id, BoardId = BoardId, Kind = Kind, Face = Face, Center = Center,
        Diameter = Diameter, Depth = Depth, Group = Group, State = State,
    };

    /// <summary>孔类型的显示名。</summary>
    public static string KindName(HoleKind kind) => kind.ToString();
}
