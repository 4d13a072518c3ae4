namespace Zennevio.Core;

/// <summary>
/// The generation outcome the command feed, the section, and the report
/// all read. `Group`/`Products`/`GeneratedProducts` are the candidate
/// (success) or the pre-operation snapshot (failure): <c>Products</c> is
/// the complete session-view list the command persists after normalizing
/// generated sources into ordinary products; <c>GeneratedProducts</c> is
/// the same set, tagged for the scalability section's side list.
/// </summary>
public sealed class ElevationOutcome
{
    /// <summary>
    /// When false, Group and the product lists hold the pre-operation snapshot, not a partial
    /// result.
    /// </summary>
    public bool Ok { get; init; }

    /// <summary>"Generated …" on success; the stage's specific reason on failure.</summary>
    public string Message { get; init; } = "";

    /// <summary>
    /// Defaults are empty rather than null, so readers can iterate a default-constructed outcome
    /// without checks.
    /// </summary>
    public ElevationGroup Group { get; init; } = new();
    public List<Product> Products { get; init; } = [];
    public List<Product> GeneratedProducts { get; init; } = [];
    /// <summary>
    /// A default layout has no errors, so its Ok is true even when the outcome's Ok is false.
    /// </summary>
    public ElevationLayout Layout { get; init; } = new();
}
