/*
 * Rebuilds a product's board solids in model space and keeps a stored map for the product, written
 * through ProductStore, that links each board id to its solid's handle string, plus one version
 * entry. The version string is built from the revision, the solid origin, the board count and each
 * sized board's role. When it matches the stored one and every recorded handle still resolves, the
 * method returns without doing anything. Otherwise it erases the old top-level solids and, if the
 * origin is set and the solid layer is on, draws one solid per board with its grooves and holes
 * cut out. It returns the number of solids erased plus the number created.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.Strings;
using Zennevio.Core;
using Zennevio.Workbench.Admin;
using System;
using System.Linq;

namespace App.Cabinet.Ui;

internal static partial class BoardSolidBuilder
{
    public static int RebuildBoardSolids(Database db, Transaction tr, Product product, bool skipSource = false)
    {
        var metaMap = ProductStore.ReadSuffixedMap(db, tr, product.Id, StringTable.SolidMetaKey());

        // With no origin and no stored entries, there is nothing to draw and nothing to erase.
        if (!product.Solid3D.HasValue && 0 == metaMap.Count)
            return 0;

        // Each board whose role is not Unspecified adds its X, Y and Z sizes and its numeric role,
        // so resizing a board or changing its role changes the version.
        string key = string.Join(StringTable.KeySeparator(), product.Boards.Where(p => p.Role != BoardRole.Unspecified)
            .Select(p => $"{p.Size(Axis.X)}({p.Size(Axis.Y)},{p.Size(Axis.Z)}):{(int)p.Role}"));
        string version = !product.Solid3D.HasValue ? StringTable.StringAt5()
            : string.Format(StringTable.VersionFormat(), product.Revision, product.Solid3D.Value.X, product.Solid3D.Value.Y, product.Solid3D.Value.Z, product.Boards.Count, key);
        // True on an empty map; any stored handle that no longer resolves, such as a solid erased
        // by hand, forces a rebuild.
        bool synced = metaMap.Where(p => p.Key != StringTable.VersionKey()).All(p => ProductDrawer.TryGetEntityId(db, p.Value, out _));

        // Passing skipSource as true forces a rebuild even when the version matches.
        if ((!skipSource) && product.Solid3D.HasValue && metaMap.TryGetValue(StringTable.VersionKey(), out string prev) && prev == version && synced)
            return 0;

        int ret = 0;

        // 이전 데이터 제거
        foreach (var pair in metaMap.Where(p => p.Key != StringTable.VersionKey()))
        {
            if (!ProductDrawer.TryGetEntityId(db, pair.Value, out var id))
                continue;
            if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                continue;
            // Entities that fail this check stay in the drawing and are not counted, but their
            // handles are still dropped by the Clear below.
            if (!BoardWriter.IsTopLevel(db, tr, ent))
                continue;

            ent.UpgradeOpen();
            ent.Erase();

            ret++;
        }

        // The map is refilled only with solids created in this call, so old handles cannot linger.
        metaMap.Clear();

        // If the layer is off, the old solids are still erased but no new ones are drawn.
        if (product.Solid3D.HasValue && !BoardWriter.IsLayerOff(db, tr, StringTable.SolidLayerName()))
        {
            ProductDrawer.EnsureLayer(db, tr, StringTable.SolidLayerName(), LineWeight.ByLineWeightDefault);

            var materials = ProductDrawer.BuildMaterialLookup();
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Board, groove and hole coordinates are shifted by this origin.
            var origin = new Vector3d(product.Solid3D.Value.X, product.Solid3D.Value.Y, product.Solid3D.Value.Z);
            bool failed = false;
            foreach (var board in product.Boards)
            {
                try
                {
                    // A box from the board's Min and Max corners is the fallback when BoardSolid
                    // returns null.
                    var solid = BoardSolid(board, origin) ?? BoxSolid(board.Min, board.Max, origin);
                    if (solid is null)
                        continue;

                    // mortise
                    foreach (var groove in product.Grooves.Where(p => p.BoardId == board.Id))
                    {
                        // The cutter is disposed after the subtraction and is never added to the
                        // database.
                        using var grooveSolid = BoxSolid(groove.Min, groove.Max, origin);
                        if (grooveSolid is null)
                            continue;

                        solid.BooleanOperation(BooleanOperationType.BoolSubtract, grooveSolid);
                    }

                    // hole
                    foreach (var hole in product.Holes.Where(p => p.BoardId == board.Id))
                    {
                        using var holeSolid = HoleSolid(hole, origin);
                        if (holeSolid is null)
                            continue;

                        solid.BooleanOperation(BooleanOperationType.BoolSubtract, holeSolid);
                    }

                    // Defaults are applied first so the layer and color set below replace them.
                    solid.SetDatabaseDefaults(db);
                    solid.Layer = StringTable.SolidLayerName();

                    // The material color wins; the role-based color index is used only when no
                    // color is found.
                    var color = ProductDrawer.GetBoardColor(product, board.Id, materials);
                    if (color is not null)
                        solid.Color = color;
                    else
                        solid.ColorIndex = board.Role switch
                        {
                            BoardRole.SideLeft or BoardRole.SideRight or BoardRole.Desk => 30,
                            BoardRole.Shelfs => 8,
                            BoardRole.Board or BoardRole.Paint => 41,
                            BoardRole.Door or BoardRole.DoorR or BoardRole.DoorS => 9,
                            BoardRole.Handle => 30,
                            _ => 42,
                        };

                    modelSpace.AppendEntity(solid);
                    tr.AddNewlyCreatedDBObject(solid, true);

                    // The XData ties the solid back to this product and board.
                    BoardEntityReader.WriteXData(solid, new ProductReference(product.Id, Zennevio.Core.ViewKind.Top, board.Id, Zennevio.Core.Face.Out, StringTable.ViewLayerName(), 0));

                    metaMap[board.Id] = solid.Handle.ToString();
                    ret++;
                }
                catch (System.Exception ex) { failed = true; System.Diagnostics.Trace.WriteLine(ex); }
            }

            // If any board failed, the version is left out, so the next call sees a mismatch and
            // rebuilds.
            if (!failed)
                metaMap[StringTable.VersionKey()] = version;
        }

        // The map is written when anything was erased or created, or when it is empty, which
        // clears the stored entries.
        if (ret > 0 || metaMap.Count == 0)
            ProductStore.WriteSuffixedMap(db, tr, product.Id, StringTable.SolidMetaKey(), metaMap);

        return ret;
    }
}
