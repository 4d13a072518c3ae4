using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using Zennevio.Workbench;

namespace Zennevio.Workbench.Admin;

/// <summary>One module of the library: the "Module" object inside a <c>&lt;id&gt;.dkm.json</c> file.</summary>
public sealed class ModuleItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public int Version { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public string PayloadKind { get; set; } = "";
    public ModuleKind Kind { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    public double Height { get; set; }

    /// <summary>Set by ModuleStore when the module comes from the system library; not stored.</summary>
    [JsonIgnore]
    public bool IsSystem { get; set; }

    /// <summary>The file the module was read from; not stored.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = "";

    /// <summary>Width × depth × height.</summary>
    [JsonIgnore]
    public string SizeText => string.Create(CultureInfo.InvariantCulture, $"{Width:0.#}×{Depth:0.#}×{Height:0.#}");

    [JsonIgnore]
    public string UpdatedText => Updated == default ? "" : Updated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public ModuleItem Clone() => (ModuleItem)MemberwiseClone();
}

/// <summary>The <c>.dkm.json</c> envelope: format number, module, payload and thumbnail.</summary>
public sealed class ModuleFile
{
    public int Format { get; set; } = 1;
    public ModuleItem Module { get; set; }
    public string Payload { get; set; } = "";
    public string Thumbnail { get; set; } = "";
}

/// <summary>What the host captured from the drawing for a new module; Error is empty on success.</summary>
public sealed class ModuleCapture
{
    public string Error { get; set; } = "";
    public string Payload { get; set; } = "";
    public string PayloadKind { get; set; } = "";
    public double Width { get; set; }
    public double Depth { get; set; }
    public double Height { get; set; }
    public string SuggestedName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Null keeps the category currently filtered on.</summary>
    public string? Category { get; set; }
    public string Thumbnail { get; set; } = "";
}

/// <summary>One node of the category tree: full path, last segment, depth and module count.</summary>
public sealed record ModuleCategoryNode(string Path, string Label, int Depth, int Count);

/// <summary>A template as the host describes it to the library page.</summary>
public sealed class TemplateDetail
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public List<ParamGroup> Groups { get; set; } = new();
}

/// <summary>The result of a template's bend test.</summary>
public sealed class BendTestReport
{
    public bool Ok { get; set; }
    public string Summary { get; set; } = "";
    public List<BendCase> Cases { get; set; } = new();
    public DateTime At { get; set; } = DateTime.Now;
}

public sealed record BendCase(string Label, bool Ok, string Message);

/// <summary>The host's answer to an update check.</summary>
public sealed record UpdateSummary(bool Ok, bool HasUpdate, string CurrentVersion, string LatestVersion,
    bool ForceUpdate, string ReleaseNotes, string Message);

/// <summary>One product of an elevation group, placed on the wall (X along it, Z up).</summary>
public sealed record ElevationPanelMember(string Id, string Name, string Layer, double X, double Z, double Width, double Height);
