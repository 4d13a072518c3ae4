/*
 * Creates and updates a product's linear dimensions in model space, one RotatedDimension per
 * segment of each chain that Dimensioner.ForProduct computes. Reconcile loads the stored
 * segment-key-to-handle map, reuses the entity behind each handle, and rewrites it only when its
 * geometry, layer or style differ. It then erases stored entries whose keys the chains no longer
 * produce. Each dimension carries XData holding its computed line position, which ReadDimXData
 * reads back so a dimension line the user has moved keeps its offset. A segment whose entity has
 * disappeared is added to the product's suppressed set unless consumeSuppression is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench.Admin;

namespace App.Capture
{
    /// <summary>
    /// 치수(선형) 생성.
    /// Dimensioner(Zennevio.Geometry2)가 계산한 뷰별 체인을 RotatedDimension 으로 생성·갱신한다.
    /// </summary>
    internal static partial class DimensionSyncer
    {
        /// <summary>치수 분류 → 도면층 이름.</summary>
        public static string CategoryLayerName(DimCategory c)
        {
            // Each listed category gets its own layer name from StringTable, and any other
            // category value falls to the shared "other" layer.
            string name;
            switch (c)
            {
                case DimCategory.Overall:
                    name = StringTable.DimLayerOverall();
                    break;
                case DimCategory.Module:
                    name = StringTable.DimLayerModule();
                    break;
                case DimCategory.Part:
                    name = StringTable.DimLayerPart();
                    break;
                case DimCategory.Opening:
                    name = StringTable.DimLayerOpening();
                    break;
                case DimCategory.Hole:
                    name = StringTable.DimLayerHole();
                    break;
                default:
                    name = StringTable.DimLayerOther();
                    break;
            }
            return name;
        }

        /// <summary>도면 DIMSCALE(전역 치수 배율). 미설정이면 1.</summary>
        public static double DimScale(Database db)
        {
            // A zero or negative header value is treated as 1, so sizes derived from it never
            // collapse to zero or flip sign.
            return db.Dimscale > 0 ? db.Dimscale : 1.0;
        }

        /// <summary>치수 글자 높이 = DIMTXT × DIMSCALE.</summary>
        public static double TextHeight(Database db, Transaction tr)
        {
            // Dimtxt falls back to 2.5 when it is not positive, so a Dimtxt of 2.5 with a Dimscale
            // of 10 gives a height of 25; the values come from the database header, not from a
            // dimension style.
            return (db.Dimtxt > 0 ? db.Dimtxt : 2.5) * DimScale(db);
        }

        // ------------------------------------------------------------- 치수 XData (거리)

        private static void WriteDimXData(Dimension dim, string productId, double lineOffset, string viewKey, double viewCoord)
        {
            // ReadDimXData depends on this positional layout: 0 app name, 1 product id, 2 kind, 3
            // line offset, 4 view key, 5 view coordinate.
            using (var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.DimXDataApp()),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, productId),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, StringTable.DimKindDistance()),
                new TypedValue((int)DxfCode.ExtendedDataReal, lineOffset),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, viewKey),
                new TypedValue((int)DxfCode.ExtendedDataReal, viewCoord)))
            {
                dim.XData = rb;
            }
        }

        /// <summary>
        /// Returns null when there is no XData for the app, when it has fewer than four values, or
        /// when the value at index 3 is not a double; a missing view key or coordinate defaults
        /// instead of failing.
        /// </summary>
        private static (double Offset, string ViewKey, double ViewCoord)? ReadDimXData(Dimension dim)
        {
            using (var rb = dim.GetXDataForApplication(StringTable.DimXDataApp()))
            {
                if (rb == null) return null;
                var arr = rb.AsArray();
                if (arr.Length < 4) return null;
                if (!(arr[3].Value is double o)) return null;
                string viewKey = arr.Length >= 5 && arr[4].Value is string vk ? vk : StringTable.StringAt5();
                double vc = arr.Length >= 6 && arr[5].Value is double d ? d : 0.0;
                return (o, viewKey, vc);
            }
        }

        /// <summary>
        /// 제품의 치수(거리)를 재생성한다. 저장된 치수 핸들을 재사용하고, 바뀐 치수만 수정한다.
        /// 사용자가 지운 치수는 <paramref name="consumeSuppression"/>=false 이면 억제 목록에 넣고 다시 만들지 않으며,
        /// true 이면 다시 만든다. <paramref name="viewMoves"/>는 뷰 이동량으로, 사용자가 옮긴 치수선 간격 계산에서 뺀다.
        /// 체인에 없는 저장 치수는 지운다. 변경 수를 돌려준다.
        /// </summary>
        public static int Reconcile(Database db, Transaction tr, Product p, bool consumeSuppression = false,
                                    IReadOnlyDictionary<string, (double X, double Y)> viewMoves = null)
        {
            // This map is edited throughout the method and written back at the end only if
            // something changed.
            var save = ProductStore.LoadDimHandles(db, tr, p.Id);
            int ops = 0;
            // Collects every segment key produced in this run, suppressed ones included, so the
            // cleanup loop erases only keys the chains no longer produce.
            var keep = new HashSet<string>();

            // When dimensions are off or absent, keep stays empty and the cleanup loop erases
            // every stored dimension.
            if (p.Dims != null && p.Dims.Enabled)
            {
                BoardConverter.EnsureDimStyles(db, tr);
                var (styleId, style) = ResolveDimStyle(db, tr);
                // Unlike DimScale and TextHeight, these values come from the resolved style record
                // rather than the database header.
                double dimScale = style.Dimscale > 0 ? style.Dimscale : 1.0;
                double textHeight = (style.Dimtxt > 0 ? style.Dimtxt : 2.5) * dimScale;
                var suppressed = p.Dims.Suppressed;
                bool suppressionChanged = false;

                // 치수 줄 간격 배율. AdminSettings 에서 읽고, 실패하거나 0 이하면 2.5.
                double layerFactor = 2.5;
                // Any exception while loading settings is swallowed, leaving the 2.5 default.
                try
                {
                    double configured = AdminSettings.Load(null).Drawing.DimLayerFactor;
                    if (configured > 0) layerFactor = configured;
                }
                catch
                {
                }

                // The same factor drives both the first gap and the gap between layers.
                var chains = Dimensioner.ForProduct(p, new DimOptions
                {
                    TextHeight = textHeight,
                    FirstGapFactor = layerFactor,
                    LayerGapFactor = layerFactor
                });

                // Opened for read and upgraded only when the first new dimension is appended.
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (var ch in chains)
                {
                    var layer = CategoryLayerName(ch.Category);
                    EnsureLayer(db, tr, layer);

                    // 체인 키는 둘 이상의 범위를 쓰는 뷰에서 |인덱스 가 붙는다. 뷰 매칭·XData 는 원본 키 기준.
                    var viewKey = ch.Key;
                    var pipe = viewKey.IndexOf('|');
                    if (pipe >= 0) viewKey = viewKey.Substring(0, pipe);

                    var pview = p.Views.FirstOrDefault(v => v.Key == viewKey);
                    // Horizontal chains record the view's OriginY and vertical chains its OriginX,
                    // or 0 if no view matches.
                    double viewCoord = pview == null ? 0 : (ch.Horizontal ? pview.OriginY : pview.OriginX);
                    // shift is the view movement along the axis in which the dimension line is
                    // offset.
                    double shift = 0;
                    if (viewMoves != null && viewMoves.TryGetValue(viewKey, out var mv))
                        shift = ch.Horizontal ? mv.Y : mv.X;
                    // n breaks give n-1 segments, so breaks [0, 300, 800] yield segments 0 and 1,
                    // and a chain with fewer than two breaks yields none.
                    for (int i = 0; i + 1 < ch.Breaks.Count; i++)
                    {
                        // The key uses the full chain key including any pipe suffix, so segments
                        // of different ranges in one view stay distinct.
                        var key = string.Format(StringTable.DimKeyFormat(), ch.Key, i);
                        keep.Add(key);

                        // Suppressed segments are neither created nor updated, but they stay in
                        // keep, so a stored handle for one is not erased.
                        if (suppressed.Contains(key))
                            continue;

                        // 저장된 핸들의 치수가 도면에서 사라졌으면 사용자가 지운 것으로 본다.
                        if (save.TryGetValue(key, out var hs) && !BoardWriter.TryParseHandle(db, hs, out _))
                        {
                            // Dropping the handle counts as a change so the trimmed map is saved;
                            // with consumeSuppression true the loop falls through and, having no
                            // handle, creates a new dimension.
                            save.Remove(key);
                            ops++;
                            if (!consumeSuppression)
                            {
                                suppressed.Add(key);
                                suppressionChanged = true;
                                continue;
                            }
                        }

                        // For breaks 0 and 300 the midpoint cc is 150.
                        double c1 = ch.Breaks[i], c2 = ch.Breaks[i + 1], cc = (c1 + c2) / 2;

                        Point3d xLine1, xLine2, dimLinePt;
                        double rotation;
                        if (ch.Horizontal)
                        {
                            // 가로 치수: 치수선 X = 세그먼트 중점, 치수선 Y = 체인 치수선 위치
                            xLine1 = new Point3d(c1, ch.ExtFrom, 0);
                            xLine2 = new Point3d(c2, ch.ExtFrom, 0);
                            dimLinePt = new Point3d(cc, ch.LinePos, 0);
                            rotation = 0;
                        }
                        else
                        {
                            // 세로 치수
                            xLine1 = new Point3d(ch.ExtFrom, c1, 0);
                            xLine2 = new Point3d(ch.ExtFrom, c2, 0);
                            dimLinePt = new Point3d(ch.LinePos, cc, 0);
                            rotation = Math.PI / 2;
                        }

                        // 기존 치수 판정은 저장된 핸들 하나로 확정한다.
                        RotatedDimension reuse = null;
                        // If the handle no longer resolves to a RotatedDimension, reuse stays null
                        // and a new entity replaces the stored handle below.
                        if (save.TryGetValue(key, out var reuseHs) && BoardWriter.TryParseHandle(db, reuseHs, out var reuseOid))
                            reuse = tr.GetObject(reuseOid, OpenMode.ForRead) as RotatedDimension;

                        // 사용자가 옮긴 치수선 간격 유지: 현재 치수선 위치 - 저장된 치수선 위치 - 뷰 이동량.
                        if (reuse != null)
                        {
                            var prevData = ReadDimXData(reuse);
                            if (prevData != null)
                            {
                                // For example, a stored offset of 100, a current line Y of 130 and
                                // a view shift of 20 give a delta of 10, so the new line sits 10
                                // beyond LinePos.
                                double delta = (ch.Horizontal
                                    ? reuse.DimLinePoint.Y
                                    : reuse.DimLinePoint.X) - prevData.Value.Offset - shift;
                                if (Math.Abs(delta) > 1e-6)
                                {
                                    dimLinePt = ch.Horizontal
                                        ? new Point3d(dimLinePt.X, dimLinePt.Y + delta, 0)
                                        : new Point3d(dimLinePt.X + delta, dimLinePt.Y, 0);
                                }
                            }
                        }

                        // Small lists the indices of segments too narrow for their text.
                        bool textShift = ch.Small.Contains(i);

                        if (reuse == null)
                        {
                            // No dimension is made on a locked layer; the key stays in keep but
                            // gets no handle, so a later run retries.
                            if (BoardWriter.IsLayerLocked(db, tr, layer)) continue;
                            reuse = new RotatedDimension(rotation, xLine1, xLine2, dimLinePt, StringTable.StringAt5(), styleId);
                            // Defaults are applied before the style so the style's values win.
                            reuse.SetDatabaseDefaults(db);
                            reuse.DimensionStyle = styleId;
                            reuse.SetDimstyleData(style);
                            reuse.Layer = layer;
                            if (!modelSpace.IsWriteEnabled) modelSpace.UpgradeOpen();
                            modelSpace.AppendEntity(reuse);
                            // The new entity must be registered with the transaction after it is
                            // appended.
                            tr.AddNewlyCreatedDBObject(reuse, true);
                            // The computed LinePos is stored instead of dimLinePt, so the next
                            // run's delta measures only the user's own move.
                            WriteDimXData(reuse, p.Id, ch.LinePos, viewKey, viewCoord);
                            save[key] = reuse.Handle.ToString();
                            ops++;
                        }
                        else if (!reuse.XLine1Point.IsEqualTo(xLine1) || !reuse.XLine2Point.IsEqualTo(xLine2) ||
                                 !reuse.DimLinePoint.IsEqualTo(dimLinePt) || Math.Abs(reuse.Rotation - rotation) > 1e-9 ||
                                 reuse.Layer != layer || DimStyleDiffers(reuse, styleId, style))
                        {
                            // 기존 핸들을 그대로 재사용하고, 달라진 경우에만 수정한다.
                            if (!BoardWriter.IsWritableEntity(db, tr, reuse)) continue;
                            // A non-writable entity is skipped unchanged, and its handle is kept.
                            reuse.UpgradeOpen();
                            if (DimStyleDiffers(reuse, styleId, style))
                            {
                                reuse.DimensionStyle = styleId;
                                reuse.SetDimstyleData(style);
                            }
                            reuse.Rotation = rotation;
                            reuse.XLine1Point = xLine1;
                            reuse.XLine2Point = xLine2;
                            reuse.DimLinePoint = dimLinePt;
                            // If the target layer is locked the entity keeps its old layer, so the
                            // next run sees a difference again.
                            if (reuse.Layer != layer && !BoardWriter.IsLayerLocked(db, tr, layer))
                                reuse.Layer = layer;
                            WriteDimXData(reuse, p.Id, ch.LinePos, viewKey, viewCoord);
                            ops++;
                        }

                        // 좁은 구간의 치수문자열은 옆으로 옮기고, 나머지는 기본 위치로 되돌린다.
                        if (BoardWriter.IsWritableEntity(db, tr, reuse))
                        {
                        if (textShift)
                        {
                            if (!reuse.IsWriteEnabled) reuse.UpgradeOpen();
                            // TextOffset pushes the text away from the line on the chain's side,
                            // and TextShift slides it along the line; for Left with offset 5 and
                            // shift 2 the text lands at dimLinePt + (-5, 2).
                            double tOffset = ch.TextOffset[i], tShift = ch.TextShift[i];
                            Vector3d offsetDir = ch.Side switch
                            {
                                DimSide.Left   => new Vector3d(-tOffset, tShift, 0),
                                DimSide.Right  => new Vector3d( tOffset, tShift, 0),
                                DimSide.Bottom => new Vector3d(tShift, -tOffset, 0),
                                _              => new Vector3d(tShift,  tOffset, 0),   // Top
                            };
                            reuse.Dimtmove = 1;              // 사용자 지정 문자 위치 사용
                            reuse.UsingDefaultTextPosition = false;
                            reuse.TextPosition = dimLinePt + offsetDir;
                        }
                        else if (!reuse.UsingDefaultTextPosition)
                        {
                            // Reset only when a custom position is set, avoiding a needless
                            // write-open.
                            if (!reuse.IsWriteEnabled) reuse.UpgradeOpen();
                            reuse.UsingDefaultTextPosition = true;
                        }
                        }
                    }
                }

                // The suppressed set lives on the product, so the product is saved only when this
                // run added to it.
                if (suppressionChanged)
                    ProductStore.SaveProduct(db, tr, p);
                style.Dispose();
            }

            // 이번 체인에 없는 저장 치수는 지운다.
            foreach (var key in save.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                // Entries with unparsable handles or unwritable entities are still removed from
                // the map, even though nothing is erased from the drawing.
                if (BoardWriter.TryParseHandle(db, save[key], out var oid))
                {
                    var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (ent != null && BoardWriter.IsWritableEntity(db, tr, ent))
                    {
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }
                save.Remove(key);
                ops++;
            }

            // Handles are written back only when at least one segment was created, changed,
            // dropped or erased.
            if (ops > 0)
                ProductStore.SaveDimHandles(db, tr, p.Id, save);
            return ops;
        }

        /// <summary>
        /// Compares the style id and five properties with a 1e-9 tolerance; other style overrides
        /// on the dimension are not checked.
        /// </summary>
        private static bool DimStyleDiffers(Dimension d, ObjectId styleId, DimStyleTableRecord expected)
        {
            return d.DimensionStyle != styleId
                || Math.Abs(d.Dimscale - expected.Dimscale) > 1e-9
                || Math.Abs(d.Dimtxt - expected.Dimtxt) > 1e-9
                || Math.Abs(d.Dimasz - expected.Dimasz) > 1e-9
                || d.TextStyleId != expected.Dimtxsty
                || Math.Abs(d.Dimexo - expected.Dimexo) > 1e-9;
        }

        private static void EnsureLayer(Database db, Transaction tr, string layer)
        {
            // Dimension layers are created with a 0.18 mm lineweight.
            BoardWriter.EnsureControlLayer(db, tr, layer, LineWeight.LineWeight018);
        }
    }
}
