using System.Reflection;
using App.Cabinet.Ui;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Cad;
using Zennevio.Core;

namespace App.Tests;

/// <summary>Edit tracking and auto-add. PluginEntry.Initialize stops at LicenseHost.Init
/// (WPF) here, so its hooks are not attached: the tests drive what the hooks drive, the overrule and
/// EditCache, and then the settlement the CommandEnded hook runs.</summary>
public sealed class EditTrackingTests : CadTest
{
    public EditTrackingTests(LicenceFixture licence) : base(licence) { }

    private static MethodInfo Private(string name) =>
        typeof(PluginEntry).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>The settlement the CommandEnded hook runs.</summary>
    private void Settle(string command) => Private("OnDocCommandDone").Invoke(null, new object[] { Doc, command });

    /// <summary>Drags the midpoint grip the line overrule gives a board line.</summary>
    private void Grip(ObjectId id, Vector3d offset, Action<Line>? drag = null)
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var line = (Line)tr.GetObject(id, OpenMode.ForWrite);
        var overrule = new LineGripOverrule();
        var grips = new GripDataCollection();
        overrule.GetGripPoints(line, grips, 1, 5, Vector3d.ZAxis, default);
        Assert.Single(grips);
        overrule.MoveGripPointsAt(line, grips, offset, default);
        drag?.Invoke(line);
        tr.Commit();
    }

    /// <summary>The outer (right) face line of the right side in the front view.</summary>
    private (Line Line, ProductReference Ref) RightSideLine(string id)
    {
        var p = Stored(id)!;
        var side = p.Boards.First(b => b.Role == BoardRole.SideRight);
        return Lines(id).First(l => l.Ref.ViewId == Front(p).Key && l.Ref.BoardId == side.Id && l.Ref.Face == Face.XMax);
    }

    [Fact] // Grip edit; then follow on the same board
    public void Grip_edit_is_settled_into_the_product_and_redrawn()
    {
        var id = Cabinet();
        var before = Stored(id)!;
        var (line, tag) = RightSideLine(id);
        // A grip edit outside a named command: pending intents under an empty name settle as a stretch.
        EditCache.SetCommand(Db, "");
        Grip(line.ObjectId, new Vector3d(40, 25, 0));
        var intent = Assert.Single(EditCache.GetIntents(Db, id));
        Assert.Equal((tag.BoardId, Face.XMax, 40.0), (intent.BoardId, intent.Face, intent.Delta));

        Settle("");
        var after = Stored(id)!;
        Assert.Equal((before.Revision + 1, 640.0), (after.Revision, after.Cabinet!.Width));
        Assert.Equal(Front(after).OriginX + 640, RightSideLine(id).Line.StartPoint.X, 6);
        Assert.Empty(EditCache.GetTouched(Db));

        // Restoring the board to follow clears its own overrides; the cabinet width stays.
        Run("SJ2_FOLLOW", () => new Commands().RestoreFollow(), Pick(id, r => r.BoardId == tag.BoardId), "");
        Assert.Equal((after.Revision + 1, 640.0), (Stored(id)!.Revision, Stored(id)!.Cabinet!.Width));
    }

    [Fact] // An edit under a command the settlement cannot place is undone from the stored data
    public void Edit_under_an_unknown_command_is_redrawn_from_stored_data()
    {
        var id = Cabinet();
        var revision = Stored(id)!.Revision;
        var (line, _) = RightSideLine(id);
        var start = line.StartPoint;
        EditCache.SetCommand(Db, "XGRIP");
        var move = new Vector3d(40, 0, 0);
        Grip(line.ObjectId, move, l => { l.StartPoint += move; l.EndPoint += move; });
        Assert.Contains(id, EditCache.GetTouched(Db));

        Settle("XGRIP");
        Assert.Equal(revision, Stored(id)!.Revision);
        Assert.Equal(start, RightSideLine(id).Line.StartPoint);
    }

    [Fact] // With auto-add on, a line drawn over a removed shelf brings the shelf back when LINE ends
    public void AutoAdd_restores_a_removed_shelf_drawn_over_its_place()
    {
        var id = Cabinet();
        var p = Stored(id)!;
        var shelf = p.Boards.First(b => b.Role == BoardRole.Shelf);
        var open = p.Views.First(v => v.Kind == ViewKind.Front && !v.ShowDoors);
        var edge = Lines(id).First(l => l.Ref.ViewId == open.Key && l.Ref.BoardId == shelf.Id && l.Ref.Face == Face.ZMax).Line;
        var (a, b) = (edge.StartPoint, edge.EndPoint);
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var removed = CabinetEditor.RemoveBoards(p, [shelf.Id]).Result;
            ProductStore.WriteProduct(Db, tr, removed);
            ProductDrawer.DrawProduct(Db, tr, removed);
            tr.Commit();
        }
        Assert.DoesNotContain(Stored(id)!.Boards, x => x.Id == shelf.Id);
        AutoAddState.AutoAdd = false;
        Run("SJ2_AUTOADD", () => new WorkbenchCommands().ToggleAutoAdd());

        // What the LINE hooks record: the command, then the drawn line. SetCommand would upper-case
        // the name, and the placeholder EditCache compares with is lower-case, so it is stored as is.
        EditCache.GetState(Db).Command2 = StringTable.csz();
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
            var drawn = new Line(a, b);
            EditCache.RecordAppendedObject(Db, ms.AppendEntity(drawn));
            tr.AddNewlyCreatedDBObject(drawn, true);
            tr.Commit();
        }
        Settle(StringTable.csz());
        Assert.Contains(Stored(id)!.Boards, x => x.Id == shelf.Id);
        Assert.DoesNotContain(ModelSpace().OfType<Line>(), l => BoardEntityReader.ReadXData(l) == null);
    }
}
