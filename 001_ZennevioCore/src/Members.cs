/*
 * Plain data for added members. Light slits and clothes rods are located by boundary ids and a
 * seed point (SeedX, SeedZ). Grooves are boxes cut into one face of a board.
 */
namespace Zennevio.Core;

/// <summary>照明スリット</summary>
public sealed class LightStrip
{
    public string Id { get; set; } = Gid.New();
    /// <summary>
    /// This must be assigned after construction, because the null! default only silences the
    /// nullable warning.
    /// </summary>
    public string[] BoundaryIds { get; set; } = null!;
    public double SeedX { get; set; }
    public double SeedZ { get; set; }
    public CellEdge Edge { get; set; }
    public bool FromRear { get; set; } = false;
    public double Distance { get; set; } = 80;
    public double Width { get; set; } = 16;
    public double Depth { get; set; } = 13;
}

/// <summary>物干用の丸棒</summary>
public sealed class ClothesRod
{
    public string Id { get; set; } = Gid.New();
    public string[] BoundaryIds { get; set; } = null!;
    public double SeedX { get; set; }
    public double SeedZ { get; set; }
    /// <summary>両端からどれだけ離すか</summary>
    public double Indent { get; set; } = 10;
}

/// <summary>板に掘る溝</summary>
public sealed class Groove
{
    public string Id { get; set; } = Gid.New();
    public string BoardId { get; set; } = Gid.New();
    public Face Face { get; set; }
    public Vec3 Min { get; set; }
    public Vec3 Max { get; set; }
    public string Name { get; set; } = Gid.New();
    /// <summary>
    /// Gives the extent along one axis; Min 10 and Max 30 give 20.
    /// </summary>
    public double Size(Axis a) => Max[a] - Min[a];
    /// <summary>
    /// The copy keeps the same Id and BoardId.
    /// </summary>
    public Groove Clone() => new() { Id = Id, BoardId = BoardId, Face = Face, Min = Min, Max = Max, Name = Name };
}
