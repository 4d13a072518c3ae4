/*
 * Holds the product browser's tree and its view state. Load swaps in a whole tree of ProductNode
 * rows, each nesting its own Children, and raises one notification for Roots. SelectedId and
 * Filter notify through Set only when their value changes. Select and Rename are callbacks set
 * from outside, and nothing here invokes them.
 */
namespace Zennevio.Workbench;

/// <summary>
/// One row of the browser tree.
/// </summary>
public sealed class ProductNode
{
    public string Id    { get; init; } = "";
    public string Name  { get; init; } = "";
    public string Badge { get; init; } = "";
    /// <summary>True when this product holds an override.</summary>
    public bool   HasOverride { get; init; }

    public bool   Selectable { get; init; }
    public string? FullName  { get; init; }
    /// <summary>
    /// Expanded is the only settable member of a node, and new nodes start open.
    /// </summary>
    public bool   Expanded   { get; set; } = true;
    public List<ProductNode> Children { get; init; } = new();
}

/// <summary>State for the product browser.</summary>
public sealed class BrowserVm : Observable
{
    public IReadOnlyList<ProductNode> Roots { get; private set; } = Array.Empty<ProductNode>();
    public int    ProductCount { get; private set; }

    /// <summary>The selected product.</summary>
    public string? SelectedId { get => _sel; set => Set(ref _sel, value); }
    private string? _sel;

    public string Filter
    {
        get => _filter;
        // A null filter is stored as an empty string, so Filter never returns null.
        set => Set(ref _filter, value ?? "");
    }
    private string _filter = "";

    public Action<string>? Select  { get; set; }
    public Func<string, string, string>? Rename { get; set; }

    public void Load(IReadOnlyList<ProductNode> roots, int productCount)
    {
        Roots        = roots;
        ProductCount = productCount;
        // Only Roots is announced, so a view showing ProductCount has to reread it on this
        // notification.
        Raise(nameof(Roots));
    }
}
