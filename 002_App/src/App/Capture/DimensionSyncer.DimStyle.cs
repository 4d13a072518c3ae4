/*
 * Chooses the dimension style for captured dimensions. It reads the style name from admin settings
 * and uses StringAt5() when the setting is null or fails to load. A non-empty name that exists in
 * the table and differs from the current style returns that style's id and a copy of its record.
 * In every other case it returns the database's current style and its data.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;
using Zennevio.Workbench.Admin;
using static App.Strings.StringTable;

namespace App.Capture;

internal static partial class DimensionSyncer
{
    private static (ObjectId theDimStyleId, DimStyleTableRecord theDimStyle) GetMetricDimStyle(Database db, Transaction tr)
    {
        var dimStyleName = StringAt5();
        try { dimStyleName = AdminSettings.Load().General.DimStyle?.Trim() ?? StringAt5(); }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }

        if (0 < dimStyleName.Length)
        {
            var dimStyleTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            if (dimStyleTable.Has(dimStyleName) && dimStyleTable[dimStyleName] != db.Dimstyle)
            {
                var dimStyleRecord = (DimStyleTableRecord)tr.GetObject(dimStyleTable[dimStyleName], OpenMode.ForRead);
                var outRecord = new DimStyleTableRecord();
                // The copy is a new record that is not in the database, so callers can change it
                // without touching the stored style.
                outRecord.CopyFrom(dimStyleRecord);
                return (dimStyleTable[dimStyleName], outRecord);
            }
        }
        return (db.Dimstyle, db.GetDimstyleData());
    }
}
