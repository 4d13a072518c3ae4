/*
 * Groups a list of ParamFields under a key, title, note, preview key and empty note. All of these
 * are set once through init accessors.
 */
namespace Zennevio.Workbench.Params;

using System.Collections.Generic;
using Localization;

public sealed class ParamBlock
{
    /// <summary>
    /// Every string member defaults to UiText.cvj() unless set at construction.
    /// </summary>
    private readonly string key = UiText.cvj();

    private readonly string title = UiText.cvj();

    private readonly string note = UiText.cvj();

    private readonly string previewKey = UiText.cvj();

    private readonly string emptyNote = UiText.cvj();

    /// <summary>
    /// Defaults to an empty list. Only the reference is init-only, so fields can still be added or
    /// removed later.
    /// </summary>
    private readonly List<ParamField> fields = new();

    public string Key
    {
        get
        {
            return key;
        }
        init
        {
            key = value;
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

    public string Note
    {
        get
        {
            return note;
        }
        init
        {
            note = value;
        }
    }

    public string PreviewKey
    {
        get
        {
            return previewKey;
        }
        init
        {
            previewKey = value;
        }
    }

    public string EmptyNote
    {
        get
        {
            return emptyNote;
        }
        init
        {
            emptyNote = value;
        }
    }

    public List<ParamField> Fields
    {
        get
        {
            return fields;
        }
        init
        {
            fields = value;
        }
    }
}
