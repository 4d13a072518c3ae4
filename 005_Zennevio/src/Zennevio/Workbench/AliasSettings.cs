using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Localization;
using Zennevio.Workbench.Admin;

namespace Zennevio.Workbench;

/// <summary>One finding of <see cref="AliasSettings.Validate"/> for one command.</summary>
public sealed class AliasIssue
{
    public string FeatureId { get; init; } = "";
    /// <summary>A blocking issue stops the save; the others are warnings.</summary>
    public bool Blocking { get; init; }
    public string Message { get; init; } = "";
    public IssueKind Kind { get; init; }
}

/// <summary>
/// 命令快捷方式: 每个功能的自定义别名 (只存与默认不同的), 允许覆盖 AutoCAD 命令的别名, 团队方案名。
/// Saved as JSON, or as CSV when the file name ends in ".csv".
/// </summary>
public sealed class AliasSettings
{
    private static readonly Regex s_aliasPattern = new(@"^[\p{L}\p{Nd}_-]+$", RegexOptions.Compiled);

    public static string DefaultPath => Path.Combine(AdminSettings.DataDirectory, UiText.AliasSettingsFileName());

    /// <summary>Feature id → its custom aliases. Features not listed use their defaults.</summary>
    public Dictionary<string, string[]> Aliases { get; set; } = new();

    /// <summary>Aliases allowed to take over a name AutoCAD already has.</summary>
    public List<string> AllowOverride { get; set; } = new();

    /// <summary>The team profile the aliases came from; empty for the user's own.</summary>
    public string Team { get; set; } = "";

    [JsonIgnore]
    public string LoadError { get; private set; } = "";

    public AliasSettings Clone() => new()
    {
        Aliases = Aliases.ToDictionary(p => p.Key, p => p.Value.ToArray()),
        AllowOverride = AllowOverride.ToList(),
        Team = Team
    };

    /// <summary>The aliases in force for a feature: its custom ones, or its defaults.</summary>
    public string[] For(Feature f) => Aliases.TryGetValue(f.Id, out var a) && a != null ? a : f.Defaults;

    /// <summary>Stores custom aliases; a list equal to the defaults drops the custom entry.</summary>
    public void SetAliases(Feature f, string[] aliases)
    {
        if (aliases.SequenceEqual(f.Defaults, StringComparer.OrdinalIgnoreCase)) Aliases.Remove(f.Id);
        else Aliases[f.Id] = aliases;
    }

    public bool IsChanged(Feature f) => !For(f).SequenceEqual(f.Defaults, StringComparer.OrdinalIgnoreCase);

    /// <summary>Drops every custom alias; AllowOverride and Team are kept.</summary>
    public void ResetAll() => Aliases.Clear();

    public static string Format(IEnumerable<string> aliases) => string.Join(", ", aliases);

    /// <summary>Splits on commas, semicolons and white space; the inverse of <see cref="Format"/>.</summary>
    public static string[] Parse(string text) =>
        (text ?? "").Split(new[] { ',', ';', '，', '；', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Checks every command's aliases: the form of each alias, a clash with a command's internal
    /// name or a reserved name, the same alias on two commands, and a clash with an AutoCAD name
    /// (a warning only when the alias is in <see cref="AllowOverride"/>).
    /// </summary>
    public IReadOnlyList<AliasIssue> Validate(IReadOnlyDictionary<string, string> autocadNames, IEnumerable<string>? reserved = null) =>
        Check(autocadNames, reserved).Where(x => x.Issue != null).Select(x => x.Issue!).ToList();

    public bool CanSave(IReadOnlyDictionary<string, string> autocadNames) => !Validate(autocadNames).Any(i => i.Blocking);

    /// <summary>Alias → internal command, for every alias without a blocking issue.</summary>
    public IReadOnlyDictionary<string, string> EffectiveMap(IReadOnlyDictionary<string, string> autocad)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (feature, alias, issue) in Check(autocad, null))
        {
            if (issue is not { Blocking: true }) map.TryAdd(alias, feature.Internal);
        }
        return map;
    }

