/*
 * Covers the rules and refusals the Core jobs depend on: door and back thickness overrides, group
 * boundaries kept across rebuilds, removing a light by its item id, non-finite sizes, refused cell
 * edits, elevation runs that cannot fit, and templates the store will not save. Refusals are
 * checked to report failure and, where shown, to return the same product instance.
 */
using Zennevio.Core;
using Zennevio.Core.Localization;

namespace ZennevioCore.Tests;

/// <summary>Rules, branches and error paths the jobs rest on.</summary>
[Collection("TemplateStore.Root")]
public class CoreRulesTests
{
    [Fact]
    public void Door_and_back_thickness_overrides_reach_their_boards()
    {
        var p = CoreJobsTests.NewBase();
        var door = CabinetEditor.Set(p, ThickKeys.Door, 22);
        Assert.True(door.Ok, door.Message);
        // The door override shows as board size along Y, the door's thickness axis.
        Assert.All(door.Result.Boards.Where(b => b.Role == BoardRole.Door), b => Assert.Equal(22, b.Size(Axis.Y), 6));

        var back = CabinetEditor.Set(p, ThickKeys.Back, 5);
        Assert.True(back.Ok, back.Message);
        Assert.Equal(5, back.Result.Boards.Single(b => b.Role == BoardRole.Back).Size(Axis.Y), 6);
        // Without overrides the back follows BackThickness, not the carcass thickness.
        Assert.Equal(p.Cabinet!.BackThickness, p.Boards.Single(b => b.Role == BoardRole.Back).Size(Axis.Y), 6);

        // A zero thickness is refused, and the same product instance comes back.
        var zero = CabinetEditor.Set(p, ThickKeys.Shelf, 0);
        Assert.False(zero.Ok);
        Assert.Same(p, zero.Result);
    }

    [Fact]
    public void Rebound_boundaries_are_kept_on_the_cabinet()
    {
        var p = CoreJobsTests.NewBase();
        var added = CellEditor.AddGroup(p, AddedKind.Shelf, 400, 550, new QuickDrawSettings(), count: 1);
        Assert.True(added.Ok, added.Message);
        // The new shelf group records rule shelf Shelf(0) as one of its boundaries.
        Assert.Contains(CabinetIds.Shelf(0), added.Result.Cabinet!.Groups[0].BoundaryIds);

        // The rule shelf the group stood on goes away, so the group is found again by its seed.
        var r = CabinetEditor.Set(added.Result, L.T.bfk(), 0);

        Assert.True(r.Ok, r.Message);
        var bounds = r.Result.Cabinet!.Groups[0].BoundaryIds;
        // After the rebuild, the recorded boundaries no longer name Shelf(0).
        Assert.DoesNotContain(CabinetIds.Shelf(0), bounds);
        Assert.Contains(r.Result.Boards, b => b.Id.StartsWith(CabinetIds.GroupPrefix, StringComparison.Ordinal));
        // Once kept, the next rebuild attaches to the new boundaries without a fallback warning.
        var next = CabinetEditor.Set(r.Result, L.T.bfd(), 820);
        Assert.True(next.Ok, next.Message);
        // The kept boundaries are reused unchanged by the next rebuild.
        Assert.Equal(bounds, next.Result.Cabinet!.Groups[0].BoundaryIds);
        // Exactly one warning goes away on the next rebuild.
        Assert.Equal(r.Result.Warnings.Count - 1, next.Result.Warnings.Count);
    }

    [Fact]
    public void A_light_is_removed_by_its_item_id()
    {
        var p = CellEditor.AddLight(CoreJobsTests.NewBase(), 400, 550, new QuickDrawSettings()).Result;
        var id = p.Cabinet!.Lights.Single().Id;

        // The key is L.T.bba() followed by the light's id.
        var r = CabinetEditor.RemoveBoards(p, [L.T.bba() + id]);

        Assert.True(r.Ok, r.Message);
        Assert.Empty(r.Result.Cabinet!.Lights);
        Assert.DoesNotContain(r.Result.Fittings, f => f.Kind == FittingKind.Light);
    }

