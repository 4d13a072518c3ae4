/*
 * Turns a product's dimension chains into rotated dimensions in model space and keeps them in step
 * with the product on every sync. SyncProductDimensions reads the product's key-to-handle map,
 * asks Dimensioner for chains, and creates or updates one dimension per gap between consecutive
 * breaks. It then erases recorded dimensions that no chain produced this time. Each dimension
 * carries XData holding its computed line position and view origin, which the next sync reads back
 * to keep a user's drag of the dimension line. Keys of dimensions erased in the drawing join the
 * product's suppressed list unless ignoreErased is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench.Admin;

namespace App.Cabinet.Ui
{
    /// <summary>寸法同期: 製品の DimChain から回転寸法を生成・追従・削除する。</summary>
    internal static class DimensionBuilder
    {
        /// <summary>寸法カテゴリごとの画層名。</summary>
        public static string CategoryLabel(DimCategory c) => c switch
        {
            DimCategory.OuterFrame => StringTable.ckg(),
            DimCategory.InnerFrame => StringTable.ckh(),
            DimCategory.Rib => StringTable.cki(),
            DimCategory.Sub => StringTable.ckj(),
            DimCategory.Cut => StringTable.ckk(),
            _ => StringTable.ckl(),
        };

        /// <summary>寸法倍率(Dimscale。0 以下は 1)。</summary>
        public static double GetDimScale(Database db)
        {
            double scale = db.Dimscale;
            // A zero or negative Dimscale is treated as 1, so scaled sizes never collapse to zero.
            return scale > 0 ? scale : 1.0;
        }

        /// <summary>文字高さ(Dimtxt(なければ 2.5)に寸法倍率を掛けたもの)。</summary>
        public static double GetScaledTextHeight(Database db, Transaction tr)
        {
            // For example, Dimtxt 0 with Dimscale 10 gives 2.5 × 10 = 25.
            double txt = db.Dimtxt > 0 ? db.Dimtxt : 2.5;
            return txt * GetDimScale(db);
        }

        /// <summary>製品 ID・寸法線位置・ビューキー・ビュー原点を XData に記録する。</summary>
        private static void WriteDimXData(Dimension rd, string pid, double dimLinePos, string viewKey, double viewOffset)
        {
            // Entries are read back by position: line position at index 3, view key at 4, view
            // offset at 5. ReadDimXData depends on this order.
            using var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.byy()),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, pid),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, StringTable.ckm()),
                new TypedValue((int)DxfCode.ExtendedDataReal, dimLinePos),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, viewKey),
                new TypedValue((int)DxfCode.ExtendedDataReal, viewOffset));
            rd.XData = rb;
        }

        /// <summary>
        /// Returns null when the record is absent or index 3 is not a real. The caller then keeps
        /// none of the user's line offset. Shorter records get the default view key and an offset
        /// of 0.
        /// </summary>
        private static (double LinePos, string ViewKey, double ViewOffset)? ReadDimXData(Dimension rd)
        {
            using var rb = rd.GetXDataForApplication(StringTable.byy());
            if (rb == null) return null;
            var a = rb.AsArray();
            if (a.Length < 4 || a[3].Value is not double linePos) return null;
            string viewKey = a.Length >= 5 ? a[4].Value as string ?? StringTable.GetCachedString2() : StringTable.GetCachedString2();
            double offset = a.Length >= 6 && a[5].Value is double off ? off : 0.0;
            return (linePos, viewKey, offset);
        }

        /// <summary>寸法を生成・追従・削除し、変更数を返す。</summary>
        public static int SyncProductDimensions(Database db, Transaction tr, Product product, bool ignoreErased = false, IReadOnlyDictionary<string, (double X, double Y)>? viewMoves = null)
        {
            // Maps each dimension key to its entity's handle string. Entries are added and removed
            // below and written back only when something changed.
            var handles = ProductStore.ReadLabelMap(db, tr, product.Id);
            int changed = 0;
            // Keys are added even when suppressed or skipped, so the stale loop at the end never
            // erases their entities.
            var seen = new HashSet<string>(); // 今回のチェーンで使うキー
            if (product.Dims != null && product.Dims.Enabled)
            {
                DimStyleSync.ResolveProductRef(db, tr);
                var styleInfo = GetStyleForDimensioning(db, tr);
                var id = styleInfo.StyleId;
                var stInfo = styleInfo.Data;
                double dimScale = stInfo.Dimscale > 0 ? stInfo.Dimscale : 1.0;
                // This height feeds DimOptions, so chain spacing follows the style; Dimtxt 0 with
                // Dimscale 0 gives 2.5 × 1 = 2.5.
                double txtH = (stInfo.Dimtxt > 0 ? stInfo.Dimtxt : 2.5) * dimScale;
                var suppressed = product.Dims.Suppressed;
                bool supsChanged = false; // 削除された寸法を抑止リストに加えたか
                // One factor sets both the first gap and the gap between layers. A settings load
                // failure or a non-positive value keeps 2.5.
                double dlf = 2.5;
                try
                {
                    double f = AdminSettings.Load().Drawing.DimLayerFactor;
                    if (f > 0) dlf = f;
                }
                catch { }

                var chains = Dimensioner.ForProduct(product, new DimOptions
                {
                    TextHeight = txtH,
                    FirstGapFactor = dlf,
                    LayerGapFactor = dlf,
                });
                // Opened for read; it is upgraded only when a new dimension must be appended.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (var c in chains)
                {
                    string want = CategoryLabel(c.Category);
                    EnsureDimLayer(db, tr, want);
                    // キーは "<ビューキー>|<方向>" の形のことがあるため、ビューキー部のみを使う
                    string viewKey = c.Key;
                    int bar = viewKey.IndexOf('|');
                    if (bar >= 0) viewKey = viewKey.Substring(0, bar);
                    var view = product.Views.FirstOrDefault(v => v.Key == viewKey);
                    // A horizontal chain's line moves in Y, so it records the view's OriginY; a
                    // vertical chain records OriginX.
                    double viewOffset = view == null ? 0 : (c.Horizontal ? view.OriginY : view.OriginX);
                    // ビューが移動した分は寸法線位置の補正から差し引く
                    double moveDelta = viewMoves != null && viewMoves.TryGetValue(viewKey, out var mv)
                        ? (c.Horizontal ? mv.Y : mv.X) : 0;
                    // One dimension per adjacent pair of breaks: 4 breaks give segments 0, 1 and
                    // 2. Fewer than 2 breaks give none.
                    for (int i = 0; i + 1 < c.Breaks.Count; i++)
                    {
                        var dimKey = c.Key + StringTable.byo() + i;
                        seen.Add(dimKey);
                        if (suppressed.Contains(dimKey)) continue;
                        // 図面上で削除された寸法は記録から外し、通常は抑止リストに加えて再生成しない
                        if (handles.TryGetValue(dimKey, out var oldHandle) && !ProductDrawer.TryGetEntityId(db, oldHandle, out _))
                        {
                            handles.Remove(dimKey);
                            changed++;
                            // With ignoreErased, control falls through and the dimension is
                            // recreated.
                            if (!ignoreErased)
                            {
                                suppressed.Add(dimKey);
                                supsChanged = true;
                                continue;
                            }
                        }
                        double p0 = c.Breaks[i], p1 = c.Breaks[i + 1];
                        // Text sits at the segment midpoint, e.g. breaks 100 and 400 give 250.
                        double lp = (p0 + p1) / 2;

                        Point3d xFrom, xTo, dlp;
                        double rotation;
                        if (c.Horizontal)
                        {
                            xFrom = new Point3d(p0, c.ExtFrom, 0); xTo = new Point3d(p1, c.ExtFrom, 0); dlp = new Point3d(lp, c.LinePos, 0);
                            rotation = 0;
                        }
                        else
                        {
                            xFrom = new Point3d(c.ExtFrom, p0, 0); xTo = new Point3d(c.ExtFrom, p1, 0); dlp = new Point3d(c.LinePos, lp, 0);
                            rotation = Math.PI / 2;
                        }

                        RotatedDimension rd = null;
                        if (handles.TryGetValue(dimKey, out var handleStr) && ProductDrawer.TryGetEntityId(db, handleStr, out var objId))
                        {
                            // A handle pointing to something other than a rotated dimension yields
                            // null, and a new dimension is created in its place.
                            rd = tr.GetObject(objId, OpenMode.ForRead) as RotatedDimension;
                        }

                        // 使用者が寸法線を動かした分は保持する
                        if (rd != null)
                        {
                            if (ReadDimXData(rd) is { } sig)
                            {
                                // Example: stored LinePos 50, line now at Y 62, view moved 10
                                // gives an offset of 2. That offset is re-applied to the freshly
                                // computed line position.
                                double userOffset = (c.Horizontal ? rd.DimLinePoint.Y : rd.DimLinePoint.X) - sig.LinePos - moveDelta;
                                if (Math.Abs(userOffset) > 1e-6)
                                {
                                    dlp = c.Horizontal
                                        ? new Point3d(dlp.X, dlp.Y + userOffset, 0)
                                        : new Point3d(dlp.X + userOffset, dlp.Y, 0);
                                }
                            }
                        }

                        bool small = c.Small.Contains(i);

                        if (rd == null)
                        {
                            // On a locked target layer nothing is created or recorded, so the next
                            // sync tries again.
                            if (ProductDrawer.IsLayerLocked(db, tr, want)) continue;
                            rd = new RotatedDimension(rotation, xFrom, xTo, dlp, StringTable.GetCachedString2(), id);
                            // Database defaults come first so the explicit style and layer set
                            // next take precedence.
                            rd.SetDatabaseDefaults(db);
                            rd.DimensionStyle = id;
                            rd.SetDimstyleData(stInfo);
                            rd.Layer = want;
                            if (!ms.IsWriteEnabled) ms.UpgradeOpen();
                            ms.AppendEntity(rd); tr.AddNewlyCreatedDBObject(rd, true);
                            // Records the computed c.LinePos rather than dlp, so the user's offset
                            // stays measurable on later syncs.
                            WriteDimXData(rd, product.Id, c.LinePos, viewKey, viewOffset);
                            handles[dimKey] = rd.Handle.ToString();
                            changed++;
                        }
                        else if (!rd.XLine1Point.IsEqualTo(xFrom) || !rd.XLine2Point.IsEqualTo(xTo) || !rd.DimLinePoint.IsEqualTo(dlp) || Math.Abs(rd.Rotation - rotation) > 1e-9 || rd.Layer != want || StyleDiffers(rd, id, stInfo))
                        {
                            // A dimension on a locked layer is left untouched, including its text
                            // placement.
                            if (!ProductDrawer.IsEntityLayerUnlocked(db, tr, rd)) continue;
                            rd.UpgradeOpen();
                            if (StyleDiffers(rd, id, stInfo))
                            {
                                rd.DimensionStyle = id;
                                rd.SetDimstyleData(stInfo);
                            }
                            rd.Rotation = rotation;
                            rd.XLine1Point = xFrom; rd.XLine2Point = xTo; rd.DimLinePoint = dlp;
                            // The layer moves only when the target layer is unlocked; geometry and
                            // style are still updated.
                            if (rd.Layer != want && !ProductDrawer.IsLayerLocked(db, tr, want)) rd.Layer = want;
                            WriteDimXData(rd, product.Id, c.LinePos, viewKey, viewOffset);
                            changed++;
                        }

                        // 小寸法は文字を寸法線の外へ出す
                        if (!ProductDrawer.IsEntityLayerUnlocked(db, tr, rd)) continue;
                        if (small)
                        {
                            if (!rd.IsWriteEnabled) rd.UpgradeOpen();
                            // Both lists are indexed by segment. ext pushes text away from the
                            // line toward Side, and shift slides it along the line.
                            double ext = c.TextOffset[i];
                            double shift = c.TextShift[i];
                            Vector3d off = c.Side switch
                            {
                                DimSide.Bottom => new Vector3d(shift, -ext, 0),
                                DimSide.Top => new Vector3d(shift, ext, 0),
                                DimSide.Left => new Vector3d(-ext, shift, 0),
                                _ => new Vector3d(ext, shift, 0),
                            };
                            // Dimtmove 1 lets the text sit away from the dimension line, joined by
                            // a leader.
                            rd.Dimtmove = 1;
                            rd.UsingDefaultTextPosition = false;
                            // For example, Bottom with ext 5 and shift 0 places the text 5 units
                            // below the line point.
                            rd.TextPosition = dlp + off;
                        }
                        else if (!rd.UsingDefaultTextPosition)
                        {
                            // Segments no longer small return to the default text position.
                            if (!rd.IsWriteEnabled) rd.UpgradeOpen();
                            rd.UsingDefaultTextPosition = true;
                        }
                    }
                }
                // The product is rewritten only when erased dimensions were added to its
                // suppressed list.
                if (supsChanged) ProductStore.WriteProduct(db, tr, product);
                // Released once every chain has used it.
                stInfo.Dispose();
            }

            // 今回のチェーンに無いキーの寸法は削除する
            foreach (var stale in handles.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                if (ProductDrawer.TryGetEntityId(db, handles[stale], out var objId))
                {
                    var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    // An entity on a locked layer is not erased, but its mapping is still dropped.
                    if (ent != null && ProductDrawer.IsEntityLayerUnlocked(db, tr, ent))
                    {
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }
                handles.Remove(stale);
                changed++;
            }
            // An unchanged sync writes nothing back.
            if (changed > 0) ProductStore.WriteLabelMap(db, tr, product.Id, handles);
            return changed;
        }

        /// <summary>設定の寸法スタイルがあればその複製を、なければ現在の寸法スタイルを返す。</summary>
        private static (ObjectId StyleId, DimStyleTableRecord Data) GetStyleForDimensioning(Database db, Transaction tr)
        {
            string stName = StringTable.GetCachedString2();
            try
            {
                stName = AdminSettings.Load().General.DimStyle?.Trim() ?? StringTable.GetCachedString2();
            }
            catch (Exception ex)
            {
                // A settings failure is only logged; the current dimension style is used instead.
                System.Diagnostics.Trace.WriteLine(ex);
            }

            if (stName.Length > 0)
            {
                var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                // A named style that is already current takes the fallback path, which yields the
                // same style id.
                if (dst.Has(stName) && dst[stName] != db.Dimstyle)
                {
                    var rec = (DimStyleTableRecord)tr.GetObject(dst[stName], OpenMode.ForRead);
                    // A detached copy, so the caller can dispose it without touching the stored
                    // record.
                    var c = new DimStyleTableRecord();
                    c.CopyFrom(rec);
                    return (dst[stName], c);
                }
            }
            // Otherwise the current style and its data are used.
            return (db.Dimstyle, db.GetDimstyleData());
        }

        /// <summary>
        /// Compares the style id exactly and Dimscale, Dimtxt, Dimasz and Dimexo within 1e-9, plus
        /// the text style. Any other style override is not checked, so differences there trigger no
        /// update.
        /// </summary>
        private static bool StyleDiffers(Dimension dimension, ObjectId targetStyle, DimStyleTableRecord targetData)
        {
            if (dimension.DimensionStyle != targetStyle) return true;
            if (System.Math.Abs(dimension.Dimscale - targetData.Dimscale) > 1e-9) return true;
            if (System.Math.Abs(dimension.Dimtxt - targetData.Dimtxt) > 1e-9) return true;
            if (System.Math.Abs(dimension.Dimasz - targetData.Dimasz) > 1e-9) return true;
            if (dimension.TextStyleId != targetData.Dimtxsty) return true;
            if (System.Math.Abs(dimension.Dimexo - targetData.Dimexo) > 1e-9) return true;
            return false;
        }

        private static void EnsureDimLayer(Database db, Transaction tr, string layerName)
        {
            // Each dimension layer uses lineweight 0.18 mm.
            ProductDrawer.EnsureLayer(db, tr, layerName, LineWeight.LineWeight018);
        }
    }
}
