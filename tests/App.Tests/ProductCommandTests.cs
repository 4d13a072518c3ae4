/*
 * Runs each product command as AutoCAD runs it, through CadTest.Run with queued prompt answers,
 * and checks the effect by reading back the stored product, its revision and the tagged lines in
 * model space. Product ids come from Added, which compares product keys before and after the
 * command. Picks are hex handles of tagged board lines from Pick, optionally limited to one view.
 * Commands that should only report are checked by an unchanged revision; commands that edit are
 * checked by a revision one higher or by the changed field.
 */
using App.Cabinet.Ui;
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using Zennevio.Cad;
using Zennevio.Core;

namespace App.Tests;

/// <summary>The product commands, each run as AutoCAD runs it, with queued answers.</summary>
public sealed class ProductCommandTests : CadTest
{
    public ProductCommandTests(LicenceFixture licence) : base(licence) { }

    [Fact]
    public void Board_is_stored_and_drawn_as_tagged_lines()
    {
        // Answers are the insertion point 100,200, width 600, and Enter at the height prompt.
        var id = Added("SJ2_BOARD", () => new Commands().CreateBoard(), "100,200", "600", "");
        var p = Stored(id)!;
        var board = Assert.Single(p.Boards);
        Assert.Equal(600, board.Size(Axis.X), 3);
        // The board's Z size is the board height, so 720 here can only come from that prompt's
        // default.
        Assert.Equal(720, board.Size(Axis.Z), 3);   // Enter keeps the default height
        var lines = Lines(id);
        Assert.NotEmpty(lines);
        Assert.All(lines, l => Assert.Equal(board.Id, l.Ref.BoardId));
        // Exact equality works because 100 comes straight from the picked point, and it shows the
        // drawing is placed there.
        Assert.Contains(lines, l => l.Line.StartPoint.X == 100 || l.Line.EndPoint.X == 100);
    }

    [Fact]
    public void Cabinet_is_built_from_the_default_template_with_default_views()
    {
        var id = Cabinet(0, 0);
        var p = Stored(id)!;
        Assert.Equal((600.0, 560.0, 720.0), (p.Cabinet!.Width, p.Cabinet.Depth, p.Cabinet.Height));
        Assert.True(p.Boards.Count > 4);
        // Exactly four views are expected, and each view key must appear on at least one drawn
        // line, so no stored view goes undrawn.
        Assert.Equal(4, p.Views.Count);
        var drawnViews = Lines(id).Select(l => l.Ref.ViewId).Distinct().ToList();
        Assert.All(p.Views, v => Assert.Contains(v.Key, drawnViews));
    }

    [Fact]
    public void Section_adds_a_cut_view_placed_by_the_jig()
    {
        var id = Cabinet();
        var front = Front(Stored(id)!);
        // Answers are a line in the front view, the StringTable keyword, a point 300 right of and
        // 360 above the front view's origin, and then 3000,0 for the jig's placement.
        Run("SJ2_SECTION", () => new Commands().Section(),
            Pick(id, r => r.ViewId == front.Key), StringTable.GetCachedString516(), $"{front.OriginX + 300},{front.OriginY + 360}", "3000,0");
        var p = Stored(id)!;
        // Single fails if the section added no cut view or more than one, and the cut view must
        // also have drawn lines.
        var cut = Assert.Single(p.Views, v => v.CutAt.HasValue);
        Assert.Contains(Lines(id), l => l.Ref.ViewId == cut.Key);
    }

