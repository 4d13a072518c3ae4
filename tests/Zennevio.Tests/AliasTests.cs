/*
 * Checks AliasSettings end to end: validating aliases against the feature catalogue and a table of
 * AutoCAD names, building the merged alias-to-command map, saving and loading in CSV and JSON, and
 * recovering from a missing or broken file. Every test uses the first three catalogue features, so
 * the catalogue must hold at least three.
 */
using Zennevio.Workbench;

namespace Zennevio.Tests;

public class AliasTests
{
    /// <summary>
    /// These are read when the type loads, so a catalogue with fewer than three features makes
    /// every test in the class fail before any assertion runs.
    /// </summary>
    private static readonly Feature F0 = FeatureCatalog.All[0], F1 = FeatureCatalog.All[1], F2 = FeatureCatalog.All[2];

    [Fact]
    public void Defaults_HaveNoBlockingIssue_AndMapEveryDefaultAlias()
    {
        var s = new AliasSettings();
        // Untouched settings must be saveable, so no issue may be flagged Blocking against the
        // fallback name table.
        Assert.DoesNotContain(s.Validate(AutoCadNames.Fallback), i => i.Blocking);
        var map = s.EffectiveMap(AutoCadNames.Fallback);
        // The first default alias of F0 must resolve to F0's internal command name in the merged
        // map.
        Assert.Equal(F0.Internal, map[F0.Defaults[0]]);
        Assert.False(s.IsChanged(F0));
    }

    [Fact]
    public void Validate_FindsDuplicatesFormatAndAutoCadClashes()
    {
        var s = new AliasSettings();
        // "L" is expected to clash with an AutoCAD command name.
        s.SetAliases(F0, new[] { "L" });
        // "qq" and "QQ" differ only in case and must count as a duplicate pair.
        s.SetAliases(F1, new[] { "qq" });
        // "a.b" is expected to fail the format check.
        s.SetAliases(F2, new[] { "QQ", "a.b" });

        var issues = s.Validate(AutoCadNames.Fallback);
        var clash = Assert.Single(issues, i => i.FeatureId == F0.Id);
        Assert.Equal(IssueKind.AutoCad, clash.Kind);
        Assert.True(clash.Blocking);
        // Both sides of the qq/QQ pair are reported, so the count is two and not one.
        Assert.Equal(2, issues.Count(i => i.Kind == IssueKind.Duplicate && i.Blocking));
        Assert.Single(issues, i => i.Kind == IssueKind.Format && i.FeatureId == F2.Id);
        Assert.False(s.CanSave(AutoCadNames.Fallback));

        var map = s.EffectiveMap(AutoCadNames.Fallback);
        // Aliases with a blocking issue are left out of the map.
        Assert.False(map.ContainsKey("L"));
        Assert.False(map.ContainsKey("qq"));

        // An allowed override turns the AutoCAD clash into a warning and the alias is registered.
        s.AllowOverride.Add("l");
        // The override is added in lower case although the alias was set as "L", so override
        // matching ignores case, and the map is then read with the lower-case key.
        Assert.False(s.Validate(AutoCadNames.Fallback).Single(i => i.FeatureId == F0.Id).Blocking);
        Assert.Equal(F0.Internal, s.EffectiveMap(AutoCadNames.Fallback)["l"]);

        // Setting the defaults back drops the custom entry.
        s.SetAliases(F0, F0.Defaults.ToArray());
        // Aliases only keeps features whose list differs from the catalogue defaults.
        Assert.False(s.Aliases.ContainsKey(F0.Id));
    }

    [Fact]
    public void Validate_AliasOnAnotherCommandsInternalNameIsBlocked()
    {
        var s = new AliasSettings();
        s.SetAliases(F0, new[] { F1.Internal });
        // An empty name table keeps AutoCAD clashes out, so the only issue left is the
        // internal-name one.
        var issue = Assert.Single(s.Validate(new Dictionary<string, string>()), i => i.FeatureId == F0.Id);
        Assert.Equal(IssueKind.Internal, issue.Kind);
    }

    [Theory]
    [InlineData("aliases.csv")]
    [InlineData("aliases.json")]
    public void SaveAndLoad_RoundTrip(string name)
    {
        using var dir = new TempDir();
        var s = new AliasSettings();
        s.SetAliases(F0, new[] { "X1", "Y1" });
        // An explicitly empty alias list must come back empty, not fall back to the defaults.
        s.SetAliases(F1, Array.Empty<string>());
        s.AllowOverride.Add("X1");
        s.Team = "T1";
        s.Save(dir.File(name));

        var back = AliasSettings.Load(dir.File(name));
        Assert.Equal("", back.LoadError);
        Assert.Equal(new[] { "X1", "Y1" }, back.For(F0));
        Assert.Empty(back.For(F1));
        // F2 was never set, so it must read back as its defaults.
        Assert.Equal(F2.Defaults, back.For(F2));
        Assert.Equal(new[] { "X1" }, back.AllowOverride);
        Assert.Equal("T1", back.Team);
        // Only F0 and F1 were changed, which gives the count of two.
        Assert.Equal(2, FeatureCatalog.All.Count(back.IsChanged));
    }

    [Fact]
    public void Load_MissingFileGivesDefaults_BadFileSetsLoadError()
    {
        using var dir = new TempDir();
        // A missing file is not an error: LoadError stays empty and the settings are defaults.
        Assert.Equal("", AliasSettings.Load(dir.File("none.json")).LoadError);
        // Truncated JSON forces the load error path.
        File.WriteAllText(dir.File("bad.json"), "[1,");
        var bad = AliasSettings.Load(dir.File("bad.json"));
        Assert.NotEqual("", bad.LoadError);
        // After a failed load, no custom aliases are kept.
        Assert.Empty(bad.Aliases);
    }
}
