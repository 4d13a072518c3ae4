using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Workbench;

/// <summary>Activity-rail model. Items come from AliasSettings; we only own the active id + dispatch action.</summary>
public sealed class RailVm : Observable
{
    private IReadOnlyList<RailItem> items = System.Array.Empty<RailItem>();
    private string activeId = "";
    private System.Action<string>? run;

    public IReadOnlyList<RailItem> Items { get => items; private set => items = value; }
    /// <summary>
    /// Set raises a change, so a new active id redraws the rail's highlight.
    /// </summary>
    public string ActiveId { get => activeId; set => Set(ref activeId, value); }
    /// <summary>
    /// Not observed; with no Run set, a click only moves the highlight.
    /// </summary>
    public System.Action<string>? Run { get => run; set => run = value; }

    /// <summary>
    /// The Items setter raises nothing, so Load raises the change itself to make the rail
    /// re-render.
    /// </summary>
    public void Load(IReadOnlyList<RailItem> items) { Items = items; Raise(nameof(Items)); }

    /// <summary>Build rail items straight from AliasSettings + FeatureCatalog so the rail mirrors the configured
    /// aliases. `Run` uses <see cref="RailItem.FeatureId"/>, never the alias.</summary>
    public void LoadFrom(AliasSettings settings) =>
        Load(FeatureCatalog.All
            .Where(f => f.OnRail)
            .Select(f => new RailItem(f.Id, settings.For(f).FirstOrDefault() ?? "?", f.Name, f.Group, f.Internal, f.Stage))
            .ToList());
}