    [Fact] // The "all" keyword adds the views a product is missing
    public void AddView_all_restores_a_missing_view()
    {
        var id = Cabinet();
        var full = Stored(id)!;
        var side = full.Views.First(v => v.Kind == ViewKind.Side);
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            // Cloning leaves full untouched for the final comparison; only the side view's key is
            // dropped before the write.
            var p = full.Clone();
            p.Views.RemoveAll(v => v.Key == side.Key);
            ProductStore.WriteProduct(Db, tr, p);
            tr.Commit();
        }
        Run("SJ2_ADDVIEW", () => new Commands().AddView(), Pick(id), StringTable.GetCachedString582());
        var after = Stored(id)!;
        Assert.Contains(after.Views, v => v.Key == side.Key);
        // The test allows exactly one revision step across its own write and AddView together.
        Assert.Equal(full.Revision + 1, after.Revision);
    }

    [Fact]
    public void CopyProduct_makes_an_independent_copy_at_the_offset()
    {
        var id = Board();
        // Base point 0,0 and the relative point @2000,500 give an offset of 2000 in x and 500 in
        // y, which the copy's first view origin must carry.
        var copy = Added("SJ2_COPYPRODUCT", () => new MoreCommands().CopyProduct(), Pick(id), "0,0", "@2000,500");
        var (a, b) = (Stored(id)!, Stored(copy)!);
        Assert.Equal(a.Views[0].OriginX + 2000, b.Views[0].OriginX, 3);
        Assert.Equal(a.Views[0].OriginY + 500, b.Views[0].OriginY, 3);
        // Lines filters by product id, so equal counts mean the copy's lines carry their own
        // product reference.
        Assert.Equal(Lines(id).Count, Lines(copy).Count);
    }

    [Fact] // Read-only reports
    public void Info_and_bendtest_report_without_writing()
    {
        var id = Cabinet();
        var before = Stored(id)!;
        var info = Run("SJ2_INFO", () => new Commands().Info(), Pick(id));
        // string + int appends the board count directly after the StringTable label; for example,
        // 7 boards must appear as the label followed by 7.
        Assert.Contains(StringTable.GetCachedString591() + before.Boards.Count, info);
        var bend = Run("SJ2_BENDTEST", () => new MoreCommands().Bend(), Pick(id));
        Assert.Contains(StringTable.GetCachedString1190(), bend);   // the default cabinet builds at every limit size
        // An unchanged revision is what shows that both reports wrote nothing.
        Assert.Equal(before.Revision, Stored(id)!.Revision);
    }

    [Fact]
    public void Rebuild_redraws_a_board_line_erased_from_the_drawing()
    {
        var id = Cabinet();
        int count = Lines(id).Count;
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var line = Lines(id)[0].Line;
            // Erasing one tagged line lowers Lines by one; Rebuild, with Enter at its prompt, must
            // bring the count back from the stored product.
            tr.GetObject(line.ObjectId, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        Assert.Equal(count - 1, Lines(id).Count);
        Run("SJ2_REBUILD", () => new Commands().Rebuild(), "");
        Assert.Equal(count, Lines(id).Count);
    }

    [Fact] // Auto dimensions on, hole display, hole dims, dimensions off
    public void Dimension_and_hole_toggles_change_the_stored_product()
    {
        var id = Cabinet();
        Run("SJ2_DIM", () => new Commands().AutoDim(), Pick(id));
        // Each toggle is checked in the stored product, and for dimensions also by at least one
        // RotatedDimension in model space.
        Assert.True(Stored(id)!.Dims!.Enabled);
        Assert.Contains(ModelSpace(), e => e is RotatedDimension);

        Run("SJ2_SHOWHOLES", () => new MoreCommands().ShowHoles(), Pick(id));
        Assert.All(Stored(id)!.Views, v => Assert.True(v.ShowHoles));

        Run("SJ2_DIM_HOLES", () => new MoreCommands().DimHoles(), Pick(id));
        var p = Stored(id)!;
        // Dims.Views is keyed by view key, and the doored front view must list HoleSizes after
        // DimHoles.
        Assert.Contains(DimCategory.HoleSizes, p.Dims!.Views[Front(p).Key]);

        Run("SJ2_DIM_CLEAR", () => new MoreCommands().DimClear(), Pick(id));
        Assert.False(Stored(id)!.Dims!.Enabled);
    }

    [Fact] // The style keyword replaces the cabinet spec
    public void Back_panel_style_is_replaced()
    {
        var id = Cabinet();
        // The StringTable keyword picks the back style, which must then be stored in the cabinet
        // spec.
        Run("SJ2_QD_BACK", () => new MoreCommands().Back(), Pick(id), StringTable.GetCachedString482());
        Assert.Equal(BackStyle.Inset, Stored(id)!.Cabinet!.BackStyle);
    }

    [Fact] // A click 100 mm left of a single cabinet adds a left filler
    public void Trim_beside_a_single_cabinet_adds_a_filler()
    {
        var id = Cabinet(1000, 0);
        var before = Stored(id)!;
        var front = Front(before);
        // The click at OriginX - 100, y 100 lies outside the front view; a filler with a style
        // other than None and a higher board count show it was built as boards.
        Run("SJ2_QD_TRIM", () => new MoreCommands().Trim(), Pick(id, r => r.ViewId == front.Key), $"{front.OriginX - 100},100");
        var after = Stored(id)!;
        Assert.NotNull(after.Cabinet!.LeftFiller);
        Assert.NotEqual(FillerStyle.None, after.Cabinet.LeftFiller!.Style);
        Assert.True(after.Boards.Count > before.Boards.Count);
    }

    [Fact] // A click in a door-less elevation toggles its cavity marks; a click in an empty 2D gap draws a marker
    public void Cavity_tool_toggles_a_view_and_marks_a_drawn_gap()
    {
        var id = Cabinet();
        var inner = Stored(id)!.Views.First(v => v.Kind == ViewKind.Front && !v.ShowDoors);
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
            // Corners of a 400 x 600 rectangle from (0,-5000) to (400,-4400); (i + 1) % 4 closes
            // the last side back to the first corner.
            var c = new[] { (0.0, -5000.0), (400.0, -5000.0), (400.0, -4400.0), (0.0, -4400.0) };
            for (int i = 0; i < 4; i++)
            {
                var l = new Line(new(c[i].Item1, c[i].Item2, 0), new(c[(i + 1) % 4].Item1, c[(i + 1) % 4].Item2, 0));
                ms.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);
            }
            tr.Commit();
        }
        // First click is 300, 360 into the door-less front view, second is inside the rectangle,
        // and Enter ends the tool.
        Run("SJ2_QD_CAVITY", () => new MoreCommands().Cavity(), $"{inner.OriginX + 300},{inner.OriginY + 360}", "200,-4700", "");
        Assert.True(Stored(id)!.Views.First(v => v.Key == inner.Key).ShowCavity);
        // Exactly one polyline may start below y -4000, the marker in the drawn gap; its first
        // vertex is enough to place it.
        Assert.Single(ModelSpace().OfType<Polyline>(), l => l.GetPoint2dAt(0).Y < -4000);
    }

    [Fact]
    public void Check_lists_every_product_and_writes_nothing()
    {
        var a = Cabinet();
        var b = Board(3000, 0);
        var text = Run("SJ2_CHECK", () => new MoreCommands().Check(), "");
        // The report must carry the StringTable label followed by the count 2.
        Assert.Contains(StringTable.GetCachedString1178() + 2, text);
        // Both products start at revision 0, so a sum of 0 means neither was written.
        Assert.Equal(0, Stored(a)!.Revision + Stored(b)!.Revision);
    }

    [Fact] // An anchor point, then the clear keyword
    public void Solid3d_anchor_is_set_then_cleared()
    {
        var id = Board();
        // The anchor 0,3000 must be stored as the Solid3D point and draw a Solid3d; the
        // StringTable keyword at the same prompt clears it to null.
        Run("SJ2_3D", () => new MoreCommands().Solid(), Pick(id), "0,3000");
        Assert.Equal(3000, Stored(id)!.Solid3D!.Value.Y, 3);
        Assert.Contains(ModelSpace(), e => e is Solid3d);
        Run("SJ2_3D", () => new MoreCommands().Solid(), Pick(id), StringTable.GetCachedString1789());
        Assert.Null(Stored(id)!.Solid3D);
    }

    [Fact]
    public void Explode_keeps_plain_lines_and_deletes_the_product()
    {
        var id = Board();
        // Handles are taken before the explode, so the same lines can be matched afterwards
        // whatever happens to their product reference.
        var handles = Lines(id).Select(l => l.Line.Handle).ToList();
        Run("SJ2_EXPLODE", () => new MoreCommands().ExplodeTo2D(), Pick(id));
        Assert.Null(Stored(id));
        Assert.Empty(ProductIds());
        Assert.Equal(handles.Count, ModelSpace().OfType<Line>().Count(l => handles.Contains(l.Handle)));
    }
}
