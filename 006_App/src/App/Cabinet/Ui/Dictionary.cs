/*
 * Stores a product reference on drawing entities as XData under one registered application name,
 * and reads it back. A caller first runs EnsureRegApp inside an open transaction, then WriteXData
 * packs the record's six fields into a fixed-order buffer after the application-name entry.
 * ReadXData decodes that same order and tolerates shorter buffers that lack the view ID and part.
 * The remaining static members are alternate names that forward to these three methods.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;

namespace App.Cabinet.Ui
{
    /// <summary>Payload stored in an entity's XData under our RegApp name.</summary>
    internal sealed record ProductReference(string ProductId, ViewKind View, string BoardId, Face Face, string ViewId, int Part)
    {
        /// <summary>
        /// Composite identity string: for example, ViewId "Front", BoardId "B1", a Face whose
        /// numeric value is 2 and Part 0 give "Front|B1|2|0".
        /// </summary>
        public string Key => $"{ViewId}|{BoardId}|{(int)Face}|{Part}";
    }

    internal static class BoardEntityReader
    {
        public const string AppId = "ELVAVIO";

        /// <summary>
        /// AutoCAD refuses XData whose application name is not in the RegApp table, so call this in
        /// the same transaction before WriteXData.
        /// </summary>
        public static void EnsureRegApp(Database db, Transaction tr)
        {
            var regTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Returns early on a repeat call, so the table is opened for write only when a record
            // must be added.
            if (regTable.Has(AppId)) return;
            regTable.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = AppId };
            regTable.Add(rec);
            // The new record must be handed to the transaction, or it is not committed with it.
            tr.AddNewlyCreatedDBObject(rec, add: true);
        }

        public static void WriteXData(Entity e, ProductReference owner)
        {
            // Group code 1001 carries the application name, 1000 carries strings and 1070 carries
            // 16-bit integers. The view, face and part are cast to short, so their values must fit
            // that range.
            using var rb = new ResultBuffer(
                new TypedValue(1001, AppId),
                new TypedValue(1000, owner.ProductId),
                new TypedValue(1070, (short)owner.View),
                new TypedValue(1000, owner.BoardId),
                new TypedValue(1070, (short)owner.Face),
                new TypedValue(1000, owner.ViewId),
                new TypedValue(1070, (short)owner.Part));
            // The entity must be open for write when this is assigned.
            e.XData = rb;
        }

        public static ProductReference? ReadXData(DBObject obj)
        {
            using var rb = obj.GetXDataForApplication(AppId);
            if (rb is null) return null;
            var vals = rb.AsArray();
            // Index 0 is the application name, so the product ID, view, board ID and face occupy
            // indices 1 to 4.
            if (vals.Length < 5) return null;
            if (vals[1].Value is not string productId) return null;
            if (vals[3].Value is not string boardId) return null;
            if (vals[2].Value is not short vs || vals[4].Value is not short fs) return null;
            var view = (ViewKind)vs;
            string viewId;
            // The view ID and part are read only when all seven values are present. Otherwise the
            // view's enum name stands in for the view ID, and the part becomes 0.
            if (vals.Length >= 7)
            {
                viewId = vals[5].Value is string id ? id : view.ToString();
            }
            else
            {
                viewId = view.ToString();
            }
            int part = vals.Length >= 7 && vals[6].Value is short p ? p : 0;
            return new ProductReference(productId, view, boardId, (Face)fs, viewId, part);
        }

        public static string? ReadProductId(DBObject obj)
        {
            using var rb = obj.GetXDataForApplication(AppId);
            if (rb is null) return null;
            var vals = rb.AsArray();
            // Needs only the first two entries, and treats an empty product ID the same as a
            // missing one.
            return vals.Length >= 2 && vals[1].Value is string h && h.Length > 0 ? h : null;
        }

        // Names the callers use for the members above.
        public static ProductReference? ReadReference(DBObject obj) => ReadXData(obj);
        public static ProductReference? Read(DBObject obj) => ReadXData(obj);
        public static ProductReference? ResolveProductRef(DBObject obj) => ReadXData(obj);
        public static ProductReference? TryGetProduct(DBObject obj) => ReadXData(obj);
        /// <summary>
        /// These overloads are told apart only by their parameter types.
        /// </summary>
        public static ProductReference? px(DBObject obj) => ReadXData(obj);
        public static void px(Database db, Transaction tr) => EnsureRegApp(db, tr);
        public static void px(Entity e, ProductReference owner) => WriteXData(e, owner);
    }

    internal static class DimStyleSync
    {
        public static ProductReference? ResolveProductRef(DBObject obj) => BoardEntityReader.ReadXData(obj);
        public static void ResolveProductRef(Database db, Transaction tr) => BoardEntityReader.EnsureRegApp(db, tr);
    }
}
