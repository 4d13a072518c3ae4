namespace Zennevio.Workbench.Params;

public enum ParamSectionKind
{
    Fields,
    Cards,
    Table,
    DoorCover,
}

/// <summary>
/// Number has value 0, so an unset field kind reads as Number.
/// </summary>
public enum ParamFieldKind
{
    Number,
    Choice,
    Toggle,
    ReadOnly,
}

public enum PreviewStyle
{
    Board,
    Door,
    Outline,
    Wall,
}
