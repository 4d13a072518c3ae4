/*
 * Draws a product's projected 2D views into model space as lines and keeps those lines in step
 * with the product each time it runs. DrawProduct reads the stored map from reference key to
 * entity handle and may first drop views whose lines were all deleted. It then creates, updates or
 * erases lines so the map matches the current projection, and saves the map if anything changed.
 * Entities on locked layers are never modified or erased. After the lines, it runs fitting, view,
 * solid and dimension syncs and returns the summed change count; the remaining helpers resolve
 * handles, layers, key groups and board colors.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Localization;
using Zennevio.Cad;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace App.Cabinet.Ui
{
    internal static class ProductDrawer
    {
        /// <summary>
        /// Must run inside an open transaction on db. keepViews skips orphan-view pruning and is
        /// also passed to dimension sync along with viewMoves, and rebuildSolids goes to the solid
        /// rebuild. The result is this method's own changes plus the counts returned by the four
        /// sync calls.
        /// </summary>
        public static int DrawProduct(Database db, Transaction tr, Product product,
            bool keepViews = false, bool rebuildSolids = false,
            IReadOnlyDictionary<string, (double dx, double dy)> viewMoves = null)
        {
            var seenKeys = new HashSet<string>();
            BoardEntityReader.px(db, tr);
            // The four layers are created when missing before any line is placed on them.
            EnsureLayer(db, tr, StringTable.dnt(), LineWeight.LineWeight025);
            EnsureLayer(db, tr, StringTable.dnu(), LineWeight.LineWeight050);
            EnsureLayer(db, tr, StringTable.dnv(), LineWeight.LineWeight018);
            EnsureLayer(db, tr, StringTable.dnw(), LineWeight.LineWeight018);
            // edgeMap is changed in place below, as new handles are added and stale keys removed,
            // and it is written back only when changes is positive.
            var edgeMap = ProductStore.ReadPageMap(db, tr, product.Id);
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            int changes = 0;
            // Pruning removes views from product and entries from edgeMap, so the product is saved
            // here and the change is counted, which also triggers the map save at the end.
            if (!keepViews && RemoveOrphanedEdges(db, tr, product, edgeMap))
            {
                ProductStore.WriteProduct(db, tr, product);
                changes++;
            }
            // Built once per draw and passed to GetBoardColor, which would otherwise rebuild it
            // for every segment.
            var materials = BuildMaterialLookup();
            // ACI 256 means ByLayer; it is used for feature segments and whenever a board has no
            // resolvable color.
            var byLayer = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
            foreach (var view in product.Views)
            {
                foreach (var seg in ViewProjection.Project(product, view))
                {
                    var reference = new ProductReference(product.Id, view.Kind, seg.BoardId, seg.Face, view.Key, seg.Part);
                    // Every projected key is recorded, including keys whose line could not be
                    // created, so the stale pass below never removes their entries.
                    seenKeys.Add(reference.Key);
                    var start = new Point3d(seg.A.X, seg.A.Y, 0);
                    var end = new Point3d(seg.B.X, seg.B.Y, 0);
                    // Feature segments on boards whose id starts with the ckw prefix go to the dnv
                    // layer, other feature segments go to dnw, cut segments go to dnu, and the
                    // rest go to dnt.
                    string layer = seg.Feature ? seg.BoardId.StartsWith(StringTable.ckw(), System.StringComparison.Ordinal) ? StringTable.dnv() : StringTable.dnw() : seg.Cut ? StringTable.dnu() : StringTable.dnt();
                    var color = seg.Feature ? byLayer : (GetBoardColor(product, seg.BoardId, materials) ?? byLayer);
                    Line line = null;
                    string handle;
                    ObjectId lineId;
                    // A stored line is reused only when its handle resolves to a live object that
                    // is a Line; otherwise a new line is made and its handle replaces the map
                    // entry.
                    if (edgeMap.TryGetValue(reference.Key, out handle) && TryGetEntityId(db, handle, out lineId))
                        line = tr.GetObject(lineId, OpenMode.ForRead) as Line;
                    if (line == null)
                    {
                        // When the target layer is locked, nothing is drawn for this segment and
                        // changes is not incremented.
                        if (!IsLayerLocked(db, tr, layer))
                        {
                            line = new Line(start, end);
                            line.SetDatabaseDefaults(db);
                            line.Layer = layer;
                            line.Color = color;
                            if (!modelSpace.IsWriteEnabled)
                                modelSpace.UpgradeOpen();
                            modelSpace.AppendEntity(line);
                            tr.AddNewlyCreatedDBObject(line, true);
                            BoardEntityReader.px(line, reference);
                            // A handle exists only once the line is appended to the database, so
                            // the map entry is written after appending.
                            edgeMap[reference.Key] = line.Handle.ToString();
                            changes++;
                        }
                    }
                    else
                    {
                        // Point3d.IsEqualTo compares within AutoCAD's global tolerance, so tiny
                        // coordinate drift is not treated as a change.
                        bool unchanged = line.StartPoint.IsEqualTo(start) && line.EndPoint.IsEqualTo(end)
                            && !(line.Layer != layer) && line.Color.Equals(color);
                        // A line whose current layer is locked is left as it is, even when its
                        // geometry, layer or color differ.
                        if (!unchanged && IsEntityLayerUnlocked(db, tr, line))
                        {
                            line.UpgradeOpen();
                            line.StartPoint = start;
                            line.EndPoint = end;
                            // The layer move is skipped when the target layer is locked, but the
                            // geometry and color are still updated.
                            if (line.Layer != layer && !IsLayerLocked(db, tr, layer))
                                line.Layer = layer;
                            line.Color = color;
                            changes++;
                        }
                    }
                }
            }
            // Stale keys are gathered first because edgeMap cannot be modified while it is being
            // enumerated.
            var staleKeys = new List<string>();
            foreach (string key in edgeMap.Keys)
            {
                if (!seenKeys.Contains(key))
                    staleKeys.Add(key);
            }
            foreach (var staleKey in staleKeys)
            {
                ObjectId staleId;
                if (TryGetEntityId(db, edgeMap[staleKey], out staleId))
                {
                    Entity entity = tr.GetObject(staleId, OpenMode.ForRead) as Entity;
                    if (entity != null && IsEntityLayerUnlocked(db, tr, entity))
                    {
                        entity.UpgradeOpen();
                        entity.Erase();
                    }
                }
                // The entry is dropped and counted even when the entity stays, because its handle
                // is dead or its layer is locked.
                edgeMap.Remove(staleKey);
                changes++;
            }
            // The map is written back only when this method changed lines or pruned views.
            if (changes > 0)
                ProductStore.ari(db, tr, product.Id, edgeMap);
            // These sync steps run on every call, whether or not any line changed, and their
            // counts are added to the total.
            changes += FittingBlocks.SyncProductFittings(db, tr, product);
            changes += EntitySync.SyncProductViews(db, tr, product);
            changes += BoardSolidBuilder.RebuildBoardSolids(db, tr, product, rebuildSolids);
            changes += DimensionBuilder.SyncProductDimensions(db, tr, product, keepViews, viewMoves);
            return changes;
        }

        /// <summary>
        /// Reads the field between the first and second '|': for "A|xyz|f", first is 1, second is 5
        /// and part is "xyz". A key with no '|' is never excluded; otherwise the key is excluded
        /// when that field starts with any of four StringTable prefixes.
        /// </summary>
        internal static bool IsExcludedKey(string key)
        {
            int first = key.IndexOf('|');
            if (first < 0)
                return false;
            int second = key.IndexOf('|', first + 1);
            string part = (second < 0) ? key.Substring(first + 1) : key.Substring(first + 1, second - first - 1);
            return part.StartsWith(StringTable.ckw(), System.StringComparison.Ordinal) || part.StartsWith(StringTable.dnx(), System.StringComparison.Ordinal) || part.StartsWith(StringTable.ckv(), System.StringComparison.Ordinal) || part.StartsWith(StringTable.ctl(), System.StringComparison.Ordinal);
        }

        internal static bool RemoveOrphanedEdges(Database db, Transaction tr, Product product, Dictionary<string, string> edgeMap)
        {
            // Products whose id starts with the GetCachedString141 prefix may lose every view; any
            // other product keeps at least one view.
            bool special = product.Id.StartsWith(StringTable.GetCachedString141(), System.StringComparison.Ordinal);
            if (product.Views.Count <= 1 && !special || edgeMap.Count == 0)
                return false;
            var totals = new Dictionary<string, int>(System.StringComparer.Ordinal);
            var alive = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Counts stored entries and live entries for each view key, which is the text before
            // the first '|' or the whole key; excluded keys are not counted.
            foreach (var entry in edgeMap)
            {
                if (IsExcludedKey(entry.Key))
                    continue;
                int sep = entry.Key.IndexOf('|');
                string viewKey = (sep < 0) ? entry.Key : entry.Key.Substring(0, sep);
                totals[viewKey] = totals.TryGetValue(viewKey, out int total) ? total + 1 : 1;
                ObjectId id;
                if (TryGetEntityId(db, entry.Value, out id))
                    alive[viewKey] = alive.TryGetValue(viewKey, out int count) ? count + 1 : 1;
            }
            bool removed = false;
            // Iterates over a copy because matching views are removed from product.Views inside
            // the loop.
            foreach (ViewPlacement view in new List<ViewPlacement>(product.Views))
            {
                if (product.Views.Count <= 1 && !special)
                    break;
                // A view is orphaned when it has counted entries and none of their handles
                // resolve, for example three entries whose lines were all erased; a view with no
                // counted entries is never removed.
                if (totals.TryGetValue(view.Key, out int total) && total > 0 && (!alive.TryGetValue(view.Key, out int count) || count == 0))
                {
                    product.Views.Remove(view);
                    foreach (var key in new List<string>(edgeMap.Keys))
                    {
                        // Every entry carrying the view prefix is handled, including excluded keys
                        // that were not counted above.
                        if (!key.StartsWith(view.Key + StringTable.byo(), System.StringComparison.Ordinal))
                            continue;
                        ObjectId id;
                        if (TryGetEntityId(db, edgeMap[key], out id))
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity != null && IsEntityLayerUnlocked(db, tr, entity))
                            {
                                entity.UpgradeOpen();
                                entity.Erase();
                            }
                        }
                        // The entry is removed even when its entity stays because its layer is
                        // locked.
                        edgeMap.Remove(key);
                    }
                    removed = true;
                }
            }
            return removed;
        }

        /// <summary>
        /// Groups non-excluded keys by the text before the first '|' and counts them whether or not
        /// their handles resolve; keys are compared with the default case-sensitive comparer.
        /// </summary>
        internal static Dictionary<string, int> CountKeysByBase(Dictionary<string, string> edgeMap)
        {
            var result = new Dictionary<string, int>();
            foreach (string key in edgeMap.Keys)
            {
                if (IsExcludedKey(key))
                    continue;
                int sep = key.IndexOf('|');
                string baseKey = (sep < 0) ? key : key.Substring(0, sep);
                result[baseKey] = result.TryGetValue(baseKey, out int count) ? count + 1 : 1;
            }
            return result;
        }

        /// <summary>
        /// Uses the same grouping as CountKeysByBase, but counts an entry only when its handle
        /// resolves to a live object, so a base key whose entities were all erased is absent from
        /// the result.
        /// </summary>
        internal static Dictionary<string, int> CountValidKeysByBase(Database db, Dictionary<string, string> edgeMap)
        {
            var result = new Dictionary<string, int>();
            foreach (var entry in edgeMap)
            {
                if (IsExcludedKey(entry.Key))
                    continue;
                ObjectId id;
                if (!TryGetEntityId(db, entry.Value, out id))
                    continue;
                int sep = entry.Key.IndexOf('|');
                string baseKey = (sep < 0) ? entry.Key : entry.Key.Substring(0, sep);
                result[baseKey] = result.TryGetValue(baseKey, out int count) ? count + 1 : 1;
            }
            return result;
        }

        /// <summary>
        /// Returns without changes when the layer already exists, so admin settings never alter an
        /// existing layer.
        /// </summary>
        internal static void EnsureLayer(Database db, Transaction tr, string layerName, LineWeight defaultWeight)
        {
            string text = layerName;

            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(text)) return;

            LayerStyle style = null;
            // Any failure while loading admin settings is ignored, and the layer is then created
            // with defaultWeight, as plottable and with the default color.
            try { style = AdminSettings.Load().Drawing.Layers.FirstOrDefault(x => string.Equals(x.Name, text, System.StringComparison.OrdinalIgnoreCase)); } catch { }

            layerTable.UpgradeOpen();
            var rec = new LayerTableRecord
            {
                Name = text,
                LineWeight = style != null ? LineWeightOf(style.LineWeight, defaultWeight) : defaultWeight,
                IsPlottable = style?.Plot ?? true
            };
            // Only ACI values from 1 to 255 set a color; any other value keeps the new record's
            // default color.
            if (style != null && style.Color >= 1 && style.Color <= 255)
                rec.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)style.Color);
            layerTable.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>图层样式里的线宽是毫米（LayerStyle.LineWeight），换算到 LineWeight 枚举（1/100 mm）；负值取默认线宽，未知值回落给定默认值。</summary>
        private static LineWeight LineWeightOf(double mm, LineWeight fallback)
        {
            if (mm < 0) return LineWeight.ByLineWeightDefault;
            // For example, 0.25 mm gives 25, which is LineWeight025; 0.27 mm gives 27, which is
            // not defined, so fallback is returned.
            int v = (int)System.Math.Round(mm * 100);
            return System.Enum.IsDefined(typeof(LineWeight), v) ? (LineWeight)v : fallback;
        }

        internal static bool IsLayerLocked(Database db, Transaction tr, string layerName)
        {
            // A layer that does not exist counts as unlocked.
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
                return false;
            return ((LayerTableRecord)tr.GetObject(layerTable[layerName], OpenMode.ForRead)).IsLocked;
        }

        internal static bool IsEntityLayerUnlocked(Database db, Transaction tr, Entity entity)
        {
            return !IsLayerLocked(db, tr, entity.Layer);
        }

        internal static bool TryGetEntityId(Database db, string handleText, out ObjectId id)
        {
            // The handle text is read as hexadecimal, so "2A3" becomes handle 675. False is
            // returned for unparsable text, an unknown handle, or a null, invalid or erased id,
            // and id can still hold the erased id when false is returned.
            id = ObjectId.Null;
            long value;
            if (!long.TryParse(handleText, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;
            ObjectId found;
            if (!db.TryGetObjectId(new Handle(value), out found))
                return false;
            id = found;
            return !id.IsNull && id.IsValid && !id.IsErased;
        }

        /// <summary>
        /// Checks the page, label and dimension maps and then the two suffixed maps, returning true
        /// at the first handle that resolves to a live object; if every map is empty or dead, the
        /// result is false.
        /// </summary>
        internal static bool HasAnyEntries(Database db, Transaction tr, string productId)
        {
            foreach (string handle in ProductStore.ReadPageMap(db, tr, productId).Values)
            {
                ObjectId id;
                if (TryGetEntityId(db, handle, out id))
                    return true;
            }
            foreach (string handle in ProductStore.ReadLabelMap(db, tr, productId).Values)
            {
                ObjectId id;
                if (TryGetEntityId(db, handle, out id))
                    return true;
            }
            foreach (string handle in ProductStore.ReadDimensionMap(db, tr, productId).Values)
            {
                ObjectId id;
                if (TryGetEntityId(db, handle, out id))
                    return true;
            }
            foreach (string handle in ProductStore.ReadSuffixedMap(db, tr, productId, StringTable.cjq()).Values)
            {
                ObjectId id;
                if (TryGetEntityId(db, handle, out id))
                    return true;
            }
            foreach (string handle in ProductStore.ReadSuffixedMap(db, tr, productId, StringTable.ckb()).Values)
            {
                ObjectId id;
                if (TryGetEntityId(db, handle, out id))
                    return true;
            }
            return false;
        }

        // 板材库查找表（名称/颜色→板材），先放内置预设，再用设置里的板材覆盖
        internal static Dictionary<string, Zennevio.Workbench.Admin.BoardMaterial> BuildMaterialLookup()
        {
            var lookup = new Dictionary<string, Zennevio.Workbench.Admin.BoardMaterial>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var preset in Zennevio.Workbench.Admin.BoardMaterial.Presets)
                {
                    // Presets only fill free keys, so the first preset wins for a duplicate name
                    // or color; names and colors share one case-insensitive key space.
                    if (!string.IsNullOrWhiteSpace(preset.Name) && !lookup.ContainsKey(preset.Name.Trim()))
                        lookup[preset.Name.Trim()] = preset;
                    if (!string.IsNullOrWhiteSpace(preset.Color) && !lookup.ContainsKey(preset.Color.Trim()))
                        lookup[preset.Color.Trim()] = preset;
                }
                var settings = Zennevio.Workbench.Admin.AdminSettings.Load();
                // Boards from settings overwrite earlier entries, so a later board with the same
                // name or color replaces presets and earlier boards.
                foreach (var board in settings.Materials.Boards)
                {
                    if (!string.IsNullOrWhiteSpace(board.Name))
                        lookup[board.Name.Trim()] = board;
                    if (!string.IsNullOrWhiteSpace(board.Color))
                        lookup[board.Color.Trim()] = board;
                }
            }
            catch { }
            // If loading fails part way through, the entries added before the failure are still
            // returned.
            return lookup;
        }

        // 解析板件的图例颜色：把板件的材质映射成 CAD 颜色（优先板材库里的 CAD 颜色索引，其次取 RGB），取不到返回 null
        internal static Autodesk.AutoCAD.Colors.Color GetBoardColor(Product product, string boardId,
            System.Collections.Generic.IReadOnlyDictionary<string, BoardMaterial> lookup = null)
        {
            // Returns null when the board is missing or its resolved material is blank, so
            // DrawProduct falls back to ByLayer.
            var board = product.FindBoard(boardId);
            if (board == null) return null;
            string material = MaterialAssign.Resolve(product, board);
            if (string.IsNullOrWhiteSpace(material)) return null;
            // Without a lookup passed in, the material library is rebuilt on every call.
            if (lookup == null) lookup = BuildMaterialLookup();
            if (lookup.TryGetValue(material.Trim(), out var entry))
            {
                byte r, g, b;
                if (entry.CadColorIndex >= 1 && entry.CadColorIndex <= 255)
                    return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)entry.CadColorIndex);
                if (TryParseHexColor(entry.Color, out r, out g, out b))
                    return Autodesk.AutoCAD.Colors.Color.FromRgb(r, g, b);
            }
            // Material text that is itself a hex color is used when no library entry gives a
            // color; a seven-character value ending in FF8000 gives red 255, green 128 and blue 0.
            if (TryParseHexColor(material, out var rr, out var gg, out var bb))
                return Autodesk.AutoCAD.Colors.Color.FromRgb(rr, gg, bb);
            return null;
        }

        // 解析带前缀的十六进制 RGB 颜色值
        private static bool TryParseHexColor(string text, out byte red, out byte green, out byte blue)
        {
            red = green = blue = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            // Only a trimmed, seven-character value with the dny prefix is accepted, and
            // characters 1–2, 3–4 and 5–6 are read as hex bytes; when a byte fails, earlier
            // outputs keep their parsed values.
            if (!value.StartsWith(StringTable.dny(), System.StringComparison.Ordinal) || value.Length != 7) return false;
            return byte.TryParse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out red)
                && byte.TryParse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out green)
                && byte.TryParse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out blue);
        }

        public const string ContourLayerName = "SJ2_轮廓";
        public const string SectionLayerName = "SJ2_剖切";
        public const string LightSlotLayerName = "SJ2_灯槽";
        public const string MachiningLayerName = "SJ2_加工";
    }
}
