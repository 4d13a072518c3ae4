/*
 * Connects the shared ComposerWindow to the AutoCAD drawing for one stored elevation group.
 * PushElevation reads the group in a short transaction and turns it into a ComposerModel through
 * BuildModel. While doing so it fills a session cache of cabinet specs keyed by product id, and
 * every host delegate then works on that cache. The edit handlers rebuild a draft product from
 * BuildSpec, apply ProductEditor intents, store the resulting spec in the cache and hand back a
 * cloned model. BuildPreview turns the same specs into Box3D pieces. WriteElevation is the only
 * path that changes the drawing: it writes products and the group in one transaction, deletes
 * products no longer listed and reseeds the cache from what it stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Composer;

namespace App.Cabinet.Ui
{
    /// <summary>
    /// Kitchen Composer — AutoCAD-facing glue around the shared ComposerWindow.
    /// The 3D viewport is fed Box3D lists only (ComposerHost.Preview3D).
    /// </summary>
    internal static class ElevationSync
    {
        /// <summary>
        /// Wires a ComposerHost to the drawing database and opens the shared
        /// ComposerWindow modally.
        ///
        /// The nine host delegates:
        ///   Apply            — writes to the drawing once placed, otherwise InsertToDrawing
        ///   InsertToDrawing  — asks for an insert point, then writes the elevation
        ///   EditGroupParams  — parameter sheet for one member
        ///   EditBoardPiece   — resize one board
        ///   EditBoardFace    — move one face of a board
        ///   MoveBoardPiece   — move one board
        ///   SetGroupMaterial — set group material
        ///   SetBoardMaterial — set board material
        ///   Preview3D        — return Box3D list for 3D viewport
        /// </summary>
        public static void PushElevation(Document doc, ElevationGroup grp)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            // Cache full specs by ProductId for interiors/construction not
            // represented in ComposerGroup.
            var customSpecs = new Dictionary<string, CabinetSpec>(StringComparer.Ordinal);

            // Seed composer model from stored elevation group
            ComposerModel seed;
            var drawingPointUsed = false;
            // An open-close transaction is enough here because the block only reads and is never
            // committed; BuildModel fills customSpecs as a side effect before any delegate can
            // run.
            using (var t = db.TransactionManager.StartOpenCloseTransaction())
            {
                seed = BuildModel(db, t, grp, customSpecs);
                var current = ElevationRepository.GetAll(db, t)
                    .FirstOrDefault(x => x.Id == grp.Id);
                // drawingPointUsed becomes true only when the stored group still exists and
                // ProductDrawer reports entries for at least one of its member products; it
                // decides whether Apply can write in place or must first ask for an insert point.
                drawingPointUsed = current is not null
                    && current.Members.Any(m => ProductDrawer.HasAnyEntries(db, t, m.ProductId));
            }

            // Set layout from stored group
            var origin = grp.OriginX;
            var originY = grp.OriginY;
            // A stored gap of zero or less falls back to 500. origin, originY and viewGap are
            // captured by the delegates below, so a point picked in InsertToDrawing moves the
            // origin for every later Apply.
            var viewGap = grp.ViewGap > 0 ? grp.ViewGap : 500.0;
            // window and host are declared as null first so the lambdas can refer to them: Apply
            // calls host.InsertToDrawing, and InsertToDrawing hides window while the user picks a
            // point.
            ComposerWindow window = null;
            ComposerHost host = null;

            // Every delegate closes over the same customSpecs, so edits, previews and writes all
            // share one cache of specs keyed by group id.
            host = new ComposerHost
            {
                Apply = model =>
                {
                    // Before anything has been drawn, Apply goes through InsertToDrawing so the
                    // first write has a picked origin; after that it rewrites at the current
                    // origin without preserveOrigin.
                    if (!drawingPointUsed)
                        return host.InsertToDrawing(model);

                    return WriteElevation(doc, grp.Id, origin, originY, viewGap, model, customSpecs);
                },

                // When Insert-to-drawing commits, ask the user to click an
                // insert point first.  Cancel leaves the scene and drawing untouched.
                InsertToDrawing = model =>
                {
                    // window is null only before the ComposerWindow is constructed; then there is
                    // nothing to hide, so the write uses the current origin directly.
                    if (window is null)
                        return WriteElevation(doc, grp.Id, origin, originY, viewGap,
                            model, customSpecs, preserveOrigin: true);

                    // StartUserInteraction hides the modal window for the point prompt and
                    // restores it when disposed, including on the cancel path.
                    using (ed.StartUserInteraction(window))
                    {
                        var options = new PromptPointOptions("\nNew elevation insert point: ")
                        {
                            AllowNone = false
                        };
                        var result = ed.GetPoint(options);
                        // Any status other than OK, such as Escape, returns a failure with a null
                        // model and leaves origin, originY and drawingPointUsed unchanged.
                        if (result.Status != PromptStatus.OK)
                            return (false, "Elvavio: elevation insertion canceled", null);

                        // The picked point becomes the new origin before the write. These captured
                        // locals are not restored if the write fails.
                        origin = result.Value.X;
                        originY = result.Value.Y;
                        var written = WriteElevation(doc, grp.Id, origin, originY, viewGap,
                            model, customSpecs, preserveOrigin: true);
                        // Only a successful write marks the drawing as used, so after a failed
                        // first insert the next Apply prompts again.
                        if (written.ok)
                            drawingPointUsed = true;
                        return written;
                    }
                },

                EditGroupParams = (model, id) => ShowGroupParams(model, id, customSpecs),

                EditBoardPiece = (model, groupId, boardId, wDelta, dDelta, hDelta) =>
                    ResizeBoard(model, groupId, boardId, wDelta, dDelta, hDelta, customSpecs),

                EditBoardFace = (model, groupId, boardId, faceIndex, delta) =>
                    ShiftBoardFace(model, groupId, boardId, faceIndex, delta, customSpecs),

                MoveBoardPiece = (model, groupId, boardId, dx, dz, dy) =>
                    MoveBoard(model, groupId, boardId, dx, dz, dy, customSpecs),

                SetGroupMaterial = (model, groupId, carcassMat, doorMat) =>
                    ApplyGroupMaterial(model, groupId, carcassMat, doorMat, customSpecs),

                SetBoardMaterial = (model, groupId, boardId, mat) =>
                    ApplyBoardMaterial(model, groupId, boardId, mat, customSpecs),

                // Return instantiated 3D pieces to the shared WPF viewport.
                Preview3D = model => BuildPreview(model, customSpecs)
            };

            // The seed model and the fully built host must exist before the window is built;
            // Theme.Current is read once here.
            window = new ComposerWindow(seed, host, Theme.Current);

            // ShowModalWindow blocks until the window closes, so every delegate runs inside this
            // call and customSpecs lives only for its duration.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);

            // Applied is read from the window after it closes; the screen update and the workbench
            // refresh are requested only in that case.
            if (window.Applied)
            {
                ed.UpdateScreen();
                WorkbenchHost.RequestIdleRefresh();
            }
        }

        /// <summary>
        /// Builds a ComposerModel from the stored elevation group and caches
        /// each member's cabinet spec by ProductId.
        /// </summary>
        private static ComposerModel BuildModel(
            Database db,
            Transaction tr,
            ElevationGroup grp,
            Dictionary<string, CabinetSpec> customSpecs = null)
        {
            // Load member products and cabinet specs
            var members = new List<(ElevationMember member, Product product, CabinetSpec spec)>();
            // Members are read in their stored Order. ReadProduct can yield null, and then product
            // and spec stay null and later steps fall back to defaults.
            foreach (var member in grp.Members.OrderBy(m => m.Order))
            {
                var product = ProductStore.ReadProduct(db, tr, member.ProductId);
                var spec = product?.Cabinet;
                members.Add((member, product, spec));

                // Specs are cached as clones, so edits made through the composer do not touch the
                // product object read here.
                if (customSpecs is not null && spec is not null)
                    customSpecs[member.ProductId] = spec.Clone();
            }

            // Compute depths from specs
            var totalDepth = grp.TotalDepth
                ?? members.Where(x => x.member.Layer != ElevationLayer.Wall
                                       && x.spec is not null)
                          .Select(x => x.spec.Depth)
                          .DefaultIfEmpty(600.0)
                          .Max();

            // A stored TotalDepth or WallDepth wins. Otherwise the deepest non-wall spec sets the
            // total depth and the deepest wall spec sets the wall depth, with 600 and 350 when no
            // such spec exists. For example, base specs of 560 and 600 give 600, and a group with
            // no wall members gives 350.
            var wallLayerDepth = grp.WallDepth
                ?? members.Where(x => x.member.Layer == ElevationLayer.Wall
                                       && x.spec is not null)
                          .Select(x => x.spec.Depth)
                          .DefaultIfEmpty(350.0)
                          .Max();

            // TotalHeight is the largest of the stored total, the top line and the base height
            // plus 200: a total of 0, a top line of 2100 and a base height of 870 give 2100. Zero
            // or negative panel thickness, counter thickness and overhang fall back to 18, 20 and
            // 20.
            var model = new ComposerModel
            {
                Id = grp.Id,
                Name = grp.Name,
                TotalLength = grp.WallLength,
                TotalHeight = Math.Max(grp.TotalHeight,
                                       Math.Max(grp.TopLine,
                                                grp.BaseHeight + 200)),
                TotalDepth = totalDepth,
                WallDepth = wallLayerDepth,
                WallGap = grp.WallGap,
                PanelThickness = grp.PanelThickness > 0 ? grp.PanelThickness : 18.0,
                BaseHeight = grp.BaseHeight,
                KickHeight = grp.KickHeight ?? 100.0,
                KickSetback = grp.KickSetback ?? 50.0,
                ContinuousKick = grp.ContinuousKick,
                HandleEnabled = grp.HandleEnabled,
                WallPreset = (ComposerWallPreset)grp.Wall,

                // countertop
                CountertopEnabled = grp.CountertopEnabled,
                CountertopThickness = grp.CounterThickness > 0 ? grp.CounterThickness : 20.0,
                CountertopOverhang = grp.CountertopOverhang > 0 ? grp.CountertopOverhang : 20.0,

                // back-wall bottom panel
                WallBottomPanelEnabled = grp.WallBottomPanelEnabled,
                WallBottomPanelThickness = grp.WallBottomPanelThickness > 0
                                          ? grp.WallBottomPanelThickness : 18.0,
                WallBottom = grp.WallBottom,

                TopLine = grp.TopLine,
                LeftTrim = grp.LeftTrim,
                RightTrim = grp.RightTrim,
            };

            // Populate Groups from members
            foreach (var (member, product, spec) in members)
            {
                // Any layer other than Base, Wall or Tall maps to ComposerKind.Box.
                var kind = member.Layer switch
                {
                    ElevationLayer.Base => ComposerKind.Base,
                    ElevationLayer.Wall => ComposerKind.Wall,
                    ElevationLayer.Tall => ComposerKind.Tall,
                    _ => ComposerKind.Box
                };

                // Width modes other than Fixed and Module map to Auto.
                var widthMode = member.Mode switch
                {
                    WidthMode.Fixed => ComposerWidthMode.Fixed,
                    WidthMode.Module => ComposerWidthMode.Module,
                    _ => ComposerWidthMode.Auto
                };

                // Determine door mode from spec drawers/doors
                var door = spec is null ? ComposerDoor.Doors
                         : spec.Drawers.Count > 0 ? ComposerDoor.Drawers
                         : spec.EffectiveDoorCount <= 0 ? ComposerDoor.Open
                         : spec.EffectiveDoorCount == 1 ? ComposerDoor.Left
                         : ComposerDoor.Doors;

                // End panel detection: check cabinet spec EndPanels
                var leftEndPanel = spec?.EndPanels.FirstOrDefault(p => p.Left);
                // The door mode above is chosen in this order: no spec gives Doors, any drawers
                // give Drawers, an effective door count of zero or less gives Open, one gives Left
                // and more gives Doors. A side then counts as panelled when either the member flag
                // or a spec end panel on that side is set, and the rear filler flags combine the
                // same way.
                var rightEndPanel = spec?.EndPanels.FirstOrDefault(p => !p.Left);

                // WidthValue holds the group's module size for Module members and the member's
                // FixedWidth otherwise; member material ids override the spec's carcass and door
                // materials only when not blank.
                var group = new ComposerGroup
                {
                    Id = member.ProductId,
                    Name = product?.Name ?? member.ProductId,
                    Kind = kind,
                    Door = door,
                    WidthMode = widthMode,
                    WidthValue = member.Mode == WidthMode.Module ? grp.Module : member.FixedWidth,
                    Depth = member.DepthOverride ?? spec?.Depth,
                    WallAlign = (ComposerWallAlign)member.WallAlign,
                    Elevation = member.ElevationOverride,
                    Height = member.HeightOverride,
                    LeftPanel = member.LeftPanel || leftEndPanel is not null,
                    RightPanel = member.RightPanel || rightEndPanel is not null,
                    LeftPanelRearFiller = member.LeftPanelRearFiller
                                          || (leftEndPanel?.RearFiller ?? false),
                    RightPanelRearFiller = member.RightPanelRearFiller
                                          || (rightEndPanel?.RearFiller ?? false),
                    PanelWrapTopBottomFiller = member.PanelWrapTopBottomFiller,
                    StackGroup = member.StackGroup,
                    MaterialId = !string.IsNullOrWhiteSpace(member.MaterialId)
                                ? member.MaterialId
                                : spec?.Materials.Carcass,
                    DoorMaterialId = !string.IsNullOrWhiteSpace(member.DoorMaterialId)
                                ? member.DoorMaterialId
                                : spec?.Materials.Door,
                };

                // Groups keep the order of the sorted member list, which WriteElevation later
                // stores back as Order 0, 1, 2 and so on.
                model.Groups.Add(group);
            }

            // Populate free boards
            foreach (var fb in grp.FreeBoards)
            {
                // Joint is converted by enum name through Enum.Parse, so FreeBoardJoint must
                // contain every ElevationBoardJoint name or this throws; WriteElevation converts
                // back the same way.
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
                    Joint = Enum.Parse<FreeBoardJoint>(fb.Joint.ToString()),
                    MaterialId = fb.MaterialId
                });
            }

            // The model carries no placements; ComposerLayout.Compute derives them from it each
            // time one of the handlers needs them.
            return model;
        }

        /// <summary>
        /// Seeds a default drawer stack into a spec that has none. The stub works on a clone. If the
        /// rebuild or AddDrawer fails, the spec comes back unchanged.
        /// </summary>
        private static CabinetSpec SeedDrawers(CabinetSpec spec, string name)
        {
            // The stub wraps a clone, so a failed rebuild leaves the caller's spec untouched;
            // TryRebuild must succeed before CellEditor can add drawers.
            var stub = new Product { Name = name, Cabinet = spec.Clone() };
            if (!CabinetProducts.TryRebuild(stub, out _)) return spec;
            var dq = new Zennevio.Core.QuickDrawSettings();
            // Drawer count is height divided by 240, rounded and clamped to 2 through 4. A height
            // of 720 gives 3. A height of 2100 gives round(8.75) = 9, clamped to 4. A height of
            // 600 gives 2.5, which Math.Round's default to-even rounding makes 2.
            dq.Drawer.Count = Math.Max(2, Math.Min(4, (int)Math.Round(spec.Height / 240.0)));
            // The stack is added at the cabinet's centre point, half the width and half the height
            // across.
            var outcome = CellEditor.AddDrawer(stub, spec.Width / 2.0, spec.Height / 2.0, dq);
            return outcome.Ok && outcome.Result.Cabinet is not null ? outcome.Result.Cabinet : spec;
        }

        /// <summary>The whole-front door count of a composer door mode; null leaves the template's.</summary>
        private static int? DoorCountOf(ComposerDoor door) => door switch
        {
            ComposerDoor.Open => 0,
            ComposerDoor.Left => 1,
            ComposerDoor.Doors => 2,
            _ => null
        };

        /// <summary>
        /// Maps a single ComposerGroup + placement to a CabinetSpec.
        /// Seeds from the cached spec if present; otherwise builds from
        /// template defaults.
        /// </summary>
        private static CabinetSpec BuildSpec(
            ComposerModel model,
            ComposerGroup group,
            ComposerPlace place,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            // Start from existing spec to preserve materials and construction
            CabinetSpec spec;
            // A cached spec keeps any construction edited earlier in this session; cloning it
            // keeps the cache entry unchanged while this copy is adjusted below.
            if (customSpecs.TryGetValue(place.GroupId, out var existing))
            {
                spec = existing.Clone();
            }
            else
            {
                // Default spec from template (new member added via composer)
                var template = place.Kind switch
                {
                    ComposerKind.Base => TemplateCatalog.Base(),
                    ComposerKind.Wall => TemplateCatalog.Wall(),
                    _ => TemplateCatalog.Tall()
                };
                // With no cache entry, Base uses the base template, Wall the wall template, and
                // every other kind, Box included, the tall template.
                spec = template.NewSpec();
            }

            // Override dimensions from placements
            spec.Width = Math.Max(150, place.OuterRight - place.OuterX);
            // Width spans OuterX to OuterRight, so end panels fall inside the cabinet width. Each
            // dimension is floored at 150, so a place 100 wide still yields a spec 150 wide.
            spec.Depth = Math.Max(150, place.Depth);
            spec.Height = Math.Max(150, place.Height);

            // Gap/handle/kick from composer model (global settings)
            spec.WallGap = model.WallGap;
            // Every kind takes the model's wall gap and handle flag. Wall and tall cabinets lose
            // their kick, and only the other kinds take kick height, setback and continuity from
            // the model.
            spec.Handle.Enabled = model.HandleEnabled;
            if (place.Kind == ComposerKind.Wall || place.Kind == ComposerKind.Tall)
            {
                spec.KickHeight = 0;
                spec.ContinuousKick = false;
                if (place.Kind == ComposerKind.Tall)
                {
                    // A tall cabinet's door count is cleared and its minimum height lowered to at
                    // most 120, though a non-null group below sets the door count again from its
                    // door mode.
                    spec.Limits.MinHeight = Math.Min(spec.Limits.MinHeight, 120);
                    spec.DoorCount = 0;
                }
            }
            else
            {
                spec.KickHeight = model.KickHeight;
                spec.KickSetback = model.KickSetback;
                spec.ContinuousKick = model.ContinuousKick;
            }

            // Group-level overrides from composer
            if (group is not null)
            {
                // Drawer groups get no doors. Any other mode drops all drawers and takes its door
                // count from DoorCountOf: 0 for Open, 1 for Left and 2 for Doors.
                if (group.Door == ComposerDoor.Drawers)
                {
                    // A drawer group carries no doors; an empty shell gets a
                    // default drawer stack seeded.
                    spec.DoorCount = 0;
                    if (spec.Drawers.Count == 0)
                        spec = SeedDrawers(spec, group.Name);
                }
                else
                {
                    spec.Drawers.Clear();
                    spec.DoorCount = DoorCountOf(group.Door);
                }

                // End panels and panel wrap fillers
                ApplyPanels(spec, model.PanelThickness, group);

                // Material overrides
                if (!string.IsNullOrWhiteSpace(group.MaterialId))
                    spec.Materials.Carcass = group.MaterialId.Trim();
                if (!string.IsNullOrWhiteSpace(group.DoorMaterialId))
                    spec.Materials.Door = group.DoorMaterialId.Trim();
            }

            // With a null group, only size, gap, handle and kick are applied; panels, door mode
            // and materials keep the cached or template values.
            return spec;
        }

        /// <summary>
        /// Applies the per-group end panel toggles and, with panel wrap on,
        /// the 80 mm deep top/bottom filler pieces.
        /// </summary>
        private static void ApplyPanels(CabinetSpec spec, double thickness, ComposerGroup group)
        {
            // End panels — apply per-group toggles
            ApplyEndPanel(true, group.LeftPanel, group.LeftPanelRearFiller);
            // Both sides are applied before the fillers; the filler step reads only the group's
            // flags, not the updated panel list.
            ApplyEndPanel(false, group.RightPanel, group.RightPanelRearFiller);

            // Panel wrap filler — top/bottom 80 mm gap-filling filler pieces
            if (group.LeftPanel || group.RightPanel)
            {
                // Fillers are touched only when at least one end panel is on and panel wrap is
                // enabled; otherwise existing top and bottom fillers are left as they are.
                if (group.PanelWrapTopBottomFiller)
                {
                    // Top filler (80 mm deep, gaps 1 mm)
                    if (spec.TopFiller is null)
                        spec.TopFiller = new FillerSpec
                        {
                            Style = FillerStyle.Standard,
                            Width = thickness,
                            Depth = 80.0,
                            CabinetGap = 1.0,
                            WallGap = 1.0,
                        };
                    else if (spec.TopFiller.Style == FillerStyle.None)
                    {
                        // An existing filler of style None is switched back on. Its width is
                        // replaced by the panel thickness only when under 1 mm, and its depth and
                        // gaps are kept.
                        spec.TopFiller.Style = FillerStyle.Standard;
                        if (spec.TopFiller.Width < 1.0)
                            spec.TopFiller.Width = thickness;
                    }

                    // Bottom filler only when no kick (toe-kick exists → no bottom filler needed)
                    var kickH = spec.KickHeight ?? spec.KickHeightDefault;
                    // A null KickHeight falls back to KickHeightDefault, and a kick of at most a
                    // millionth counts as none. A base cabinet with a kick of 100 therefore gets
                    // no bottom filler. Wall and tall kinds, whose kick BuildSpec has just set to
                    // 0, do get one.
                    if (kickH <= 0.000001)
                    {
                        if (spec.BottomFiller is null)
                            spec.BottomFiller = new FillerSpec
                            {
                                Style = FillerStyle.Standard,
                                Width = thickness,
                                Depth = 80.0,
                                CabinetGap = 1.0,
                                WallGap = 1.0,
                            };
                        else if (spec.BottomFiller.Style == FillerStyle.None)
                        {
                            spec.BottomFiller.Style = FillerStyle.Standard;
                            if (spec.BottomFiller.Width < 1.0)
                                spec.BottomFiller.Width = thickness;
                        }
                    }
                    else
                    {
                        // Kick present → remove any existing bottom filler
                        if (spec.BottomFiller is not null)
                            spec.BottomFiller = null;
                    }
                }
            }

            void ApplyEndPanel(bool left, bool enabled, bool rearFiller)
            {
                // Only the first panel on each side is looked at; a disabled side removes that one
                // panel.
                var panel = spec.EndPanels.FirstOrDefault(p => p.Left == left);
                if (!enabled)
                {
                    if (panel is not null)
                        spec.EndPanels.Remove(panel);
                    return;
                }

                // A new panel gets a 1 mm cabinet gap. An existing panel keeps its own gap and
                // only takes the current thickness and rear filler flag.
                if (panel is null)
                {
                    spec.EndPanels.Add(new EndPanel
                    {
                        Left = left,
                        Thickness = thickness,
                        CabinetGap = 1.0,
                        RearFiller = rearFiller
                    });
                    return;
                }

                panel.Thickness = thickness;
                panel.RearFiller = rearFiller;
            }
        }

        /// <summary>
        /// Computes the 3D preview Box3D list from the visible composer model.
        /// Each built board becomes one Box3D from its Min/Max bounds, with its
        /// profile outline when it has one; a cabinet that fails to build is
        /// shown as plain boxes.
        /// </summary>
        private static IReadOnlyList<Box3D> BuildPreview(
            ComposerModel model,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            // The layout is recomputed on every preview call, so the pieces follow the model
            // passed in rather than any stored placement.
            var layout = ComposerLayout.Compute(model);
            var result = new List<Box3D>();

            // Elevation depth frame: +Y extends toward the viewer.
            double elevationDepth = Math.Max(
                model.WallGap + model.TotalDepth,
                layout.Places.Select(p => p.Y + p.Depth).DefaultIfEmpty(0.0).Max());

            // elevationDepth is the larger of the model's gap plus total depth and the deepest Y +
            // Depth among the places, 0 when there are none. Because of that, localOffsetY below
            // is never negative.
            foreach (var place in layout.Places)
            {
                var group = model.Find(place.GroupId);
                // BuildSpec reads the cache for each place, so board edits stored by the other
                // handlers show here without any drawing write. group may be null, and BuildSpec
                // then skips the group overrides.
                var spec = BuildSpec(model, group, place, customSpecs);

                // Offset from per-group depth, not model.TotalDepth, so wall
                // cabinets stay anchored to the correct front face.
                var groupDepth = place.Depth;
                // The box spans elevationDepth − Y − depth to elevationDepth − Y, so each front
                // face sits at elevationDepth − Y. With WallGap 20 and TotalDepth 600,
                // elevationDepth is 620 unless a place reaches further. A base place at Y 20 and
                // depth 600 then spans 0 to 600, and a wall place at Y 20 and depth 350 spans 250
                // to 600.
                var localOffsetY = elevationDepth - place.Y - groupDepth;

                var build = CabinetBuilder.Build(spec);
                // When CabinetBuilder fails, the cabinet is shown as one carcass box between X and
                // X + Width, plus a side box for each end panel with a positive size, so the
                // viewport still shows its footprint.
                if (!build.Ok)
                {
                    result.Add(new Box3D(
                        place.X, localOffsetY, place.Z,
                        place.X + place.Width, localOffsetY + groupDepth, place.Top,
                        group?.Name ?? place.GroupId,
                        Box3DKind.Panel, 'Z', null,
                        place.GroupId,
                        StringTable.GetCachedString703(),
                        false, null));
                    if (place.PanelLeft > 0)
                        result.Add(new Box3D(
                            place.OuterX, localOffsetY, place.Z,
                            place.X, localOffsetY + groupDepth, place.Top,
                            StringTable.GetCachedString704(),
                            Box3DKind.Panel, 'Z', null,
                            place.GroupId,
                            StringTable.GetCachedString336(),
                            false, null));
                    if (place.PanelRight > 0)
                        result.Add(new Box3D(
                            place.X + place.Width, localOffsetY, place.Z,
                            place.OuterRight, localOffsetY + groupDepth, place.Top,
                            StringTable.GetCachedString705(),
                            Box3DKind.Panel, 'Z', null,
                            place.GroupId,
                            StringTable.GetCachedString339(),
                            false, null));
                    continue;
                }

                foreach (var board in build.Boards)
                {
                    // Doors and drawer fronts render as Door, backs as Back, kicks and fillers as
                    // Trim, and every other role as Panel.
                    var kind = board.Role is BoardRole.Door or BoardRole.DrawerFront ? Box3DKind.Door
                        : board.Role == BoardRole.Back ? Box3DKind.Back
                        : board.Role is BoardRole.Kick or BoardRole.Filler ? Box3DKind.Trim
                        : Box3DKind.Panel;

                    var axis = 'Z';
                    IReadOnlyList<System.Windows.Point> outline = null;
                    var profile = board.Profile;
                    // A profile with fewer than three points cannot form an outline, so such a
                    // board stays a plain box with axis Z and no outline.
                    if (profile is not null && profile.Points is not null && profile.Points.Count >= 3)
                    {
                        axis = profile.ExtrudeAxis switch
                        {
                            Axis.X => 'X',
                            Axis.Y => 'Y',
                            _ => 'Z'
                        };
                        // Outline points are moved into the plane across the extrude axis. X
                        // extrusions use (offset Y + U, Z + V), Y extrusions use (X + U, Z + V),
                        // and all others use (X + U, offset Y + V).
                        outline = profile.ExtrudeAxis switch
                        {
                            Axis.X => profile.Points
                                .Select(p => new System.Windows.Point(localOffsetY + p.U, place.Z + p.V))
                                .ToList(),
                            Axis.Y => profile.Points
                                .Select(p => new System.Windows.Point(place.X + p.U, place.Z + p.V))
                                .ToList(),
                            _ => profile.Points
                                .Select(p => new System.Windows.Point(place.X + p.U, localOffsetY + p.V))
                                .ToList()
                        };
                    }

                    // A board without its own material gets one from MaterialAssign, which is
                    // given a throwaway product wrapping the built spec.
                    var material = board.MaterialId;
                    if (string.IsNullOrWhiteSpace(material))
                        material = MaterialAssign.Resolve(new Product { Cabinet = spec }, board);

                    // Board Min and Max are local to the cabinet and are offset by OuterX, the
                    // depth offset and place.Z; board.Id is stored next to the group id in each
                    // piece.
                    result.Add(new Box3D(
                        place.OuterX + board.Min.X,
                        localOffsetY + board.Min.Y,
                        place.Z + board.Min.Z,
                        place.OuterX + board.Max.X,
                        localOffsetY + board.Max.Y,
                        place.Z + board.Max.Z,
                        board.Name,
                        kind,
                        axis,
                        outline,
                        place.GroupId,
                        board.Id,
                        false,
                        material));
                }
            }

            return result;
        }

        /// <summary>
        /// Opens the parameter sheet for one member and writes the edited
        /// spec back into the spec cache and the composer model.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) ShowGroupParams(
            ComposerModel model,
            string groupId,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            // A group missing from the model returns a failure with no model before any window
            // opens.
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            var layout = ComposerLayout.Compute(model);
            var place = layout.Find(groupId);
            // A group the layout did not place still gets a spec, through a placement built here
            // at X 0. Its width is WidthValue or 600, and its elevation, height, gap and depth
            // come from the model.
            if (place is null)
            {
                place = new ComposerPlace(
                    groupId,
                    group.Kind,
                    0,
                    group.WidthValue > 0 ? group.WidthValue : 600,
                    model.ElevationOf(group),
                    model.HeightOf(group, model.TopLine),
                    model.WallGap,
                    model.DepthOf(group),
                    0,
                    0);
            }

            var spec = BuildSpec(model, group, place, customSpecs);

            // result stays null unless the sheet's apply callback succeeds, which is how closing
            // the sheet without applying is told apart afterwards.
            CabinetSpec result = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                ParamSheetFactory.CreateParamsWindow(
                group.Name,
                "Elvavio: " + model.Name,
                spec,
                edited =>
                {
                    // Each apply is first checked by rebuilding a product around a clone; a
                    // failing rebuild returns its message and a null spec instead of storing
                    // anything.
                    if (!Zennevio.Core.CabinetProducts.TryRebuild(
                        new Product { Name = group.Name, Cabinet = edited.Clone() },
                        out var probeMsg)) return (false, probeMsg, null);
                    // The accepted spec is cloned out of the sheet, so later changes inside the
                    // sheet do not alter result; a later successful apply replaces it.
                    result = edited.Clone();
                    return (true, $"Elvavio: {group.Name} 已套用", result);
                },
                false,
                null));

            if (result is null)
                return (false, "Elvavio: 已离开设置", null);

            // Cache the result spec
            customSpecs[groupId] = result.Clone();

            // Re-apply to composer model
            var updated = model.Clone();
            // Only fields the model also holds are copied back: depth, end panels and rear
            // fillers, and the door mode by the same ladder as BuildModel. The handle and
            // continuous kick flags are also copied back, and they are model-wide, so they change
            // for every group.
            var updatedGroup = updated.Find(groupId);
            if (updatedGroup is not null)
            {
                updatedGroup.Depth = result.Depth;
                updatedGroup.LeftPanel = result.EndPanels.Any(p => p.Left);
                updatedGroup.RightPanel = result.EndPanels.Any(p => !p.Left);
                updatedGroup.LeftPanelRearFiller = result.EndPanels.FirstOrDefault(p => p.Left)?.RearFiller ?? false;
                updatedGroup.RightPanelRearFiller = result.EndPanels.FirstOrDefault(p => !p.Left)?.RearFiller ?? false;
                updatedGroup.Door = result.Drawers.Count > 0 ? ComposerDoor.Drawers
                                  : result.EffectiveDoorCount <= 0 ? ComposerDoor.Open
                                  : result.EffectiveDoorCount == 1 ? ComposerDoor.Left
                                  : ComposerDoor.Doors;
            }
            updated.HandleEnabled = result.Handle.Enabled;
            updated.ContinuousKick = result.ContinuousKick;

            return (true, $"Elvavio: edited {group.Name}", updated);
        }

        /// <summary>
        /// Rebuilds a product from the visible model, resizes one board and
        /// caches the edited spec.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) ResizeBoard(
            ComposerModel model,
            string groupId,
            string targetPieceId,
            double dw,
            double dh,
            double dd,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            // place must come from the current layout; unlike the parameter sheet, the board edits
            // fail when the group was not placed.
            var layout = ComposerLayout.Compute(model);
            var place = layout.Find(groupId);
            if (place is null)
                return (false, "Elvavio: 图中未找到该柜体", null);

            var spec = BuildSpec(model, group, place, customSpecs);
            var draft = new Product { Name = group.Name, Cabinet = spec.Clone() };
            // The draft is rebuilt from a clone of BuildSpec's result so FindBoard can locate the
            // board by id among freshly generated parts.
            var rebuilt = Zennevio.Core.CabinetProducts.TryRebuild(draft, out var rebuildMsg);
            if (!rebuilt) return (false, rebuildMsg, null);

            var board = draft.FindBoard(targetPieceId);
            if (board is null)
                return (false, $"Elvavio: 未找到板件 {targetPieceId}", null);

            var intents = new List<Zennevio.Core.EditIntent>();
            // dw, dh and dd are target sizes, not deltas. A non-positive value skips that axis, as
            // does one within 0.05 of the current size. Otherwise the intent moves the Right, Top
            // or Back face by the target minus the current size: a board 560 along X with dw 600
            // gives Right +40.
            if (dw > 0 && Math.Abs(dw - board.Size(Zennevio.Core.Axis.X)) > 0.05)
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Right, dw - board.Size(Zennevio.Core.Axis.X)));
            if (dh > 0 && Math.Abs(dh - board.Size(Zennevio.Core.Axis.Y)) > 0.05)
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Top, dh - board.Size(Zennevio.Core.Axis.Y)));
            if (dd > 0 && Math.Abs(dd - board.Size(Zennevio.Core.Axis.Z)) > 0.05)
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Back, dd - board.Size(Zennevio.Core.Axis.Z)));

            // No change is reported as success with a null model rather than as an error.
            if (intents.Count == 0) return (true, "Elvavio: 尺寸无变化", null);
            var outcome = Zennevio.Core.ProductEditor.Apply(draft, intents);
            if (!outcome.Ok) return (false, outcome.Message, null);

            // The edited spec goes into the cache, while the cloned model takes only the new depth
            // and whether each side still has an end panel.
            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            var updated = model.Clone();
            var ug = updated.Find(groupId);
            if (ug is not null)
            {
                ug.Depth = outcome.Result.Cabinet.Depth;
                ug.LeftPanel = outcome.Result.Cabinet.EndPanels.Any(p => p.Left);
                ug.RightPanel = outcome.Result.Cabinet.EndPanels.Any(p => !p.Left);
            }
            return (true, $"Elvavio: 已编辑 {board.Name}", updated);
        }

        /// <summary>Moves one selected face of a board by a signed delta.</summary>
        private static (bool ok, string message, ComposerModel model) ShiftBoardFace(
            ComposerModel model,
            string groupId,
            string targetPieceId,
            int faceIndex,
            double delta,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            var layout = ComposerLayout.Compute(model);
            var place = layout.Find(groupId);
            if (place == null)
                return (false, "Elvavio: 图中未找到该柜体", null);

            var spec = BuildSpec(model, group, place, customSpecs);
            var draft = new Product { Name = group.Name, Cabinet = spec.Clone() };
            var rebuilt = Zennevio.Core.CabinetProducts.TryRebuild(draft, out var rebuildMsg);
            if (!rebuilt) return (false, rebuildMsg, null);

            var board = draft.FindBoard(targetPieceId);
            if (board is null)
                return (false, $"Elvavio: 未找到板件 {targetPieceId}", null);

            // Face indices 0 to 4 map to Left, Right, Bottom, Top and Front; any other index,
            // negatives included, means Back.
            var face = faceIndex switch
            {
                0 => Zennevio.Core.Face.Left,
                1 => Zennevio.Core.Face.Right,
                2 => Zennevio.Core.Face.Bottom,
                3 => Zennevio.Core.Face.Top,
                4 => Zennevio.Core.Face.Front,
                _ => Zennevio.Core.Face.Back
            };
            var outcome = Zennevio.Core.ProductEditor.Apply(draft,
                new[] { new Zennevio.Core.EditIntent(targetPieceId, face, delta) });
            if (!outcome.Ok) return (false, outcome.Message, null);

            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            var updated = model.Clone();
            var ug = updated.Find(groupId);
            if (ug is not null)
            {
                ug.Depth = outcome.Result.Cabinet.Depth;
                // A width or height change of more than 0.2 is written into the model. A width
                // change switches the group to Fixed at the new width rounded to 0.1, and a height
                // change becomes the height override.
                if (Math.Abs(outcome.Result.Cabinet.Width - spec.Width) > 0.2)
                {
                    ug.WidthMode = ComposerWidthMode.Fixed;
                    ug.WidthValue = Math.Round(outcome.Result.Cabinet.Width, 1);
                }
                if (Math.Abs(outcome.Result.Cabinet.Height - spec.Height) > 0.2)
                    ug.Height = Math.Round(outcome.Result.Cabinet.Height, 1);
            }
            // The delta prints with an explicit sign and no decimals: 12.6 shows as +13, −3 as -3
            // and 0 as +0.
            return (true, $"Elvavio: refreshed {board.Name}: {delta:+0;-0} mm", updated);
        }

        /// <summary>
        /// Moves a panel by rebuilding the visible product and shifting both
        /// opposite faces along each axis by the same signed delta.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) MoveBoard(
            ComposerModel model,
            string groupId,
            string targetPieceId,
            double dx,
            double dy,
            double dz,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            var layout = ComposerLayout.Compute(model);
            var place = layout.Find(groupId);
            if (place is null)
                return (false, "Elvavio: 图中未找到该柜体", null);

            var spec = BuildSpec(model, group, place, customSpecs);
            var draft = new Product { Name = group.Name, Cabinet = spec.Clone() };
            var rebuilt = Zennevio.Core.CabinetProducts.TryRebuild(draft, out var rebuildMsg);
            if (!rebuilt) return (false, rebuildMsg, null);

            var board = draft.FindBoard(targetPieceId);
            if (board is null)
                return (false, $"Elvavio: 未找到板件 {targetPieceId}", null);

            var intents = new List<Zennevio.Core.EditIntent>();
            // An axis whose delta is below 0.5 in size is ignored. Each move pairs the negated
            // delta on the lower face with the delta on the upper face, so dx 10 gives Left −10
            // and Right +10.
            if (Math.Abs(dx) >= 0.5)
            {
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Left, -dx));
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Right, dx));
            }
            if (Math.Abs(dy) >= 0.5)
            {
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Bottom, -dy));
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Top, dy));
            }
            if (Math.Abs(dz) >= 0.5)
            {
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Front, -dz));
                intents.Add(new Zennevio.Core.EditIntent(targetPieceId, Zennevio.Core.Face.Back, dz));
            }

            // When all three deltas are below 0.5, success is returned with a null model.
            if (intents.Count == 0)
                return (true, "Elvavio: 无位移", null);

            var outcome = Zennevio.Core.ProductEditor.Apply(draft, intents);
            if (!outcome.Ok) return (false, outcome.Message, null);

            // Only the cache changes, and the model comes back as an unchanged clone; BuildPreview
            // and WriteElevation see the moved board through the cache.
            customSpecs[groupId] = outcome.Result.Cabinet.Clone();
            return (true, $"Elvavio: 已移动 {board.Name}", model.Clone());
        }

        /// <summary>
        /// Sets carcass and/or door material on a whole group.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) ApplyGroupMaterial(
            ComposerModel model,
            string groupId,
            string carcassMat,
            string doorMat,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            // place may be null here. The model is still updated, but the spec cache is refreshed
            // only for a placed group.
            var place = ComposerLayout.Compute(model).Find(groupId);

            var updated = model.Clone();
            var ug = updated.Find(groupId);
            // A blank input clears the group's override by storing null, and a non-blank one is
            // trimmed.
            ug.MaterialId = string.IsNullOrWhiteSpace(carcassMat) ? null : carcassMat.Trim();
            ug.DoorMaterialId = string.IsNullOrWhiteSpace(doorMat) ? null : doorMat.Trim();

            // Rebuild spec with new materials
            if (place is not null)
            {
                var spec = BuildSpec(updated, ug, place, customSpecs);
                // BuildSpec has already applied non-blank overrides; these lines also turn a
                // cleared override into the fixed fallback name instead of keeping the cached
                // material.
                spec.Materials.Carcass = ug.MaterialId ?? "White Ash";
                spec.Materials.Door = ug.DoorMaterialId ?? "White Ash";
                customSpecs[groupId] = spec;
            }

            return (true, $"Elvavio: 已设置 {ug.Name} 材质", updated);
        }

        /// <summary>
        /// Sets or clears the material override of one named part of a group.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) ApplyBoardMaterial(
            ComposerModel model,
            string groupId,
            string targetPieceId,
            string materialId,
            Dictionary<string, CabinetSpec> customSpecs)
        {
            var group = model.Find(groupId);
            if (group is null)
                return (false, "Elvavio: member not found", null);

            var layout = ComposerLayout.Compute(model);
            var place = layout.Find(groupId);
            if (place is null)
                return (false, "Elvavio: 图中未找到该柜体", null);

            var spec = BuildSpec(model, group, place, customSpecs);
            // PartMaterials is keyed by the board id. A blank material removes the key, and
            // otherwise the trimmed id is stored.
            if (string.IsNullOrWhiteSpace(materialId))
            {
                spec.PartMaterials.Remove(targetPieceId);
            }
            else
            {
                spec.PartMaterials[targetPieceId] = materialId.Trim();
            }
            // The spec goes into the cache while the model comes back as an unchanged clone, so
            // the new material shows only through specs built from the cache.
            customSpecs[groupId] = spec;

            var msg = string.IsNullOrWhiteSpace(materialId)
                ? "Elvavio: 已清除材质"
                : $"Elvavio: 已设置材质为 {materialId}";
            return (true, msg, model.Clone());
        }

        /// <summary>
        /// Creates or updates the persistent elevation group from the Composer
        /// model and writes it to the drawing in one transaction.
        /// </summary>
        private static (bool ok, string msg, ComposerModel model) WriteElevation(
            Document doc,
            string sourceId,
            double x,
            double y,
            double gap,
            ComposerModel model,
            Dictionary<string, CabinetSpec> customSpecs,
            bool preserveOrigin = false)
        {
            // The layout is checked before the document is locked, so a model with layout errors
            // fails with the error texts joined by semicolons and writes nothing.
            var layout = ComposerLayout.Compute(model);
            if (!layout.Ok)
                return (false, string.Join("; ", layout.Errors), null);

            var db = doc.Database;
            var editor = doc.Editor;
            using DocumentLock documentLock = doc.LockDocument();
            // One transaction covers every product write, every delete and the group itself. Each
            // early return below disposes it uncommitted, so all of them are rolled back together.
            using var tr = db.TransactionManager.StartTransaction();

            // The group is looked up again inside this transaction. If it is gone, a new one is
            // made at the given origin and gap, using the model's id or a 32-digit hex GUID when
            // that id is empty.
            var current = ElevationRepository.GetAll(db, tr)
                .FirstOrDefault(g => g.Id == sourceId);
            var group = current ?? new ElevationGroup
            {
                Id = string.IsNullOrEmpty(model.Id)
                    ? Guid.NewGuid().ToString("N")
                    : model.Id,
                OriginX = x,
                OriginY = y,
                ViewGap = gap
            };
            // Product ids are taken before the members are cleared, so products missing from the
            // new list can be deleted at the end.
            var oldProductIds = group.Members.Select(m => m.ProductId).ToList();

            // All changes go to a clone, so a failure part way leaves the group object read from
            // the repository as it was.
            var stored = group.Clone();
            // The stored origin moves only for an insert or a new group; a plain Apply keeps
            // whatever origin the group already has.
            if (preserveOrigin || current is null)
            {
                // Keep local x=0 at the picked elevation point.
                stored.OriginX = x;
                stored.OriginY = y;
            }
            stored.ViewGap = gap;
            stored.Name = string.IsNullOrWhiteSpace(model.Name)
                ? stored.Name
                : model.Name;
            stored.WallLength = model.TotalLength;
            stored.TotalHeight = model.TotalHeight;
            stored.TotalDepth = model.TotalDepth;
            stored.WallDepth = model.WallDepth;
            stored.WallGap = model.WallGap;
            stored.PanelThickness = model.PanelThickness > 0
                ? model.PanelThickness : 18.0;
            stored.BaseHeight = model.BaseHeight;
            stored.KickHeight = model.KickHeight;
            stored.KickSetback = model.KickSetback;
            stored.ContinuousKick = model.ContinuousKick;
            stored.HandleEnabled = model.HandleEnabled;
            stored.Wall = (WallPreset)model.WallPreset;
            stored.CountertopEnabled = model.CountertopEnabled;
            // Countertop thickness is saved as 0 when the countertop is off, which BuildModel
            // reads back as its default of 20.
            stored.CounterThickness = model.CountertopEnabled
                ? model.CountertopThickness : 0.0;
            stored.CountertopOverhang = model.CountertopOverhang;
            stored.WallBottomPanelEnabled = model.WallBottomPanelEnabled;
            stored.WallBottomPanelThickness = model.WallBottomPanelThickness;
            stored.WallBottom = model.WallBottom;
            stored.TopLine = model.TopLine;
            stored.LeftTrim = model.LeftTrim;
            stored.RightTrim = model.RightTrim;
            stored.SyncAppearance = true;
            // Members are rebuilt from scratch in model order below, and free boards are replaced
            // wholesale, converting Joint by name.
            stored.Members.Clear();
            stored.FreeBoards = model.Boards.Select(b => new ElevationFreeBoard
            {
                Id = b.Id,
                Name = b.Name,
                X = b.X,
                Y = b.Y,
                Z = b.Z,
                Width = b.Width,
                Height = b.Height,
                Thickness = b.Thickness,
                Depth = b.Depth,
                Rotated90 = b.Rotated90,
                Joint = Enum.Parse<ElevationBoardJoint>(b.Joint.ToString()),
                MaterialId = b.MaterialId
            }).ToList();

            var liveProductIds = new HashSet<string>(StringComparer.Ordinal);
            // order numbers the members 0, 1, 2 and so on in the model's group order.
            var order = 0;
            foreach (var groupModel in model.Groups)
            {
                // The group id is first tried as a product id; when no product with that id
                // exists, a new cabinet product is created.
                var product = ProductStore.ReadProduct(db, tr, groupModel.Id);
                var kind = groupModel.Kind switch
                {
                    ComposerKind.Base => ElevationLayer.Base,
                    ComposerKind.Wall => ElevationLayer.Wall,
                    ComposerKind.Tall => ElevationLayer.Tall,
                    _ => ElevationLayer.Box
                };
                var widthMode = groupModel.WidthMode switch
                {
                    ComposerWidthMode.Fixed => WidthMode.Fixed,
                    ComposerWidthMode.Module => WidthMode.Module,
                    _ => WidthMode.Auto
                };
                var place = layout.Find(groupModel.Id);
                // Width and height come from the layout when the group is placed, and otherwise
                // from WidthValue or 600 and the model's HeightOf. Depth prefers the group's own
                // value over DepthOf.
                var width = place?.Width
                    ?? (groupModel.WidthValue > 0 ? groupModel.WidthValue : 600);
                var depth = groupModel.Depth.HasValue
                    ? groupModel.Depth.Value
                    : model.DepthOf(groupModel);
                var height = place?.Height
                    ?? model.HeightOf(groupModel, layout.TopLine);

                if (product is null)
                {
                    // A new product starts from the cached spec or else from the kind's template,
                    // where every kind but Base and Wall uses the tall one; its size and name are
                    // then set from the model.
                    var baseSpec = customSpecs.TryGetValue(groupModel.Id, out var existing)
                        ? existing.Clone()
                        : (groupModel.Kind == ComposerKind.Base
                            ? TemplateCatalog.Base()
                            : groupModel.Kind == ComposerKind.Wall
                                ? TemplateCatalog.Wall() : TemplateCatalog.Tall())
                            .NewSpec();
                    baseSpec.Width = width;
                    baseSpec.Depth = depth;
                    baseSpec.Height = height;
                    baseSpec.Name = groupModel.Name;
                    // This follows SeedDrawers but works on baseSpec itself. With drawers chosen
                    // and none present, doors are cleared and a stack of round(height / 240),
                    // clamped to 2–4, is added at the centre. A failed rebuild or AddDrawer keeps
                    // baseSpec as it was.
                    if (groupModel.Door == ComposerDoor.Drawers
                        && baseSpec.Drawers.Count == 0)
                    {
                        baseSpec.DoorCount = 0;
                        var stub = new Product { Name = groupModel.Name, Cabinet = baseSpec };
                        if (CabinetProducts.TryRebuild(stub, out _))
                        {
                            var dq = new Zennevio.Core.QuickDrawSettings();
                            dq.Drawer.Count = Math.Max(2,
                                Math.Min(4, (int)Math.Round(height / 240.0)));
                            var outcome = CellEditor.AddDrawer(
                                stub, width / 2.0, height / 2.0, dq);
                            if (outcome.Ok && outcome.Result.Cabinet is not null)
                                baseSpec = outcome.Result.Cabinet;
                        }
                    }
                    else if (groupModel.Door != ComposerDoor.Drawers)
                    {
                        // A drawer group that already has drawers skips both branches and keeps
                        // its door count.
                        baseSpec.DoorCount = DoorCountOf(groupModel.Door);
                    }
                    // A template is built on the fly with baseSpec as prototype. The cabinet is
                    // placed at the group origin plus the place's X and Z, or at the origin itself
                    // when unplaced.
                    product = CabinetFactory.Create(new CabinetTemplate
                    {
                        Id = baseSpec.TemplateId,
                        Name = groupModel.Name,
                        Version = baseSpec.TemplateVersion,
                        Prototype = baseSpec
                    }, width, depth, height, x + (place?.X ?? 0),
                        y + (place?.Z ?? 0), out var productMessage);
                    // A failed creation aborts the whole write with the factory's message, and
                    // products written for earlier groups roll back with the transaction.
                    if (product is null)
                        return (false, $"Elvavio: 无法创建 {groupModel.Name} 的零件化柜体: "
                            + productMessage, null);
                    product.Name = groupModel.Name;
                    ProductStore.WriteProduct(db, tr, product);
                }
                else if (product.Cabinet is not null)
                {
                    // Replace the stored cabinet with the cached spec at the
                    // Composer depth and door mode.
                    var spec = (customSpecs.TryGetValue(groupModel.Id, out var cached)
                        ? cached : product.Cabinet).Clone();
                    // Only depth comes from the composer here; width and height stay as in the
                    // cached or stored spec when CabinetEditor.Replace rebuilds the product.
                    spec.Depth = depth;
                    // Drawer groups keep the spec's existing drawers and door count; a spec with
                    // no drawers gets a default drawer stack seeded.
                    if (groupModel.Door == ComposerDoor.Drawers)
                    {
                        if (spec.Drawers.Count == 0)
                        {
                            spec.DoorCount = 0;
                            spec = SeedDrawers(spec, groupModel.Name);
                        }
                    }
                    else
                    {
                        // Any mode other than Drawers removes the drawers and sets doors from
                        // DoorCountOf, as BuildSpec does.
                        spec.Drawers.Clear();
                        spec.DoorCount = DoorCountOf(groupModel.Door);
                    }
                    // Replace returns a new product; a failure aborts the write with the returned
                    // message, and everything written so far is rolled back.
                    var replaced = CabinetEditor.Replace(product, spec);
                    if (!replaced.Ok)
                        return (false, StringTable.GetCachedString731() + groupModel.Name
                            + StringTable.GetCachedString730() + replaced.Message, null);
                    product = replaced.Result;
                    product.Name = groupModel.Name;
                    ProductStore.WriteProduct(db, tr, product);
                }

                // The product's own id is recorded, since a created product can carry an id
                // different from the group id; the member list and the deletion check both use it.
                liveProductIds.Add(product.Id);
                stored.Members.Add(new ElevationMember
                {
                    ProductId = product.Id,
                    Layer = kind,
                    Mode = widthMode,
                    FixedWidth = widthMode == WidthMode.Fixed ? width
                               : groupModel.WidthValue,
                    Order = order++,
                    DepthOverride = groupModel.Depth,
                    WallAlign = (ElevationWallAlign)groupModel.WallAlign,
                    ElevationOverride = groupModel.Elevation,
                    HeightOverride = groupModel.Height,
                    LeftPanel = groupModel.LeftPanel,
                    RightPanel = groupModel.RightPanel,
                    LeftPanelRearFiller = groupModel.LeftPanelRearFiller,
                    RightPanelRearFiller = groupModel.RightPanelRearFiller,
                    PanelWrapTopBottomFiller = groupModel.PanelWrapTopBottomFiller,
                    StackGroup = groupModel.StackGroup,
                    MaterialId = groupModel.MaterialId,
                    DoorMaterialId = groupModel.DoorMaterialId
                });
                // The last Module group with a positive width sets the group's module size. Since
                // BuildModel gives every Module member that one value, different module widths end
                // up shared.
                if (widthMode == WidthMode.Module && groupModel.WidthValue > 0)
                    stored.Module = groupModel.WidthValue;
            }

            // Keep the persistent group exactly equal to the visible Composer
            // member list.  Deleted products must not survive as orphans.
            foreach (var oldId in oldProductIds)
                if (!liveProductIds.Contains(oldId))
                    ProductStore.DeleteProductData(db, tr, oldId);

            // ApplyElevation gets preserveOrigin as well. A false return aborts with everything in
            // the transaction undone, deleted products included.
            if (!ElevationSynchronizer.ApplyElevation(db, tr, editor, stored, preserveOrigin))
                return (false, "Elvavio: 绘图中保存立面组失败", null);

            // Rebuild the model and the spec cache from what was stored.
            customSpecs.Clear();
            // The cache is cleared and rebuilt inside the still-open transaction, so BuildModel
            // reads the products just written and the returned model uses their ids; the commit
            // happens only after this.
            var refreshed = BuildModel(db, tr, stored, customSpecs);
            tr.Commit();
            return (true, $"Elvavio: 已写入 {stored.Name}，{stored.Members.Count} 个构件", refreshed);
        }
    }
}
