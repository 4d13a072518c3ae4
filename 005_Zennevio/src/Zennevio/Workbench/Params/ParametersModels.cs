/*
 * Enumerations for parameter sections, field kinds and preview styles; trailing names alias
 * earlier members.
 */
namespace Zennevio.Workbench.Params;

public enum ParamSectionKind
{
    Fields,
    Cards,
    Table,
    DoorCover,
    DoorCovers = DoorCover,
    Blocks = Cards,
    Shelves = Table,
}

public enum ParamFieldKind
{
    Number,
    Choice,
    Toggle,
    ReadOnly,
    Enum = Choice,
}

public enum PreviewStyle
{
    Board,
    Door,
    Outline,
    Wall,
    Body = Board,
    /// <summary>
    /// Back draws as Outline, Filler as Door.
    /// </summary>
    Back = Outline,
    Filler = Door,
}
