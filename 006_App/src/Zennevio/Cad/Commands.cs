/*
 * AutoCAD commands that create, inspect, edit and redraw cabinet products kept in the drawing.
 * Most commands follow the same path. They pass a license gate and take the active document. They
 * prompt through HudOverlay or the Editor and read the picked product with ProductStore inside an
 * open-close transaction. The product is then changed through CabinetFactory, CabinetEditor or
 * Sections, and the result is stored with ProductStore.WriteProduct followed by
 * ProductDrawer.DrawProduct in one committed transaction. Products in an elevation group are
 * routed through ElevationRepository, ElevationEngine and ElevationSynchronizer. The class keeps
 * no state between calls, and the private helpers (PromptPick, ApplyOutcome and the prompt
 * wrappers) are shared by the commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench.Admin;
using ADServices = Autodesk.AutoCAD.ApplicationServices;
using App.Cabinet.Ui;
using Localization;

namespace Zennevio.Cad
{
    /// <summary>
    /// Command entry points registered with AutoCAD. There are no fields, so each command starts
    /// again from the active document and from whatever it reads out of the drawing database.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>
        /// Places one free-standing board. After the license check it asks for an origin, then a
        /// width (default 800), then a height (default 720). The thickness is fixed at 18.
        /// </summary>
        [CommandMethod("SJ2_BOARD")]
        public void CreateBoard()
        {
            // The license gate runs before anything reads the document. A false result ends the
            // command without any message from this code.
            if (!LicenseHost.Ensure(StringTable.GetCachedString490())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            // When no drawing is active there is nothing to write into, so the command ends
            // quietly.
            if (doc == null) return;
            var ed = doc.Editor;

            // Any status other than OK ends the command, including an empty Enter at the origin
            // prompt.
            var origin = HudOverlay.GetPointWithHud(ed, StringTable.GetCachedString491(), null);
            if (origin.Status != PromptStatus.OK) return;

            // Height is only asked for when width came back, so cancelling the width skips the
            // height prompt. PromptDouble turns an empty Enter into the shown default, so pressing
            // Enter twice gives an 800 by 720 board.
            double? w = PromptDouble(ed, StringTable.GetCachedString25(), 800);
            double? h = w.HasValue ? PromptDouble(ed, StringTable.GetCachedString29(), 720) : null;
            if (w is null || h is null) return;

            // Only X and Y of the picked origin are passed on, and the Z coordinate is dropped.
            var product = ProductFactory.SingleBoard(
                StringTable.GetCachedString33(),
                w.Value, h.Value, 18,
                origin.Value.X, origin.Value.Y);

            // The product record is written and then drawn in the same transaction, and Commit
            // runs only after both. If either call throws, the transaction is disposed without a
            // commit and nothing from this command stays in the drawing.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ProductStore.WriteProduct(doc.Database, tr, product);
                ProductDrawer.DrawProduct(doc.Database, tr, product, false, false, null);
                tr.Commit();
            }

            // The confirmation repeats the accepted width and height, formatted with the same
            // table format string used for sizes throughout this class.
            ed.WriteMessage(StringTable.GetCachedString492()
                + w.Value.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString23()
                + h.Value.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString493());
        }

        /// <summary>
        /// Lets the user pick a template from the built-in ones, the admin default or a saved
        /// custom one, then hands placement and sizing to PlaceCabinet.
        /// </summary>
        [CommandMethod("SJ2_CABINET")]
        public void CreateCabinet()
        {
            if (!LicenseHost.Ensure(StringTable.GetCachedString494())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // The admin settings are loaded once here and passed on, so PlaceCabinet does not load
            // them again.
            var admin = AdminSettings.Load();
            var gen = admin.General;
            // The default template is looked up by the admin's id and name. When nothing matches,
            // the built-in base template is used, so def is never null.
            var def = TemplateCatalog.FindDefault(gen.DefaultTemplateId, gen.DefaultTemplate)
                      ?? TemplateCatalog.Base();
            // Saved templates are read before the prompt is built, because their count decides
            // whether the custom-template keyword is offered.
            var saved = TemplateStore.List();

            // AllowNone lets an empty Enter through as status None, which the branch below maps to
            // the default template shown in the prompt text.
            var opt = new PromptKeywordOptions(StringTable.GetCachedString495() + def.Name + StringTable.GetCachedString416())
            { AllowNone = true };
            opt.Keywords.Add(StringTable.GetCachedString496(), StringTable.GetCachedString147(), StringTable.GetCachedString497());
            opt.Keywords.Add(StringTable.GetCachedString498(), StringTable.GetCachedString146(), StringTable.GetCachedString499());
            opt.Keywords.Add(StringTable.GetCachedString500(), StringTable.GetCachedString501(), StringTable.GetCachedString502());
            // The custom keyword is only added when templates exist. Because of this,
            // PickCustomTemplate is only reached with a non-empty list, which its 1..Count range
            // relies on.
            if (saved.Count > 0)
                opt.Keywords.Add(StringTable.GetCachedString503(), StringTable.GetCachedString221(), StringTable.GetCachedString504());

            var pick = HudOverlay.GetKeywordsWithHud(ed, opt, null);
            // Cancel or error ends the command. None is let through and means the default
            // template.
            if (pick.Status != PromptStatus.OK && pick.Status != PromptStatus.None) return;

            CabinetTemplate? tpl;
            // Keywords are matched one by one. None gives def, the listed keywords give the wall,
            // tall or custom choice, and any other result, including the first keyword, falls to
            // the base template.
            if (pick.Status != PromptStatus.OK)
                tpl = def;
            else if (pick.StringResult == StringTable.GetCachedString498())
                tpl = TemplateCatalog.Wall();
            else if (pick.StringResult == StringTable.GetCachedString500())
                tpl = TemplateCatalog.Tall();
            else if (pick.StringResult == StringTable.GetCachedString503())
                tpl = PickCustomTemplate(ed, saved);
            else
                tpl = TemplateCatalog.Base();
            // tpl is null only when the custom-template pick was cancelled.
            if (tpl is null) return;

            PlaceCabinet(doc, tpl, admin);
        }

        /// <summary>Drop point → width/depth/height → create → draw → commit.</summary>
        /// <returns><c>false</c> when no drop point or size was given or the
        /// cabinet could not be created.</returns>
        internal static bool PlaceCabinet(ADServices.Document doc, CabinetTemplate tpl, AdminSettings? admin = null)
        {
            // The Editor of the passed document is used, so callers other than the commands above
            // must pass a document that can prompt.
            var ed = doc.Editor;
            // Callers that pass no settings get them loaded here. Either way `admin` supplies the
            // material defaults and the view spacing below.
            admin ??= AdminSettings.Load();

            // A builtin template follows the admin defaults unless a personal
            // override was saved for it; every other template is used as-is.
            bool hasPersonal = TemplateStore.LoadSystem(tpl.Id) is not null;
            // For example, the built-in base template with no personal override goes through
            // ApplyDefaults and picks up the admin board thicknesses. A saved custom template, or
            // a built-in one with an override, is cloned unchanged. In both cases later steps work
            // on `source`, not on the caller's template object.
            var source = TemplateCatalog.IsBuiltin(tpl.Id) && !hasPersonal
                         ? ApplyDefaults(tpl, admin)
                         : tpl.Clone();

            // drop
            var pick = HudOverlay.GetPointWithHud(ed, StringTable.GetCachedString505() + source.Name + StringTable.GetCachedString506(), null);
            // Without a drop point the method reports nothing and returns false.
            if (pick.Status != PromptStatus.OK) return false;

            // The three size prompts are chained. Depth is only asked after a width, and height
            // only after a depth. Each default is the template prototype's value, and a cancel at
            // any step leaves that value and the later ones null.
            var w = PromptDouble(ed, StringTable.GetCachedString25(), source.Prototype.Width);
            var d = w.HasValue ? PromptDouble(ed, StringTable.GetCachedString28(), source.Prototype.Depth) : null;
            var h = d.HasValue ? PromptDouble(ed, StringTable.GetCachedString29(), source.Prototype.Height) : null;
            if (w is null || d is null || h is null) return false;

            // The drop point's X and Y become the cabinet origin. On failure the factory returns
            // null and explains why through `warn`, which is printed below.
            var result = CabinetFactory.Create(source, w, d, h,
                                               pick.Value.X, pick.Value.Y, out var warn);
            // A null result means CabinetFactory refused the sizes or template, and nothing has
            // been written at this point.
            if (result is null)
            {
                ed.WriteMessage(StringTable.GetCachedString127() + warn);
                return false;
            }

            // Spacing is applied before the write, so the stored views and the drawn views share
            // the same origins.
            ApplyViewSpacing(result, admin.Drawing.ViewSpacing);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ProductStore.WriteProduct(doc.Database, tr, result);
                ProductDrawer.DrawProduct(doc.Database, tr, result, false, false, null);
                tr.Commit();
            }

            // The summary reports the template name, the accepted sizes, and the board and hole
            // counts of the created product.
            ed.WriteMessage(StringTable.GetCachedString507() + source.Name
                + StringTable.GetCachedString413() + w.Value.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString23() + d.Value.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString23() + h.Value.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString508() + result.Boards.Count
                + StringTable.GetCachedString509() + result.Holes.Count
                + StringTable.GetCachedString510());
            // Factory warnings are printed one per line after the summary. They do not stop the
            // placement.
            foreach (var x in result.Warnings)
                ed.WriteMessage(StringTable.GetCachedString511() + x);
            return true;
        }

        /// <summary>Places a section of the picked view. A product that belongs to
        /// an elevation group is cut through the group's composite.</summary>
        [CommandMethod("SJ2_SECTION")]
        public void Section()
        {
            // Builds a cross-section of the picked view. For a product in an elevation group, the
            // cut is made on the group's composite, and the section is stored on the group rather
            // than on the product.
            if (!LicenseHost.Ensure(StringTable.GetCachedString512())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            (ProductReference Pick, Product Product)? picked;
            ElevationGroup? elevGroup = null;
            var members = new List<Product>();
            var generatedProducts = new List<Product>();
            // Everything needed later is read inside this read-only transaction: the picked
            // product, its group, the group's members and its generated products. The transaction
            // closes before the orientation prompt and the drag, and all writes use new
            // transactions further down.
            using (var rtr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                picked = PromptPick(ed, rtr, doc.Database, StringTable.GetCachedString513());
                if (picked.HasValue)
                {
                    // A null group means the picked product is not part of any elevation, and the
                    // plain single-product path at the end is taken.
                    elevGroup = ElevationRepository.FindByKey(doc.Database, rtr, picked.Value.Pick.ProductId);
                    if (elevGroup != null)
                    {
                        foreach (var member in elevGroup.Members)
                        {
                            var memProduct = ProductStore.ReadProduct(doc.Database, rtr, member.ProductId);
                            // Members whose product cannot be read are skipped, so `members` can
                            // be shorter than `elevGroup.Members`. If it ends up empty, the
                            // elevation branch is not taken at all.
                            if (memProduct != null) members.Add(memProduct);
                        }
                        foreach (var generatedId in elevGroup.GeneratedProductIds)
                        {
                            var generated = ProductStore.ReadProduct(doc.Database, rtr, generatedId);
                            if (generated != null) generatedProducts.Add(generated);
                        }
                    }
                }
            }

            // No pick means the user cancelled or picked something that is not a product.
            // PromptPick has already printed any message.
            if (!picked.HasValue) return;
            var (pick, prod) = picked.Value;
            // The view the user clicked in is found by comparing the pick's view id with each view
            // key. A product without that view gets a message and no section.
            var targetPlacement = prod.Views.FirstOrDefault(v => v.Key == pick.ViewId);
            if (targetPlacement == null)
            {
                ed.WriteMessage(StringTable.GetCachedString514());
                return;
            }
            // Enter is accepted and, like the default keyword, gives a vertical cut.
            var viewOpt = new PromptKeywordOptions(StringTable.GetCachedString515())
            { AllowNone = true };
            viewOpt.Keywords.Add(StringTable.GetCachedString516(), StringTable.GetCachedString517(), StringTable.GetCachedString518());
            viewOpt.Keywords.Add(StringTable.GetCachedString519(), StringTable.GetCachedString148(), StringTable.GetCachedString520());
            viewOpt.Keywords.Default = StringTable.GetCachedString516();
            var viewPick = HudOverlay.GetKeywordsWithHud(ed, viewOpt, null);
            if (viewPick.Status != PromptStatus.OK && viewPick.Status != PromptStatus.None) return;
            // vertical is true for an empty Enter or for the default keyword, and false only for
            // the other keyword.
            bool vertical = viewPick.Status != PromptStatus.OK || viewPick.StringResult == StringTable.GetCachedString516();
            var ucs = ed.CurrentUserCoordinateSystem;
            var apW = HudOverlay.GetPointWithHud(ed,
                vertical ? StringTable.GetCachedString522() : StringTable.GetCachedString521(), null);
            if (apW.Status != PromptStatus.OK) return;
            // The picked point is transformed by the current UCS matrix, so it is in world
            // coordinates like the view origins it is compared with.
            var ap = apW.Value.TransformBy(ucs);

            // The composite path needs both a group and at least one readable member product.
            if (elevGroup != null && members.Count > 0)
            {
                // ToDictionary throws if two member products carry the same Id.
                var byId = members.ToDictionary(m => m.Id, StringComparer.Ordinal);
                var composite = ElevationEngine.BuildComposite(elevGroup, byId, generatedProducts, true);
                // A composite without views has nothing to cut, so the command stops with a
                // message.
                if (composite.Views.Count == 0)
                {
                    ed.WriteMessage(StringTable.GetCachedString523());
                    return;
                }
                string key = targetPlacement.Key;
                // Three view keys are carried over to the composite as they are. Any other picked
                // view is mapped to the key that the `front` lookups below also use.
                bool keepKey = key == StringTable.GetCachedString524() || key == StringTable.GetCachedString525() || key == StringTable.GetCachedString210();
                string viewKey = keepKey ? targetPlacement.Key : StringTable.GetCachedString524();
                // If the composite lacks the wanted key, its first view is used. The empty case
                // was already excluded above.
                var compositeView = composite.Views.FirstOrDefault(v => v.Key == viewKey) ?? composite.Views[0];
                // `along` is the cut position in model units along the picked view. It is taken
                // from the point's X for a vertical cut and from its Y for a horizontal one.
                double along = ViewProjection.ToModel(targetPlacement, vertical, vertical ? ap.X : ap.Y);
                double offset = 0;
                // When the composite itself was picked, the model position already belongs to the
                // composite and no offset applies. The offset is only needed to map a member's
                // position into the composite.
                if (prod.Id != composite.Id)
                {
                    Axis horizontalAxis = ViewAxes.Of(targetPlacement.Kind).Item1;
                    Axis verticalAxis = ViewAxes.Of(targetPlacement.Kind).Item2;
                    // A vertical cut runs across the view's horizontal model axis, and a
                    // horizontal cut across its vertical one.
                    Axis axis = vertical ? horizontalAxis : verticalAxis;
                    // X offset: the member's front-view origin minus the group origin, with the
                    // auto origin preferred. For example, AutoOriginX 1200 and group OriginX 800
                    // give 400, so a cut 100 into the member lands 500 into the composite. Without
                    // a front view, the difference of the two placement origins is used.
                    if (axis == Axis.X)
                    {
                        var front = prod.Views.FirstOrDefault(v => v.Key == StringTable.GetCachedString524());
                        offset = front == null
                            ? targetPlacement.OriginX - compositeView.OriginX
                            : (front.AutoOriginX ?? front.OriginX) - elevGroup.OriginX;
                    }
                    else if (axis == Axis.Z)
                    {
                        // Z offset: the same rule as for X, using the Y origins of the front view
                        // and of the group.
                        var front = prod.Views.FirstOrDefault(v => v.Key == StringTable.GetCachedString524());
                        offset = front == null
                            ? targetPlacement.OriginY - compositeView.OriginY
                            : (front.AutoOriginY ?? front.OriginY) - elevGroup.OriginY;
                    }
                    else
                    {
                        // Depth-axis offset: a member shallower than the group is shifted by the
                        // difference, and the result is never below 0. For example, group depth
                        // 600 and cabinet depth 560 give 40. A back-layer member aligned to the
                        // back wall gets 0, and a product with no cabinet keeps 0.
                        double groupDepth = ElevationEngine.GroupDepthOf(elevGroup, members);
                        var member = elevGroup.Find(prod.Id);
                        if (prod.Cabinet != null)
                            offset = member != null && member.Layer == ElevationLayer.Back && member.WallAlign == ElevationWallAlign.Back
                                ? 0
                                : Math.Max(0, groupDepth - prod.Cabinet.Depth);
                    }
                }
                // The view kind's signs map model distance to drawing direction. With signX -1,
                // origin 5000, along 100 and offset 400, cutX is 5000 - 500 = 4500.
                var (signX, signY) = ViewAxes.SignOf(compositeView.Kind);
                // Only the coordinate across the cut is recomputed. The other one keeps the picked
                // world coordinate.
                double cutX = vertical ? compositeView.OriginX + signX * (along + offset) : ap.X;
                double cutY = !vertical ? compositeView.OriginY + signY * (along + offset) : ap.Y;
                // TryCreate fills both the placement and a message. The message is printed on
                // failure and also appended to the success message further down.
                if (!Sections.TryCreate(composite, compositeView.Key, cutX, cutY, vertical,
                                        out var compositePlacement, out var compositeWhy))
                {
                    ed.WriteMessage(StringTable.GetCachedString127() + compositeWhy);
                    return;
                }
                // The drag moves a preview of the section. OK places it at the picked point, and
                // None keeps the position TryCreate chose. Any other status leaves the drawing
                // untouched.
                var compositeJig = new ViewPlacementJig(composite, compositePlacement);
                var compositeDrag = ed.Drag(compositeJig);
                if (compositeDrag.Status != PromptStatus.OK && compositeDrag.Status != PromptStatus.None) return;
                if (compositeDrag.Status == PromptStatus.OK)
                    Sections.PlaceAt(composite, compositePlacement, compositeJig.Picked.X, compositeJig.Picked.Y);
                // The section is recorded on the group. Saving the group and reapplying the
                // composite happen in one transaction, so both are stored or neither is.
                elevGroup.Sections.Add(compositePlacement);
                using (var ctr = doc.Database.TransactionManager.StartTransaction())
                {
                    ElevationRepository.Save(doc.Database, ctr, elevGroup);
                    ElevationSynchronizer.ApplyComposite(doc.Database, ctr, elevGroup, members, generatedProducts);
                    ctr.Commit();
                    // The screen is refreshed after the commit so the new section geometry shows
                    // at once.
                    ed.UpdateScreen();
                    ed.WriteMessage(StringTable.GetCachedString526() + compositePlacement.Label + StringTable.GetCachedString527() + compositeWhy);
                }
                // The return keeps the single-product path below from also running for a grouped
                // product.
                return;
            }
            // For a product outside any group, the world point is passed straight to TryCreate
            // with no composite offset.
            if (!Sections.TryCreate(prod, targetPlacement.Key, ap.X, ap.Y, vertical,
                                    out var placement, out var why))
            {
                ed.WriteMessage(StringTable.GetCachedString127() + why);
                return;
            }

            var jig = new ViewPlacementJig(prod, placement);
            var drag = ed.Drag(jig);
            if (drag.Status != PromptStatus.OK && drag.Status != PromptStatus.None) return;
            if (drag.Status == PromptStatus.OK)
                Sections.PlaceAt(prod, placement, jig.Picked.X, jig.Picked.Y);
            // Sections.AddPlaced produces an outcome, and ApplyOutcome commits only when that
            // outcome is Ok. Otherwise the transaction is disposed without a commit.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ApplyOutcome(ed, doc.Database, tr, Sections.AddPlaced(prod, placement, why));
            }
        }

        /// <summary>Parameter window for the picked cabinet. An elevation pick
        /// opens its front (or back) member.</summary>
        [CommandMethod("SJ2_PARAM")]
        public void ParamWindow()
        {
            // Opens the parameter editor for the picked cabinet. A pick on an elevation composite
            // is redirected to one of the group's members.
            if (!LicenseHost.Ensure(StringTable.GetCachedString528())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            Product? target = null;
            // boardId starts from table entry 2, the same value used below whenever no specific
            // board applies.
            string boardId = StringTable.GetCachedString2();
            // A read-only transaction is enough here. The returns inside the block dispose it
            // through `using`.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var picked = PromptPick(ed, tr, db, StringTable.GetCachedString529());
                if (!picked.HasValue) return;
                var (pick, found) = picked.Value;
                boardId = pick.BoardId ?? StringTable.GetCachedString2();
                // A product with no cabinet whose id starts with the table prefix 141 is treated
                // as a composite. Rebuild builds composite ids with that same prefix followed by
                // the group id.
                if (found.Cabinet == null && found.Id.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal))
                {
                    var group = ElevationRepository.FindByKey(db, tr, found.Id);
                    if (group != null)
                    {
                        // The layer is guessed from marker substrings in the composite id. When
                        // neither marker is found, the layer is null.
                        var layer = found.Id.Contains(StringTable.GetCachedString530()) ? ElevationLayer.Front
                                  : found.Id.Contains(StringTable.GetCachedString531()) ? ElevationLayer.Back
                                  : (ElevationLayer?)null;
                        // A known layer selects the first member on that layer. If there is none,
                        // or no layer was found, the first member of the group is used.
                        var member = (layer is { } L
                            ? group.Members.FirstOrDefault(p => p.Layer == L)
                            : null) ?? group.Members.FirstOrDefault();
                        if (member != null)
                        {
                            target = ProductStore.ReadProduct(db, tr, member.ProductId);
                            // The picked board belongs to the composite, not to the member, so its
                            // id is dropped.
                            boardId = StringTable.GetCachedString2();
                        }
                    }
                }
                else target = found;
                // This check covers a missing group, an unreadable member and an ordinary product
                // without a cabinet, all with the same message.
                if (target?.Cabinet == null)
                {
                    ed.WriteMessage(StringTable.GetCachedString532());
                    return;
                }
            }
            // The editor is opened after the read transaction has closed, and receives the
            // resolved product and board id.
            EditObjectCommand.EditCabinetSpec(doc, target, boardId);
        }

        /// <summary>Turns automatic dimensions on for one picked product, or on/off
        /// for every product in the drawing.</summary>
        [CommandMethod("SJ2_DIM")]
        public void AutoDim()
        {
            // Switches automatic dimensions on for one picked product, or on or off for every
            // product.
            if (!LicenseHost.Ensure(StringTable.GetCachedString533())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;

            // The entity prompt also accepts keywords, and AllowNone lets an empty Enter through
            // as the choice "every product, switched on".
            var pick = new PromptEntityOptions(StringTable.GetCachedString2());
            pick.SetMessageAndKeywords(StringTable.GetCachedString534(), StringTable.GetCachedString535());
            pick.AllowNone = true;
            var sel = HudOverlay.GetEntityWithHud(ed, pick, StringTable.GetCachedString536());
            // Only cancel and error end the command. OK, Keyword and None are all handled below.
            if (sel.Status is PromptStatus.Cancel or PromptStatus.Error) return;

            // One transaction covers all reads, writes and redraws, and it is committed once after
            // the loop.
            using var tr = db.TransactionManager.StartTransaction();
            var targets = new List<Product>();
            bool turnOff = false;
            // Keyword and None both select every product. Dimensions are only turned off when the
            // keyword is table entry 537, so Enter or any other keyword turns them on.
            if (sel.Status == PromptStatus.Keyword || sel.Status == PromptStatus.None)
            {
                turnOff = sel.Status == PromptStatus.Keyword && sel.StringResult == StringTable.GetCachedString537();
                // The product keys are collected into a list before any product is read.
                foreach (var id in ProductStore.EnumerateProductKeys(db, tr).ToList())
                {
                    var pr = ProductStore.ReadProduct(db, tr, id);
                    if (pr != null)
                        targets.Add(pr);
                }
            }
            else
            {
                // The picked entity must be a board. Its owning product is read, and a failure at
                // either step gives the same message.
                var board = BoardEntityReader.Read(tr.GetObject(sel.ObjectId, OpenMode.ForRead));
                var owner = board == null ? null : ProductStore.ReadProduct(db, tr, board.ProductId);
                if (owner == null)
                {
                    ed.WriteMessage(StringTable.GetCachedString538());
                    return;
                }
                targets.Add(owner);
            }

            int changed = 0;
            foreach (var product in targets)
            {
                // The settings are cloned or newly created, then enabled or disabled. Suppressed
                // dimensions are cleared in both cases, so previously hidden dimensions come back
                // when the product is next drawn.
                var d = product.Dims?.Clone() ?? new DimSettings();
                d.Enabled = !turnOff;
                d.Suppressed.Clear();
                product.Dims = d;
                ProductStore.WriteProduct(db, tr, product);
                ProductDrawer.DrawProduct(db, tr, product, false, false, null);
                // The count is the number of label-map entries read back after the redraw, added
                // up over all products, and only when switching on.
                if (!turnOff)
                    changed += ProductStore.ReadLabelMap(db, tr, product.Id).Count;
            }
            tr.Commit();

            // The switch-off message reports only the product count. The switch-on message also
            // reports the summed label count.
            ed.WriteMessage(turnOff
                ? StringTable.GetCachedString542() + targets.Count + StringTable.GetCachedString543()
                : StringTable.GetCachedString539() + targets.Count + StringTable.GetCachedString540() + changed + StringTable.GetCachedString541());
        }

        /// <summary>Changes one cabinet parameter.</summary>
        [CommandMethod("SJ2_SET")]
        public void SetParam()
        {
            // Changes a single cabinet parameter chosen by keyword, then redraws the cabinet
            // through ApplyOutcome.
            if (!LicenseHost.Ensure(StringTable.GetCachedString544())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            (ProductReference Pick, Product Product)? picked;
            // The transaction only covers the pick. The product object is used after the
            // transaction has closed.
            using (var tr0 = doc.Database.TransactionManager.StartOpenCloseTransaction())
                picked = PromptPick(ed, tr0, doc.Database, StringTable.GetCachedString545());
            if (!picked.HasValue) return;
            var target = picked.Value.Product;
            // Only products with a cabinet spec have editable parameters.
            if (target.Cabinet == null)
            {
                ed.WriteMessage(StringTable.GetCachedString532());
                return;
            }

            // AllowNone is not set on these keyword options, and any status other than OK ends the
            // command.
            var opt = new PromptKeywordOptions(StringTable.GetCachedString546());
            opt.Keywords.Add(StringTable.GetCachedString547(), StringTable.GetCachedString146(), StringTable.GetCachedString548());
            opt.Keywords.Add(StringTable.GetCachedString549(), StringTable.GetCachedString147(), StringTable.GetCachedString550());
            opt.Keywords.Add(StringTable.GetCachedString551(), StringTable.GetCachedString148(), StringTable.GetCachedString552());
            opt.Keywords.Add(StringTable.GetCachedString553(), StringTable.GetCachedString554(), StringTable.GetCachedString555());
            opt.Keywords.Add(StringTable.GetCachedString556(), StringTable.GetCachedString557(), StringTable.GetCachedString558());
            opt.Keywords.Add(StringTable.GetCachedString559(), StringTable.GetCachedString221(), StringTable.GetCachedString560());
            opt.Keywords.Add(StringTable.GetCachedString561(), StringTable.GetCachedString562(), StringTable.GetCachedString563());
            opt.Keywords.Add(StringTable.GetCachedString564(), StringTable.GetCachedString257(), StringTable.GetCachedString565());
            var pick = HudOverlay.GetKeywordsWithHud(ed, opt, null);
            if (pick.Status != PromptStatus.OK) return;

            // `par` pairs the parameter name passed to CabinetEditor.Set with the current value,
            // which becomes the prompt's default.
            var spec = target.Cabinet!;
            (string type, double value) par;
            string choice = pick.StringResult;
            if (choice == StringTable.GetCachedString547())
                par = (StringTable.GetCachedString566(), spec.Width);
            else if (choice == StringTable.GetCachedString549())
                par = (StringTable.GetCachedString567(), spec.Depth);
            else if (choice == StringTable.GetCachedString551())
                par = (StringTable.GetCachedString568(), spec.Height);
            else if (choice == StringTable.GetCachedString553())
                par = (StringTable.GetCachedString569(), spec.ShelfCount);
            else if (choice == StringTable.GetCachedString556())
                par = (StringTable.GetCachedString570(), spec.EffectiveDoorCount);
            else if (choice == StringTable.GetCachedString559())
                par = (StringTable.GetCachedString571(), spec.EffectiveKickHeight);
            else if (choice == StringTable.GetCachedString564())
            {
                // Hinge settings pick their own field and value, so this branch skips
                // PromptParamValue. It writes through ApplyOutcome and returns.
                var hv = PromptHingeDirection(ed, spec.Hinge);
                if (hv == null) return;
                using (var tx = doc.Database.TransactionManager.StartTransaction())
                { ApplyOutcome(ed, doc.Database, tx, CabinetEditor.Set(target, hv.Value.Name, hv.Value.Value)); }
                return;
            }
            else
            {
                // The remaining keyword is the hinge-hole position. PromptHolePosition returns the
                // hole's name and its current height, which then act like any other parameter.
                var r0 = PromptHolePosition(ed, target);
                if (r0 == null) return;
                par = r0.Value;
            }

            // Zero is accepted and negatives are refused. Enter keeps the current value, and that
            // value is still sent through CabinetEditor.Set.
            var v = PromptParamValue(ed, StringTable.GetCachedString572(), par.value);
            if (v == null) return;
            // `using var` keeps the transaction until the method ends. The braces that follow only
            // form a scope.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            {
                ApplyOutcome(ed, doc.Database, tr, CabinetEditor.Set(target, par.type, v.Value));
            }
        }

        /// <summary>Restores followed (default) values.</summary>
        [CommandMethod("SJ2_FOLLOW")]
        public void RestoreFollow()
        {
            // Returns a chosen parameter, hinge hole or the picked board to its followed (default)
            // value.
            if (!LicenseHost.Ensure(StringTable.GetCachedString573())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            (ProductReference Pick, Product Product)? picked;
            using (var tr0 = doc.Database.TransactionManager.StartOpenCloseTransaction())
                picked = PromptPick(ed, tr0, doc.Database, StringTable.GetCachedString574());
            if (!picked.HasValue) return;
            var reference = picked.Value.Pick;
            var target = picked.Value.Product;
            if (target.Cabinet == null)
            {
                ed.WriteMessage(StringTable.GetCachedString575());
                return;
            }

            // Enter is accepted and means the default keyword set just below.
            var opt = new PromptKeywordOptions(StringTable.GetCachedString576())
            { AllowNone = true };
            opt.Keywords.Add(StringTable.GetCachedString577(), StringTable.GetCachedString260(), StringTable.GetCachedString578());
            opt.Keywords.Add(StringTable.GetCachedString579(), StringTable.GetCachedString147(), StringTable.GetCachedString580());
            opt.Keywords.Add(StringTable.GetCachedString561(), StringTable.GetCachedString562(), StringTable.GetCachedString581());
            opt.Keywords.Add(StringTable.GetCachedString582(), StringTable.GetCachedString583(), StringTable.GetCachedString584());
            opt.Keywords.Default = StringTable.GetCachedString577();
            var pick = HudOverlay.GetKeywordsWithHud(ed, opt, null);
            if (pick.Status != PromptStatus.OK && pick.Status != PromptStatus.None) return;
            // An empty Enter is treated as the default keyword, so `what` always holds a keyword
            // string.
            string what = pick.Status == PromptStatus.OK ? pick.StringResult : StringTable.GetCachedString577();

            EditOutcome outcome;
            // Two keywords restore a named parameter, and the hole keyword first asks which hinge
            // hole. The default keyword, and any other result, restores the board that was
            // clicked, using the pick's board id.
            if (what == StringTable.GetCachedString582())
                outcome = CabinetEditor.RestoreFollow(target, StringTable.GetCachedString585());
            else if (what == StringTable.GetCachedString579())
                outcome = CabinetEditor.RestoreFollow(target, StringTable.GetCachedString586());
            else if (what == StringTable.GetCachedString561())
            {
                // Cancelling the hole choice ends the command before a transaction is opened.
                var piece = PromptHolePosition(ed, target);
                if (piece == null) return;
                outcome = CabinetEditor.RestoreFollow(target, piece.Value.Name);
            }
            else outcome = CabinetEditor.RestoreBoard(target, reference.BoardId);

            // ApplyOutcome commits only when the restore succeeded. The transaction lives until
            // the method ends.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            {
                ApplyOutcome(ed, doc.Database, tr, outcome);
            }
        }

        /// <summary>Inspect cabinets/boards: lists the cabinet parameters.</summary>
        [CommandMethod("SJ2_INFO")]
        public void Info()
        {
            // Prints a report about the picked product, the clicked view, board and face, and the
            // cabinet parameters with their states.
            if (!LicenseHost.Ensure(StringTable.GetCachedString587())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // The read-only transaction stays open for the whole report, because everything is
            // printed from objects read through it.
            using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            var picked = PromptPick(ed, tr, doc.Database, StringTable.GetCachedString588());
            if (!picked.HasValue) return;
            var (pick, prod) = picked.Value;
            // When no board matches, `board` is null and the null-conditional name adds no text to
            // the message.
            var board = prod.FindBoard(pick.BoardId);

            ed.WriteMessage(StringTable.GetCachedString589() + prod.Name
                + StringTable.GetCachedString590() + prod.Revision
                + StringTable.GetCachedString591() + prod.Boards.Count
                + StringTable.GetCachedString592() + prod.Holes.Count);
            ed.WriteMessage(StringTable.GetCachedString593() + pick.ViewId
                + StringTable.GetCachedString594() + board?.Name
                + StringTable.GetCachedString595() + FaceInfo.Name(pick.Face));

            // A product without a cabinet spec has no parameters to list, so each board's X, Y and
            // Z sizes are printed instead.
            if (prod.Cabinet == null)
            {
                foreach (var brd0 in prod.Boards)
                    ed.WriteMessage(StringTable.GetCachedString596() + brd0.Name
                        + StringTable.GetCachedString597() + brd0.Size(Axis.X).ToString(StringTable.GetCachedString22())
                        + StringTable.GetCachedString598() + brd0.Size(Axis.Y).ToString(StringTable.GetCachedString22())
                        + StringTable.GetCachedString599() + brd0.Size(Axis.Z).ToString(StringTable.GetCachedString22()));
                return;
            }

            ed.WriteMessage(StringTable.GetCachedString600());
            // Each line pads the label left-aligned to 10 characters and the value right-aligned
            // to 8, followed by the state label.
            foreach (var info in CabinetEditor.Describe(prod))
                ed.WriteMessage($"{StringTable.GetCachedString596()}{info.Label,-10}{StringTable.GetCachedString413()}{info.Value,8}{StringTable.GetCachedString601()}{StateLabel(info.State)}");

            // Holes are counted per kind, one line for each kind that occurs.
            foreach (var g in prod.Holes.GroupBy(h => h.Kind))
                ed.WriteMessage(StringTable.GetCachedString596() + Hole.KindName(g.Key)
                    + StringTable.GetCachedString99() + g.Count() + StringTable.GetCachedString91());
            foreach (var w in prod.Warnings)
                ed.WriteMessage(StringTable.GetCachedString511() + w);
        }

        /// <summary>Redraws products and elevation groups from their stored data.</summary>
        [CommandMethod("SJ2_REBUILD")]
        public void Rebuild()
        {
            // Redraws products and elevation groups from stored data. In full mode, cabinet views
            // are also regenerated at their existing origins.
            if (!LicenseHost.Ensure(StringTable.GetCachedString602())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var opt = new PromptKeywordOptions(StringTable.GetCachedString603())
            { AllowNone = true };
            opt.Keywords.Add(StringTable.GetCachedString604(), StringTable.GetCachedString257(), StringTable.GetCachedString605());
            opt.Keywords.Add(StringTable.GetCachedString606(), StringTable.GetCachedString221(), StringTable.GetCachedString607());
            opt.Keywords.Default = StringTable.GetCachedString604();
            // The plain Editor prompt is used here, and an empty Enter gives the full mode.
            var which = ed.GetKeywords(opt);
            if (which.Status is PromptStatus.Cancel or PromptStatus.Error) return;
            // Full mode is chosen by Enter or by the default keyword. Any other keyword only
            // redraws.
            bool all = which.Status == PromptStatus.None || which.StringResult == StringTable.GetCachedString604();

            int products = 0, boards = 0, elevs = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (all)
                {
                    // Elevation groups first: their members are reset to the group
                    // origin before the elevation is applied again.
                    var groups = ElevationRepository.GetAll(doc.Database, tr);
                    // The set gathers every member id, every generated id and each composite id
                    // (prefix 141 plus the group id), so the per-product pass below skips all of
                    // them.
                    var consumed = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var g in groups)
                    {
                        foreach (var m in g.Members) consumed.Add(m.ProductId);
                        foreach (var generatedId in g.GeneratedProductIds) consumed.Add(generatedId);
                        consumed.Add(StringTable.GetCachedString141() + g.Id);
                    }
                    // Each readable member has its views rebuilt at the group origin and is
                    // written. ApplyElevation then redraws the group. `products` counts members,
                    // and `elevs` counts groups for which ApplyElevation returned true.
                    foreach (var g in groups)
                    {
                        foreach (var m in g.Members)
                        {
                            var mp = ProductStore.ReadProduct(doc.Database, tr, m.ProductId);
                            if (mp == null) continue;
                            RebuildViews(mp, g.OriginX, g.OriginY);
                            ProductStore.WriteProduct(doc.Database, tr, mp);
                            products++;
                        }
                        if (ElevationSynchronizer.ApplyElevation(doc.Database, tr, ed, g, true)) elevs++;
                    }
                    // Rebuild only non-elevation products.
                    foreach (var id in ProductStore.EnumerateProductKeys(doc.Database, tr).ToList())
                    {
                        // Ids already handled through a group are skipped, so no member is drawn
                        // twice.
                        if (consumed.Contains(id)) continue;
                        var pr = ProductStore.ReadProduct(doc.Database, tr, id);
                        if (pr == null) continue;
                        // Cabinet views are regenerated at the origin of the product's view under
                        // the front key, falling back to its first view. The auto origin is
                        // preferred over the stored one, and a product with no views uses 0,0.
                        // Products without a cabinet are only redrawn.
                        if (pr.Cabinet != null)
                        {
                            var front = pr.Views.FirstOrDefault(v => v.Key == StringTable.GetCachedString524())
                                        ?? pr.Views.FirstOrDefault();
                            double originX = front?.AutoOriginX ?? front?.OriginX ?? 0;
                            double originY = front?.AutoOriginY ?? front?.OriginY ?? 0;
                            RebuildViews(pr, originX, originY);
                            ProductStore.WriteProduct(doc.Database, tr, pr);
                        }
                        // The boards total adds up DrawProduct's return values. The full-mode
                        // message does not print it.
                        boards += ProductDrawer.DrawProduct(doc.Database, tr, pr, false, false, null);
                        products++;
                    }
                }
                else
                {
                    // Redraw-only mode leaves the views alone. It draws every stored product,
                    // group members included, and then reapplies each group's composite.
                    foreach (var id in ProductStore.EnumerateProductKeys(doc.Database, tr).ToList())
                    {
                        var pr = ProductStore.ReadProduct(doc.Database, tr, id);
                        if (pr == null) continue;
                        boards += ProductDrawer.DrawProduct(doc.Database, tr, pr, false, false, null);
                        products++;
                    }
                    foreach (var g in ElevationRepository.GetAll(doc.Database, tr))
                    {
                        // Unreadable members and generated products are dropped before
                        // ApplyComposite.
                        var groupMembers = g.Members
                            .Select(m => ProductStore.ReadProduct(doc.Database, tr, m.ProductId))
                            .Where(p => p != null).Cast<Product>().ToList();
                        var groupGenerated = g.GeneratedProductIds
                            .Select(gid => ProductStore.ReadProduct(doc.Database, tr, gid))
                            .Where(p => p != null).Cast<Product>().ToList();
                        ElevationSynchronizer.ApplyComposite(doc.Database, tr, g, groupMembers, groupGenerated);
                    }
                }
                tr.Commit();
            }
            // Refreshing after the commit makes the redrawn geometry visible right away.
            ed.UpdateScreen();
            ed.WriteMessage(all
                ? StringTable.GetCachedString611() + products + StringTable.GetCachedString612() + elevs + StringTable.GetCachedString613()
                : StringTable.GetCachedString608() + products + StringTable.GetCachedString609() + boards + StringTable.GetCachedString610());
        }

        /// <summary>Adds or replaces a placement view: the user chooses the view
        /// and where to put it.</summary>
        [CommandMethod("SJ2_ADDVIEW")]
        public void AddView()
        {
            // Adds or replaces one standard view, or adds all missing ones. An optional point
            // fixes where a single view goes.
            if (!LicenseHost.Ensure(StringTable.GetCachedString614())) return;
            var doc = ADServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            (ProductReference Pick, Product Product)? selected;
            using (var tr0 = doc.Database.TransactionManager.StartOpenCloseTransaction())
                selected = PromptPick(ed, tr0, doc.Database, StringTable.GetCachedString615());
            if (!selected.HasValue) return;
            var target = selected.Value.Product;
            // Composites, recognised by the prefix 141, cannot take views of their own.
            if (target.Id.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal))
            {
                ed.WriteMessage(StringTable.GetCachedString616());
                return;
            }

            // Offer the first view this product is missing.
            string defaultKey =
                !target.Views.Any(v => v.Key == StringTable.GetCachedString525()) ? StringTable.GetCachedString617()
                : !target.Views.Any(v => v.Key == StringTable.GetCachedString524()) ? StringTable.GetCachedString619()
                : !target.Views.Any(v => v.Key == StringTable.GetCachedString632()) ? StringTable.GetCachedString618()
                : !target.Views.Any(v => v.Key == StringTable.GetCachedString210()) ? StringTable.GetCachedString462()
                : StringTable.GetCachedString617();

            // Only the first character of the default keyword is shown in the prompt text.
            var viewOpt = new PromptKeywordOptions(StringTable.GetCachedString620() + defaultKey[0] + StringTable.GetCachedString621())
            { AllowNone = true };
            viewOpt.Keywords.Add(StringTable.GetCachedString617(), StringTable.GetCachedString622(), StringTable.GetCachedString623());
            viewOpt.Keywords.Add(StringTable.GetCachedString619(), StringTable.GetCachedString624(), StringTable.GetCachedString625());
            viewOpt.Keywords.Add(StringTable.GetCachedString618(), StringTable.GetCachedString554(), StringTable.GetCachedString626());
            viewOpt.Keywords.Add(StringTable.GetCachedString462(), StringTable.GetCachedString183(), StringTable.GetCachedString627());
            viewOpt.Keywords.Add(StringTable.GetCachedString582(), StringTable.GetCachedString583(), StringTable.GetCachedString628());
            viewOpt.Keywords.Default = defaultKey;
            var vp = HudOverlay.GetKeywordsWithHud(ed, viewOpt, null);
            if (vp.Status is PromptStatus.Cancel or PromptStatus.Error) return;
            string viewKey = vp.Status == PromptStatus.None ? defaultKey : vp.StringResult;

            Point3d? place = null;
            // The add-all keyword places views automatically, so no point is asked for.
            if (viewKey != StringTable.GetCachedString582())
            {
                // Enter leaves `place` null, and the view keeps its computed origin with
                // UserPlaced false.
                var pp = new PromptPointOptions(StringTable.GetCachedString629()) { AllowNone = true };
                var pr = HudOverlay.GetPointWithHud(ed, pp, null);
                if (pr.Status == PromptStatus.Cancel || pr.Status == PromptStatus.Error) return;
                // The point is converted from the current UCS to world coordinates before it
                // becomes a view origin.
                if (pr.Status == PromptStatus.OK) place = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }

            var admin = AdminSettings.Load();

            // The document lock is released in `finally`, which also covers the early returns
            // inside the transaction.
            var lockHandle = doc.LockDocument();
            try
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The product is read again inside the write transaction. Changes go to
                    // `cand`, while `live` stays as read, so SyncProductElevation can compare the
                    // two versions.
                    var live = ProductStore.ReadProduct(doc.Database, tr, target.Id);
                    if (live == null) { ed.WriteMessage(StringTable.GetCachedString630()); return; }
                    var cand = live.Clone();

                    // The candidate views come from the product's anchor with the admin spacing.
                    // They are templates only, and only the ones chosen below are added.
                    var fresh = CabinetFactory.BuildDefaultViewsFromAnchor(cand, admin.Drawing.ViewSpacing);
                    var added = new List<string>();

                    // Add-all only adds keys the product does not have yet. If nothing is missing,
                    // the command stops without writing.
                    if (viewKey == StringTable.GetCachedString582())
                    {
                        foreach (var view in fresh)
                        {
                            if (!cand.Views.Any(v => v.Key == view.Key))
                            {
                                cand.Views.Add(view.Clone());
                                added.Add(view.Label);
                            }
                        }
                        if (added.Count == 0)
                        {
                            ed.WriteMessage(StringTable.GetCachedString631());
                            return;
                        }
                    }
                    else
                    {
                        // The keyword is mapped back to a view key. Any keyword not listed gives
                        // the first of the four keys.
                        string key = viewKey == StringTable.GetCachedString619() ? StringTable.GetCachedString524()
                                   : viewKey == StringTable.GetCachedString618() ? StringTable.GetCachedString632()
                                   : viewKey == StringTable.GetCachedString462() ? StringTable.GetCachedString210()
                                   : StringTable.GetCachedString525();
                        var template = fresh.FirstOrDefault(v => v.Key == key);
                        if (template == null)
                        {
                            ed.WriteMessage(StringTable.GetCachedString633());
                            return;
                        }
                        var view = template.Clone();
                        var existing = cand.Views.FirstOrDefault(v => v.Key == key);
                        // A replaced view keeps its three display flags, and the old entry is
                        // removed before the new one is added, so the key stays unique.
                        if (existing != null)
                        {
                            view.ShowOpenLines = existing.ShowOpenLines;
                            view.ShowCavity = existing.ShowCavity;
                            view.ShowHoles = existing.ShowHoles;
                            cand.Views.RemoveAll(v => v.Key == key);
                        }
                        if (place.HasValue)
                        {
                            view.OriginX = place.Value.X;
                            view.OriginY = place.Value.Y;
                            view.UserPlaced = true;
                        }
                        else view.UserPlaced = false;
                        cand.Views.Add(view);
                        added.Add(view.Label);
                    }

                    // The revision goes up once for each successful add, whether one view or
                    // several were added.
                    cand.Revision++;
                    ProductStore.WriteProduct(doc.Database, tr, cand);
                    ProductDrawer.DrawProduct(doc.Database, tr, cand, false, false, null);
                    // The elevation sync gets the old and the new product so it can carry the view
                    // change into the group.
                    ElevationSynchronizer.SyncProductElevation(doc.Database, tr, ed, live, cand);
                    tr.Commit();
                    ed.UpdateScreen();
                    ed.WriteMessage(StringTable.GetCachedString634() + string.Join(StringTable.GetCachedString92(), added) + StringTable.GetCachedString635());
                }
                // The refresh request runs after the commit, while the document lock is still
                // held.
                WorkbenchHost.RequestIdleRefresh();
            }
            finally { lockHandle?.Dispose(); }
        }

        // Private helpers.

        private static (ProductReference Pick, Product Product)? PromptPick(Editor ed, Transaction tr, Database db, string message)
        {
            // Returns null for any status other than OK. The entity must be a board, and its
            // product must still exist in the store.
            var sel = HudOverlay.GetEntityWithHud(ed, message, null);
            if (sel.Status != PromptStatus.OK) return null;
            // BoardEntityReader returns null for entities that are not boards, and that case gets
            // its own message.
            var pick = BoardEntityReader.Read(tr.GetObject(sel.ObjectId, OpenMode.ForRead));
            if (pick == null)
            {
                ed.WriteMessage(StringTable.GetCachedString636());
                return null;
            }
            var product = ProductStore.ReadProduct(db, tr, pick.ProductId);
            if (product == null)
            {
                ed.WriteMessage(StringTable.GetCachedString637());
                return null;
            }
            return (pick, product);
        }

        private static (string Name, double Value)? PromptHolePosition(Editor ed, Product product)
        {
            // Only door boards carry hinge holes, so a product without doors gets a message and
            // null.
            int doors = product.Boards.Count(b => b.Role == BoardRole.Door);
            if (doors == 0)
            {
                ed.WriteMessage(StringTable.GetCachedString638());
                return null;
            }
            // The door number starts at 1 and is only asked for when there is more than one door.
            // Enter keeps 1, and the integer limits keep the answer between 1 and the door count.
            int door = 1;
            if (doors > 1)
            {
                var doorOpt = new PromptIntegerOptions(StringTable.GetCachedString639())
                {
                    AllowNone = true,
                    LowerLimit = 1,
                    UpperLimit = doors,
                    DefaultValue = 1,
                    UseDefaultValue = true
                };
                var doorPick = ed.GetInteger(doorOpt);
                if (doorPick.Status == PromptStatus.Cancel || doorPick.Status == PromptStatus.Error) return null;
                if (doorPick.Status == PromptStatus.OK) door = doorPick.Value;
            }
            // CabinetIds.Door takes a zero-based index, so door 2 becomes Door(1). Only hinge
            // holes on that board are kept, sorted from lowest to highest Z.
            var holes = product.Holes
                .Where(h => h.Kind == HoleKind.Hinge && h.BoardId == CabinetIds.Door(door - 1))
                .OrderBy(h => h.Center.Z)
                .ToList();
            if (holes.Count == 0)
            {
                ed.WriteMessage(StringTable.GetCachedString640());
                return null;
            }
            // The holes are listed with 1-based numbers, height and state, in the same order the
            // index prompt uses.
            for (int i = 0; i < holes.Count; i++)
                ed.WriteMessage(StringTable.GetCachedString641() + (i + 1)
                    + StringTable.GetCachedString642() + holes[i].Center.Z.ToString(StringTable.GetCachedString22())
                    + StringTable.GetCachedString643() + StateLabel(holes[i].State));
            // There is no AllowNone, and the limits keep the answer between 1 and the hole count,
            // so the index below stays in range.
            var holePick = ed.GetInteger(new PromptIntegerOptions(StringTable.GetCachedString644())
            {
                LowerLimit = 1,
                UpperLimit = holes.Count
            });
            if (holePick.Status != PromptStatus.OK) return null;
            var hole = holes[holePick.Value - 1];
            // The name is the prefix from entry 645 followed by the group name with its first
            // prefix-length characters dropped. The group must be at least that long, or Substring
            // throws. The value is the hole's centre height.
            return (StringTable.GetCachedString645() + hole.Group.Substring(StringTable.GetCachedString645().Length), hole.Center.Z);
        }

        private static (string Name, double Value)? PromptHingeDirection(Editor ed, HingeSpec hinge)
        {
            // The current hinge settings are printed first, so the user can see the values before
            // choosing one to change.
            ed.WriteMessage(StringTable.GetCachedString646() + HingeSpec.LayoutName(hinge.Layout)
                + StringTable.GetCachedString647() + hinge.BottomDistance.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString648() + hinge.TopDistance.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString649()
                + StringTable.GetCachedString650() + hinge.Spacing.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString651() + hinge.MinGapToTop.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString652() + hinge.ShelfClearance.ToString(StringTable.GetCachedString22())
                + StringTable.GetCachedString649() + HingeSpec.AvoidName(hinge.Avoid)
                + StringTable.GetCachedString653());

            var opt = new PromptKeywordOptions(StringTable.GetCachedString654());
            opt.Keywords.Add(StringTable.GetCachedString463(), StringTable.GetCachedString260(), StringTable.GetCachedString655());
            opt.Keywords.Add(StringTable.GetCachedString462(), StringTable.GetCachedString183(), StringTable.GetCachedString656());
            opt.Keywords.Add(StringTable.GetCachedString657(), StringTable.GetCachedString658(), StringTable.GetCachedString659());
            opt.Keywords.Add(StringTable.GetCachedString660(), StringTable.GetCachedString501(), StringTable.GetCachedString661());
            opt.Keywords.Add(StringTable.GetCachedString537(), StringTable.GetCachedString662(), StringTable.GetCachedString663());
            opt.Keywords.Add(StringTable.GetCachedString664(), StringTable.GetCachedString583(), StringTable.GetCachedString665());
            opt.Keywords.Add(StringTable.GetCachedString666(), StringTable.GetCachedString255(), StringTable.GetCachedString667());
            // There is no default keyword, and any status other than OK returns null.
            var pick = ed.GetKeywords(opt);
            if (pick.Status != PromptStatus.OK) return null;

            string choice = pick.StringResult;
            if (choice == StringTable.GetCachedString664())
            {
                var layoutOpt = new PromptKeywordOptions(StringTable.GetCachedString668());
                layoutOpt.Keywords.Add(StringTable.GetCachedString468(), StringTable.GetCachedString669(), StringTable.GetCachedString670());
                layoutOpt.Keywords.Add(StringTable.GetCachedString470(), StringTable.GetCachedString554(), StringTable.GetCachedString671());
                layoutOpt.Keywords.Add(StringTable.GetCachedString672(), StringTable.GetCachedString98(), StringTable.GetCachedString673());
                var layoutPick = ed.GetKeywords(layoutOpt);
                if (layoutPick.Status != PromptStatus.OK) return null;
                // The layout is sent as a number: 1 or 2 for the second and third keywords, and 0
                // otherwise.
                double layout = layoutPick.StringResult == StringTable.GetCachedString470() ? 1
                              : layoutPick.StringResult == StringTable.GetCachedString672() ? 2
                              : 0;
                return (StringTable.GetCachedString674(), layout);
            }
            if (choice == StringTable.GetCachedString666())
            {
                var avoidOpt = new PromptKeywordOptions(StringTable.GetCachedString675());
                avoidOpt.Keywords.Add(StringTable.GetCachedString474(), StringTable.GetCachedString562(), StringTable.GetCachedString676());
                avoidOpt.Keywords.Add(StringTable.GetCachedString476(), StringTable.GetCachedString557(), StringTable.GetCachedString677());
                var avoidPick = ed.GetKeywords(avoidOpt);
                if (avoidPick.Status != PromptStatus.OK) return null;
                // The avoid direction is encoded as 1 for the second keyword and 0 for the first.
                double avoid = avoidPick.StringResult == StringTable.GetCachedString476() ? 1 : 0;
                return (StringTable.GetCachedString678(), avoid);
            }

            (string Name, string Label, double Current) field =
                choice == StringTable.GetCachedString463() ? (StringTable.GetCachedString679(), StringTable.GetCachedString680(), hinge.BottomDistance)
                : choice == StringTable.GetCachedString462() ? (StringTable.GetCachedString681(), StringTable.GetCachedString682(), hinge.TopDistance)
                : choice == StringTable.GetCachedString657() ? (StringTable.GetCachedString683(), StringTable.GetCachedString684(), hinge.Spacing)
                : choice == StringTable.GetCachedString660() ? (StringTable.GetCachedString685(), StringTable.GetCachedString686(), hinge.MinGapToTop)
                : (StringTable.GetCachedString687(), StringTable.GetCachedString688(), hinge.ShelfClearance);
            // The remaining keywords choose one numeric field. The last case in the chain above
            // also catches the shelf-clearance keyword. Enter keeps the current value, and a
            // cancel returns null.
            var value = PromptParamValue(ed, field.Label, field.Current);
            if (value.HasValue) return (field.Name, value.Value);
            return null;
        }

        private static void ApplyOutcome(Editor ed, Database db, Transaction tr, EditOutcome outcome)
        {
            // A failed outcome prints its message and returns without a commit, so the caller's
            // `using` discards the transaction.
            if (!outcome.Ok)
            {
                ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString689());
                return;
            }
            // Write, draw and commit happen in that order, and the success message and warnings
            // follow only after the data is stored.
            ProductStore.WriteProduct(db, tr, outcome.Result);
            ProductDrawer.DrawProduct(db, tr, outcome.Result, false, false, null);
            tr.Commit();
            ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
            foreach (var x in outcome.Result.Warnings)
                ed.WriteMessage(StringTable.GetCachedString511() + x);
        }

        /// <summary>
        /// Editable and Following have their own labels, and every other state shares the last one.
        /// </summary>
        private static string StateLabel(ParamState state) => state switch
        {
            ParamState.Editable => StringTable.GetCachedString690(),
            ParamState.Following => StringTable.GetCachedString691(),
            _ => StringTable.GetCachedString692(),
        };

        private static CabinetTemplate? PickCustomTemplate(Editor ed, IReadOnlyList<CabinetTemplate> saved)
        {
            // The templates are listed with 1-based numbers, together with their category and
            // version.
            for (int i = 0; i < saved.Count; i++)
                ed.WriteMessage(StringTable.GetCachedString596() + (i + 1)
                    + StringTable.GetCachedString693() + saved[i].Name
                    + StringTable.GetCachedString694() + saved[i].Category
                    + StringTable.GetCachedString695() + saved[i].Version
                    + StringTable.GetCachedString416());
            // The limits are 1 to Count and an empty answer is refused, so `result.Value - 1`
            // below is a valid index.
            var opt = new PromptIntegerOptions(StringTable.GetCachedString696() + saved.Count + StringTable.GetCachedString99())
            {
                LowerLimit = 1,
                UpperLimit = saved.Count,
                AllowNone = false
            };
            var result = ed.GetInteger(opt);
            if (result.Status != PromptStatus.OK) return null;
            return saved[result.Value - 1];
        }

        private static double? PromptDouble(Editor ed, string label, double current)
        {
            // Sizes must be positive, so zero and negatives are refused. Enter returns the shown
            // default, for example 800 for the board width, and a cancel returns null.
            var opt = new PromptDoubleOptions(StringTable.GetCachedString697() + label + StringTable.GetCachedString698() + current + StringTable.GetCachedString621())
            {
                AllowNegative = false,
                AllowZero = false,
                AllowNone = true,
                DefaultValue = current,
                UseDefaultValue = true
            };
            var result = HudOverlay.GetDoubleWithHud(ed, opt, null);
            if (result.Status == PromptStatus.OK) return result.Value;
            if (result.Status == PromptStatus.None) return current;
            return null;
        }

        private static double? PromptParamValue(Editor ed, string label, double current)
        {
            var opt = new PromptDoubleOptions(StringTable.GetCachedString697() + label + StringTable.GetCachedString698()
                + current.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString621())
            {
                // Unlike PromptDouble, zero is allowed here, so a count or height can be set to 0.
                // The default in the prompt text is formatted with the shared format string.
                AllowNegative = false,
                AllowZero = true,
                AllowNone = true,
                DefaultValue = current,
                UseDefaultValue = true
            };
            var result = HudOverlay.GetDoubleWithHud(ed, opt, null);
            if (result.Status == PromptStatus.OK) return result.Value;
            if (result.Status == PromptStatus.None) return current;
            return null;
        }

        private static CabinetTemplate ApplyDefaults(CabinetTemplate tpl, AdminSettings admin)
        {
            // The copy is changed, never the template that was passed in. Board thicknesses are
            // taken only from a default material of the matching usage with a thickness above
            // zero.
            var copy = tpl.Clone();
            var spec = copy.Prototype;
            var carcass = admin.Materials.Boards.FirstOrDefault(m => m.Usage == MaterialUsage.Cabinet && m.IsDefault);
            if (carcass != null && carcass.Thickness > 0)
                spec.Thickness = carcass.Thickness;
            var door = admin.Materials.Boards.FirstOrDefault(m => m.Usage == MaterialUsage.Door && m.IsDefault);
            if (door != null && door.Thickness > 0)
                spec.DoorThickness = door.Thickness;
            var back = admin.Materials.Boards.FirstOrDefault(m => m.Usage == MaterialUsage.Back && m.IsDefault);
            if (back != null && back.Thickness > 0)
                spec.BackThickness = back.Thickness;
            // The default hinge overwrites every listed hinge field together. Direction is
            // compared with one table string: a match gives Down, and any other value gives Up.
            var hinge = admin.Hardware.Hinges.FirstOrDefault(h => h.IsDefault);
            if (hinge != null)
            {
                spec.Hinge.CupDiameter = hinge.CupDiameter;
                spec.Hinge.CupDepth = hinge.CupDepth;
                spec.Hinge.CupEdgeDistance = hinge.K;
                spec.Hinge.CupPilotSpacing = hinge.PilotSpacing;
                spec.Hinge.CupPilotOffset = hinge.PilotOffset;
                spec.Hinge.PlateSetback = hinge.PlateFront;
                spec.Hinge.PlatePilotSpacing = hinge.PlatePitch;
                spec.Hinge.TopDistance = hinge.EndTop;
                spec.Hinge.BottomDistance = hinge.EndBottom;
                spec.Hinge.Spacing = hinge.MaxSpacing;
                spec.Hinge.ShelfClearance = hinge.ShelfAvoid;
                spec.Hinge.Avoid = hinge.Direction == StringTable.GetCachedString471() ? HingeAvoid.Down : HingeAvoid.Up;
            }
            // The hole spacing and the edge and end distances of the default handle overwrite the
            // prototype's handle values.
            var handle = admin.Hardware.Handles.FirstOrDefault(h => h.IsDefault);
            if (handle != null)
            {
                spec.Handle.HoleSpacing = handle.HoleSpacing;
                spec.Handle.EdgeDistance = handle.EdgeDistance;
                spec.Handle.EndDistance = handle.EndDistance;
            }
            // The single FrontBack value is used for both the front and the back pin distance.
            var pin = admin.Hardware.ShelfPins.FirstOrDefault(p => p.IsDefault);
            if (pin != null)
            {
                spec.ShelfPin.Diameter = pin.HoleDiameter;
                spec.ShelfPin.Depth = pin.HoleDepth;
                spec.ShelfPin.FrontDistance = pin.FrontBack;
                spec.ShelfPin.BackDistance = pin.FrontBack;
                spec.ShelfPin.BelowShelf = pin.BelowBoard;
            }
            return copy;
        }

        // Spreads the views of a new cabinet when the admin spacing differs from
        // the 500 mm the factory lays them out with.
        private static void ApplyViewSpacing(Product product, double spacing)
        {
            // Nothing changes for a spacing of zero or less, a spacing within 0.001 of 500, or
            // fewer than two views.
            if (spacing <= 0 || Math.Abs(spacing - 500) <= 0.001 || product.Views.Count < 2) return;
            double delta = spacing - 500;
            // The reference is a front view that shows doors and is not a cut. Without one, the
            // layout is left as it is.
            var front = product.Views.FirstOrDefault(v => v.Kind == ViewKind.Front && v.ShowDoors && !v.CutAt.HasValue);
            if (front == null) return;
            // For example, spacing 600 gives delta 100. A top view lined up with the front moves
            // down 100, and the other views move right by 100, 200, 300 in list order.
            int step = 1;
            foreach (var view in product.Views)
            {
                if (view.Key == front.Key) continue;
                if (view.Kind == ViewKind.Top && Math.Abs(view.OriginX - front.OriginX) < 1)
                    view.OriginY -= delta;
                else
                    view.OriginX += delta * step++;
            }
        }

        /// <summary>
        /// Replaces a cabinet's standard views with fresh ones at the given origin and keeps its
        /// section views. Products without a cabinet are left unchanged.
        /// </summary>
        internal static void RebuildViews(Product product, double originX, double originY)
        {
            if (product.Cabinet == null) return;
            // ToDictionary throws if two views share a key. The map is only used to copy display
            // flags onto regenerated views with the same key.
            var existing = product.Views.ToDictionary(v => v.Key, StringComparer.Ordinal);
            var views = CabinetFactory.CreateDefaultViews(product.Cabinet, originX, originY);
            foreach (var view in views)
            {
                if (existing.TryGetValue(view.Key, out var old))
                {
                    view.ShowOpenLines = old.ShowOpenLines;
                    view.ShowCavity = old.ShowCavity;
                    view.ShowHoles = old.ShowHoles;
                }
            }
            // Views with CutAt set are carried over with UserPlaced cleared. Every other old view
            // is discarded.
            var cuts = product.Views
                .Where(v => v.CutAt.HasValue)
                .Select(v =>
                {
                    var copy = v.Clone();
                    copy.UserPlaced = false;
                    return copy;
                })
                .ToList();
            // The resulting list holds the fresh standard views first and the section views after
            // them.
            product.Views.Clear();
            product.Views.AddRange(views);
            product.Views.AddRange(cuts);
        }
    }
}
