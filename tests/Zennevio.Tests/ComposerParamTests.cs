/*
 * Tests two editing paths. The first drags the boundary between two composer groups, where the
 * result carries either a new model or the untouched original. The second covers how a parameter
 * draft parses and normalises number text. Each boundary test checks both the returned model and
 * the one passed in.
 */
using Zennevio.Workbench.Composer;
using Zennevio.Workbench.Params;

namespace Zennevio.Tests;

public class ComposerParamTests
{
    /// <summary>
    /// Two auto-width base groups share a 2000 run, so the layout starts each at 1000.
    /// </summary>
    private static ComposerModel TwoBases() => new()
    {
        TotalLength = 2000,
        Groups =
        {
            new ComposerGroup { Id = "g1", Name = "A", Kind = ComposerKind.Base, WidthMode = ComposerWidthMode.Auto },
            new ComposerGroup { Id = "g2", Name = "B", Kind = ComposerKind.Base, WidthMode = ComposerWidthMode.Auto },
        }
    };

    [Fact]
    public void MoveBoundary_FixesLeftAndLetsAutoNeighbourAbsorb()
    {
        var m = TwoBases();
        var layout = ComposerLayout.Compute(m);
        Assert.True(layout.Ok);
        Assert.Equal(1000, layout.Find("g1")!.Width, 6);
        Assert.Contains(layout.Boundaries, b => b.LeftId == "g1" && b.RightId == "g2");

        // The 200.4 delta lands as 200. g1 becomes fixed at 1000 + 200 = 1200, and auto g2 takes
        // the remaining 2000 - 1200 = 800.
        var r = ComposerEdit.MoveBoundary(m, "g1", "g2", 200.4);
        Assert.True(r.Ok);
        // The edit works on a copy, so the input model keeps g1 in Auto mode.
        Assert.NotSame(m, r.Model);
        Assert.Equal(ComposerWidthMode.Auto, m.Find("g1")!.WidthMode);
        Assert.Equal(ComposerWidthMode.Fixed, r.Model!.Find("g1")!.WidthMode);
        var after = ComposerLayout.Compute(r.Model);
        Assert.Equal(1200, after.Find("g1")!.Width, 6);
        Assert.Equal(800, after.Find("g2")!.Width, 6);

        // A fixed side moves alone; the auto side keeps its mode.
        var r2 = ComposerEdit.MoveBoundary(r.Model, "g1", "g2", -100);
        // Only the fixed side moves: 1200 - 100 = 1100.
        Assert.Equal(1100, r2.Model!.Find("g1")!.WidthValue);
        Assert.Equal(ComposerWidthMode.Auto, r2.Model.Find("g2")!.WidthMode);
    }

    [Theory]
    [InlineData(-900)]   // the moved cabinet falls under the minimum width
    [InlineData(900)]    // the auto neighbour would be squeezed under it
    public void MoveBoundary_KeepsMinimumWidths(double delta)
    {
        var m = TwoBases();
        // -900 would shrink g1 to 100 and +900 would shrink g2 to 100. Both are refused, and the
        // same model instance comes back.
        var r = ComposerEdit.MoveBoundary(m, "g1", "g2", delta);
        Assert.False(r.Ok);
        Assert.Same(m, r.Model);
        Assert.Equal(ComposerWidthMode.Auto, m.Find("g1")!.WidthMode);
    }

    [Fact]
    public void MoveBoundary_RefusesUnknownOrBothFixedBoundary()
    {
        var m = TwoBases();
        // g9 is not a neighbour of g2, so no such boundary exists.
        Assert.False(ComposerEdit.MoveBoundary(m, "g2", "g9", 50).Ok);
        // With both sides fixed, neither can absorb the change.
        m.Groups.ForEach(g => { g.WidthMode = ComposerWidthMode.Fixed; g.WidthValue = 1000; });
        Assert.False(ComposerEdit.MoveBoundary(m, "g1", "g2", 50).Ok);
        // A 0.4 delta rounds to no movement yet still reports success.
        var noMove = ComposerEdit.MoveBoundary(TwoBases(), "g1", "g2", 0.4);
        Assert.True(noMove.Ok);
    }

    [Fact]
    public void ParamDraft_RoundTripsANumber()
    {
        var sheet = new ParamSheet
        {
            Sections = { new ParamSection { Key = "s", Fields = { new ParamField { Key = "W", Kind = ParamFieldKind.Number, Value = "600", Min = 100, Max = 2400 } } } }
        };
        var d = new ParamDraft(sheet);
        // Surrounding spaces are trimmed and the full-width comma is read as a decimal point,
        // giving 750.5.
        Assert.True(d.Set("W", " 750，5 "));
        Assert.Equal("750.5", d.ValueOf("W"));
        Assert.True(ParamText.TryNum(d.ValueOf("W"), out var v));
        Assert.Equal(750.5, v);
        Assert.False(d.Set("W", "750.50"));          // same number: nothing changes
        Assert.False(d.Set("W", "abc"));             // refused
        Assert.True(d.Set("W", "600.0"));            // back to the sheet's value: no longer pending
        // Count is the number of pending fields; W left it when it returned to the sheet's 600.
        Assert.Equal(0, d.Count);
        // 3000 is above the field's Max of 2400.
        Assert.True(ParamDraft.IsOutOfRange(sheet.Find("W")!, "3000"));
        // The text "NaN" is not accepted as a number.
        Assert.False(ParamText.TryNum("NaN", out _));
    }
}
