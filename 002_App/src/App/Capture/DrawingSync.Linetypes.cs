using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;

namespace App.Cabinet.Ui;

internal static partial class EntitySync
{
    /// <summary>The name ProductDrawer calls SyncProductMarks by.</summary>
    public static int SyncProductViews(Database db, Transaction tr, Product product) => SyncProductMarks(db, tr, product);

    /// <summary>Linetype file the missing linetypes are loaded from.</summary>
    const string LinetypeFile = "acad.lin";

    /// <summary>
    /// Loads the linetype from the standard linetype file when the drawing does not have it yet.
    /// Returns whether the drawing has it afterwards; a failed load leaves the caller's default.
    /// </summary>
    public static bool EnsureLinetype(Database db, Transaction tr, string name)
    {
        if (IsLoadedLinetype(db, tr, name)) return true;
        try { db.LoadLineTypeFile(name, LinetypeFile); }
        catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
        return IsLoadedLinetype(db, tr, name);
    }

    static bool IsLoadedLinetype(Database db, Transaction tr, string name) =>
        ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(name);
}
