using Autodesk.AutoCAD.DatabaseServices;

namespace App.Cabinet.Ui;

/// <summary>
/// The two entity and layer checks that BoardSolidBuilder uses and ProductDrawer does not hold.
/// </summary>
internal static class BoardWriter
{
    /// <summary>True when the entity sits directly in model space or a paper-space layout.</summary>
    public static bool IsTopLevel(Database db, Transaction tr, Entity ent) =>
        tr.GetObject(ent.OwnerId, OpenMode.ForRead) is BlockTableRecord owner && owner.IsLayout;

    /// <summary>A missing layer counts as on.</summary>
    public static bool IsLayerOff(Database db, Transaction tr, string layerName)
    {
        var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layerTable.Has(layerName)) return false;
        return ((LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForRead)).IsOff;
    }
}
