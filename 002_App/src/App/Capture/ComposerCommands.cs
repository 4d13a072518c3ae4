/*
 * Opens a modal composer window for one elevation group and writes its edits back into the
 * drawing. ShowComposer reads the stored group in a read-only transaction, and BuildModel turns it
 * into a ComposerModel. ShowComposer then wires ComposerHost callbacks to the static helpers
 * below. Most edit helpers resolve a CabinetSpec through ResolveCabinetSpec, change it, store it
 * in the shared customSpecs dictionary under the group id, and return a cloned model. That
 * dictionary holds pending cabinet changes until ApplyToElevation creates or replaces products,
 * deletes dropped members, syncs the elevation, and then clears and reseeds the dictionary from
 * the saved result.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using App.Strings;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Composer;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Face = Zennevio.Core.Face;

namespace App.Capture
{

    /// <summary>
    /// Static command glue between the drawing database and the composer window; it has no fields,
    /// and all per-session state lives in locals captured by the callbacks built in ShowComposer.
    /// </summary>
    internal static class ComposerCommands
    {
        /// <summary>
        /// Builds the initial model, shows the window modally, and refreshes the screen and palette
        /// only if the window reports that something was applied.
        /// </summary>
        public static void ShowComposer(Document doc, ElevationGroup g)
        {
            var db = doc.Database;
            var ed = doc.Editor;
            // Pending cabinet specs keyed by group id, which is also the member's product id.
            // Every callback shares this one instance, so an edit made in one callback is seen by
            // the preview and by the final apply.
            var customSpecs = new Dictionary<string, CabinetSpec>(StringComparer.Ordinal);

            // 組立図の全部材の現行サイズを一度に読んで、画面の初期値にする。
            ComposerModel model;
            bool hasMembers;
            // An open/close transaction that is never committed, because this block only reads the
            // stored group and products.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                model = BuildModel(db, tr, g, customSpecs);
                // True only if the stored group exists and at least one member product is already
                // drawn; the comparison with true turns the null from a missing group into false.
                hasMembers = ElevationStore.LoadAll(db, tr)
                    .FirstOrDefault(q => q.Id == g.Id)?
                    .Members.Any(m => BoardWriter.IsDrawn(db, tr, m.ProductId)) == true;
            }

            // Captured and mutated by InsertToDrawing, so a point picked once becomes the origin
            // for later Apply calls. A zero or negative stored gap falls back to 500.
            double ounx = g.OriginX, ouny = g.OriginY,
                   ogap = g.ViewGap > 0 ? g.ViewGap : 500.0;

            // Declared before the host so the InsertToDrawing lambda can capture it. It is null
            // only if that lambda runs before the window is assigned, and then no point is
            // prompted.
            ComposerWindow? win = null;
            ComposerHost? host = null;
            // Each host delegate adapts a window request to a helper below and passes along the
            // shared customSpecs.
            host = new ComposerHost
            {
                Apply = m =>
                {
                    // When nothing is drawn yet, Apply routes through InsertToDrawing so the user
                    // first picks where the elevation goes.
                    if (!hasMembers)
                        return host!.InsertToDrawing(m);
                    return ApplyToElevation(doc, g.Id, ounx, ouny, ogap, m, customSpecs);
                },
                InsertToDrawing = m =>
                {
                    // With no window to hide, the elevation is placed at the current origin
                    // without prompting.
                    if (win == null)
                        return ApplyToElevation(doc, g.Id, ounx, ouny, ogap, m, customSpecs, placeAtOrigin: true);
                    // StartUserInteraction hides the modal window while the editor takes a point,
                    // and disposing it brings the window back.
                    using (ed.StartUserInteraction(win))
                    {
                        var pr = ed.GetPoint(new PromptPointOptions(StringTable.StringAt55()) { AllowNone = false });
                        // A cancelled or failed pick reports failure with no model, so the window
                        // keeps its current state.
                        if (pr.Status != PromptStatus.OK)
                            return (false, StringTable.StringAt111(), null);
                        // Remembers the picked point so later Apply and InsertToDrawing calls
                        // start from it.
                        ounx = pr.Value.X; ouny = pr.Value.Y;
                        var ok = ApplyToElevation(doc, g.Id, ounx, ouny, ogap, m, customSpecs, placeAtOrigin: true);
                        // After the first successful insert, Apply calls go straight to
                        // ApplyToElevation instead of prompting again.
                        if (ok.Ok) hasMembers = true;
                        return ok;
                    }
                },
                EditGroupParams = (m, gid) => ComposerGroupUpdatesToModel(m, gid, customSpecs),
                EditBoardPiece = (m, gid, bid, dw, dh, dd) => ComposerBoardUpdatesToModel(
                    m, gid, bid, dw, dh, dd, customSpecs),
                EditBoardFace = (m, gid, bid, fi, dv) => ComposerBoardFaceToModel(
                    m, gid, bid, fi, dv, customSpecs),
                MoveBoardPiece = (m, gid, bid, dx, dy, dz) => MoveBoardInGroup(
                    m, gid, bid, dx, dy, dz, customSpecs),
                SetGroupMaterial = (m, gid, cMat, dMat) =>
                    ComposerSetGroupMaterial(m, gid, cMat, dMat, customSpecs),
                SetBoardMaterial = (m, gid, bid, mat) =>
                    ComposerSetBoardMaterial(m, gid, bid, mat, customSpecs),
                Preview3D = m => Preview3D(m, customSpecs),
            };
            win = new ComposerWindow(model, host, Theme.Current);

            // Blocks until the window closes; every drawing change happens inside the host
            // callbacks during this call.
            AcApp.ShowModalWindow(win);
            if (win.Applied)
            {
                doc.Editor.UpdateScreen();
                PaletteHost.ScheduleRefresh();
            }
        }

        /// <summary>
        /// Converts a stored elevation group into the editable model. When customSpecs is given, it
        /// is seeded with a clone of each member's cabinet, so later edits start from the stored
        /// cabinet and not from a template.
        /// </summary>
        private static ComposerModel BuildModel(Database db, Transaction tr, ElevationGroup g,
            Dictionary<string, CabinetSpec>? customSpecs = null)
        {
            var rows = new List<(ElevationMember Member, Product? Product, CabinetSpec? Cabinet)>();
            // Members are visited in stored Order, which fixes the group order in the model;
            // ApplyToElevation renumbers Order from zero in that same order.
            foreach (var member in g.Members.OrderBy(m => m.Order))
            {
                // A missing product still yields a row with null product and cabinet, so the group
                // appears under its product id with default door settings.
                var product = ProductStore.Find(db, tr, member.ProductId);
                rows.Add((member, product, product?.Cabinet));
                if (customSpecs != null && product?.Cabinet != null)
                    customSpecs[member.ProductId] = product.Cabinet.Clone();
            }

            // A stored TotalDepth wins. Otherwise the deepest non-wall cabinet is used, or 600 if
            // there is none; for example, base cabinets of depth 560 and 580 give 580.
            double totalDepth = g.TotalDepth ?? rows
                .Where(r => r.Member.Layer != ElevationLayer.Wall && r.Cabinet != null)
                .Select(r => r.Cabinet!.Depth)
                .DefaultIfEmpty(600.0)
                .Max();
            // The same rule for wall-layer cabinets, with 350 as the fallback when no wall cabinet
            // has a spec.
            double wallDepth = g.WallDepth ?? rows
                .Where(r => r.Member.Layer == ElevationLayer.Wall && r.Cabinet != null)
                .Select(r => r.Cabinet!.Depth)
                .DefaultIfEmpty(350.0)
                .Max();

            var model = new ComposerModel
            {
                Id = g.Id,
                Name = g.Name,
                TotalLength = g.WallLength,
                TotalHeight = Math.Max(g.TotalHeight, Math.Max(g.TopLine, g.BaseHeight + 200.0)),
                TotalDepth = totalDepth,
                WallDepth = wallDepth,
                WallGap = g.WallGap,
            };
            // A zero or negative panel thickness becomes 18; the countertop and wall-bottom values
            // below use the same fallback rule.
            model.PanelThickness = g.PanelThickness > 0 ? g.PanelThickness : 18.0;
            model.BaseHeight = g.BaseHeight;
            // Null kick values become 100 for height and 50 for setback.
            model.KickHeight = g.KickHeight.GetValueOrDefault(100.0);
            model.KickSetback = g.KickSetback.GetValueOrDefault(50.0);
            model.ContinuousKick = g.ContinuousKick;
            model.HandleEnabled = g.HandleEnabled;
            model.WallPreset = g.Wall;
            model.CountertopEnabled = g.CountertopEnabled;
            model.CountertopThickness = g.CounterThickness > 0 ? g.CounterThickness : 20.0;
            model.CountertopOverhang = g.CountertopOverhang > 0 ? g.CountertopOverhang : 20.0;
            model.WallBottomPanelEnabled = g.WallBottomPanelEnabled;
            model.WallBottomPanelThickness = g.WallBottomPanelThickness > 0 ? g.WallBottomPanelThickness : 18.0;
            model.WallBottom = g.WallBottom;
            model.TopLine = g.TopLine;
            model.LeftTrim = g.LeftTrim;
            model.RightTrim = g.RightTrim;

            foreach (var (member, product, spec) in rows)
            {
                // A member with no cabinet spec shows as Double.
                ComposerDoor door = spec == null ? ComposerDoor.Double : DoorOf(spec);
                // Only the first end panel on each side is used to seed the panel flags.
                var leftPanel = spec?.EndPanels.FirstOrDefault(p => p.Left);
                var rightPanel = spec?.EndPanels.FirstOrDefault(p => !p.Left);

                var group = new ComposerGroup
                {
                    Id = member.ProductId,
                    Name = product?.Name ?? member.ProductId,
                };
                // Any layer other than Base, Wall or Open is shown as Tall.
                switch (member.Layer)
                {
                    case ElevationLayer.Base:
                        group.Kind = ComposerKind.Base;
                        break;
                    case ElevationLayer.Wall:
                        group.Kind = ComposerKind.Wall;
                        break;
                    case ElevationLayer.Open:
                        group.Kind = ComposerKind.Open;
                        break;
                    default:
                        group.Kind = ComposerKind.Tall;
                        break;
                }
                group.Door = door;
                switch (member.Mode)
                {
                    case WidthMode.Fixed:
                        group.WidthMode = ComposerWidthMode.Fixed;
                        break;
                    case WidthMode.Module:
                        group.WidthMode = ComposerWidthMode.Module;
                        break;
                    default:
                        group.WidthMode = ComposerWidthMode.Fill;
                        break;
                }
                // Module members take the group-wide module as their width; other modes take the
                // member's fixed width.
                group.WidthValue = member.Mode == WidthMode.Module ? g.Module : member.FixedWidth;
                group.Depth = member.DepthOverride ?? spec?.Depth;
                group.WallAlign = member.WallAlign;
                group.Elevation = member.ElevationOverride;
                group.Height = member.HeightOverride;
                // A panel flag is on if the member asks for it or the cabinet already has a panel
                // on that side, so an existing panel cannot be hidden by a false member flag here.
                group.LeftPanel = member.LeftPanel || leftPanel != null;
                group.RightPanel = member.RightPanel || rightPanel != null;
                group.LeftPanelRearFiller = member.LeftPanelRearFiller || (leftPanel?.RearFiller ?? false);
                group.RightPanelRearFiller = member.RightPanelRearFiller || (rightPanel?.RearFiller ?? false);
                group.PanelWrapTopBottomFiller = member.PanelWrapTopBottomFiller;
                group.StackGroup = member.StackGroup;
                // A blank member material falls back to the cabinet's carcass material, and the
                // door material falls back to the cabinet's door material.
                group.MaterialId = !string.IsNullOrWhiteSpace(member.MaterialId)
                    ? member.MaterialId
                    : spec?.Materials.Carcass;
                group.DoorMaterialId = !string.IsNullOrWhiteSpace(member.DoorMaterialId)
                    ? member.DoorMaterialId
                    : spec?.Materials.Door;
                model.Groups.Add(group);
            }

            // Free boards are copied field by field into new model objects, so edits in the window
            // do not touch the stored group.
            foreach (var fb in g.FreeBoards)
            {
                model.Boards.Add(new FreeBoard
                {
                    Id = fb.Id,
                    Name = fb.Name,
                    X = fb.X,
                    Y = fb.Y,
                    Z = fb.Z,
                    Width = fb.Width,
                    Height = fb.Height,
                    Thickness = fb.Thickness,
                    Depth = fb.Depth,
                    Rotated90 = fb.Rotated90,
                    Joint = fb.Joint,
                    MaterialId = fb.MaterialId,
                });
            }
            return model;
        }

        /// <summary>
        /// Drawers take precedence over doors. Zero or fewer effective doors gives None, one gives
        /// Single, and any larger count, such as 3, gives Double.
        /// </summary>
        private static ComposerDoor DoorOf(CabinetSpec spec)
        {
            return spec.Drawers.Count > 0
                ? ComposerDoor.Drawers
                : spec.EffectiveDoorCount <= 0
                    ? ComposerDoor.None
                    : spec.EffectiveDoorCount == 1 ? ComposerDoor.Single : ComposerDoor.Double;
        }

        /// <summary>
        /// Returns null for Drawers or any value other than None, Single and Double; callers either
        /// skip the assignment for Drawers or store that null as the door count.
        /// </summary>
        private static int? DoorCountOf(ComposerDoor door)
        {
            switch (door)
            {
                case ComposerDoor.None:
                    return 0;
                case ComposerDoor.Single:
                    return 1;
                case ComposerDoor.Double:
                    return 2;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Produces the spec used for previews and edits of one placed group. It starts from a
        /// clone of the pending custom spec when one exists, otherwise from a fresh template, and
        /// then overlays layout sizes and model-wide settings. Because the result is a copy,
        /// nothing changes in customSpecs until a caller stores it back.
        /// </summary>
        private static CabinetSpec ResolveCabinetSpec(ComposerModel model, ComposerGroup? grp,
            ComposerPlace place, Dictionary<string, CabinetSpec> customSpecs)
        {
            CabinetSpec spec;
            if (customSpecs.TryGetValue(place.GroupId, out var custom))
            {
                spec = custom.Clone();
            }
            else
            {
                CabinetTemplate template;
                // Open groups have no template of their own and start from the Tall template.
                switch (place.Kind)
                {
                    case ComposerKind.Base:
                        template = TemplateCatalog.Base();
                        break;
                    case ComposerKind.Wall:
                        template = TemplateCatalog.Wall();
                        break;
                    default:
                        template = TemplateCatalog.Tall();
                        break;
                }
                spec = template.NewSpec(null, null, null);
            }

            // Width is the outer span of the place, which Preview3D also uses for the end-panel
            // boxes. Each size is floored at 150; for example, a place from 0 to 90 still gives a
            // width of 150.
            spec.Width = Math.Max(150.0, place.OuterRight - place.OuterX);
            spec.Depth = Math.Max(150.0, place.Depth);
            spec.Height = Math.Max(150.0, place.Height);
            spec.WallGap = model.WallGap;
            spec.Handle.Enabled = model.HandleEnabled;
            // Only Base and Tall groups get the model's kick settings; Wall and Open groups get a
            // zero kick and no continuous kick.
            if (place.Kind != ComposerKind.Wall && place.Kind != ComposerKind.Open)
            {
                spec.KickHeight = model.KickHeight;
                spec.KickSetback = model.KickSetback;
                spec.ContinuousKick = model.ContinuousKick;
            }
            else
            {
                spec.KickHeight = 0.0;
                spec.ContinuousKick = false;
                if (place.Kind == ComposerKind.Open)
                {
                    // Open groups allow heights down to 120 at most and never get doors.
                    spec.Limits.MinHeight = Math.Min(spec.Limits.MinHeight, 120.0);
                    spec.DoorCount = 0;
                }
            }

            if (grp != null)
            {
                if (grp.Door == ComposerDoor.Drawers)
                {
                    // Drawer groups drop their doors. If the spec has no drawers yet, a throwaway
                    // product is rebuilt and a drawer stack is added at the cell centre.
                    spec.DoorCount = 0;
                    if (spec.Drawers.Count == 0)
                    {
                        var product = new Product { Name = grp.Name, Cabinet = spec.Clone() };
                        string? error = null;
                        if (CabinetProducts.TryRebuild(product, ref error))
                        {
                            var settings = new QuickDrawSettings();
                            // Drawer count is height/240 rounded and clamped to 2..4; for example,
                            // 720 gives 3, 300 gives 1 raised to 2, and 2100 gives 9 lowered to 4.
                            settings.Drawer.Count = Math.Max(2, Math.Min(4, (int)Math.Round(spec.Height / 240.0)));
                            var outcome = CellEditor.AddDrawer(product, spec.Width / 2.0, spec.Height / 2.0, settings, null);
                            // If the rebuild or the drawer add fails, the spec keeps DoorCount 0
                            // and no drawers.
                            if (outcome.Ok && outcome.Result.Cabinet != null)
                                spec = outcome.Result.Cabinet;
                        }
                    }
                }
                else if (place.Kind != ComposerKind.Open)
                {
                    spec.DoorCount = DoorCountOf(grp.Door);
                }
                // End panels and materials are applied after the drawer step, so they also land on
                // a spec returned by AddDrawer.
                ApplyEndPanels(spec, model.PanelThickness, grp);
                if (!string.IsNullOrWhiteSpace(grp.MaterialId))
                    spec.Materials.Carcass = grp.MaterialId.Trim();
                if (!string.IsNullOrWhiteSpace(grp.DoorMaterialId))
                    spec.Materials.Door = grp.DoorMaterialId.Trim();
            }
            return spec;
        }

        /// <summary>
        /// Makes the spec's end panels and fillers match the group's panel flags, using the model's
        /// panel thickness.
        /// </summary>
        private static void ApplyEndPanels(CabinetSpec spec, double thickness, ComposerGroup grp)
        {
            // Touches only the first panel found on the given side. A disabled side loses that
            // panel, a missing enabled panel is added with a gap of 1, and an existing one has its
            // thickness and rear filler overwritten.
            void SetSide(bool left, bool enabled, bool rearFiller)
            {
                var panel = spec.EndPanels.FirstOrDefault(p => p.Left == left);
                if (!enabled)
                {
                    if (panel != null)
                        spec.EndPanels.Remove(panel);
                    return;
                }
                if (panel == null)
                {
                    spec.EndPanels.Add(new EndPanel
                    {
                        Left = left,
                        Thickness = thickness,
                        CabinetGap = 1.0,
                        RearFiller = rearFiller,
                    });
                    return;
                }
                panel.Thickness = thickness;
                panel.RearFiller = rearFiller;
            }

            SetSide(true, grp.LeftPanel, grp.LeftPanelRearFiller);
            SetSide(false, grp.RightPanel, grp.RightPanelRearFiller);
            // Top and bottom fillers are adjusted only when at least one side panel is on and the
            // group asks to wrap fillers; otherwise existing fillers are left unchanged.
            if (!(grp.LeftPanel || grp.RightPanel) || !grp.PanelWrapTopBottomFiller)
                return;

            // A missing top filler is created flat, panel-thick and 80 deep.
            if (spec.TopFiller == null)
            {
                spec.TopFiller = new FillerSpec
                {
                    Style = FillerStyle.Flat,
                    Width = thickness,
                    Depth = 80.0,
                    CabinetGap = 1.0,
                    WallGap = 1.0,
                };
            }
            // A top filler whose style is None is switched to Flat, and a width under 1 is raised
            // to the panel thickness.
            if (spec.TopFiller.Style == FillerStyle.None)
            {
                spec.TopFiller.Style = FillerStyle.Flat;
                if (spec.TopFiller.Width < 1.0)
                    spec.TopFiller.Width = thickness;
            }

            // A bottom filler is wanted only when the effective kick height is about zero, with a
            // null kick falling back to the spec default. When a kick is present, any bottom
            // filler is removed.
            if ((spec.KickHeight ?? spec.KickHeightDefault) <= 1e-06)
            {
                if (spec.BottomFiller == null)
                {
                    spec.BottomFiller = new FillerSpec
                    {
                        Style = FillerStyle.Flat,
                        Width = thickness,
                        Depth = 80.0,
                        CabinetGap = 1.0,
                        WallGap = 1.0,
                    };
                }
                if (spec.BottomFiller.Style == FillerStyle.None)
                {
                    spec.BottomFiller.Style = FillerStyle.Flat;
                    if (spec.BottomFiller.Width < 1.0)
                        spec.BottomFiller.Width = thickness;
                }
            }
            else if (spec.BottomFiller != null)
            {
                spec.BottomFiller = null;
            }
        }

        /// <summary>
        /// 組立図の中の物を、3D で見る用の箱へ直す。
        /// 寸法は ComposerLayout.Compute の答えを使う。
        /// </summary>
        private static IReadOnlyList<Box3D> Preview3D(ComposerModel model,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            // The layout gives each group's placed box; its Y is measured from the wall, so it is
            // flipped below into the preview's depth axis.
            var layout = ComposerLayout.Compute(model);
            var boxes = new List<Box3D>();
            // The preview depth is the larger of wall gap plus total depth and the deepest placed
            // back face; with no places it is wall gap plus total depth.
            double wallDepth = Math.Max(model.WallGap + model.TotalDepth,
                layout.Places.Select(q => q.Y + q.Depth).DefaultIfEmpty(0.0).Max());
            foreach (var p in layout.Places)
            {
                ComposerGroup? grp = model.Find(p.GroupId);
                CabinetSpec cab = ResolveCabinetSpec(model, grp, p, customSpecs);
                // Flips depth so a place's back face sits at wallDepth. For example, wallDepth
                // 620, Y 20 and depth 600 give yy 0, running to 600.
                double yy = wallDepth - p.Y - p.Depth;
                var build = CabinetBuilder.Build(cab);
                // If the cabinet cannot be built, the group appears as one carcass box plus a box
                // for each end-panel margin between the outer and inner X.
                if (!build.Ok)
                {
                    boxes.Add(new Box3D(p.X, yy, p.Z, p.X + p.Width, yy + p.Depth, p.Top,
                        grp?.Name ?? p.GroupId, Box3DKind.Carcass, 'Z', null,
                        p.GroupId, StringTable.CarcassBoxId(), false, null));
                    if (p.PanelLeft > 0)
                        boxes.Add(new Box3D(p.OuterX, yy, p.Z, p.X, yy + p.Depth, p.Top,
                            StringTable.LeftEndPanelName(), Box3DKind.Carcass, 'Z', null,
                            p.GroupId, StringTable.StringAt322(), false, null));
                    if (p.PanelRight > 0)
                        boxes.Add(new Box3D(p.X + p.Width, yy, p.Z, p.OuterRight, yy + p.Depth, p.Top,
                            StringTable.RightEndPanelName(), Box3DKind.Carcass, 'Z', null,
                            p.GroupId, StringTable.StringAt325(), false, null));
                    continue;
                }

                // Frame roles map to Frame boxes, side rails to ShelfPin, frame rails and the
                // other door-side stile role to Door boxes, and every other role to Carcass.
                static Box3DKind KindOf(BoardRole role)
                {
                    return role == BoardRole.MadoFrame || role == BoardRole.MadoReinforce
                        ? Box3DKind.Frame
                        : role == BoardRole.SideRail
                            ? Box3DKind.ShelfPin
                            : (role == BoardRole.FrameRail || role == BoardRole.GaskoStile) ? Box3DKind.Door : Box3DKind.Carcass;
                }

                foreach (var b in build.Boards)
                {
                    Box3DKind kind = KindOf(b.Role);
                    char axis = 'Z';
                    IReadOnlyList<System.Windows.Point>? prof = null;
                    // Only a profile with at least three points is extruded; otherwise the board
                    // is drawn as a plain Z box with no profile.
                    if (b.Profile is { } bp && bp.Points is { Count: >= 3 } pts)
                    {
                        axis = bp.ExtrudeAxis switch
                        {
                            Axis.X => 'X',
                            Axis.Y => 'Y',
                            _ => 'Z',
                        };
                        // Profile U/V points are moved into world coordinates on the plane across
                        // the extrude axis: X uses depth and height, Y uses width and height, and
                        // Z uses width and depth.
                        prof = bp.ExtrudeAxis switch
                        {
                            Axis.X => pts.Select(v => new System.Windows.Point(yy + v.U, p.Z + v.V)).ToList(),
                            Axis.Y => pts.Select(v => new System.Windows.Point(p.X + v.U, p.Z + v.V)).ToList(),
                            _ => pts.Select(v => new System.Windows.Point(p.X + v.U, yy + v.V)).ToList(),
                        };
                    }
                    // A board with no material of its own gets one resolved against a temporary
                    // product wrapping the cabinet.
                    string mat = b.MaterialId;
                    if (string.IsNullOrWhiteSpace(mat))
                        mat = MaterialAssign.Resolve(new Product { Cabinet = cab }, b);
                    // Board bounds are local to the cabinet, so they are offset by the outer left
                    // edge, the flipped depth and the place's Z.
                    boxes.Add(new Box3D(p.OuterX + b.Min.X, yy + b.Min.Y, p.Z + b.Min.Z,
                        p.OuterX + b.Max.X, yy + b.Max.Y, p.Z + b.Max.Z,
                        b.Name, kind, axis, prof, p.GroupId, b.Id, false, mat));
                }
            }
            return boxes;
        }

        /// <summary>
        /// Opens the full cabinet-parameters dialog for one group and carries the accepted spec
        /// back into the model.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ComposerGroupUpdatesToModel(
            ComposerModel model, string groupId, Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group == null)
                return (false, StringTable.GroupNotFound(), null);

            var place = ComposerLayout.Compute(model).Find(groupId)
                ?? new ComposerPlace(groupId, group.Kind, 0.0,
                    group.WidthValue > 0 ? group.WidthValue : 600.0,
                    model.ElevationOf(group), model.HeightOf(group, model.TopLine),
                    model.WallGap, model.DepthOf(group), 0.0, 0.0);
            var spec = ResolveCabinetSpec(model, group, place, customSpecs);

            CabinetSpec? edited = null;
            // The dialog's check callback rebuilds a clone of each candidate. Only a candidate
            // that passes is kept, so after the dialog closes, edited holds the last accepted one.
            AcApp.ShowModalWindow((System.Windows.Window)CabinetParamsFactory.CreateAttachedCabinetParamsWindow(
                group.Name, StringTable.CabinetParamsTitlePrefix() + model.Name, spec,
                candidate =>
                {
                    string? error = null;
                    if (!CabinetProducts.TryRebuild(new Product { Name = group.Name, Cabinet = candidate.Clone() }, ref error))
                        return (false, error, null);
                    edited = candidate.Clone();
                    return (true, string.Concat(StringTable.UpdatedPrefix(), group.Name, StringTable.CabinetCheckedSuffix()), edited);
                },
                false, null));
            // A null here means no candidate passed the check, and this is reported as a cancelled
            // edit.
            if (edited == null)
                return (false, StringTable.EditCancelled(), null);

            customSpecs[groupId] = edited.Clone();
            var result = model.Clone();
            var target = result.Find(groupId);
            if (target != null)
            {
                // The group's fields are synced from the edited spec, so panel flags and door
                // style follow what the dialog produced.
                target.Depth = edited.Depth;
                target.LeftPanel = edited.EndPanels.Any(p => p.Left);
                target.RightPanel = edited.EndPanels.Any(p => !p.Left);
                target.LeftPanelRearFiller = edited.EndPanels.FirstOrDefault(p => p.Left)?.RearFiller ?? false;
                target.RightPanelRearFiller = edited.EndPanels.FirstOrDefault(p => !p.Left)?.RearFiller ?? false;
                target.Door = DoorOf(edited);
            }
            // Handle and continuous-kick settings are model-wide, so editing one group changes
            // them for every group.
            result.HandleEnabled = edited.Handle.Enabled;
            result.ContinuousKick = edited.ContinuousKick;
            return (true, StringTable.UpdatedPrefix() + group.Name + StringTable.UpdatedSuffix(), result);
        }

        /// <summary>
        /// Resizes one board of a group to the requested absolute sizes by editing its Max faces,
        /// then stores the edited cabinet.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ComposerBoardUpdatesToModel(
            ComposerModel model, string groupId, string boardId, double width, double height, double depth,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group == null)
                return (false, StringTable.BoardGroupNotFound(), null);
            var place = ComposerLayout.Compute(model).Find(groupId);
            if (place == null)
                return (false, StringTable.PlaceNotFound(), null);

            var spec = ResolveCabinetSpec(model, group, place, customSpecs);
            // The spec is rebuilt into a throwaway product so the board can be found by id and
            // measured.
            var product = new Product { Name = group.Name, Cabinet = spec.Clone() };
            string? error = null;
            if (!CabinetProducts.TryRebuild(product, ref error))
                return (false, error, null);
            var board = product.FindBoard(boardId);
            if (board == null)
                return (false, string.Concat(StringTable.BoardNotFoundPrefix(), boardId, StringTable.StringAt54()), null);

            var intents = new List<EditIntent>();
            // Each axis changes only if its requested size is positive and differs by more than
            // 0.05. The Max face moves by the difference; for example, an X size of 400 and a
            // width of 450 push MaxX by 50. Zero or negative requests leave that axis alone.
            if (width > 0 && Math.Abs(width - board.Size(Axis.X)) > 0.05)
                intents.Add(new EditIntent(boardId, Face.MaxX, width - board.Size(Axis.X)));
            if (height > 0 && Math.Abs(height - board.Size(Axis.Y)) > 0.05)
                intents.Add(new EditIntent(boardId, Face.MaxY, height - board.Size(Axis.Y)));
            if (depth > 0 && Math.Abs(depth - board.Size(Axis.Z)) > 0.05)
                intents.Add(new EditIntent(boardId, Face.MaxZ, depth - board.Size(Axis.Z)));
            // Nothing to change is a success with no model, so the caller keeps its current model.
            if (intents.Count == 0)
                return (true, StringTable.BoardSizeUnchanged(), null);

            var outcome = ProductEditor.Apply(product, intents);
            if (!outcome.Ok)
                return (false, outcome.Message, null);

            // The edited cabinet becomes the pending spec, and only depth and panel flags are
            // copied back onto the group.
            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            var result = model.Clone();
            var target = result.Find(groupId);
            if (target != null)
            {
                target.Depth = outcome.Result.Cabinet.Depth;
                target.LeftPanel = outcome.Result.Cabinet.EndPanels.Any(p => p.Left);
                target.RightPanel = outcome.Result.Cabinet.EndPanels.Any(p => !p.Left);
            }
            return (true, string.Concat(StringTable.BoardResizedPrefix(), board.Name, StringTable.BoardResizedSuffix()), result);
        }

        /// <summary>
        /// Moves a single face of a board by delta and feeds any resulting change in cabinet size
        /// back into the group.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ComposerBoardFaceToModel(
            ComposerModel model, string groupId, string boardId, int faceIndex, double delta,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group == null)
                return (false, StringTable.BoardGroupNotFound(), null);
            var place = ComposerLayout.Compute(model).Find(groupId);
            if (place == null)
                return (false, StringTable.PlaceNotFound(), null);

            var spec = ResolveCabinetSpec(model, group, place, customSpecs);
            var product = new Product { Name = group.Name, Cabinet = spec.Clone() };
            string? error = null;
            if (!CabinetProducts.TryRebuild(product, ref error))
                return (false, error, null);
            var board = product.FindBoard(boardId);
            if (board == null)
                return (false, string.Concat(StringTable.BoardNotFoundPrefix(), boardId, StringTable.StringAt54()), null);

            Face face;
            // Indexes 0 to 5 map to MinX, MaxX, MinY, MaxY, MinZ and MaxZ, and any other index
            // also maps to MaxZ.
            switch (faceIndex)
            {
                case 0:
                    face = Face.MinX;
                    break;
                case 1:
                    face = Face.MaxX;
                    break;
                case 2:
                    face = Face.MinY;
                    break;
                case 3:
                    face = Face.MaxY;
                    break;
                case 4:
                    face = Face.MinZ;
                    break;
                default:
                    face = Face.MaxZ;
                    break;
            }
            var outcome = ProductEditor.Apply(product, new[] { new EditIntent(boardId, face, delta) });
            if (!outcome.Ok)
                return (false, outcome.Message, null);

            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            var result = model.Clone();
            var target = result.Find(groupId);
            if (target != null)
            {
                target.Depth = outcome.Result.Cabinet.Depth;
                // A width change over 0.2 pins the group to a fixed width rounded to 0.1; for
                // example, 600 becoming 618.04 sets Fixed 618.0. Height is handled the same way as
                // a height override.
                if (Math.Abs(outcome.Result.Cabinet.Width - spec.Width) > 0.2)
                {
                    target.WidthMode = ComposerWidthMode.Fixed;
                    target.WidthValue = Math.Round(outcome.Result.Cabinet.Width, 1);
                }
                if (Math.Abs(outcome.Result.Cabinet.Height - spec.Height) > 0.2)
                    target.Height = Math.Round(outcome.Result.Cabinet.Height, 1);
            }
            return (true, string.Format(StringTable.BoardFaceMovedFormat(), board.Name, delta), result);
        }

        /// <summary>
        /// Shifts a board by pairing, on each axis, the opposite faces: the Min face gets the
        /// negated offset and the Max face gets the offset.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) MoveBoardInGroup(
            ComposerModel model, string groupId, string boardId, double dx, double dy, double dz,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group == null)
                return (false, StringTable.BoardGroupNotFound(), null);
            var place = ComposerLayout.Compute(model).Find(groupId);
            if (place == null)
                return (false, StringTable.PlaceNotFound(), null);

            var spec = ResolveCabinetSpec(model, group, place, customSpecs);
            var product = new Product { Name = group.Name, Cabinet = spec.Clone() };
            string? error = null;
            if (!CabinetProducts.TryRebuild(product, ref error))
                return (false, error, null);
            var board = product.FindBoard(boardId);
            if (board == null)
                return (false, string.Concat(StringTable.BoardNotFoundPrefix(), boardId, StringTable.StringAt54()), null);

            var intents = new List<EditIntent>();
            // Offsets under 0.5 in magnitude are ignored per axis; if all three are ignored,
            // success is returned with no model.
            if (Math.Abs(dx) >= 0.5)
            {
                intents.Add(new EditIntent(boardId, Face.MinX, -dx));
                intents.Add(new EditIntent(boardId, Face.MaxX, dx));
            }
            if (Math.Abs(dy) >= 0.5)
            {
                intents.Add(new EditIntent(boardId, Face.MinY, -dy));
                intents.Add(new EditIntent(boardId, Face.MaxY, dy));
            }
            if (Math.Abs(dz) >= 0.5)
            {
                intents.Add(new EditIntent(boardId, Face.MinZ, -dz));
                intents.Add(new EditIntent(boardId, Face.MaxZ, dz));
            }
            if (intents.Count == 0)
                return (true, StringTable.BoardNotMoved(), null);

            var outcome = ProductEditor.Apply(product, intents);
            if (!outcome.Ok)
                return (false, outcome.Message, null);

            // Only the pending spec changes; the returned model is an unchanged clone, so the move
            // shows up through customSpecs.
            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            return (true, string.Concat(StringTable.BoardMovedPrefix(), board.Name, StringTable.StringAt54()), model.Clone());
        }

        /// <summary>
        /// Sets or clears a group's carcass and door materials on the model and, when the group is
        /// placed, on its pending spec too.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ComposerSetGroupMaterial(
            ComposerModel model, string groupId, string? carcassMat, string? doorMat,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            if (model.Find(groupId) == null)
                return (false, StringTable.MaterialGroupNotFound(), null);

            var place = ComposerLayout.Compute(model).Find(groupId);
            var result = model.Clone();
            // Safe to dereference because the group was found in the source model and the clone
            // keeps its ids.
            var target = result.Find(groupId)!;
            // Blank input clears the material to null, and other input is trimmed.
            target.MaterialId = string.IsNullOrWhiteSpace(carcassMat) ? null : carcassMat.Trim();
            target.DoorMaterialId = string.IsNullOrWhiteSpace(doorMat) ? null : doorMat.Trim();
            // Without a layout place, only the model changes and customSpecs is left as it was.
            if (place != null)
            {
                var spec = ResolveCabinetSpec(result, target, place, customSpecs);
                // A cleared material is written to the spec as the StringAt5 value and not left as
                // the spec's previous material.
                spec.Materials.Carcass = target.MaterialId ?? StringTable.StringAt5();
                spec.Materials.Door = target.DoorMaterialId ?? StringTable.StringAt5();
                customSpecs[groupId] = spec;
            }
            return (true, StringTable.GroupMaterialPrefix() + target.Name + StringTable.GroupMaterialSuffix(), result);
        }

        /// <summary>
        /// Sets or clears a per-board material, keyed by board id in the spec's part-material map,
        /// and returns an unchanged model clone.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ComposerSetBoardMaterial(
            ComposerModel model, string groupId, string boardId, string? material,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group == null)
                return (false, StringTable.MaterialGroupNotFound(), null);
            var place = ComposerLayout.Compute(model).Find(groupId);
            if (place == null)
                return (false, StringTable.PlaceNotFound(), null);

            var spec = ResolveCabinetSpec(model, group, place, customSpecs);
            if (string.IsNullOrWhiteSpace(material))
                spec.PartMaterials.Remove(boardId);
            else
                spec.PartMaterials[boardId] = material.Trim();
            customSpecs[groupId] = spec;
            return (true, string.IsNullOrWhiteSpace(material)
                ? StringTable.BoardMaterialCleared()
                : StringTable.BoardMaterialPrefix() + material + StringTable.StringAt54(), model.Clone());
        }

        /// <summary>
        /// Writes the model into the drawing: it saves or replaces one product per group, deletes
        /// products no longer listed, syncs the elevation, commits, and returns a model rebuilt
        /// from what was saved.
        /// </summary>
        private static (bool Ok, string Message, ComposerModel? Model) ApplyToElevation(
            Document doc, string groupId, double originX, double originY, double gap,
            ComposerModel model, Dictionary<string, CabinetSpec> customSpecs, bool placeAtOrigin = false)
        {
            var layout = ComposerLayout.Compute(model);
            // A layout with errors stops the apply before the document is touched, and all errors
            // are joined into one message.
            if (!layout.Ok)
                return (false, string.Join(StringTable.ErrorSeparator(), layout.Errors), null);

            var db = doc.Database;
            var ed = doc.Editor;
            // The document lock is needed because this runs from the window callback and not from
            // a command. Every early return below disposes the transaction uncommitted, which
            // discards all saves and deletes made so far.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A new group takes the model's id when it has one, otherwise a fresh GUID, and
                // starts from the given origin and gap.
                var existing = ElevationStore.LoadAll(db, tr).FirstOrDefault(q => q.Id == groupId);
                var source = existing ?? new ElevationGroup
                {
                    Id = !string.IsNullOrEmpty(model.Id) ? model.Id : Guid.NewGuid().ToString(StringTable.StringAt94()),
                    OriginX = originX,
                    OriginY = originY,
                    ViewGap = gap,
                };
                // Old member ids are captured before Members is cleared, so products dropped from
                // the model can be deleted afterward.
                var oldIds = source.Members.Select(m => m.ProductId).ToList();

                var g = source.Clone();
                // An existing group keeps its stored origin unless the caller asked to place it at
                // the given point.
                if (placeAtOrigin || existing == null)
                {
                    g.OriginX = originX;
                    g.OriginY = originY;
                }
                g.ViewGap = gap;
                g.Name = string.IsNullOrWhiteSpace(model.Name) ? g.Name : model.Name;
                g.WallLength = model.TotalLength;
                g.TotalHeight = model.TotalHeight;
                g.TotalDepth = model.TotalDepth;
                g.WallDepth = model.WallDepth;
                g.WallGap = model.WallGap;
                g.PanelThickness = model.PanelThickness > 0 ? model.PanelThickness : 18.0;
                g.BaseHeight = model.BaseHeight;
                g.KickHeight = model.KickHeight;
                g.KickSetback = model.KickSetback;
                g.ContinuousKick = model.ContinuousKick;
                g.HandleEnabled = model.HandleEnabled;
                g.Wall = model.WallPreset;
                g.CountertopEnabled = model.CountertopEnabled;
                // Countertop thickness is stored as 0 when the countertop is off.
                g.CounterThickness = model.CountertopEnabled ? model.CountertopThickness : 0.0;
                g.CountertopOverhang = model.CountertopOverhang;
                g.WallBottomPanelEnabled = model.WallBottomPanelEnabled;
                g.WallBottomPanelThickness = model.WallBottomPanelThickness;
                g.WallBottom = model.WallBottom;
                g.TopLine = model.TopLine;
                g.LeftTrim = model.LeftTrim;
                g.RightTrim = model.RightTrim;
                g.SyncAppearance = true;
                // Members are rebuilt from scratch in model order, and free boards are replaced by
                // copies of the model's boards.
                g.Members.Clear();
                g.FreeBoards = model.Boards.Select(fb => new ElevationFreeBoard
                {
                    Id = fb.Id,
                    Name = fb.Name,
                    X = fb.X,
                    Y = fb.Y,
                    Z = fb.Z,
                    Width = fb.Width,
                    Height = fb.Height,
                    Thickness = fb.Thickness,
                    Depth = fb.Depth,
                    Rotated90 = fb.Rotated90,
                    Joint = fb.Joint,
                    MaterialId = fb.MaterialId,
                }).ToList();

                var kept = new HashSet<string>(StringComparer.Ordinal);
                int order = 0;
                foreach (var grp in model.Groups)
                {
                    // Each group id is looked up as a product id; a miss means the group is new
                    // and a cabinet product is created for it.
                    var product = ProductStore.Find(db, tr, grp.Id);

                    ElevationLayer layer;
                    switch (grp.Kind)
                    {
                        case ComposerKind.Base:
                            layer = ElevationLayer.Base;
                            break;
                        case ComposerKind.Wall:
                            layer = ElevationLayer.Wall;
                            break;
                        case ComposerKind.Open:
                            layer = ElevationLayer.Open;
                            break;
                        default:
                            layer = ElevationLayer.Tall;
                            break;
                    }
                    WidthMode mode;
                    switch (grp.WidthMode)
                    {
                        case ComposerWidthMode.Fixed:
                            mode = WidthMode.Fixed;
                            break;
                        case ComposerWidthMode.Module:
                            mode = WidthMode.Module;
                            break;
                        default:
                            mode = WidthMode.Fill;
                            break;
                    }

                    var place = layout.Find(grp.Id);
                    // Width and height come from the layout when the group is placed; otherwise
                    // width falls back to WidthValue or 600. Depth uses the group override or the
                    // model's depth for the group.
                    double width = place?.Width ?? (grp.WidthValue > 0 ? grp.WidthValue : 600.0);
                    double depth = grp.Depth ?? model.DepthOf(grp);
                    double height = place?.Height ?? model.HeightOf(grp, layout.TopLine);

                    if (product == null)
                    {
                        CabinetSpec spec;
                        // As in ResolveCabinetSpec, a pending spec wins over a template, and Open
                        // groups use the Tall template.
                        if (customSpecs.TryGetValue(grp.Id, out var custom))
                        {
                            spec = custom.Clone();
                        }
                        else
                        {
                            CabinetTemplate template;
                            switch (grp.Kind)
                            {
                                case ComposerKind.Base:
                                    template = TemplateCatalog.Base();
                                    break;
                                case ComposerKind.Wall:
                                    template = TemplateCatalog.Wall();
                                    break;
                                default:
                                    template = TemplateCatalog.Tall();
                                    break;
                            }
                            spec = template.NewSpec(null, null, null);
                        }
                        spec.Width = width;
                        spec.Depth = depth;
                        spec.Height = height;
                        spec.Name = grp.Name;
                        // Same drawer seeding as in ResolveCabinetSpec, using this group's layout
                        // height. Groups that already have drawers keep them and their door count
                        // is not set.
                        if (grp.Door == ComposerDoor.Drawers && spec.Drawers.Count == 0)
                        {
                            spec.DoorCount = 0;
                            var drawerProduct = new Product { Name = grp.Name, Cabinet = spec };
                            string? rebuildError = null;
                            if (CabinetProducts.TryRebuild(drawerProduct, ref rebuildError))
                            {
                                var settings = new QuickDrawSettings();
                                settings.Drawer.Count = Math.Max(2, Math.Min(4, (int)Math.Round(height / 240.0)));
                                var added = CellEditor.AddDrawer(drawerProduct, width / 2.0, height / 2.0, settings, null);
                                if (added.Ok && added.Result.Cabinet != null)
                                    spec = added.Result.Cabinet;
                            }
                        }
                        else if (grp.Door != ComposerDoor.Drawers)
                        {
                            spec.DoorCount = DoorCountOf(grp.Door);
                        }

                        string? createError = null;
                        // The product is created from a one-off template whose prototype is the
                        // prepared spec, placed at the origin offset by the layout's X and Z.
                        product = CabinetFactory.Create(
                            new CabinetTemplate
                            {
                                Id = spec.TemplateId,
                                Name = grp.Name,
                                Version = spec.TemplateVersion,
                                Prototype = spec,
                            },
                            width, depth, height,
                            originX + (place?.X ?? 0.0), originY + (place?.Z ?? 0.0), ref createError);
                        // A creation failure aborts the whole apply, including products already
                        // saved in this transaction.
                        if (product == null)
                            return (false, string.Concat(StringTable.CreateFailedPrefix(), grp.Name, StringTable.ReasonSeparator(), createError), null);
                        product.Name = grp.Name;
                        ProductStore.Save(db, tr, product);
                    }
                    else if (product.Cabinet != null)
                    {
                        // An existing cabinet takes the pending spec if there is one, otherwise
                        // its own cabinet. Only depth and, for non-drawer groups, the door count
                        // are overlaid before it is replaced.
                        var spec = (customSpecs.TryGetValue(grp.Id, out var custom) ? custom : product.Cabinet).Clone();
                        spec.Depth = depth;
                        if (grp.Door != ComposerDoor.Drawers)
                            spec.DoorCount = DoorCountOf(grp.Door);
                        var replaced = CabinetEditor.Replace(product, spec);
                        if (!replaced.Ok)
                            return (false, string.Concat(StringTable.ReplaceFailedPrefix(), grp.Name, StringTable.ReasonSeparator(), replaced.Message), null);
                        product = replaced.Result;
                        product.Name = grp.Name;
                        ProductStore.Save(db, tr, product);
                    }

                    // A product without a cabinet is kept as a member unchanged and is not
                    // resaved.
                    kept.Add(product.Id);
                    g.Members.Add(new ElevationMember
                    {
                        ProductId = product.Id,
                        Layer = layer,
                        Mode = mode,
                        FixedWidth = mode == WidthMode.Fixed ? width : grp.WidthValue,
                        Order = order++,
                        DepthOverride = grp.Depth,
                        WallAlign = grp.WallAlign,
                        ElevationOverride = grp.Elevation,
                        HeightOverride = grp.Height,
                        LeftPanel = grp.LeftPanel,
                        RightPanel = grp.RightPanel,
                        LeftPanelRearFiller = grp.LeftPanelRearFiller,
                        RightPanelRearFiller = grp.RightPanelRearFiller,
                        PanelWrapTopBottomFiller = grp.PanelWrapTopBottomFiller,
                        StackGroup = grp.StackGroup,
                        MaterialId = grp.MaterialId,
                        DoorMaterialId = grp.DoorMaterialId,
                    });
                    // The group-wide module takes the width of the last Module group that has a
                    // positive width.
                    if (mode == WidthMode.Module && grp.WidthValue > 0)
                        g.Module = grp.WidthValue;
                }

                // Products that were members before but are no longer kept are deleted from the
                // drawing.
                foreach (var id in oldIds)
                {
                    if (!kept.Contains(id))
                        ProductStore.Delete(db, tr, id);
                }

                // A failed sync returns before commit, so the product changes above are rolled
                // back as well.
                if (!ElevationSync.ApplyElevation(db, tr, ed, g, placeAtOrigin))
                    return (false, StringTable.ElevationSyncFailed(), null);

                // Pending specs are cleared and reseeded from the saved products in the same
                // transaction, so later edits start from what was just written.
                customSpecs.Clear();
                var result = BuildModel(db, tr, g, customSpecs);
                tr.Commit();
                return (true, string.Format(StringTable.AppliedFormat(), g.Name, g.Members.Count), result);
            }
        }
    }
}
