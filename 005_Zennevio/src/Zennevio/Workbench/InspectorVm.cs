using Localization;

namespace Zennevio.Workbench;

/// <summary>
/// One labelled parameter. <see cref="Value"/> is the displayed text.
/// </summary>
public sealed class ParamRow
{
    public string Key    { get; init; } = "";
    public string Label  { get; init; } = "";
    public string Value  { get; set;   } = "";
    public string Unit   { get; init; } = "";
    public string Hint   { get; init; } = "";
    public ParamState State { get; init; } = ParamState.Fixed;
    public bool   Editable  { get; init; } = true;

    /// <summary>
    /// Non-null when the field offers a closed list of choices instead of free text.
    /// </summary>
    public IReadOnlyList<string>? Choices { get; init; }

    /// <summary>Optional action raised when the row is clicked.</summary>
    public Action? OnClick { get; init; }
}

/// <summary>A titled group of rows inside one tab.</summary>
public sealed class ParamGroup
{
    public string Title { get; init; } = "";
    public string Note  { get; init; } = "";
    public List<ParamRow> Rows { get; init; } = new();
}

/// <summary>One inspector tab.</summary>
public sealed class InspectorTab
{
    public string Title { get; init; } = "";
    public List<ParamGroup> Groups { get; init; } = new();
}

/// <summary>A non-editable fact shown as a small identity chip.</summary>
public readonly record struct Chip(string Text, ChipKind Kind);

/// <summary>The result of a core save/reset.</summary>
public readonly record struct CommitResult(bool Ok, string Message);

/// <summary>
/// State for the product inspector.
/// </summary>
public sealed class InspectorVm : Observable
{
    public string ProductId
    {
        get; private set;
    } = "";
    public string Name
    {
        get; private set;
    } = "";
    public string Subtitle
    {
        get; private set;
    } = "";
    public string Dimensions
    {
        get; private set;
    } = "";
    public IReadOnlyList<Chip> Chips
    {
        get; private set;
    } = Array.Empty<Chip>();
    public IReadOnlyList<InspectorTab> Tabs
    {
        get; private set;
    } = Array.Empty<InspectorTab>();

    /// <summary>Status line for the last save or reset, and whether it was success.</summary>
    public string Message
    {
        get; private set;
    } = "";
    public bool MessageOk
    {
        get; private set;
    } = true;

    /// <summary>
    /// An empty id means no product is loaded, which is the state Clear leaves behind.
    /// </summary>
    public bool IsEmpty => ProductId.Length == 0;

    /// <summary>How many editable values on this product carry an override.</summary>
    public int OverrideCount => Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Rows)
        .Count(r => r.Editable && r.State == ParamState.Override);

    private int _tab;

    // Save and reset callbacks; each is handed the id of the product being viewed.
    public Func<string, string, string, CommitResult>? Commit
    {
        get; set;
    }
    public Func<string, string, CommitResult>? Restore
    {
        get; set;
    }

    /// <summary>Index of the selected tab.</summary>
    public int SelectedTab
    {
        get => _tab;
        // Clamps into the range 0 to the last tab; with no tabs the result is 0, e.g. a value of 5
        // with 3 tabs becomes 2.
        set => Set(ref _tab, Math.Max(0, Math.Min(value, Math.Max(0, Tabs.Count - 1))));
    }

    /// <summary>Load a product. Keeps the tab selection when staying on the same one so that
    /// saving a value does not throw you back to the first tab.</summary>
    public void Load(string productId, string name, string subtitle,
        string dimensions, IReadOnlyList<Chip> chips, IReadOnlyList<InspectorTab> tabs)
    {
        // Only a different product resets the tab; reloading the same id keeps the current
        // selection.
        if (productId != ProductId) _tab = 0;

        ProductId    = productId;
        Name         = name;
        Subtitle     = subtitle;
        Dimensions   = dimensions;
        Chips        = chips;
        Tabs         = tabs;
        // Writes the field directly, so no change event for SelectedTab is raised here; it still
        // clamps when the reloaded product has fewer tabs.
        _tab         = Math.Min(_tab, Math.Max(0, tabs.Count - 1));
        // Only IsEmpty is announced; the other properties have private setters that raise nothing,
        // so views must reread them after this call.
        Raise(nameof(IsEmpty));
    }

    public void Clear()
    {
        ProductId  = ""; Name = ""; Subtitle = ""; Dimensions = "";
        Chips      = Array.Empty<Chip>();
        Tabs       = Array.Empty<InspectorTab>();
        // Resets the field without raising, so a bound SelectedTab is not notified.
        _tab       = 0;
        Raise(nameof(IsEmpty));
    }

    /// <summary>Save <paramref name="key"/> of the current product. Refuses without a core.</summary>
    public CommitResult TryCommit(string key, string value)
    {
        // Without a callback the result is a failure carrying the no-core text, and it is still
        // shown as the status message.
        var r = Commit is null
            ? new CommitResult(false, UiText.NoCore)
            : Commit(ProductId, key, value);
        ShowMessage(r);
        return r;
    }

    public CommitResult TryRestore(string key)
    {
        var r = Restore is null
            ? new CommitResult(false, UiText.NoCore)
            : Restore(ProductId, key);
        ShowMessage(r);
        return r;
    }

    public void ShowMessage(CommitResult r)
    {
        Message    = r.Message;
        MessageOk  = r.Ok;
        // MessageOk is set before the single raise, so a handler reading both sees a matching
        // pair.
        Raise(nameof(Message));
    }
}
