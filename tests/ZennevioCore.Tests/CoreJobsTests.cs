/*
 * Runs each Core job once on a base cabinet built from the built-in template: building, thickness
 * edits, cell additions, elevation layout, template storage, view operations and stretching. The
 * class shares the "TemplateStore.Root" collection with the rules tests, so xUnit never runs these
 * classes in parallel with each other.
 */
using Zennevio.Core;
using Zennevio.Core.Localization;

namespace ZennevioCore.Tests;

/// <summary>One test per job the plug-in builds on Core.</summary>
[Collection("TemplateStore.Root")]
public class CoreJobsTests
{
    /// <summary>
    /// Nulls and a zero origin give the plain base cabinet, whose width of 800 the stretch test
    /// relies on. The null-forgiving operator assumes the build succeeds, and the error text is
    /// discarded.
    /// </summary>
    internal static Product NewBase() =>
        CabinetFactory.Create(TemplateCatalog.Base(), null, null, null, 0, 0, out _)!;

    [Fact]
    public void CabinetFactory_builds_template_into_boards_holes_and_views()
    {
        // The width is set to 900 and the views are placed from origin (100, 50).
        var p = CabinetFactory.Create(TemplateCatalog.Base(), 900, null, null, 100, 50, out var error);

        Assert.NotNull(p);
        Assert.Equal("", error);
        Assert.Equal(900, p!.Cabinet!.Width);
        Assert.Equal(TemplateCatalog.BaseId, p.Cabinet.TemplateId);
        // The boards' total extent along X must equal the requested width.
        Assert.Equal(900, p.Boards.Max(b => b.Max.X) - p.Boards.Min(b => b.Min.X), 3);
        // The left side is 18 thick along X.
        Assert.Contains(p.Boards, b => b.Id == CabinetIds.SideLeft && b.Size(Axis.X) == 18);
        Assert.Equal(2, p.Boards.Count(b => b.Role == BoardRole.Door));
        Assert.Equal(p.Cabinet.ShelfCount, p.Boards.Count(b => b.Role == BoardRole.Shelf));
        // Four shelf pins per shelf, and each door's hinges drill cup holes on that door.
        Assert.Equal(4 * p.Cabinet.ShelfCount, p.Holes.Count(h => h.Kind == HoleKind.ShelfPin));
        foreach (var door in p.Boards.Where(b => b.Role == BoardRole.Door))
            Assert.Contains(p.Holes, h => h.Kind == HoleKind.HingeCup && h.BoardId == door.Id);
        // Four distinct view keys are produced.
        Assert.Equal(4, p.Views.Select(v => v.Key).Distinct().Count());
        // The first view starts at the origin passed to Create.
        Assert.Equal((100.0, 50.0), (p.Views[0].OriginX, p.Views[0].OriginY));
    }

    [Fact]
    public void CabinetEditor_thickness_set_restore_and_describe()
    {
        var p = NewBase();

        // Only the left side's thickness is overridden; the right side stays at 18.
        var set = CabinetEditor.Set(p, ThickKeys.SideL, 25);
        Assert.True(set.Ok, set.Message);
        Assert.Equal(25, set.Result.FindBoard(CabinetIds.SideLeft)!.Size(Axis.X), 6);
        Assert.Equal(18, set.Result.FindBoard(CabinetIds.SideRight)!.Size(Axis.X), 6);
        // Describe lists the key as an override.
        Assert.Contains(CabinetEditor.Describe(set.Result), i => i.Key == ThickKeys.SideL && i.State == ParamState.Override);

        // RestoreFollow removes the override, so the side returns to 18 and drops out of Describe.
        var back = CabinetEditor.RestoreFollow(set.Result, ThickKeys.SideL);
        Assert.True(back.Ok, back.Message);
        Assert.Equal(18, back.Result.FindBoard(CabinetIds.SideLeft)!.Size(Axis.X), 6);
        Assert.DoesNotContain(CabinetEditor.Describe(back.Result), i => i.Key == ThickKeys.SideL);
    }

