/*
 * Runs the elevation command's verbs and several product commands with queued prompt answers, then
 * reads back stored products, elevation groups and model space to check what was written. Each
 * test starts on a fresh drawing from CadTest. The Elevation helper fixes the command name and
 * body, so each call passes only the verb keyword and that verb's answers. The error tests share
 * one pattern: note the revision, entity count or group list, feed a pick or answer the command
 * cannot use, then assert nothing changed.
 */
using App.Cabinet.Ui;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Cad;
using Zennevio.Core;

namespace App.Tests;

/// <summary>SJ2_ELEVATION verbs and the rules the commands rest on: picks that are not
/// products, cancelled prompts, empty selections.</summary>
public sealed class ElevationAndErrorTests : CadTest
{
    public ElevationAndErrorTests(LicenceFixture licence) : base(licence) { }

    /// <summary>
    /// The first answer is the verb keyword from StringTable and the rest go to that verb's own
    /// prompts; the return value is the command's console output.
    /// </summary>
    private string Elevation(params string[] answers) => Run("SJ2_ELEVATION", () => new ElevationCommands().Elevation(), answers);

    /// <summary>
    /// Adds a line with no product reference and returns its hex handle, the same form Pick
    /// returns, so it can answer an entity prompt as a pick that is not a product.
    /// </summary>
    private string PlainLine()
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
        var l = new Line(new Point3d(-500, -500, 0), new Point3d(-100, -500, 0));
        ms.AppendEntity(l);
        tr.AddNewlyCreatedDBObject(l, true);
        tr.Commit();
        return l.Handle.ToString();
    }

    [Fact] // New, Remove, Extent, Trim, Add and Boundary; a layout that breaks a member's size limits is refused
    public void Elevation_verbs_create_and_edit_a_group()
    {
        // Two default 600-wide cabinets 1500 apart; New takes both picks as one space-separated
        // answer, then 1200 as the wall length.
        var a = Cabinet(0, 0);
        var b = Cabinet(1500, 0);
        Elevation(StringTable.ElevNew(), Pick(a) + " " + Pick(b), "1200");
        var g = Assert.Single(Groups());
        // Member order follows the pick order, a before b.
        Assert.Equal(new[] { a, b }, g.Members.OrderBy(m => m.Order).Select(m => m.ProductId));
        Assert.Equal(1200, g.WallLength);

        Elevation(StringTable.ElevRemove(), Pick(b));
        Assert.Equal(a, Assert.Single(Groups()[0].Members).ProductId);

        // With a alone in the group, the new wall length of 1100 goes wholly to its one member.
        Elevation(StringTable.ElevExtent(), Pick(a), "1100");
        Assert.Equal(1100, Groups()[0].WallLength);
        Assert.Equal(1100, Stored(a)!.Cabinet!.Width);

        // Trims come off the wall length: 1100 - 20 - 30 = 1050 for the only member.
        Elevation(StringTable.ElevTrim(), Pick(a), "20", "30");
        Assert.Equal((20.0, 30.0, 1050.0), (Groups()[0].LeftTrim, Groups()[0].RightTrim, Stored(a)!.Cabinet!.Width));

        Elevation(StringTable.ElevExtent(), Pick(a), "2000");   // 1950 wide is beyond the cabinet's 1200 limit
        // The refused layout writes nothing, so the wall length and width keep their values from
        // the previous step.
        Assert.Equal(1100, Groups()[0].WallLength);
        Assert.Equal(1050, Stored(a)!.Cabinet!.Width);

        // Once b is added back, the two members split the same 1050 between the trims.
        Elevation(StringTable.ElevAdd(), Pick(a), Pick(b));
        Assert.Equal(2, Groups()[0].Members.Count);
        Assert.Equal(1050, Stored(a)!.Cabinet!.Width + Stored(b)!.Cabinet!.Width, 3);

        Elevation(StringTable.ElevTrim(), Pick(a), "", "40");   // Enter keeps the left trim
        Assert.Equal((20.0, 40.0), (Groups()[0].LeftTrim, Groups()[0].RightTrim));
        double wa = Stored(a)!.Cabinet!.Width, wb = Stored(b)!.Cabinet!.Width;
        // A right trim of 40 narrows the span to 1100 - 20 - 40 = 1040; wa and wb keep this split
        // for the Boundary check.
        Assert.Equal(1040, wa + wb, 3);

        // Boundary moves the joint between a and b by 100 and fixes both widths, so a becomes wa +
        // 100 and b wb - 100, still 1040 together.
        Elevation(StringTable.ElevBoundary(), Pick(a), "100");
        var fixedWidths = Groups()[0].Members.OrderBy(m => m.Order).Select(m => (m.Mode, m.FixedWidth));
        Assert.Equal(new[] { (WidthMode.Fixed, wa + 100), (WidthMode.Fixed, wb - 100) }, fixedWidths);
        Assert.Equal((wa + 100, wb - 100), (Stored(a)!.Cabinet!.Width, Stored(b)!.Cabinet!.Width));

    }

    [Fact]
    public void Picking_a_line_that_is_not_a_product_writes_nothing()
    {
        var id = Cabinet();
        var line = PlainLine();
        int entities = ModelSpace().Count;
        // Each run passes the plain line to a different pick helper, as the trailing comments
        // name.
        Run("SJ2_SET", () => new Commands().SetParam(), line);          // Commands.PromptPick
        Run("SJ2_QD_BACK", () => new MoreCommands().Back(), line);      // MoreCommands.PickProduct
        Elevation(StringTable.ElevExtent(), line);                      // ElevationCommands.PickTarget
        // Revision 0 is the value of a freshly built product, so it proves none of the three
        // commands wrote it.
        Assert.Equal(0, Stored(id)!.Revision);
        Assert.Empty(Groups());
        Assert.Equal(entities, ModelSpace().Count);
    }

    [Fact]
    public void Single_board_is_refused_where_a_cabinet_is_needed()
    {
        var id = Board();
        // A single board from Board is the pick here; both commands need a cabinet, and an
        // unchanged revision shows neither wrote it.
        Run("SJ2_QD_BACK", () => new MoreCommands().Back(), Pick(id));
        Run("SJ2_FOLLOW", () => new Commands().RestoreFollow(), Pick(id));
        Assert.Equal(0, Stored(id)!.Revision);
    }

    [Fact]
    public void Cancelled_prompts_write_nothing()
    {
        // ^C cancels at the last prompt each time: for the board at the height prompt, and for the
        // cabinet at the depth prompt after template, point and width.
        Run("SJ2_BOARD", () => new Commands().CreateBoard(), "0,0", "600", "^C");
        Run("SJ2_CABINET", () => new Commands().CreateCabinet(), "", "0,0", "600", "^C");
        Assert.Empty(ProductIds());
        Assert.Empty(ModelSpace());

        var id = Board();
        // Copy is cancelled at its second point and 3D at its anchor, so there must still be one
        // product and no Solid3D anchor.
        Run("SJ2_COPYPRODUCT", () => new MoreCommands().CopyProduct(), Pick(id), "0,0", "^C");
        Run("SJ2_3D", () => new MoreCommands().Solid(), Pick(id), "^C");
        Assert.Single(ProductIds());
        Assert.Null(Stored(id)!.Solid3D);
    }

    [Fact]
    public void Selections_without_products_make_no_group()
    {
        Cabinet();
        var line = PlainLine();
        // A selection holding only the plain line, then an empty selection from Enter, must each
        // leave the group list empty even though a cabinet exists.
        Elevation(StringTable.ElevNew(), line);
        Elevation(StringTable.ElevNew(), "");
        Assert.Empty(Groups());
    }

    [Fact]
    public void Trim_click_inside_the_cabinet_is_refused()
    {
        var id = Cabinet(1000, 0);
        var front = Front(Stored(id)!);
        // OriginX + 50 lies inside the 600-wide front view, so Trim refuses; the filler test in
        // ProductCommandTests clicks 100 to the left of OriginX instead.
        Run("SJ2_QD_TRIM", () => new MoreCommands().Trim(), Pick(id, r => r.ViewId == front.Key), $"{front.OriginX + 50},100");
        Assert.Equal(0, Stored(id)!.Revision);
    }
}
