/*
 * Turns a framed stretch of wall into a row of joined cabinets, and then into the products and
 * views that represent it. Compute checks the group's geometry and gives each member an x
 * position, width, bottom z and height, measured from the group origin; Width splits a length
 * among manual, module and evenly shared members. Apply runs Compute on a clone, rebuilds each
 * member cabinet through CabinetEditor.Replace and places its reference views while keeping user
 * offsets. It then has BuildPanels add countertop, wall-bottom and free boards, and it increments
 * the group revision. BuildComposite recomputes the layout and uses OffsetBoard to merge member
 * and generated boards into one product.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Core;

/// <summary>
/// 立面生成：把用户框出的一段墙变成一排相连、全高对齐的柜体合成体。
/// </summary>
public static class ElevationEngine
{
    /// <summary>
    /// Tolerance for every length comparison here, so that floating-point rounding does not raise
    /// false errors or split equal values.
    /// </summary>
    const double Eps = 1e-6;

    /// <summary>只算版面，给意图确认面板用。</summary>
    public static ElevationLayout Compute(ElevationGroup g, IReadOnlyDictionary<string, Product> products)
    {
        // Errors accumulate instead of returning at the first one, so the caller sees every
        // geometry problem at once; the Ok check after these validations stops placement.
        var layout = new ElevationLayout();
        if (g.TopLine <= g.WallBottom + Eps) layout.Errors.Add(j.fh.bnd() + g.TopLine.ToString(j.fh.avn()) + j.fh.bne() + g.WallBottom.ToString(j.fh.avn()));
        // Effective counter thickness. When the countertop is enabled, a non-positive value falls
        // back to 20 and the result is at least 1: 0 gives 20, 0.5 gives 1, 30 gives 30. When
        // disabled, the raw value is used even if it is zero.
        double coun = g.CountertopEnabled ? Math.Max(1, g.CounterThickness > 0 ? g.CounterThickness : 20) : g.CounterThickness;
        // Wall units must start at or above the base top plus the counter: base 720 with counter
        // 20 needs WallBottom of at least 740.
        if (g.WallBottom < g.BaseHeight + coun - Eps) layout.Errors.Add(j.fh.bnf() + g.WallBottom.ToString(j.fh.avn()) + j.fh.bng() + (g.BaseHeight + coun).ToString(j.fh.avn()));
        if (g.TopLine < g.BaseHeight - Eps) layout.Errors.Add(j.fh.bnh());
        if (g.LeftTrim < 0 || g.RightTrim < 0) layout.Errors.Add(j.fh.bni());
        // Usable run length after both trims, for example 3000 - 50 - 50 = 2900. Positions start
        // at LeftTrim, not at zero.
        double len = g.WallLength - g.LeftTrim - g.RightTrim;
        if (len <= Eps) layout.Errors.Add(j.fh.bnj());
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        // Product ids serve as member keys in every dictionary and lookup below, so repeats are
        // rejected; each repeated occurrence adds one error.
        foreach (var m in g.Members) if (!seenIds.Add(m.ProductId)) layout.Errors.Add(j.fh.bnk());
        // Later steps index products directly by member id and read its Cabinet, so every member
        // must resolve to a product that has a cabinet.
        foreach (var m in g.Members) if (!products.TryGetValue(m.ProductId, out var pp) || pp.Cabinet == null) layout.Errors.Add(j.fh.bnl());
        if (!layout.Ok) return layout;

        double avail = g.LeftTrim;
        // Members are placed in Order. OrderBy is stable, so members with equal Order keep their
        // list order.
        var members = g.Members.OrderBy(m => m.Order).ToList();
        // The first member of each stack group, in Order, becomes the group's base. The base owns
        // the column width that the other members of that stack reuse.
        var stackBase = new Dictionary<string, ElevationMember>(StringComparer.Ordinal);
        foreach (var mm in members)
            if (!string.IsNullOrEmpty(mm.StackGroup) && !stackBase.ContainsKey(mm.StackGroup)) stackBase[mm.StackGroup] = mm;
        // A member is stacked when it has a stack group and is not that group's base.
        bool isStacked(ElevationMember m) => !string.IsNullOrEmpty(m.StackGroup) && stackBase.TryGetValue(m.StackGroup, out var bb) && bb.ProductId != m.ProductId;
        // Only non-wall, non-stacked members consume wall length. Stacked and wall members are
        // fitted into columns or segments afterwards.
        var widthOwners = members.Where(m => m.Layer != ElevationLayer.Wall && !isStacked(m)).ToList();
        // shortBy comes back as the length left after all widths: a positive leftover becomes a
        // warning plus extra right trim, and a negative one is an overrun error.
        var widths = Width(g, widthOwners, len, products, layout, out double shortBy);
        if (!layout.Ok) return layout;
        if (shortBy > Eps && widthOwners.Count > 0) layout.Warnings.Add(j.fh.bnm() + shortBy.ToString(j.fh.avn()) + j.fh.bnn());
        if (shortBy < -Eps) { layout.Errors.Add(j.fh.bno() + (-shortBy).ToString(j.fh.avn())); return layout; }
        // The leftover is absorbed at the right end, so a trim of 50 with 12 left over gives
        // RightTrimActual 62.
        layout.RightTrimActual = g.RightTrim + Math.Max(0, shortBy);

        double x = avail;
        var tallOuter = new List<(ElevationMember m, double x0, double x1)>();
        var stackX = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        var stackBottom = new Dictionary<string, double>(StringComparer.Ordinal);
        // Members are laid left to right. Panels sit outside the cabinet width, so x moves past
        // the left panel before the member is placed and past width plus right panel after it.
        for (int i = 0; i < widthOwners.Count; i++)
        {
            var m = widthOwners[i];
            double lp = m.LeftPanel ? g.PanelThickness : 0;
            double rp = m.RightPanel ? g.PanelThickness : 0;
            x += lp;
            var w = widths[i];
            // Default vertical placement by layer: Tall runs from 0 to TopLine, MidDrawer sits on
            // BaseHeight with height 240, and other members run from 0 to BaseHeight. Overrides
            // replace each default independently.
            double z = m.ElevationOverride ?? (m.Layer == ElevationLayer.MidDrawer ? g.BaseHeight : 0);
            double h = m.HeightOverride ?? (m.Layer == ElevationLayer.Tall ? g.TopLine
                : m.Layer == ElevationLayer.MidDrawer ? 240 : g.BaseHeight);
            layout.Places.Add(new MemberPlace(m.ProductId, m.Layer, x, w, z, h));
            // Records the column and top of the member in each stack group, so stacked members can
            // be set into the same column above it.
            if (!string.IsNullOrEmpty(m.StackGroup)) { stackX[m.StackGroup] = (x, w); stackBottom[m.StackGroup] = z + h; }
            // Tall units keep their outer extent, panels included, so that wall segments can be
            // cut around them.
            if (m.Layer == ElevationLayer.Tall) tallOuter.Add((m, x - lp, x + w + rp));
            x += w + rp;
        }

        // Each stacked non-wall member takes its base's column and sits on the current top of the
        // stack. Every placement raises stackBottom, so later members in Order stack further up.
        foreach (var m in members.Where(m => m.Layer != ElevationLayer.Wall && isStacked(m)))
            if (stackX.TryGetValue(m.StackGroup, out var sg))
            {
                double gb = stackBottom.TryGetValue(m.StackGroup, out var b) ? b : g.BaseHeight;
                double z = m.ElevationOverride ?? gb;
                // Default stacked height is 240 for a MidDrawer, otherwise BaseHeight with a floor
                // of 200.
                double h = m.HeightOverride ?? (m.Layer == ElevationLayer.MidDrawer ? 240 : Math.Max(200, g.BaseHeight));
                layout.Places.Add(new MemberPlace(m.ProductId, m.Layer, sg.Item1, sg.Item2, z, h));
                stackBottom[m.StackGroup] = z + h;
            }
        // Wall members in a placed stack group go above that column, at WallBottom or the stack
        // top, whichever is higher, and reach TopLine. For example, WallBottom 1400, stack top
        // 1500 and TopLine 2200 give z 1500 and h 700, with a 200 minimum height.
        foreach (var m in members.Where(m => m.Layer == ElevationLayer.Wall && !string.IsNullOrEmpty(m.StackGroup) && stackX.ContainsKey(m.StackGroup)))
        {
            var sh = stackX[m.StackGroup];
            double ft = stackBottom.TryGetValue(m.StackGroup, out var b) ? Math.Max(g.WallBottom, b) : g.WallBottom;
            double z = m.ElevationOverride ?? ft;
            double h = m.HeightOverride ?? Math.Max(200, g.TopLine - z);
            layout.Places.Add(new MemberPlace(m.ProductId, ElevationLayer.Wall, sh.Item1, sh.Item2, z, h));
        }
        // Wall units cannot cross tall units, so the wall is cut into segments between tall outer
        // extents. Each segment carries the Order of the tall unit on its right, and the last
        // segment gets int.MaxValue.
        var wallRightEdge = g.LeftTrim + len;
        var wallSegs = new List<(double x0, double x1, int order)>();
        double wx = g.LeftTrim;
        // With LeftTrim 0 and one tall unit at outer 600 to 1200 with Order 3, the segments are
        // (0, 600, 3) and (1200, right edge, MaxValue).
        foreach (var tb in tallOuter) { wallSegs.Add((wx, tb.x0, tb.m.Order)); wx = tb.x1; }
        wallSegs.Add((wx, wallRightEdge, int.MaxValue));

        // These wall members are not pinned to a stack column and are fitted into the segments
        // instead.
        var wallNonStacked = members.Where(m => m.Layer == ElevationLayer.Wall && !(!string.IsNullOrEmpty(m.StackGroup) && stackX.ContainsKey(m.StackGroup))).ToList();
        var wallPlaced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (segStart, segEnd, segHi) in wallSegs)
        {
            // A wall member goes into the first segment whose bounding tall unit has Order greater
            // than or equal to its own; wallPlaced stops it being claimed again. Members ordered
            // before a tall unit therefore land to its left.
            var subset = wallNonStacked.Where(m => !wallPlaced.Contains(m.ProductId) && m.Order <= segHi).ToList();
            foreach (var m in subset) wallPlaced.Add(m.ProductId);
            // Empty segments are skipped even when their width is zero; a zero-width segment that
            // has members is an error.
            if (subset.Count == 0) continue;
            double seg = segEnd - segStart;
            if (seg <= Eps) { layout.Errors.Add(j.fh.bnp()); return layout; }
            // Segment widths reuse Width. A positive leftover simply stays as a gap at the
            // segment's right and, unlike the main run, raises no warning.
            var subs = Width(g, subset, seg, products, layout, out double subShort);
            if (!layout.Ok) return layout;
            if (subShort < -Eps) { layout.Errors.Add(j.fh.bnq() + (-subShort).ToString(j.fh.avn())); return layout; }
            double sx = segStart;
            for (int i = 0; i < subset.Count; i++)
            {
                var m = subset[i];
                double lp = m.LeftPanel ? g.PanelThickness : 0;
                double rp = m.RightPanel ? g.PanelThickness : 0;
                sx += lp;
                // By default, wall members fill the whole band from WallBottom to TopLine.
                double z = m.ElevationOverride ?? g.WallBottom;
                double h = m.HeightOverride ?? (g.TopLine - g.WallBottom);
                layout.Places.Add(new MemberPlace(m.ProductId, ElevationLayer.Wall, sx, subs[i], z, h));
                sx += subs[i] + rp;
            }
        }
        return layout;
    }

    /// <summary>柜体段宽：手动宽度先扣，其余按模数取整或均分；超出柜体宽度限制的记错误。</summary>
    static List<double> Width(ElevationGroup g, List<ElevationMember> items, double length, IReadOnlyDictionary<string, Product> products, ElevationLayout layout, out double shortBy)
    {
        // widths is aligned by index with items. Auto entries are filled after all manual widths
        // are known.
        double[] widths = new double[items.Count];
        double used = 0, panels = 0;
        var autoIdx = new List<int>();
        for (int i = 0; i < items.Count; i++)
        {
            // Panel thickness is subtracted for every item, whatever its width mode.
            panels += (items[i].LeftPanel ? g.PanelThickness : 0) + (items[i].RightPanel ? g.PanelThickness : 0);
            if (items[i].Mode == WidthMode.Manual)
            {
                // Manual mode uses FixedWidth when it is set, and otherwise the cabinet's current
                // width less the end panels that an earlier apply added to it.
                var mc = products[items[i].ProductId].Cabinet;
                // With no FixedWidth, a cabinet 636 wide with one 18 end panel yields 618. This is
                // the same bare width that Apply later widens again by the panels.
                double mw = items[i].FixedWidth > Eps ? items[i].FixedWidth : mc.Width - mc.EndPanels.Sum(ep => ep.Thickness);
                widths[i] = mw; used += mw;
            }
            else autoIdx.Add(i);
        }
        // Length left for the auto members. When there are none, this is also the final leftover
        // and may be negative.
        shortBy = length - used - panels;
        if (autoIdx.Count > 0)
        {
            // Each auto member gets an equal share: 2900 - 600 manual - 36 panels = 2264, so two
            // auto members get 1132 each.
            double each = shortBy / autoIdx.Count;
            // A share that is not positive means the manual widths and panels already fill the
            // length, so auto members cannot be sized.
            if (each <= Eps) { layout.Errors.Add(j.fh.bnr()); return widths.ToList(); }
            double assigned = 0;
            var placed = new List<int>();
            foreach (int i in autoIdx)
            {
                if (items[i].Mode == WidthMode.Module && g.Module > Eps)
                {
                    // Module members floor their share to a multiple of Module. The 1e-9 keeps an
                    // exact ratio such as 1200/600 from flooring to 1 through rounding. A share of
                    // 1132 with Module 100 gives 1100.
                    widths[i] = Math.Floor(each / g.Module + 1e-9) * g.Module;
                    // A share smaller than one module floors to zero, which is reported rather
                    // than producing a zero-width cabinet.
                    if (widths[i] <= Eps) { layout.Errors.Add(j.fh.bns() + g.Module.ToString(j.fh.avn()) + j.fh.bnt()); return widths.ToList(); }
                }
                else { widths[i] = each; placed.Add(i); }
                assigned += widths[i];
            }
            // The remainder lost to flooring goes equally to the raw-share members. With one
            // module member at 1100 and one raw member at 1132, the remainder 32 raises the raw
            // member to 1164. If every auto member is module-based, the remainder stays in
            // shortBy.
            double left = shortBy - assigned;
            if (left > Eps && placed.Count > 0)
            {
                foreach (int i in placed) widths[i] += left / placed.Count;
                left = 0;
            }
            // With auto members the remainder cannot be negative, so an overrun can only come from
            // manual widths when no auto members exist.
            shortBy = left;
        }
        // Every width is checked against its cabinet's limits. The widths are returned anyway, and
        // callers stop on layout.Ok.
        for (int i = 0; i < items.Count; i++)
        {
            var p = products[items[i].ProductId];
            var lim = p.Cabinet.Limits;
            if (widths[i] < lim.MinWidth - Eps || widths[i] > lim.MaxWidth + Eps)
                layout.Errors.Add(p.Name + j.fh.bnu() + widths[i].ToString(j.fh.avn()) + j.fh.bnv() + lim.MinWidth.ToString(j.fh.avn()) + j.fh.awq() + lim.MaxWidth.ToString(j.fh.avn()) + j.fh.bnw());
        }
        return widths.ToList();
    }

    /// <summary>把同一段墙上的一组元件扣成一批新元件。替换副本 柜体原件不动。</summary>
    public static ElevationOutcome Apply(ElevationGroup group, IReadOnlyDictionary<string, Product> products, bool resetViewLayout = false)
    {
        // Work is done on a clone, so every failure outcome hands back the caller's group
        // untouched.
        var g = group.Clone();
        var layout = Compute(g, products);
        if (!layout.Ok) return new ElevationOutcome { Ok = false, Message = layout.Errors[0], Group = group, Layout = layout };
        var generated = new List<Product>();
        var rebuilt = new Dictionary<string, Product>();
        foreach (var place in layout.Places)
        {
            var product = products[place.ProductId];
            var mem = g.Find(place.ProductId);
            // Spec width adds the panels back, because layout widths exclude them.
            var spec = product.Cabinet.Clone();
            double lp = mem.LeftPanel ? g.PanelThickness : 0, rp = mem.RightPanel ? g.PanelThickness : 0;
            spec.Width = place.Width + lp + rp;
            spec.Height = place.Height;
            // Depth priority is the member override, then the group wall depth for Wall members,
            // then the group total depth for every other layer.
            if (mem.DepthOverride.HasValue) spec.Depth = mem.DepthOverride.Value;
            else if (place.Layer == ElevationLayer.Wall && g.WallDepth.HasValue) spec.Depth = g.WallDepth.Value;
            else if (place.Layer != ElevationLayer.Wall && g.TotalDepth.HasValue) spec.Depth = g.TotalDepth.Value;
            // Kick settings apply only to base-like and tall members. ContinuousKick is written
            // when either flag is set, so syncing with the flag off clears it.
            if (place.Layer != ElevationLayer.Wall && place.Layer != ElevationLayer.MidDrawer)
            {
                if (g.KickHeight.HasValue) spec.KickHeight = g.KickHeight;
                if (g.KickSetback.HasValue) spec.KickSetback = g.KickSetback.Value;
                if (g.ContinuousKick || g.SyncAppearance) spec.ContinuousKick = g.ContinuousKick;
            }
            else if (place.Layer == ElevationLayer.MidDrawer)
            {
                // Mid-drawer units get no kick and no doors, and their minimum height limit is
                // capped at 120.
                spec.KickHeight = 0; spec.ContinuousKick = false;
                spec.Limits.MinHeight = Math.Min(spec.Limits.MinHeight, 120);
                spec.DoorCount = 0;
            }
            if (g.SyncAppearance)
            {
                spec.Handle.Enabled = g.HandleEnabled; spec.WallGap = g.WallGap; spec.Wall = WallPreset.无;
            }
            // End panels are rewritten only when syncing or when a panel is on; otherwise any
            // existing end panels on the cabinet stay as they are.
            if (g.SyncAppearance || mem.LeftPanel || mem.RightPanel) ApplyEndPanels(spec, mem, g.PanelThickness);
            if (!string.IsNullOrWhiteSpace(mem.MaterialId)) spec.Materials.Carcass = mem.MaterialId.Trim();
            if (!string.IsNullOrWhiteSpace(mem.DoorMaterialId)) spec.Materials.Door = mem.DoorMaterialId.Trim();
            // A failed rebuild aborts the whole apply with the cabinet name prefixed, and nothing
            // from the partially built set is returned.
            var rb = CabinetEditor.Replace(product, spec);
            if (!rb.Ok) return new ElevationOutcome { Ok = false, Message = product.Name + j.fh.ayk() + rb.Message, Group = group, Layout = layout };
            rebuilt[place.ProductId] = rb.Result;
        }
        // Depth views are laid out in a row to the right of the wall, starting one ViewGap past
        // its right end.
        double sideX = g.OriginX + g.WallLength, sideCur = sideX + g.ViewGap;
        var placesInOrder = layout.Places.OrderBy(p => p.X).ThenBy(p => p.Z).ToList();
        var displayDepth = new Dictionary<string, double>();
        // Places are visited in X then Z order. Each slot consumes the cabinet depth, the
        // countertop overhang for base members, and half a gap.
        foreach (var place in placesInOrder)
        {
            var cab = rebuilt[place.ProductId].Cabinet;
            double overhang = g.CountertopEnabled && place.Layer == ElevationLayer.Base
                ? Math.Max(0, g.CountertopOverhang) : 0;
            // displayDepth holds the right edge of each member's slot. For example, sideCur 3100,
            // depth 600, overhang 20 and gap 100 give 3700, and the next slot starts at 3770.
            displayDepth[place.ProductId] = sideCur + cab.Depth;
            sideCur = sideCur + cab.Depth + overhang + g.ViewGap / 2;
        }
        // sideZ begins half a gap past the last depth slot.
        double sideZ = sideCur + g.ViewGap / 2;
        // Deepest non-wall cabinet. When there are no non-wall members, it defaults to TotalDepth
        // or 600.
        double maxFront = layout.Places.Where(p => p.Layer != ElevationLayer.Wall).Select(p => rebuilt[p.ProductId].Cabinet.Depth).DefaultIfEmpty(g.TotalDepth ?? 600).Max();
        // The first baseline is one gap below the group origin. The row used for wall members lies
        // a further maxFront plus a gap below.
        double frontBaselineY = g.OriginY - g.ViewGap;
        double topBaselineY = frontBaselineY - maxFront - g.ViewGap;
        var refSlots = new Dictionary<(string ProductId, string Key), (double X, double Y)>();
        var productOffsets = new Dictionary<string, (double X, double Y)>();
        foreach (var place in layout.Places)
        {
            var product = rebuilt[place.ProductId];
            var mem = g.Find(place.ProductId);
            var cab = product.Cabinet;
            // plX is the member's outer left edge including its left panel, so each view slot
            // frames the whole carcass.
            double plX = place.X - (mem.LeftPanel ? g.PanelThickness : 0);
            double autoX = g.OriginX + plX;
            double autoY = g.OriginY + place.Z;
            double baseY = place.Layer == ElevationLayer.Wall ? topBaselineY : frontBaselineY;
            // Front-aligned wall units are offset by maxFront so that their fronts line up with
            // the deepest base front; other members are offset by their own depth.
            double autoTopY = place.Layer == ElevationLayer.Wall && mem.WallAlign == ElevationWallAlign.Front
                ? baseY - maxFront : baseY - cab.Depth;
            productOffsets[place.ProductId] = (autoX, autoY);
            // Each product gets four reference slots keyed by view key. They are matched against
            // the rebuilt product's uncut views of the same key.
            refSlots[(place.ProductId, j.fh.bnx())] = (autoX, autoY);
            refSlots[(place.ProductId, j.fh.bny())] = (sideZ + plX, autoY);
            refSlots[(place.ProductId, j.fh.bnz())] = (displayDepth[place.ProductId], autoY);
            refSlots[(place.ProductId, j.fh.avv())] = (autoX, autoTopY);
        }
        // On later applies, views that have no recorded auto origin but all sit at the same offset
        // from their slots (within 1, and more than 1 away) are turned into tracked user
        // placements, so that the offset survives. A key is skipped once any view of it is already
        // tracked automatically.
        if (!resetViewLayout && g.Revision > 0)
        {
            foreach (var key in new[] { j.fh.bnx(), j.fh.bny(), j.fh.avv() })
            {
                var pending = new List<(ViewPlacement View, double AnchorX, double AnchorY)>();
                bool tracked = false;
                foreach (var place in layout.Places)
                {
                    var view = rebuilt[place.ProductId].Views.FirstOrDefault(v => v.CutAt == null && v.Key == key);
                    if (view == null) continue;
                    if (!view.UserPlaced && view.AutoOriginX != null) { tracked = true; break; }
                    if (!view.UserPlaced && view.AutoOriginX == null
                        && refSlots.TryGetValue((place.ProductId, key), out var slot))
                        pending.Add((view, view.OriginX - slot.X, view.OriginY - slot.Y));
                }
                if (!tracked && pending.Count > 0)
                {
                    double minX = pending.Min(t => t.AnchorX), maxX = pending.Max(t => t.AnchorX);
                    double minY = pending.Min(t => t.AnchorY), maxY = pending.Max(t => t.AnchorY);
                    double anchorX = (minX + maxX) / 2, anchorY = (minY + maxY) / 2;
                    if (maxX - minX <= 1 && maxY - minY <= 1 && (Math.Abs(anchorX) > 1 || Math.Abs(anchorY) > 1))
                        foreach (var t in pending)
                        {
                            // Finds the slot belonging to the product whose uncut view of this key
                            // is this exact view object.
                            var slot = refSlots.First(kv => kv.Key.Key == key && ReferenceEquals(rebuilt[kv.Key.ProductId].Views.FirstOrDefault(v => v.CutAt == null && v.Key == key), t.View)).Value;
                            t.View.UserPlaced = true; t.View.AutoOriginX = slot.X; t.View.AutoOriginY = slot.Y;
                        }
                }
            }
            // Untracked depth views are treated as user placed when the cabinet depth is unchanged
            // within 1 and the view sits more than 1 away from its computed slot.
            foreach (var place in layout.Places)
            {
                var product = rebuilt[place.ProductId];
                var cab = products[place.ProductId].Cabinet;
                var depthView = product.Views.FirstOrDefault(v => v.CutAt == null && v.Key == j.fh.bnz());
                if (depthView == null || depthView.UserPlaced || depthView.AutoOriginX != null) continue;
                if (Math.Abs(cab.Depth - product.Cabinet.Depth) > 1 || !refSlots.TryGetValue((place.ProductId, j.fh.bnz()), out var depthRef)) continue;
                if (Math.Abs(depthView.OriginX - depthRef.X) <= 1 && Math.Abs(depthView.OriginY - depthRef.Y) <= 1) continue;
                depthView.UserPlaced = true;
                depthView.AutoOriginX = depthRef.X;
                depthView.AutoOriginY = depthRef.Y;
            }
        }
        // When every tracked view of a key shares one manual offset (within 1) and no view of that
        // key is automatically placed, the midpoint offset is applied to untracked views and
        // generated panels. For example, offsets (100, 0) and (100.5, 0) give dx 100.25.
        var splitDelta = new Dictionary<string, (double DX, double DY)>(StringComparer.Ordinal);
        if (!resetViewLayout)
        {
            foreach (var key in new[] { j.fh.bnx(), j.fh.bny(), j.fh.avv() })
            {
                var offsets = new List<(double DX, double DY)>();
                bool mixed = false;
                foreach (var place in layout.Places)
                {
                    var view = rebuilt[place.ProductId].Views.FirstOrDefault(v => v.CutAt == null && v.Key == key);
                    if (view == null) continue;
                    if (view.UserPlaced && view.AutoOriginX != null && view.AutoOriginY != null)
                    {
                        offsets.Add((view.OriginX - view.AutoOriginX.Value, view.OriginY - view.AutoOriginY.Value));
                        continue;
                    }
                    if (view.AutoOriginX != null) mixed = true;
                }
                if (!mixed && offsets.Count > 0)
                {
                    double minX = offsets.Min(o => o.DX), maxX = offsets.Max(o => o.DX);
                    double minY = offsets.Min(o => o.DY), maxY = offsets.Max(o => o.DY);
                    double dx = (minX + maxX) / 2, dy = (minY + maxY) / 2;
                    if (maxX - minX <= 1 && maxY - minY <= 1 && (Math.Abs(dx) > Eps || Math.Abs(dy) > Eps))
                        splitDelta[key] = (dx, dy);
                }
            }
        }
        // Final placement: a reset snaps views to their slots. A user-placed view keeps its offset
        // from its previous auto origin; on a first apply of a one-member group it keeps its
        // absolute position instead. Other views take the shared offset or the bare slot.
        foreach (var place in layout.Places)
        {
            var product = rebuilt[place.ProductId];
            double autoX = productOffsets[place.ProductId].X;
            double autoY = productOffsets[place.ProductId].Y;
            foreach (var v in product.Views)
            {
                if (v.CutAt != null || !refSlots.TryGetValue((place.ProductId, v.Key), out var slot)) continue;
                if (resetViewLayout)
                {
                    v.UserPlaced = false; v.OriginX = slot.X; v.OriginY = slot.Y;
                    v.AutoOriginX = slot.X; v.AutoOriginY = slot.Y;
                }
                else if (v.UserPlaced)
                {
                    if ((g.Revision != 0 || g.Members.Count != 1)
                        && v.AutoOriginX != null && v.AutoOriginY != null)
                    {
                        double prX = v.OriginX - v.AutoOriginX.Value, prY = v.OriginY - v.AutoOriginY.Value;
                        v.OriginX = slot.X + prX; v.OriginY = slot.Y + prY;// 手动摆的位置=自动原点+偏移
                    }
                    v.AutoOriginX = slot.X; v.AutoOriginY = slot.Y;
                }
                else if (splitDelta.TryGetValue(v.Key, out var snp))
                {
                    v.OriginX = slot.X + snp.DX; v.OriginY = slot.Y + snp.DY;
                    v.AutoOriginX = slot.X; v.AutoOriginY = slot.Y; v.UserPlaced = true;
                }
                else
                {
                    v.OriginX = slot.X; v.OriginY = slot.Y;
                    v.AutoOriginX = slot.X; v.AutoOriginY = slot.Y;
                }
            }
            // Cut views follow the main uncut view of this key: Side and Front kinds copy its Y,
            // and others copy its X. User placements are kept unless resetting, and the product's
            // auto offsets stand in when that view is absent.
            var frontForCut = product.Views.FirstOrDefault(v => v.CutAt == null && v.Key == j.fh.bnx());
            double baseFrameX = frontForCut?.OriginX ?? autoX, baseFrameY = frontForCut?.OriginY ?? autoY;
            foreach (var v in product.Views.Where(v => v.CutAt != null))
            {
                if (resetViewLayout) v.UserPlaced = false;
                if (!v.UserPlaced)
                    if (v.Kind == ViewKind.Side || v.Kind == ViewKind.Front) v.OriginY = baseFrameY;
                    else v.OriginX = baseFrameX;
            }
            generated.Add(product);
        }
        // Generated panels reuse the shared offsets unless the layout is being reset.
        var gen = BuildPanels(g, layout, rebuilt, displayDepth, sideZ, sideX + g.ViewGap, maxFront, frontBaselineY, topBaselineY, resetViewLayout ? null : splitDelta);
        g.GeneratedProductIds = gen.Select(p => p.Id).ToList();
        // The revision is raised after generation, so later applies take the offset-tracking path
        // above.
        g.Revision++;
        string sum = g.Name + j.fh.boa() + g.WallLength.ToString(j.fh.avn()) + j.fh.avc() + layout.Places.Count + j.fh.bob();
        if (layout.Warnings.Count > 0) sum += j.fh.bdv() + string.Join(j.fh.bdv(), layout.Warnings);
        return new ElevationOutcome { Ok = true, Message = sum, Group = g, Products = generated, GeneratedProducts = gen, Layout = layout };
    }

    /// <summary>按成员设置左右侧板，需要时补上下收口条。</summary>
    static void ApplyEndPanels(CabinetSpec spec, ElevationMember m, double thickness)
    {
        // Each side is handled on its own. Off removes an existing panel; on adds one or updates
        // thickness and rear filler, keeping the panel's other fields.
        SetEnd(true, m.LeftPanel, m.LeftPanelRearFiller); SetEnd(false, m.RightPanel, m.RightPanelRearFiller);
        // Wrap fillers: the top filler is created or switched on. The bottom filler is dropped
        // when the cabinet has a kick and otherwise created or switched on. Widths below 1 fall
        // back to the panel thickness.
        if ((m.LeftPanel || m.RightPanel) && m.PanelWrapTopBottomFiller)
        {
            spec.TopFiller ??= new FillerSpec { Style = FillerStyle.收口条, Width = thickness, Depth = 80, CabinetGap = 1, WallGap = 1 };
            if (spec.TopFiller.Style == FillerStyle.不做) { spec.TopFiller.Style = FillerStyle.收口条; if (spec.TopFiller.Width < 1) spec.TopFiller.Width = thickness; }
            if ((spec.KickHeight ?? spec.KickHeightDefault) > Eps) spec.BottomFiller = null;
            else
            {
                spec.BottomFiller ??= new FillerSpec { Style = FillerStyle.收口条, Width = thickness, Depth = 80, CabinetGap = 1, WallGap = 1 };
                if (spec.BottomFiller.Style == FillerStyle.不做) { spec.BottomFiller.Style = FillerStyle.收口条; if (spec.BottomFiller.Width < 1) spec.BottomFiller.Width = thickness; }
            }
        }
        void SetEnd(bool left, bool on, bool rear)
        {
            var existing = spec.EndPanels.FirstOrDefault(p => p.Left == left);
            if (!on) { if (existing != null) spec.EndPanels.Remove(existing); return; }
            if (existing == null) spec.EndPanels.Add(new EndPanel { Left = left, Thickness = thickness, CabinetGap = 1, RearFiller = rear });
            else { existing.Thickness = thickness; existing.RearFiller = rear; }
        }
    }

    /// <summary>为台面、吊柜底板和自由板生成单板元件，并排好它们的视图。</summary>
    /// <returns>生成好的面板元件。</returns>
    static List<Product> BuildPanels(ElevationGroup group, ElevationLayout layout, IReadOnlyDictionary<string, Product> products, IReadOnlyDictionary<string, double> displayDepth, double sideZ, double sideStart, double maxFront, double frontBaseline, double topBaseline, IReadOnlyDictionary<string, (double X, double Y)>? sharedOffset = null)
    {
        var extras = new List<Product>();
        // Left edge of a member's depth column: the existing depth view origin minus depth when
        // the view exists, else displayDepth minus depth, else sideStart. The origin marks the
        // right edge, as displayDepth does in Apply.
        double Column(MemberPlace m)
        {
            double depth = products[m.ProductId].Cabinet.Depth;
            var depthView = products[m.ProductId].Views.FirstOrDefault(v => v.CutAt == null && v.Key == j.fh.bnz());
            if (depthView != null) return depthView.OriginX - depth;
            return displayDepth.TryGetValue(m.ProductId, out var dd) ? dd - depth : sideStart;
        }
        Product BuildBoard(string id, string title,
                           double x, double z, double w, double ht, double dp,
                           double frontY, IReadOnlyList<double> sideCols)
        {
            // Board products are created in absolute coordinates, offset from the group origin.
            var p = ProductFactory.SingleBoard(title, w, ht, dp, group.OriginX + x, group.OriginY + z);
            p.Id = id;
            var front = p.Views.First(v => v.Key == j.fh.bnx());
            var side = p.Views.First(v => v.Key == j.fh.bnz());
            var top = p.Views.First(v => v.Key == j.fh.avv());
            // This extra Front-kind view without doors sits at sideZ + x, matching the slot that
            // Apply gives member cabinets under the same key.
            var sideView = new ViewPlacement { Id = j.fh.bny(), Label = j.fh.boi(), Kind = ViewKind.Front,
                OriginX = sideZ + x, OriginY = front.OriginY, ShowDoors = false };
            // The first column reuses the board's own view, and each further column gets an extra
            // Side view, so the board appears under every cabinet of its run.
            side.OriginX = sideCols.Count > 0 ? sideCols[0] : sideStart + dp;
            side.OriginY = front.OriginY;
            top.OriginX = front.OriginX;
            top.OriginY = frontY - dp;
            p.Views.Clear(); p.Views.Add(front); p.Views.Add(side);
            for (int i2 = 1; i2 < sideCols.Count; i2++)
                p.Views.Add(new ViewPlacement { Id = string.Concat(j.fh.bsp(), i2), Label = j.fh.bqb(), Kind = ViewKind.Side,
                    OriginX = sideCols[i2], OriginY = front.OriginY });
            p.Views.Add(sideView); p.Views.Add(top);
            foreach (var v in p.Views)
            {
                // Auto origins are recorded before the shared offset is added, and an offset view
                // is marked user placed so later applies keep it.
                v.AutoOriginX = v.OriginX; v.AutoOriginY = v.OriginY;
                if (sharedOffset != null && sharedOffset.TryGetValue(v.Key, out var sh))
                { v.OriginX += sh.X; v.OriginY += sh.Y; v.UserPlaced = true; }
            }
            return p;
        }
        // One countertop is made per contiguous run of base members, placed at the run's highest
        // top and as wide as its outer extent.
        if (group.CountertopEnabled)
        {
            double thick = group.CounterThickness > 0 ? group.CounterThickness : 20;
            foreach (var run in Runs(layout.Places.Where(p => p.Layer == ElevationLayer.Base)
                                            .OrderBy(p => p.X).ToList(), group))
            {
                // Depth is the deepest cabinet plus overhang: depths 560 and 600 with overhang 20
                // give 620.
                double depth = run.items.Max(m => products[m.ProductId].Cabinet.Depth) + Math.Max(0, group.CountertopOverhang);
                var cols = run.items.Select(m => Column(m) + depth).ToList();
                extras.Add(BuildBoard(j.fh.boc() + group.Id + j.fh.bod() + run.runId, j.fh.boe(),
                                      run.minX, run.maxZ, run.maxX - run.minX, thick,
                                      depth, frontBaseline, cols));
            }
        }
        // Wall-bottom panels hang below the lowest wall member of each run, with their depth equal
        // to the deepest member.
        if (group.WallBottomPanelEnabled)
        {
            double thick = group.WallBottomPanelThickness > 0 ? group.WallBottomPanelThickness : 18;
            foreach (var run in Runs(layout.Places.Where(p => p.Layer == ElevationLayer.Wall)
                                            .OrderBy(p => p.X).ToList(), group))
            {
                double depth = run.items.Max(m => products[m.ProductId].Cabinet.Depth);
                double minZ = run.items.Min(m => m.Z) - thick;
                // When any member of the run is front-aligned, the panel's front row moves down by
                // maxFront minus its depth.
                double frontY = run.items.Any(m => group.Find(m.ProductId)?.WallAlign == ElevationWallAlign.Front)
                    ? topBaseline - maxFront + depth : topBaseline;
                var cols = run.items.Select(m => Column(m) + depth).ToList();
                extras.Add(BuildBoard(j.fh.boc() + group.Id + j.fh.bof() + run.runId, j.fh.bog(),
                                      run.minX, minZ, run.maxX - run.minX, thick,
                                      depth, frontY, cols));
            }
        }
        // Degenerate free boards are skipped.
        foreach (var fb in group.FreeBoards)
        {
            if (fb.Width <= Eps || fb.Height <= Eps || fb.Depth <= Eps) continue;
            // Owner choice ranks horizontally overlapping places by most vertical overlap, then
            // smallest vertical gap, then nearest centre. The fallback is the nearest centre among
            // all places, and the result is null with no places.
            var owner = layout.Places.Where(p => p.X + p.Width > fb.X - Eps && p.X < fb.X + fb.Width + Eps)
                .OrderByDescending(p => Math.Max(0, Math.Min(p.Z + p.Height, fb.Z + fb.Height) - Math.Max(p.Z, fb.Z)))
                .ThenBy(p => Math.Max(0, Math.Max(p.Z - (fb.Z + fb.Height), fb.Z - (p.Z + p.Height))))
                .ThenBy(p => Math.Abs(p.X + p.Width / 2 - (fb.X + fb.Width / 2)))
                .FirstOrDefault() ?? layout.Places.OrderBy(p => Math.Abs(p.X + p.Width / 2 - (fb.X + fb.Width / 2))).FirstOrDefault();
            // fb.Y shifts the board's depth column and front row from its owner's reference.
            double col = (owner == null ? sideStart : Column(owner)) + fb.Y + fb.Depth;
            double frontY = (owner?.Layer == ElevationLayer.Wall ? topBaseline : frontBaseline) - fb.Y;
            var p = BuildBoard(j.fh.boc() + group.Id + j.fh.boh() + fb.Id,
                               fb.Name, fb.X, fb.Z, fb.Width, fb.Height, fb.Depth, frontY, new[] { col });
            // The material override reaches every board of the free-board product.
            if (!string.IsNullOrWhiteSpace(fb.MaterialId))
                foreach (var board in p.Boards) board.MaterialId = fb.MaterialId.Trim();
            extras.Add(p);
        }
        return extras;
    }

    /// <summary>
    /// Splits X-sorted places into runs. A place joins the current run when its outer left edge is
    /// within 2 of the run's right edge. For example, 0-600 and 601-1200 merge, while a place
    /// starting at 1250 opens run 1. Empty input gives no runs.
    /// </summary>
    static List<(int runId, double minX, double maxX, double maxZ, List<MemberPlace> items)>
        Runs(List<MemberPlace> places, ElevationGroup group)
    {
        var result = new List<(int, double, double, double, List<MemberPlace>)>();
        if (places.Count == 0) return result;
        int runId = 0;
        double left = Left(places[0], group), right = Right(places[0], group), top = places[0].Z + places[0].Height;
        var items = new List<MemberPlace> { places[0] };
        for (int i = 1; i < places.Count; i++)
        {
            var current = places[i]; double currentLeft = Left(current, group), currentRight = Right(current, group);
            // 与上一段相接（2 以内）就并入同一段
            if (currentLeft <= right + 2)
            { right = Math.Max(right, currentRight); top = Math.Max(top, current.Z + current.Height); items.Add(current); continue; }
            result.Add((runId++, left, right, top, items));
            left = currentLeft; right = currentRight; top = current.Z + current.Height;
            items = new List<MemberPlace> { current };
        }
        result.Add((runId, left, right, top, items));
        return result;
    }

    /// <summary>组进深：组设定进深与成员中最深柜体取大。</summary>
    public static double GroupDepthOf(ElevationGroup g, IEnumerable<Product> members)
    {
        // The group depth is never below TotalDepth, or 600 when that is unset: a deepest cabinet
        // of 580 gives 600, and one of 650 gives 650.
        var deepest = members.Where(p => p.Cabinet != null).Select(p => p.Cabinet.Depth).DefaultIfEmpty(0).Max();
        return Math.Max(g.TotalDepth ?? 600, deepest);
    }

    /// <summary>外框：总尺寸与相对柜体本身的超出量。</summary>
    public readonly record struct OuterExtent(double TotalW, double TotalD,
                                              double TotalH, double ExtraW,
                                              double ExtraD, double ExtraH);

    /// <summary>计算外框的【总尺寸】和【相对生成柜的超出量】。</summary>
    public static OuterExtent ComputeOuterExtent(ElevationGroup g, ElevationMember mem,
                                                 CabinetSpec s,
                                                 double memOuterX, double memZ)
    {
        // The box starts as the cabinet itself in its own coordinates. The countertop, the
        // wall-bottom panel and nearby free boards can only enlarge it.
        double mnX = 0, mxX = s.Width, mnY = 0, mxY = s.Depth, mnZ = 0, mxZ = s.Height;
        if (g != null && mem != null)
        {
            if (mem.Layer == ElevationLayer.Base && g.CountertopEnabled)
            {
                double ct = g.CounterThickness > 0 ? g.CounterThickness : 20;
                double over = Math.Max(0, g.CountertopOverhang);
                // A countertop adds its thickness on top and extends the front by the overhang.
                // For example, height 720, thickness 20 and overhang 20 give an extra height of 20
                // and an extra depth of 20.
                mxZ = Math.Max(mxZ, s.Height + ct);
                mnY = Math.Min(mnY, -over);
            }
            if (mem.Layer == ElevationLayer.Wall && g.WallBottomPanelEnabled)
            {
                double th = g.WallBottomPanelThickness > 0 ? g.WallBottomPanelThickness : 18;
                mnZ = Math.Min(mnZ, -th);
            }
            foreach (var fb in g.FreeBoards)
            {
                if (fb.Width <= Eps || fb.Height <= Eps || fb.Depth <= Eps) continue;
                // && binds tighter than ||. With at most one member every free board counts;
                // otherwise a board must lie within 25 horizontally and overlap the member
                // vertically, with 1 of slack.
                bool affects = g.Members.Count <= 1 || fb.X + fb.Width >= memOuterX - 25
                               && fb.X <= memOuterX + s.Width + 25
                               && Math.Min(fb.Z + fb.Height, memZ + s.Height)
                               > Math.Max(fb.Z, memZ) - 1;
                if (!affects) continue;
                double relX = fb.X - memOuterX, relXMax = relX + fb.Width;
                double relZ = fb.Z - memZ, relZMax = relZ + fb.Height;
                double relY = s.Depth - fb.Y, relYMin = relY - fb.Depth;
                mnX = Math.Min(mnX, relX); mxX = Math.Max(mxX, relXMax);
                mnY = Math.Min(mnY, relYMin); mxY = Math.Max(mxY, relY);
                mnZ = Math.Min(mnZ, relZ); mxZ = Math.Max(mxZ, relZMax);
            }
        }
        // Extras are the total size minus the cabinet size, floored at zero.
        double tw = mxX - mnX, td = mxY - mnY, th2 = mxZ - mnZ;
        return new OuterExtent(tw, td, th2,
            Math.Max(0, tw - s.Width),
            Math.Max(0, td - s.Depth),
            Math.Max(0, th2 - s.Height));
    }

    /// <summary>把成员柜和生成板放进同一套坐标，合并成一个组合元件。</summary>
    public static Product BuildComposite(ElevationGroup g, IReadOnlyDictionary<string, Product> members, IReadOnlyList<Product> generated, bool includeRefViews = false)
    {
        // The layout is recomputed from the current group. Members that are missing or have no
        // cabinet are skipped, not reported.
        var layout = Compute(g, members);
        double groupDepth = GroupDepthOf(g, members.Values);
        var final = new Product { Id = j.fh.boc() + g.Id, Name = g.Name, Revision = g.Revision };
        foreach (var p in layout.Places)
        {
            if (!members.TryGetValue(p.ProductId, out var prod) || prod.Cabinet == null) continue;
            var mem = g.Find(p.ProductId);
            double lp = mem?.LeftPanel == true ? g.PanelThickness : 0;
            double x = p.X - lp, z = p.Z;
            // Shallower cabinets are pushed back by groupDepth minus their depth, so that their
            // backs line up: with groupDepth 600, a 560-deep cabinet shifts by 40. Front-aligned
            // wall units stay at 0.
            double depthShift = mem != null && p.Layer == ElevationLayer.Wall && mem.WallAlign == ElevationWallAlign.Front ? 0 : Math.Max(0, groupDepth - prod.Cabinet.Depth);

            foreach (var b in prod.Boards)
                final.Boards.Add(OffsetBoard(b, prod.Id, x, depthShift, z));
        }
        foreach (var ext in generated)
        {
            if (ext.Boards.Count == 0) continue;
            var frontView = ext.Views.FirstOrDefault(v => v.Key == j.fh.bnx());
            var topView = ext.Views.FirstOrDefault(v => v.Key == j.fh.avv());
            var depthView = ext.Views.FirstOrDefault(v => v.Key == j.fh.bnz());
            // Generated boards are positioned from auto origins first, which exclude user view
            // offsets, with plain origins as fallbacks.
            double? sx = frontView?.AutoOriginX
                      ?? topView?.AutoOriginX
                      ?? frontView?.OriginX
                      ?? topView?.OriginX;
            double? fy = frontView?.AutoOriginY
                      ?? depthView?.AutoOriginY
                      ?? frontView?.OriginY
                      ?? depthView?.OriginY;
            ElevationFreeBoard? placedBoard = null;
            // Free-board products are matched back to their source board by the id text starting
            // four characters past the marker's position.
            if (ext.Id.Contains(j.fh.boh())) placedBoard = g.FreeBoards.FirstOrDefault(fb =>
                fb.Id == ext.Id.Substring(ext.Id.IndexOf(j.fh.boh(), StringComparison.Ordinal) + 4));
            double xs = sx == null ? placedBoard?.X ?? 0 : sx.Value - g.OriginX;
            double zsBoard = fy == null ? placedBoard?.Z ?? 0 : fy.Value - g.OriginY;
            // The board's depth is read from the Y size of its first board.
            double depthExt = ext.Boards[0].Size(Axis.Y);
            double frontY;
            if (ext.Id.Contains(j.fh.bod()))
            {
                double overhang = Math.Max(0, g.CountertopOverhang);
                // Countertop front: groupDepth 600, depthExt 620 and overhang 20 give max(0, 600 -
                // 600) - 20 = -20, so the top sticks out by the overhang.
                frontY = Math.Max(0, groupDepth - (depthExt - overhang)) - overhang;
            }
            else if (ext.Id.Contains(j.fh.boh())) frontY = groupDepth - depthExt - (placedBoard?.Y ?? 0);
            else if (ext.Id.Contains(j.fh.bof()) && layout.Places.Any(wp => wp.Layer == ElevationLayer.Wall && g.Find(wp.ProductId)?.WallAlign == ElevationWallAlign.Front
                && Left(wp, g) < xs + ext.Boards[0].Size(Axis.X) && Right(wp, g) > xs)) frontY = 0;
            else frontY = Math.Max(0, groupDepth - depthExt);
            // Each generated board is offset by the computed x, front and z, with the product id
            // as its key.
            foreach (var b in ext.Boards) final.Boards.Add(OffsetBoard(b, ext.Id, xs, frontY, zsBoard));
        }

        // Composite reference views come from the first matching member view, moved back by that
        // member's outer x and z so they refer to the group origin.
        if (includeRefViews)
        {
            if (FindRef(j.fh.bnx(), false) is { } fr)
            {
                double dA = fr.Place.X - (fr.Member.LeftPanel ? g.PanelThickness : 0);
                final.Views.Add(new ViewPlacement { Id = j.fh.bnx(), Label = j.fh.bmv(), Kind = ViewKind.Front,
                    OriginX = fr.View.OriginX - dA, OriginY = fr.View.OriginY - fr.Place.Z, ShowDoors = true, UserPlaced = fr.View.UserPlaced });
            }
            if (FindRef(j.fh.bny(), false) is { } sr)
            {
                double dA = sr.Place.X - (sr.Member.LeftPanel ? g.PanelThickness : 0);
                final.Views.Add(new ViewPlacement { Id = j.fh.bny(), Label = j.fh.boi(), Kind = ViewKind.Front,
                    OriginX = sr.View.OriginX - dA, OriginY = sr.View.OriginY - sr.Place.Z, ShowDoors = false, UserPlaced = sr.View.UserPlaced });
            }
            if (FindRef(j.fh.avv(), true) is { } tr)
            {
                double dA = tr.Place.X - (tr.Member.LeftPanel ? g.PanelThickness : 0);
                // Unless the member is a front-aligned wall unit, the Top-kind view's Y is shifted
                // by the member depth minus the group depth, matching the depth shift applied to
                // boards.
                double oyC = tr.Place.Layer == ElevationLayer.Wall && tr.Member.WallAlign == ElevationWallAlign.Front
                    ? tr.View.OriginY : tr.View.OriginY + tr.Product.Cabinet.Depth - groupDepth;
                final.Views.Add(new ViewPlacement { Id = j.fh.avv(), Label = j.fh.boj(), Kind = ViewKind.Top,
                    OriginX = tr.View.OriginX - dA, OriginY = oyC, UserPlaced = tr.View.UserPlaced });
            }
        }

        // Sections are cloned so the composite does not share view objects with the group.
        foreach (var s in g.Sections)
            final.Views.Add(s.Clone());
        return final;

        (Product Product, MemberPlace Place, ElevationMember Member, ViewPlacement View)? FindRef(string key, bool preferNonWall)
        {
            (Product, MemberPlace, ElevationMember, ViewPlacement)? fallback = null;
            // Returns the first place in layout order that has an uncut view for the key. With
            // preferNonWall, the first non-wall match wins and the first wall match is only a
            // fallback.
            foreach (var mp in layout.Places)
            {
                if (!members.TryGetValue(mp.ProductId, out var pp) || pp.Cabinet == null) continue;
                var mb = g.Find(mp.ProductId); if (mb == null) continue;
                var v = pp.Views.FirstOrDefault(x => x.Key == key && x.CutAt == null);
                if (v == null) continue;
                if (!preferNonWall || mp.Layer != ElevationLayer.Wall) return (pp, mp, mb, v);
                fallback ??= (pp, mp, mb, v);
            }
            return fallback;
        }
    }

    /// <summary>
    /// Left and Right give outer edges including panels; a member that cannot be found counts as
    /// having no panel.
    /// </summary>
    static double Left(MemberPlace p, ElevationGroup group)
        => p.X - (group.Find(p.ProductId)?.LeftPanel ?? false ? group.PanelThickness : 0);
    static double Right(MemberPlace p, ElevationGroup group)
        => p.X + p.Width + (group.Find(p.ProductId)?.RightPanel ?? false ? group.PanelThickness : 0);

    /// <summary>
    /// Translates a board by (ox, oy, oz). Profile points are 2D: U takes ox, or oy when extruding
    /// along X, and V takes oz, or oy when extruding along Z. The id is prefixed with the key plus
    /// a fixed piece.
    /// </summary>
    internal static Board OffsetBoard(Board b, string key, double ox, double oy, double oz)
    {
        BoardProfile? profile = null;
        if (b.Profile is { } source)
        {
            double du = source.ExtrudeAxis == Axis.X ? oy : ox;
            double dv = source.ExtrudeAxis == Axis.Z ? oy : oz;
            profile = new BoardProfile
            {
                ExtrudeAxis = source.ExtrudeAxis,
                Points = source.Points.Select(pt => new Vec2(pt.U + du, pt.V + dv)).ToList()
            };
        }
        return new Board { Id = key + j.fh.bok() + b.Id, Name = b.Name, Role = b.Role, Index = b.Index,
            Min = new Vec3(b.Min.X + ox, b.Min.Y + oy, b.Min.Z + oz),
            Max = new Vec3(b.Max.X + ox, b.Max.Y + oy, b.Max.Z + oz),
            Profile = profile, MaterialId = b.MaterialId };
    }
}
