/*
 * Stores a ProductLink as extended entity data on AutoCAD objects under a single registered
 * application name, and reads it back. EnsureRegApp must register that name in the database inside
 * a transaction before WriteXData can attach the seven-value buffer. ReadXData and ReadProductId
 * parse the same positional layout and return null when the data is absent or has the wrong types.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;

namespace App.Capture
{
    /// <summary>
    /// ViewKey + BoardKey 的唯一标识（用 XData 存储）。
    /// Key 字段仅作调试展示，解析用 Xdata。
    /// </summary>
    internal sealed record ProductLink(
        string ProductId,
        ViewKind View,
        string BoardId,
        Face Face,
        string ViewId,
        int Part)
    {
        /// <summary>调试用单行展示：{ViewId}.{BoardId}.{Face}.{Part}</summary>
        public string Key => $"{ViewId}.{BoardId}.{(int)Face}.{Part}";
    }

    internal static class BoardConverter
    {
        /// <summary>
        /// The registered application name, written as the leading 1001 group of each buffer and
        /// used by GetXDataForApplication to select it.
        /// </summary>
        public const string AppId = "ELVAVIO";

        public static void EnsureRegApp(Database db, Transaction t)
        {
            var rat = (RegAppTable)t.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Returning early keeps repeated calls from adding a duplicate record.
            if (rat.Has(AppId)) return;
            // The table was opened ForRead, so it must be upgraded before Add.
            rat.UpgradeOpen();
            var record = new RegAppTableRecord { Name = AppId };
            rat.Add(record);
            // Registering the new record with the transaction lets it commit or roll back along
            // with the record.
            t.AddNewlyCreatedDBObject(record, true);
        }

        public static void WriteXData(Entity entity, ProductLink k)
        {
            // The value order fixes the indices ReadXData reads. Codes 1000 hold strings and 1070
            // hold 16-bit integers, so View, Face and Part are narrowed to short and Part must fit
            // that range.
            using var result = new ResultBuffer(
                new TypedValue(1001, AppId),
                new TypedValue(1000, k.ProductId),
                new TypedValue(1070, (short)k.View),
                new TypedValue(1000, k.BoardId),
                new TypedValue(1070, (short)k.Face),
                new TypedValue(1000, k.ViewId),
                new TypedValue(1070, (short)k.Part));
            // The entity must be open for write.
            entity.XData = result;
        }

        public static ProductLink? ReadXData(DBObject obj)
        {
            using var rb = obj.GetXDataForApplication(AppId);
            if (rb is null) return null;
            var values = rb.AsArray();
            // [0]=AppId [1]=ProductId [2]=View [3]=BoardId [4]=Face [5]=ViewId [6]=Part
            if (values.Length < 5) return null;
            if (values[1].Value is not string productId) return null;
            if (values[3].Value is not string boardRef) return null;
            // Pattern checks instead of casts make a buffer with unexpected group types return
            // null rather than throw.
            if (values[2].Value is not short v || values[4].Value is not short f) return null;
            var view = (ViewKind)v;
            string boardName = values.Length >= 7 ? values[5].Value as string ?? view.ToString() : view.ToString();
            var part = values.Length >= 7 && values[6].Value is short p ? p : (short)0;
            return new ProductLink(productId, view, boardRef, (Face)f, boardName, part);
        }

        public static string? ReadProductId(DBObject obj)
        {
            using var rb = obj.GetXDataForApplication(AppId);
            if (rb is null) return null;
            var values = rb.AsArray();
            if (values.Length < 2) return null;
            // An empty ProductId counts as missing.
            return values[1].Value is string productId && productId.Length > 0 ? productId : null;
        }
    }
}
