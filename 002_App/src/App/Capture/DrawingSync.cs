/*
 * Keeps AutoCAD line entities in model space in step with a product's computed view marks
 * (door-opening lines, cavity lines, notes, hole circles) and its wall outlines. Each sync reads a
 * per-product map from view-qualified mark key to entity handle. It keeps entities whose geometry
 * still matches, erases and rebuilds changed ones, tags new ones with product XData, and drops
 * keys no longer produced. MatchesMark decides reuse and BuildMark creates the entity and its
 * layer. The map is written back only when something changed, and no new entity is appended on a
 * locked layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Geometry2;

namespace App.Cabinet.Ui;

/// <summary>开门线 / 内空线(1:1) / 孔位 / 墙体 —— AutoCAD 原生线宽。</summary>
internal static partial class EntitySync
{
    public const string OpenLineLayer = "SJ2_开门线";
    public const string CavityLayer = "SJ2_内空线";
    public const string HoleLayer = "SJ2_孔位";
    public const string WallLayer = "SJ-墙体";

    /// <summary>
    /// 按差异键重建线图元:键相同且几何不变则保留原图元(SJ_ID 不变 → 标签不闪);
    /// 不再出现的键随之删除。
    /// </summary>
    public static int SyncProductMarks(Database db, Transaction tr, Product product)
    {
        Dictionary<string, string> map = ProductStore.ReadSuffixedMap(db, tr, product.Id, SjKeys.XProductOpenLineKeys);
        bool hasWork = product.Views.Any(v => v.ShowOpenLines || v.ShowCavity || v.ShowHoles)
                       || (product.Cabinet?.Wall ?? 0) != 0;
        // Nothing to draw and nothing stored from an earlier sync means there is no entity to
        // create or remove.
        if (!hasWork && map.Count == 0) return 0;

        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        HashSet<string> live = new HashSet<string>();
        int n = 0;

        foreach (ViewPlacement view in product.Views)
        foreach (ViewMark m in ViewMarks.For(product, view))
        {
            // Keys combine view and mark, so the same mark in two views maps to two entities;
            // every key produced this pass goes into live for the stale sweep below.
            string lk = view.Key + SjKeys.KeySep + m.Key;
            live.Add(lk);
            Entity existing = null;
            if (map.TryGetValue(lk, out string h) && ProductDrawer.TryGetEntityId(db, h, out ObjectId id))
                existing = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (existing != null && MatchesMark(existing, m)) continue;   // 键+参数不变:原样保留
            if (existing != null)
            {
                // An entity on a locked layer is left in place and its map entry kept, so no
                // replacement is drawn this pass.
                if (!ProductDrawer.IsEntityLayerUnlocked(db, tr, existing)) continue;
                existing.UpgradeOpen(); existing.Erase();
            }
            Entity ne = BuildMark(db, tr, m);
            // When its layer is locked the new entity is dropped before it is appended, so it
            // must be disposed here to avoid leaking an unowned DBObject.
            if (ProductDrawer.IsLayerLocked(db, tr, ne.Layer)) { ne.Dispose(); continue; }
            if (!btr.IsWriteEnabled) btr.UpgradeOpen();
            btr.AppendEntity(ne);
            tr.AddNewlyCreatedDBObject(ne, true);
            // The XData records product, view kind, mark key and view key; face and index are
            // fixed values here.
            BoardEntityReader.WriteXData(ne, new ProductReference(product.Id, view.Kind, m.Key, Face.X0, view.Key, 0));
            map[lk] = ne.Handle.ToString();
            n++;
        }
        // ToList snapshots the stale keys so map can be edited inside the loop; a key is dropped
        // even when its entity is missing or on a locked layer, and each removal counts toward n.
        foreach (string k in map.Keys.Where(k => !live.Contains(k)).ToList())
        {
            if (ProductDrawer.TryGetEntityId(db, map[k], out ObjectId id)
                && tr.GetObject(id, OpenMode.ForRead) is Entity e && ProductDrawer.IsEntityLayerUnlocked(db, tr, e))
            { e.UpgradeOpen(); e.Erase(); }
            map.Remove(k); n++;
        }
        // n counts created entities plus removed keys, so an unchanged product writes nothing.
        if (n > 0) ProductStore.WriteSuffixedMap(db, tr, product.Id, SjKeys.XProductOpenLineKeys, map);
        return n;
    }

    /// <summary>墙体外轮廓差异重建:按组墙体预设与板件包围盒生成,键不变且几何不变则保留。</summary>
    public static int SyncWallBoards(Database db, Transaction tr, ElevationGroup group, Product p,
                                     IReadOnlyList<ViewPlacement> views)
    {
        Dictionary<string, string> map = ProductStore.ReadSuffixedMap(db, tr, p.Id, SjKeys.XProductWallLineKeys);
        // && binds before ||, so a product with no boards returns 0 at once, and one with no wall
        // preset and no stored wall entities has nothing to do.
        if (group.Wall == 0 && map.Count == 0 || p.Boards.Count == 0) return 0;
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        HashSet<string> live = new HashSet<string>();
        int n = 0;
        if (group.Wall != 0)
        {
            // The outline covers both the origin and every board; e.g. boards spanning X 100..2500
            // with WallLength 3000 give 0..3000.
            double minX = Math.Min(0, p.Boards.Min(b => b.Min.X));
            double maxX = Math.Max(group.WallLength, p.Boards.Max(b => b.Max.X));
            double minY = Math.Min(0, p.Boards.Min(b => b.Min.Y));
            // Depth is the larger of the boards' back edge and the group depth, each plus the wall
            // gap, with a negative gap treated as 0.
            double maxY = Math.Max(p.Boards.Max(b => b.Max.Y) + Math.Max(0, group.WallGap),
                                   ElevationEngine.GroupDepthOf(group, new[] { p }) + Math.Max(0, group.WallGap));
            double lowestZ = p.Boards.Min(b => b.Min.Z);
            double minZ = Math.Min(0, lowestZ);
            double maxZ = Math.Max(group.TopLine, p.Boards.Max(b => b.Max.Z));
            // The wall reaches the floor when a member is on a wall-auto or wall-tall layer, or
            // the lowest board is at Z 5 or below.
            bool reachesFloor = group.Members.Any(mm => mm.Layer == ElevationLayer.WallAuto || mm.Layer == ElevationLayer.WallTall)
                                || lowestZ <= 5;
            double wallThickness = 240;

            foreach (ViewPlacement view in views)
            foreach (ViewMark m in WallGeometry.Build(WallLayer, view, minX, maxX, minY, maxY, minZ, maxZ,
                                                      wallThickness, group.Wall, true, reachesFloor))
            {
                string lk = view.Key + SjKeys.KeySep + m.Key;
                live.Add(lk);
                Entity existing = null;
                if (map.TryGetValue(lk, out string h) && ProductDrawer.TryGetEntityId(db, h, out ObjectId id))
                    existing = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (existing != null && MatchesMark(existing, m)) continue;
                // Here a locked existing entity is not skipped: it stays in place and a
                // replacement is still built below.
                if (existing != null && ProductDrawer.IsEntityLayerUnlocked(db, tr, existing))
                {
                    existing.UpgradeOpen(); existing.Erase();
                }
                Entity ne = BuildMark(db, tr, m);
                if (ProductDrawer.IsLayerLocked(db, tr, ne.Layer)) { ne.Dispose(); continue; }
                if (!btr.IsWriteEnabled) btr.UpgradeOpen();
                btr.AppendEntity(ne);
                tr.AddNewlyCreatedDBObject(ne, true);
                BoardEntityReader.WriteXData(ne, new ProductReference(p.Id, view.Kind, m.Key, Face.X0, view.Key, 0));
                map[lk] = ne.Handle.ToString();
                n++;
            }
        }

        foreach (string k in map.Keys.Where(k => !live.Contains(k)).ToList())
        {
            if (ProductDrawer.TryGetEntityId(db, map[k], out ObjectId id)
                && tr.GetObject(id, OpenMode.ForRead) is Entity e && ProductDrawer.IsEntityLayerUnlocked(db, tr, e))
            { e.UpgradeOpen(); e.Erase(); }
            map.Remove(k); n++;
        }
        if (n > 0) ProductStore.WriteSuffixedMap(db, tr, p.Id, SjKeys.XProductWallLineKeys, map);
        return n;
    }

    static bool MatchesMark(Entity e, ViewMark m)
    {
        // Holes compare centre (at Z=0) and radius within 1e-6; other marks compare polyline
        // vertices in order. Layer, colour and linetype are not checked, so a style-only change
        // keeps the old entity.
        if (m.Kind == MarkKind.Hole)
        {
            if (!(e is Circle c)) return false;
            return c.Center.IsEqualTo(new Point3d(m.Center.X, m.Center.Y, 0))
                && Math.Abs(c.Radius - m.Radius) < 0.000001;
        }
        if (!(e is Polyline pl)) return false;
        if (pl.NumberOfVertices != m.Points.Count) return false;
        for (int i = 0; i < m.Points.Count; i++)
        {
            Point2d p = pl.GetPoint2dAt(i);
            if (!p.IsEqualTo(new Point2d(m.Points[i].X, m.Points[i].Y))) return false;
        }
        return true;
    }

    static Entity BuildMark(Database db, Transaction tr, ViewMark m)
    {
        if (m.Kind == MarkKind.Hole)
        {
            ProductDrawer.EnsureLayer(db, tr, HoleLayer, LineWeight.LineWeight018);
            var c = new Circle(new Point3d(m.Center.X, m.Center.Y, 0), Vector3d.ZAxis, Math.Max(0.5, m.Radius));
            c.SetDatabaseDefaults(db);
            c.Layer = HoleLayer;
            // AutoCAD colour index: connect holes 1, bottom 3, cavity 5, all other kinds 6.
            c.ColorIndex = m.HoleKind == HoleKind.Connect ? 1 : m.HoleKind == HoleKind.Bottom ? 3 : m.HoleKind == HoleKind.Cavi ? 5 : 6;
            return c;
        }
        if (m.Kind == MarkKind.Note)
        {
            // Notes go on a separate layer named from the cavity layer plus a suffix, with a fixed
            // lineweight and colour 8.
            ProductDrawer.EnsureLayer(db, tr, CavityLayer + "备注", LineWeight.LineWeight030);
            var note = new Polyline();
            for (int i = 0; i < m.Points.Count; i++) note.AddVertexAt(i, new Point2d(m.Points[i].X, m.Points[i].Y), 0, 0, 0);
            note.SetDatabaseDefaults(db);
            note.Layer = CavityLayer + "备注";
            note.ColorIndex = 8;
            return note;
        }
        string layer = m.Kind == MarkKind.OpenLine ? OpenLineLayer : CavityLayer;
        ProductDrawer.EnsureLayer(db, tr, layer, LineWeight.ByLineWeightDefault);
        var pl = new Polyline();
        for (int i = 0; i < m.Points.Count; i++) pl.AddVertexAt(i, new Point2d(m.Points[i].X, m.Points[i].Y), 0, 0, 0);
        pl.SetDatabaseDefaults(db);
        pl.Layer = layer;
        pl.ColorIndex = 251;
        string lt = m.Kind == MarkKind.OpenLine ? "SJ2_开门线虚线" : "SJ2_内空线双点划线";
        // The linetype is applied only if already loaded; otherwise the polyline keeps the default
        // from SetDatabaseDefaults.
        if (IsLoadedLinetype(db, tr, lt)) pl.Linetype = lt;
        return pl;
    }
}
