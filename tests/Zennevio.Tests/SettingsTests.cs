/*
 * Checks that admin settings survive a save and load, fall back to defaults when the file is
 * broken, and report validation issues, using a temporary folder for the file.
 */
using Zennevio.Workbench.Admin;

namespace Zennevio.Tests;

public class SettingsTests
{
    [Fact]
    public void AdminSettings_SavesAndLoadsBack()
    {
        using var dir = new TempDir();
        // The "sub" folder does not exist yet, so Save has to create it.
        var path = dir.File("sub/settings.json");
        var s = new AdminSettings();
        s.Drawing.ViewSpacing = 750;
        // The first slide's length list is replaced to prove nested lists round-trip.
        s.Hardware.Slides[0].Lengths = new() { 300, 450 };
        s.Materials.Boards.Add(new BoardMaterial { Name = "Oak", Thickness = 22, Usage = MaterialUsage.Door });
        s.Save(path);

        var back = AdminSettings.Load(path);
        Assert.Equal("", back.LoadError);
        Assert.Equal(750, back.Drawing.ViewSpacing);
        Assert.Equal(new[] { 300, 450 }, back.Hardware.Slides[0].Lengths);
        Assert.Equal(s.Materials.Boards.Count, back.Materials.Boards.Count);
        Assert.Equal(22, back.Materials.Boards[^1].Thickness);
        // LoadError is runtime state and must not be written to the file.
        Assert.DoesNotContain("LoadError", File.ReadAllText(path));
    }

    [Fact]
    public void AdminSettings_BrokenFile_GivesDefaultsWithLoadError()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        File.WriteAllText(path, "{ not json");

        var s = AdminSettings.Load(path);
        Assert.NotEqual("", s.LoadError);
        // A broken file yields default values, and those defaults pass validation.
        Assert.Equal(new DrawingSettings().ViewSpacing, s.Drawing.ViewSpacing);
        Assert.Empty(s.Validate());
    }

    [Fact]
    public void AdminSettings_ValidateReportsEmptyListsAndDuplicateLayers()
    {
        var s = new AdminSettings();
        s.Hardware.Hinges.Clear();
        // A second layer named like the first in lower case counts as a duplicate. Together with
        // the emptied hinge list, that makes two issues.
        s.Drawing.Layers.Add(new LayerStyle { Name = s.Drawing.Layers[0].Name.ToLowerInvariant() });
        Assert.Equal(2, s.Validate().Count);
    }
}