    [Fact]
    public void CellEditor_adds_items_to_a_cell_and_rejects_a_full_one()
    {
        var p = NewBase();
        var q = new QuickDrawSettings();
        // Cell above the rule shelf (bottom 118, shelf 401..419, top 702).
        const double x = 400, z = 550;

        // The drawer fills the cell. A second drawer there is refused with the occupied message,
        // and the same product instance comes back.
        var drawer = CellEditor.AddDrawer(p, x, z, q);
        Assert.True(drawer.Ok, drawer.Message);
        Assert.Single(drawer.Result.Cabinet!.Drawers);
        Assert.Contains(drawer.Result.Boards, b => b.Role == BoardRole.DrawerFace);
        var again = CellEditor.AddDrawer(drawer.Result, x, z, q);
        Assert.False(again.Ok);
        Assert.Equal(DomainTexts.CellDrawer_Occupied, again.Message);
        Assert.Same(drawer.Result, again.Result);

        // Each addition starts from the original product, so the cell is empty again. Two shelves
        // add exactly two boards.
        var group = CellEditor.AddGroup(p, AddedKind.Shelf, x, z, q, count: 2);
        Assert.True(group.Ok, group.Message);
        Assert.Equal(p.Boards.Count + 2, group.Result.Boards.Count);

        var door = CellEditor.AddCellDoor(p, x, z, q, 1);
        Assert.True(door.Ok, door.Message);
        Assert.Single(door.Result.Cabinet!.CellDoors);
        // The middle leaf of three has no board at its hinge edge, so it gets no plate holes.
        var three = CellEditor.AddCellDoor(p, x, z, q, 3);
        Assert.True(three.Ok, three.Message);
        // A leaf's id is the prefix, the cell door id, a dot and a zero-based index, so ".1" is
        // the middle of three.
        var middle = CabinetIds.CellDoorPrefix + three.Result.Cabinet!.CellDoors[0].Id + ".1";
        var middleHinges = three.Result.Holes.Where(h => h.BoardId == middle && h.Kind == HoleKind.HingeCup).Select(h => h.Group).ToList();
        Assert.NotEmpty(middleHinges);
        // Plate pilot holes are tied to hinges through Group, so none may share a group with the
        // middle leaf's hinge cups.
        Assert.DoesNotContain(three.Result.Holes, h => h.Kind == HoleKind.PlatePilot && middleHinges.Contains(h.Group));

        var light = CellEditor.AddLight(p, x, z, q);
        Assert.True(light.Ok, light.Message);
        Assert.Contains(light.Result.Fittings, f => f.Kind == FittingKind.Light);

        var rod = CellEditor.AddRod(p, x, z, q);
        Assert.True(rod.Ok, rod.Message);
        Assert.Contains(rod.Result.Fittings, f => f.Kind == FittingKind.Rod);
        // A second rod in the same cell is refused.
        Assert.False(CellEditor.AddRod(rod.Result, x, z, q).Ok);
    }

    [Fact]
    public void ElevationEngine_lays_out_a_run_on_a_wall()
    {
        var a = NewBase();
        var b = NewBase();
        // Two auto members on a 1500 wall with no trims must fill it exactly.
        var g = new ElevationGroup { WallLength = 1500, LeftTrim = 0, RightTrim = 0 };
        g.Members.Add(new ElevationMember { ProductId = a.Id, Layer = ElevationLayer.Base, Order = 0 });
        g.Members.Add(new ElevationMember { ProductId = b.Id, Layer = ElevationLayer.Base, Order = 1 });
        var products = new Dictionary<string, Product> { [a.Id] = a, [b.Id] = b };

        var outcome = ElevationEngine.Apply(g, products);

        Assert.True(outcome.Ok, outcome.Message);
        var places = outcome.Layout.Places.OrderBy(pl => pl.X).ToList();
        Assert.Equal(2, places.Count);
        Assert.Equal(1500, places.Sum(pl => pl.Width), 3);
        // Places sorted by X must touch end to start, with no gap or overlap.
        Assert.Equal(places[0].X + places[0].Width, places[1].X, 3);
        var rebuilt = outcome.Products.Single(pr => pr.Id == a.Id);
        // Apply also rebuilds each product at its laid-out width.
        Assert.Equal(places.Single(pl => pl.ProductId == a.Id).Width, rebuilt.Cabinet!.Width, 3);

        // A manual member with an end panel keeps its width when the group is applied again.
        g.Members[0].Mode = WidthMode.Manual;
        g.Members[0].LeftPanel = true;
        var first = ElevationEngine.Apply(g, products);
        // The second run starts from the first run's products, as a real re-apply would.
        var again = ElevationEngine.Apply(g, first.Products.ToDictionary(pr => pr.Id));
        Assert.True(again.Ok, again.Message);
        Assert.Equal(first.Products.Single(pr => pr.Id == a.Id).Cabinet!.Width, again.Products.Single(pr => pr.Id == a.Id).Cabinet!.Width, 3);
    }

