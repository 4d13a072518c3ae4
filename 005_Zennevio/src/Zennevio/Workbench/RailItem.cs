namespace Zennevio.Workbench;

/// <summary>One item on the rail: its identity and the group it belongs to.</summary>
public sealed record RailItem(string FeatureId, string Alias, string Name,
    string Group, string Internal, string Stage);
