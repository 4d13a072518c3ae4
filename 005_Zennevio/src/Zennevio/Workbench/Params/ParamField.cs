/*
 * Describes one editable parameter: how it is shown, optional min and max bounds, and a visibility
 * condition given by ShowIfKey and ShowIfValues. Display covers key, label, unit, kind, options,
 * hint, note, dropdown and editor width. Value and State are the only members settable after
 * construction; all others are init-only. IsRestorable combines CanRestore, State and Kind.
 */
namespace Zennevio.Workbench.Params;

using System;
using System.Collections.Generic;
using Localization;

public sealed class ParamField
{
    private readonly string key = UiText.cvj();

    private readonly string label = UiText.cvj();

    /// <summary>
    /// The current value is stored as text and can be replaced at any time through the Value
    /// setter.
    /// </summary>
    private string fieldValue = UiText.cvj();

    private readonly string unit = UiText.cvj();

    private readonly ParamFieldKind kind;

    /// <summary>
    /// Options and ShowIfValues default to empty arrays rather than null.
    /// </summary>
    private readonly IReadOnlyList<string> options = Array.Empty<string>();

    /// <summary>
    /// Starts at the enum's default value and changes through the State setter.
    /// </summary>
    private ParamState state;

    private readonly string hint = UiText.cvj();

    private readonly string note = UiText.cvj();

    /// <summary>
    /// Restoring is allowed unless turned off at construction.
    /// </summary>
    private readonly bool canRestore = true;

    /// <summary>
    /// Null when no lower bound was given; Max behaves the same way.
    /// </summary>
    private readonly double? min;

    private readonly double? max;

    private readonly string previewKey = UiText.cvj();

    private readonly string showIfKey = UiText.cvj();

    private readonly IReadOnlyList<string> showIfValues = Array.Empty<string>();

    private readonly bool dropdown;

    private readonly double editorWidth;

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

    public string Label
    {
        get
        {
            return label;
        }
        init
        {
            label = value;
        }
    }

    public string Value
    {
        get
        {
            return fieldValue;
        }
        set
        {
            fieldValue = value;
        }
    }

    public string Unit
    {
        get
        {
            return unit;
        }
        init
        {
            unit = value;
        }
    }

    public ParamFieldKind Kind
    {
        get
        {
            return kind;
        }
        init
        {
            kind = value;
        }
    }

    public IReadOnlyList<string> Options
    {
        get
        {
            return options;
        }
        init
        {
            options = value;
        }
    }

    public ParamState State
    {
        get
        {
            return state;
        }
        set
        {
            state = value;
        }
    }

    public string Hint
    {
        get
        {
            return hint;
        }
        init
        {
            hint = value;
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

    public bool CanRestore
    {
        get
        {
            return canRestore;
        }
        init
        {
            canRestore = value;
        }
    }

    public double? Min
    {
        get
        {
            return min;
        }
        init
        {
            min = value;
        }
    }

    public double? Max
    {
        get
        {
            return max;
        }
        init
        {
            max = value;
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

    public string ShowIfKey
    {
        get
        {
            return showIfKey;
        }
        init
        {
            showIfKey = value;
        }
    }

    public IReadOnlyList<string> ShowIfValues
    {
        get
        {
            return showIfValues;
        }
        init
        {
            showIfValues = value;
        }
    }

    public bool Dropdown
    {
        get
        {
            return dropdown;
        }
        init
        {
            dropdown = value;
        }
    }

    public double EditorWidth
    {
        get
        {
            return editorWidth;
        }
        init
        {
            editorWidth = value;
        }
    }

    /// <summary>
    /// True only when restoring is allowed, the state is Override and the kind isn't ReadOnly. A
    /// ReadOnly field in Override state, or any field with CanRestore false, returns false.
    /// </summary>
    public bool IsRestorable
    {
        get
        {
            if (CanRestore && State == ParamState.Override)
            {
                return Kind != ParamFieldKind.ReadOnly;
            }
            return false;
        }
    }
}
