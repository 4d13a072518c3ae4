/*
 * Keeps a product's fitting drawings for lights and clothes rods in model space matched to its
 * data. SyncProductFittings works out a rectangle for each fitting in each outer view. It reuses
 * the entity recorded under that slot in the product's slot map, moving or resizing it when
 * needed, and otherwise draws a new one through CreateFittingEntity. Slots not produced this pass
 * are erased, and the map is written back. CreateFittingEntity inserts a dynamic block obtained by
 * ImportBlock and sets its length parameter, falling back to a polyline. Each distinct warning
 * text is shown at most once while the type is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Strings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;

namespace App.Cabinet.Ui;

/// <summary>晾衣杆 / 灯带配件。</summary>
static class FittingBlocks
{
    public const string LightStripBlockName = "SJ2_灯带", ClothesRodBlockName = "SJ2_衣杆";

    /// <summary>
    /// Parameter names that ModelLengthProperty accepts as the length parameter, compared
    /// case-insensitively.
    /// </summary>
    static readonly string[] KnownLengthNames =
    {
        StringTable.LengthName1(), StringTable.LengthName2(), StringTable.LengthName3(), StringTable.LengthName4(),
        StringTable.LengthName5(), StringTable.LengthName6(), StringTable.LengthName7(),
    };

    /// <summary>
    /// Static set of messages already shown, so each distinct text appears once.
    /// </summary>
    static readonly HashSet<string> Warned = new HashSet<string>();

    /// <summary>设计块源文件（CAD 设计库 Blocks 目录）。</summary>
    public static string BlockDir => Path.Combine(
        Path.GetDirectoryName(typeof(FittingBlocks).Assembly.Location) ?? "",
        "CAD设计库文件", "图库设计库", "Blocks");

    /// <summary>
    /// Only Light maps to the light block; every other kind maps to the rod block.
    /// </summary>
    public static string FittingBlockName(FittingKind kind) =>
        kind == FittingKind.Light ? StringTable.LightBlock() : StringTable.RodBlock();

    /// <summary>
    /// True when the fitting's horizontal midpoint and a test height both lie strictly inside a Top
    /// or False board's X and Z ranges. Lights test one unit below the cell top, while other kinds
    /// test the cell's vertical midpoint. For a cell with Z from 0 to 400, a rod tests 200 and a
    /// light tests 399.
    /// </summary>
    static bool Clipped(Product p, Fitting f) =>
        p.Boards.Any(b => (b.Role == BoardRole.Top || b.Role == BoardRole.False)
            && (f.CellMin.X + f.CellMax.X) / 2 > b.Min.X && (f.CellMin.X + f.CellMax.X) / 2 < b.Max.X
            && (f.Kind == FittingKind.Light ? f.CellMax.Z - 1 : (f.CellMin.Z + f.CellMax.Z) / 2) > b.Min.Z
            && (f.Kind == FittingKind.Light ? f.CellMax.Z - 1 : (f.CellMin.Z + f.CellMax.Z) / 2) < b.Max.Z);

    /// <summary>
    /// Returns how many entities were created, adjusted or erased. The caller's transaction must be
    /// open on db.
    /// </summary>
    public static int SyncProductFittings(Database db, Transaction tr, Product p)
    {
        // The slots map is keyed by slot key and holds entity handle strings.
        var slots = ProductStore.ReadSuffixedMap(db, tr, p.Id, SjKeys.XProductFittingSlots);
        // When nothing is drawn and nothing is recorded, the method returns early and the map is
        // not rewritten.
        if (p.Fittings.Count == 0 && slots.Count == 0) return 0;
        // Model space is opened read-only here; CreateFittingEntity upgrades it only when it
        // inserts.
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

        var keep = new HashSet<string>();
        var touched = 0;
        foreach (var f in p.Fittings)
            foreach (var placement in p.Views.Where(v => v.Kind == ViewKind.Outer))
            {
                // These views add no key to keep, so an entity drawn in them earlier is erased as
                // an orphan below.
                if (placement.CutAt != null || placement.ShowDoors) continue;   // 配件是安装物，不随结构/门切换
                // Signs map cell X to sheet X and cell Z to sheet Y, flipping where negative. The
                // Min and Max calls then reorder the corners. For example, origin X 1000, sn −1
                // and cell X from 0 to 600 give 1000 and 400, so the span is 400 to 1000.
                var (sn, sk) = ViewAxes.SignOf(placement.Kind);
                double x1 = placement.OriginX + sn * f.CellMin.X, x2 = placement.OriginX + sn * f.CellMax.X;
                double y1 = placement.OriginY + sk * f.CellMin.Z, y2 = placement.OriginY + sk * f.CellMax.Z;
                var (left, bottom, width, rotation, mirror) = f.Place(
                    Math.Min(x1, x2),
                    Math.Min(y1, y2),
                    Math.Max(x1, x2),
                    Math.Max(y1, y2));
                // A width of 1 or less is skipped and not kept, so any existing entity for that
                // slot is erased as an orphan.
                if (width <= 1) continue;
                // The key joins the view key and the fitting id, so one fitting shown in two views
                // gets two slots.
                var slotKey = placement.Key + "·" + f.Id;          // key 含 ViewKey
                keep.Add(slotKey);
                var origin = new Point3d(left, bottom, 0);
                var lay = f.Kind == FittingKind.Light ? "SJ2 lights" : "SJ2 rods";

                Entity? old = null;
                // A stale handle fails TryGetEntityId, which leaves old null and leads to a new
                // entity.
                if (slots.TryGetValue(slotKey, out var hStr) && ProductDrawer.TryGetEntityId(db, hStr, out var oldId))
                    old = tr.GetObject(oldId, OpenMode.ForRead) as Entity;
                if (old is BlockReference b)
                {
                    // When position, rotation, Y-scale sign and length all match within tolerance,
                    // the entity is left alone and not counted. A NaN length never matches.
                    if (b.Position.IsEqualTo(origin) && Math.Abs(b.Rotation - rotation) < 1e-9
                        && Math.Abs(b.ScaleFactors.Y - (mirror ? -1 : 1)) < 1e-9
                        && Math.Abs(ModelLength(b) - width) < 0.01) continue; // 已对齐且长度正确
                    b.UpgradeOpen();
                    b.Position = origin;
                    b.Rotation = rotation;
                    b.ScaleFactors = mirror ? new Scale3d(1, -1, 1) : new Scale3d(1, 1, 1);
                    // If the length cannot be applied, the reference is erased and rebuilt below,
                    // possibly as a polyline.
                    if (SetModelLength(b, width)) { touched++; continue; }
                    b.Erase();
                    old = null;
                }
                // An old entity that is not a block reference, such as the polyline fallback, is
                // erased and redrawn on every sync.
                if (old != null) { old.UpgradeOpen(); old.Erase(); }
                var fresh = CreateFittingEntity(db, tr, space, f.Kind, origin, width, rotation, mirror, lay);
                // The XData links the entity back to its product, view kind, fitting id and view
                // key.
                BoardEntityReader.WriteXData(fresh, new ProductReference(p.Id, placement.Kind, f.Id, Face.Bottom, placement.Key, 0));
                slots[slotKey] = fresh.Handle.ToString();
                touched++;
            }
        // ToList takes a snapshot because slots is modified inside the loop. An orphan whose
        // handle no longer resolves is only dropped from the map.
        foreach (var orphan in slots.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            if (ProductDrawer.TryGetEntityId(db, slots[orphan], out var oid))
                tr.GetObject(oid, OpenMode.ForWrite).Erase();
            slots.Remove(orphan); touched++;
        }
        ProductStore.WriteSuffixedMap(db, tr, p.Id, SjKeys.XProductFittingSlots, slots);
        return touched;
    }

    /// <summary>插入配件块；块不可用或长度设不上时退回画多段线。</summary>
    public static Entity CreateFittingEntity(Database db, Transaction tr, BlockTableRecord space, FittingKind kind,
        Point3d origin, double length, double rotation, bool mirror, string layer)
    {
        // The layer must exist before it is assigned below.
        ProductDrawer.EnsureLayer(db, tr, layer, LineWeight.ByLineWeightDefault);
        // Model space may arrive opened for read from SyncProductFittings.
        if (!space.IsWriteEnabled) space.UpgradeOpen();
        var blockId = ImportBlock(db, tr, FittingBlockName(kind));
        if (!blockId.IsNull)
        {
            var br = new BlockReference(origin, blockId)
            {
                Rotation = rotation,
                ScaleFactors = mirror ? new Scale3d(1, -1, 1) : new Scale3d(1, 1, 1),
            };
            br.SetDatabaseDefaults(db);
            br.Layer = layer;
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            // If the length cannot be set, the new reference is erased and a one-time warning
            // precedes the polyline fallback.
            if (SetModelLength(br, length)) return br;
            br.Erase();
            WarnOnce(StringTable.FallbackPrefix() + FittingBlockName(kind) + StringTable.FallbackSuffix());
        }

        // The polyline runs from origin along the rotation for length. Lights are shifted 40 down
        // in world Y with width 25, and rods have width 3. At rotation 0, length 600 and origin
        // (100,200), a rod gives (100,200)–(700,200) and a light gives (100,160)–(700,160).
        // Mirroring is not applied.
        var dir = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
        var line = new Polyline();
        var start = origin;
        var end = origin + dir * length;
        if (kind == FittingKind.Light)
        {
            start -= new Vector3d(0, 40, 0);
            end -= new Vector3d(0, 40, 0);
        }
        line.AddVertexAt(0, new Point2d(start.X, start.Y), 0, 0, 0);
        line.AddVertexAt(1, new Point2d(end.X, end.Y), 0, 0, 0);
        line.ConstantWidth = kind == FittingKind.Light ? 25 : 3;
        line.SetDatabaseDefaults(db);
        line.Layer = layer;
        space.AppendEntity(line);
        tr.AddNewlyCreatedDBObject(line, true);
        return line;
    }

    static void WarnOnce(string message)
    {
        // HashSet.Add returns false for a text already shown.
        if (!Warned.Add(message)) return;
        WorkbenchHost.ShowMessage(message);
    }

    /// <summary>取本图中的配件块；没有时从设计库 DWG 导入其中的动态块。</summary>
    static ObjectId ImportBlock(Database db, Transaction tr, string name)
    {
        // The same local name is used both for the lookup and for renaming the imported record, so
        // later calls find the block already in the drawing.
        var localName = StringTable.LocalBlockPrefix() + name.ToUpperInvariant();
        var id = ObjectId.Null;
        var dynamic = false;
        // A separate open-close transaction reads the block table independently of the caller's
        // transaction.
        using (var otr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (BlockTable)otr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(localName))
            {
                var btr = (BlockTableRecord)otr.GetObject(bt[localName], OpenMode.ForRead);
                id = btr.ObjectId;
                dynamic = btr.IsDynamicBlock;
            }
        }
        if (!id.IsNull)
        {
            // An existing block with that name that is not dynamic is not used. The caller then
            // falls back to a polyline.
            if (dynamic) return id;
            WarnOnce(StringTable.NotDynamicPrefix() + localName + StringTable.NotDynamicSuffix());
            return ObjectId.Null;
        }

        var path = Path.Combine(BlockDir, name + StringTable.DwgExtension());
        if (!File.Exists(path))
        {
            WarnOnce(StringTable.MissingFilePrefix() + path + StringTable.MessageEnd());
            return ObjectId.Null;
        }
        try
        {
            using (var source = new Database(false, true))
            {
                source.ReadDwgFile(path, FileShare.Read, true, StringTable.StringAt5());
                // CloseInput(true) loads the whole source database and releases the file.
                source.CloseInput(true);
                var sourceId = ObjectId.Null;
                using (var str = source.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)str.GetObject(source.BlockTableId, OpenMode.ForRead);
                    // A dynamic block with the exact name is preferred; otherwise the first
                    // dynamic block in the table is used.
                    if (bt.Has(name) && ((BlockTableRecord)str.GetObject(bt[name], OpenMode.ForRead)).IsDynamicBlock)
                        sourceId = bt[name];
                    if (sourceId.IsNull)
                        sourceId = bt.Cast<ObjectId>()
                            .FirstOrDefault(i => ((BlockTableRecord)str.GetObject(i, OpenMode.ForRead)).IsDynamicBlock);
                    if (sourceId.IsNull)
                    {
                        WarnOnce(name + StringTable.NoDynamicBlock());
                        return ObjectId.Null;
                    }
                    ((BlockTableRecord)str.GetObject(sourceId, OpenMode.ForWrite)).Name = localName;
                    str.Commit();
                }
                var map = new IdMapping();
                var ids = new ObjectIdCollection();
                ids.Add(sourceId);
                using (ids)
                {
                    // With DuplicateRecordCloning.Ignore an existing record is not overwritten.
                    // Only a pair that was actually cloned returns an id; otherwise the method
                    // ends with Null.
                    source.WblockCloneObjects(ids, db.BlockTableId, map, DuplicateRecordCloning.Ignore, false);
                    foreach (IdPair pair in map)
                        if (pair.Key == sourceId && pair.IsCloned) return pair.Value;
                }
            }
        }
        catch (Exception ex)
        {
            // The warning includes ex.Message, so different errors each warn once.
            System.Diagnostics.Trace.WriteLine(ex);
            WarnOnce(StringTable.ImportFailedPrefix() + name + StringTable.ImportFailedReason() + ex.Message + StringTable.MessageEnd());
        }
        return ObjectId.Null;
    }

    /// <summary>块参照上的长度参数（动态块的可写数值参数）。</summary>
    static DynamicBlockReferenceProperty? ModelLengthProperty(BlockReference br)
    {
        // A reference that is not dynamic has no length parameter.
        if (!br.IsDynamicBlock) return null;
        DynamicBlockReferenceProperty? found = null;
        var numericCount = 0;
        foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
        {
            // Only writable properties holding double, int or short values are considered.
            if (p.ReadOnly || p.Value is not (double or int or short)) continue;
            numericCount++;
            found = p;
            var name = (p.PropertyName ?? "").Trim();
            // A name in KnownLengthNames, a name containing 长, or a name containing "length"
            // returns immediately.
            if (KnownLengthNames.Any(k => string.Equals(k, name, System.StringComparison.OrdinalIgnoreCase))
                || name.IndexOf('长') >= 0
                || name.IndexOf("length", System.StringComparison.OrdinalIgnoreCase) >= 0) return p;
        }
        // With no named match, a lone numeric property is accepted. Two unnamed numeric properties
        // yield null.
        return numericCount == 1 ? found : null;
    }

    static double ModelLength(BlockReference br)
    {
        try {
            var p = ModelLengthProperty(br);
            // NaN stands for no readable length, which makes the comparison in SyncProductFittings
            // fail and forces an update.
            return p == null ? double.NaN : System.Convert.ToDouble(p.Value);
        } catch (System.Exception ex) {
            System.Diagnostics.Trace.WriteLine(ex);
            return double.NaN;
        }
    }

    static bool SetModelLength(BlockReference br, double width)
    {
        try
        {
            var p = ModelLengthProperty(br);
            if (p == null) return false;
            p.Value = width;
            // The value is read back and counts as set only within 0.01 of the requested width.
            return System.Math.Abs(System.Convert.ToDouble(p.Value) - width) < 0.01;
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            return false;
        }
    }
}