    [Fact]
    public void A_non_finite_size_is_reported_not_thrown()
    {
        var p = CoreJobsTests.NewBase();
        var r = CabinetEditor.Set(p, L.T.bfd(), double.NaN);
        Assert.False(r.Ok);
        // NaN is reported as a failure with the product unchanged, not thrown.
        Assert.Same(p, r.Result);
    }

    [Fact]
    public void Cell_rejections_leave_the_product_alone()
    {
        var p = CoreJobsTests.NewBase();
        var q = new QuickDrawSettings();
        var tooMany = CellEditor.AddGroup(p, AddedKind.Upright, 400, 550, q, count: 21);
        // Twenty-one items are refused with the CellGroup_Over20 message.
        Assert.Equal((false, DomainTexts.CellGroup_Over20), (tooMany.Ok, tooMany.Message));
        // x = -500 lies outside the cabinet, so no cell is found there.
        var outside = CellEditor.AddDrawer(p, -500, 550, q);
        Assert.False(outside.Ok);
        Assert.Same(p, outside.Result);
        // A bare Product has no Cabinet and is refused with its own message.
        var noCabinet = CellEditor.AddRod(new Product(), 0, 0, q);
        Assert.Equal((false, DomainTexts.Product_NotGeneratedProject), (noCabinet.Ok, noCabinet.Message));
    }

    [Fact]
    public void Elevation_rejects_runs_that_do_not_fit()
    {
        var a = CoreJobsTests.NewBase();
        var b = CoreJobsTests.NewBase();
        var products = new Dictionary<string, Product> { [a.Id] = a, [b.Id] = b };
        var g = new ElevationGroup { WallLength = 500 };
        g.Members.Add(new ElevationMember { ProductId = a.Id, Order = 0 });
        g.Members.Add(new ElevationMember { ProductId = b.Id, Order = 1 });
        // A 500 wall cannot hold both members.
        Assert.False(ElevationEngine.Compute(g, products).Ok);

        var fixedWidth = new ElevationGroup { WallLength = 1500 };
        // With a fixed width of 600, the auto member takes 1500 - 600 = 900.
        fixedWidth.Members.Add(new ElevationMember { ProductId = a.Id, Order = 0, Mode = WidthMode.Fixed, FixedWidth = 600 });
        fixedWidth.Members.Add(new ElevationMember { ProductId = b.Id, Order = 1 });
        var lay = ElevationEngine.Compute(fixedWidth, products);
        Assert.True(lay.Ok, string.Join(";", lay.Errors));
        Assert.Equal(600, lay.Find(a.Id)!.Width, 3);
        Assert.Equal(900, lay.Find(b.Id)!.Width, 3);

        var dup = new ElevationGroup();
        dup.Members.Add(new ElevationMember { ProductId = a.Id });
        dup.Members.Add(new ElevationMember { ProductId = a.Id });
        // Listing the same product twice puts j.fh.bnk() among the errors.
        Assert.Contains(j.fh.bnk(), ElevationEngine.Compute(dup, products).Errors);
    }

    [Fact]
    public void TemplateStore_refuses_builtins_and_templates_failing_the_bend_test()
    {
        using var root = new TemplateRoot();
        Assert.False(TemplateStore.Save(TemplateCatalog.Wall(), out var builtinError));
        Assert.NotEmpty(builtinError);
        // Built-in templates can be neither saved nor deleted.
        Assert.False(TemplateStore.Delete(TemplateCatalog.BaseId));

        var narrow = TemplateCatalog.Base();
        narrow.Id = TemplateStore.NewId();
        // A minimum width of 60 fails the bend check, and the error text contains "60x".
        narrow.Prototype.Limits.MinWidth = 60;

        Assert.False(TemplateStore.Save(narrow, out var bendError));
        Assert.Contains("60x", bendError);
        // Refused saves must leave no file in the store folder.
        Assert.False(Directory.Exists(root.Path) && Directory.GetFiles(root.Path).Length > 0);
    }
}