    private IEnumerable<(Feature Feature, string Alias, AliasIssue? Issue)> Check(
        IReadOnlyDictionary<string, string> autocadNames, IEnumerable<string>? reserved)
    {
        var internals = new HashSet<string>(FeatureCatalog.All.Select(f => f.Internal), StringComparer.OrdinalIgnoreCase);
        if (reserved != null) internals.UnionWith(reserved);
        var acad = new HashSet<string>(autocadNames.Keys, StringComparer.OrdinalIgnoreCase);
        var allowed = new HashSet<string>(AllowOverride, StringComparer.OrdinalIgnoreCase);
        var owners = FeatureCatalog.All
            .SelectMany(f => For(f).Distinct(StringComparer.OrdinalIgnoreCase).Select(a => (Alias: a, f.Id)))
            .GroupBy(x => x.Alias, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var f in FeatureCatalog.All)
        {
            foreach (var alias in For(f))
            {
                AliasIssue? issue = null;
                if (!s_aliasPattern.IsMatch(alias))
                    issue = new AliasIssue { FeatureId = f.Id, Blocking = true, Kind = IssueKind.Format, Message = UiText.AliasBadFormat() + alias };
                else if (internals.Contains(alias) && !string.Equals(alias, f.Internal, StringComparison.OrdinalIgnoreCase))
                    issue = new AliasIssue { FeatureId = f.Id, Blocking = true, Kind = IssueKind.Internal, Message = UiText.AliasInternalClash() + alias };
                else if (owners[alias] > 1)
                    issue = new AliasIssue { FeatureId = f.Id, Blocking = true, Kind = IssueKind.Duplicate, Message = UiText.AliasDuplicate() + alias };
                else if (acad.Contains(alias))
                    issue = new AliasIssue
                    {
                        FeatureId = f.Id, Blocking = !allowed.Contains(alias), Kind = IssueKind.AutoCad,
                        Message = UiText.AliasAutoCadClash() + alias
                    };
                yield return (f, alias, issue);
            }
        }
    }

    /// <summary>Reads a JSON or CSV file. Never throws: a missing file gives the defaults, an unreadable one the defaults with <see cref="LoadError"/> set.</summary>
    public static AliasSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new AliasSettings();
            var text = File.ReadAllText(path, Encoding.UTF8);
            if (IsCsv(path)) return FromCsv(text);
            var s = JsonSerializer.Deserialize<AliasSettings>(text, AdminSettings.JsonOptions) ?? new AliasSettings();
            s.Aliases = new Dictionary<string, string[]>(s.Aliases ?? new(), StringComparer.Ordinal);
            s.AllowOverride ??= new();
            s.Team ??= "";
            return s;
        }
        catch (Exception ex)
        {
            return new AliasSettings { LoadError = UiText.AliasFileReadFailed() + ex.Message };
        }
    }

    /// <summary>Writes JSON, or CSV when the path ends in ".csv"; IO errors are thrown.</summary>
    public void Save(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var text = IsCsv(path) ? ToCsv() : JsonSerializer.Serialize(this, AdminSettings.JsonOptions);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    private static bool IsCsv(string path) => path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

    // CSV: a header, then one row per command: id, name, aliases, overridden aliases, team.
    private string ToCsv()
    {
        var sb = new StringBuilder("Id,Name,Aliases,AllowOverride,Team\r\n");
        var allowed = new HashSet<string>(AllowOverride, StringComparer.OrdinalIgnoreCase);
        foreach (var f in FeatureCatalog.All)
        {
            var aliases = For(f);
            sb.Append(Csv(f.Id)).Append(',').Append(Csv(f.Name)).Append(',')
              .Append(Csv(string.Join(" ", aliases))).Append(',')
              .Append(Csv(string.Join(" ", aliases.Where(allowed.Contains)))).Append(',')
              .Append(Csv(Team)).Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    private static AliasSettings FromCsv(string text)
    {
        var s = new AliasSettings();
        foreach (var row in CsvRows(text).Skip(1))
        {
            if (row.Count < 3 || row[0].Length == 0) continue;
            var aliases = Parse(row[2]);
            var feature = FeatureCatalog.Find(row[0]);
            if (feature != null) s.SetAliases(feature, aliases);
            else s.Aliases[row[0]] = aliases;
            if (row.Count > 3) s.AllowOverride.AddRange(Parse(row[3]));
            if (row.Count > 4) s.Team = row[4];
        }
        return s;
    }

    private static IEnumerable<List<string>> CsvRows(string text)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                yield return row;
                row = new List<string>();
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); yield return row; }
    }
}