    [Fact]
    public void TemplateStore_saves_lists_loads_and_deletes_in_a_folder()
    {
        // root.Path is the folder the store writes into, as the file check below shows.
        using var root = new TemplateRoot();
        var t = TemplateCatalog.Base();
        t.Id = TemplateStore.NewId();
        t.Prototype.Width = 650;

        Assert.True(TemplateStore.Save(t, out var error), error);
        Assert.True(File.Exists(Path.Combine(root.Path, t.Id + ".json")));
        // No temporary file is left behind after the save.
        Assert.Empty(Directory.GetFiles(root.Path, "*.tmp"));
        var listed = Assert.Single(TemplateStore.List());
        Assert.Equal(650, listed.Prototype.Width);
        // Catalogue lookup also finds templates held in the store.
        Assert.Equal(650, TemplateCatalog.Find(t.Id)!.Prototype.Width);

        Assert.True(TemplateStore.Delete(t.Id));
        Assert.Empty(TemplateStore.List());
        Assert.Null(TemplateCatalog.Find(t.Id));
    }

    [Fact]
    public void ViewOps_copies_moves_and_erases_views()
    {
        var p = NewBase();
        var front = p.Views[0].Key;
        var side = p.Views[2].Key;

        // Copying gives a new product whose only view is shifted by (10, 20).
        var copy = ViewOps.CopyViews(p, [front], 10, 20);
        Assert.NotNull(copy);
        Assert.NotEqual(p.Id, copy!.Id);
        Assert.Equal((p.Views[0].OriginX + 10, p.Views[0].OriginY + 20), (copy.Views.Single().OriginX, copy.Views.Single().OriginY));

        // The same view is selected twice with the same offset, and 2 is given for its key in the
        // dictionary. It moves once by (5, -5) and is marked as user placed.
        var moved = ViewOps.Move(p, [new(front, "a", 5, -5), new(front, "b", 5, -5)], new Dictionary<string, int> { [front] = 2 });
        Assert.True(moved.Ok, moved.Message);
        var mv = moved.Result.Views.Single(v => v.Key == front);
        Assert.Equal((p.Views[0].OriginX + 5, p.Views[0].OriginY - 5), (mv.OriginX, mv.OriginY));
        Assert.True(mv.UserPlaced);

        var erased = ViewOps.Erase(p, [new(side, "a")], new Dictionary<string, int> { [side] = 1 });
        Assert.True(erased.Ok, erased.Message);
        Assert.DoesNotContain(erased.Result.Views, v => v.Key == side);
        // Erasing removes exactly one view.
        Assert.Equal(p.Views.Count - 1, erased.Result.Views.Count);
    }

    [Fact]
    public void ProductEditor_applies_a_stretch_intent()
    {
        var p = NewBase();

        // Pushing the right side's XMax face by 100 widens the cabinet from 800 to 900.
        var r = ProductEditor.Apply(p, [new EditIntent(CabinetIds.SideRight, Face.XMax, 100)]);

        Assert.True(r.Ok, r.Message);
        Assert.Equal(900, r.Result.Cabinet!.Width, 6);
        Assert.Equal(900, r.Result.FindBoard(CabinetIds.SideRight)!.Max.X, 6);
        // The input product is not changed by the edit.
        Assert.Equal(800, p.Cabinet!.Width);
    }
}
