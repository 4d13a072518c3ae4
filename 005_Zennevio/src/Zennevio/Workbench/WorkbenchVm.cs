/*
 * Groups the inspector, browser, rail and status models, each created once per workbench and never
 * replaced.
 */
namespace Zennevio.Workbench;

/// <summary>Workbench shell aggregate.</summary>
public sealed class WorkbenchVm
{
    public InspectorVm Inspector { get; } = new();
    public BrowserVm Browser { get; } = new();
    public RailVm Rail { get; } = new();
    public StatusVm Status { get; } = new();
}
