namespace Zennevio.Core;

/// <summary>One resolved member position: its unit box along x and its band
/// (the kick band folded in for a base unit, see <c>UnitBand</c>).</summary>
public sealed record MemberPlace(
    string ProductId, ElevationLayer Layer, double X, double Width, double Z, double Height);

/// <summary>The summary of a successful layout: counts and checks, not
/// every position. <c>Places</c> is the diagnostic exception (adjacency
/// feeds); hole, counter, and wall-bottom data is derived on demand.</summary>
public sealed class ElevationLayout
{
    /// <summary>
    /// The lists are created once and never replaced; callers add to and clear them through the
    /// getters.
    /// </summary>
    private readonly List<MemberPlace> _places = [];
    private readonly List<string> _warnings = [];
    private readonly List<string> _errors = [];

    public List<MemberPlace> Places => _places;
    public List<string> Warnings => _warnings;
    public List<string> Errors => _errors;

    /// <summary>
    /// Right trim the layout actually used, which can differ from the requested RightTrim.
    /// </summary>
    public double RightTrimActual { get; set; }
    /// <summary>
    /// Warnings never affect Ok; only an entry in Errors fails the layout.
    /// </summary>
    public bool Ok => _errors.Count == 0;

    /// <summary>
    /// First match wins; returns null when the product was not placed.
    /// </summary>
    public MemberPlace? Find(string productId) => _places.Find(p => p.ProductId == productId);
}
