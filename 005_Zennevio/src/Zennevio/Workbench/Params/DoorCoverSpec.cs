/*
 * Holds the layout inputs for one door cover: id, title, cell size, board thickness, gap, door
 * count and the list of edges. Every property is init-only. Board thickness defaults to 18, gap to
 * 1.5, and door count to one.
 */
namespace Zennevio.Workbench.Params;

using System.Collections.Generic;
using Localization;

public sealed class DoorCoverSpec
{
    private readonly string id = UiText.cvj();

    private readonly string title = UiText.cvj();

    /// <summary>
    /// Cell width and height default to 0, and DoorCoverCanvas draws nothing until both are
    /// positive.
    /// </summary>
    private readonly double cellWidth;

    private readonly double cellHeight;

    private readonly double boardThickness = 18.0;

    private readonly double gap = 1.5;

    /// <summary>
    /// Values below 1 are drawn as a single door.
    /// </summary>
    private readonly int doorCount = 1;

    /// <summary>
    /// DoorCoverCanvas maps list positions 0–3 to top, bottom, left and right. Only the reference
    /// is init-only, so the list contents can still change.
    /// </summary>
    private readonly List<DoorCoverEdge> edges = new();

    public string Id
    {
        get
        {
            return id;
        }
        init
        {
            id = value;
        }
    }

    public string Title
    {
        get
        {
            return title;
        }
        init
        {
            title = value;
        }
    }

    public double CellWidth
    {
        get
        {
            return cellWidth;
        }
        init
        {
            cellWidth = value;
        }
    }

    public double CellHeight
    {
        get
        {
            return cellHeight;
        }
        init
        {
            cellHeight = value;
        }
    }

    public double BoardThickness
    {
        get
        {
            return boardThickness;
        }
        init
        {
            boardThickness = value;
        }
    }

    public double Gap
    {
        get
        {
            return gap;
        }
        init
        {
            gap = value;
        }
    }

    public int DoorCount
    {
        get
        {
            return doorCount;
        }
        init
        {
            doorCount = value;
        }
    }

    public List<DoorCoverEdge> Edges
    {
        get
        {
            return edges;
        }
        init
        {
            edges = value;
        }
    }
}
