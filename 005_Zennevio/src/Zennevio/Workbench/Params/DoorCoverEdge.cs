/*
 * Describes one edge of a door cover through init-only properties: its side name, an associated
 * ParamField, its board name, whether it is shared, and an auto value. DoorCoverCanvas and
 * EdgeStripPreview read Side, Board and Shared.
 */
using Localization;

namespace Zennevio.Workbench.Params;

public sealed class DoorCoverEdge
{
    private readonly string side = UiText.cvj();

    /// <summary>
    /// The reference is fixed after construction, but the field's Value and State stay settable.
    /// </summary>
    private readonly ParamField field = new();

    private readonly string board = UiText.cvj();

    private readonly bool shared;

    private readonly string autoValue = UiText.cvj();

    public string Side
    {
        get
        {
            return side;
        }
        init
        {
            side = value;
        }
    }

    public ParamField Field
    {
        get
        {
            return this.field;
        }
        init
        {
            this.field = value;
        }
    }

    public string Board
    {
        get
        {
            return board;
        }
        init
        {
            board = value;
        }
    }

    public bool Shared
    {
        get
        {
            return shared;
        }
        init
        {
            shared = value;
        }
    }

    public string AutoValue
    {
        get
        {
            return autoValue;
        }
        init
        {
            autoValue = value;
        }
    }
}
