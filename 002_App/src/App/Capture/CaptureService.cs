/*
 * Turns selected drawing products into a portable JSON module and applies modules back to the
 * active AutoCAD drawing. CaptureSelection collects the distinct products behind a selection,
 * shifts their view origins so they are relative to a picked base point, and measures the module's
 * size. CommitModule routes on the module's kind: product modules go to CommitProducts, which
 * re-anchors each product at a picked point under a new id. The other kinds change existing
 * cabinets: handleless joint settings, a storage insert, or a door restyle. Every drawing change
 * runs under a document lock inside one transaction, and each changed product is saved before its
 * boards are rewritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace App.Capture
{
    /// <summary>
    ///     Captures a selected elvavio group product into a portable module and commits one into the drawing. Every import is
    ///     written through <see cref="BoardWriter.Write" /> and always receives a new product id.
    /// </summary>
    internal static class CaptureService
    {
        /// <summary>
        ///     The product-format marker of a captured multi-product module.
        /// </summary>
        public const string ProductFormatId = "elvavio-products/1";

        /// <summary>
        ///     Captures the selected group(s) as one module and returns it to the caller.
        /// </summary>
        /// <remarks>
        ///     Coordinates are stored as offsets from a dialog-time base point, so a module picks up wherever it is later
        ///     committed rather than marching back to the capture location.
        /// </remarks>
        public static ModuleCapture CaptureSelection(Window owner)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                ModuleCapture failed = new ModuleCapture();
                failed.Error = StringTable.StringAt9();
                return failed;
            }

            Editor editor = document.Editor;
            Database database = document.Database;
            // While the user is picking, the editor interaction object keeps the owner window out
            // of the way and brings it back when it is disposed; with no owner window there is
            // nothing to hide.
            using var busy = owner == null ? null : editor.StartUserInteraction(owner);

            var selection = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.StringAt82() });
            if (selection.Status != PromptStatus.OK)
            {
                // A cancelled selection or point pick returns null rather than a failed capture,
                // so the caller can tell a cancel apart from an error.
                return null;
            }

            PromptPointResult anchor = editor.GetPoint(StringTable.StringAt83());
            if (anchor.Status != PromptStatus.OK)
            {
                return null;
            }

            // The picked point is in the current UCS; converting it to WCS keeps it in the same
            // space as the stored view origins it is subtracted from.
            Point3d baseWcs = anchor.Value.TransformBy(editor.CurrentUserCoordinateSystem);

            var products = new List<Product>();
            using (OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                // Many selected entities usually carry a link to the same product, so the ids are
                // gathered into a set first and each product is loaded only once.
                var ids = new HashSet<string>();
                foreach (SelectedObject picked in selection.Value)
                {
                    if (picked == null)
                    {
                        continue;
                    }

                    // Non-entity objects and entities with no product link are skipped, so a mixed
                    // selection still captures whatever linked products it contains.
                    Entity entity = transaction.GetObject(picked.ObjectId, OpenMode.ForRead) as Entity;
                    ProductLink position = entity == null ? null : BoardConverter.ReadLink(entity);
                    if (position != null)
                    {
                        ids.Add(position.ProductId);
                    }
                }

                // An id whose product can no longer be loaded is dropped; if none load, the
                // capture fails with a message.
                foreach (string id in ids)
                {
                    Product product = ProductStore.Load(database, transaction, id);
                    if (product != null)
                    {
                        products.Add(product);
                    }
                }
            }

            if (products.Count == 0)
            {
                ModuleCapture failed = new ModuleCapture();
                failed.Error = StringTable.StringAt84();
                return failed;
            }

            // Re-base: store every coordinate as an offset from the dialog point, so the
            // module lands wherever it is committed rather than retracing the source path.
            var exported = new ProductPayload();
            // Each product is cloned before re-basing so the loaded product objects are not
            // shifted.
            foreach (Product original in products)
            {
                Product clone = original.Clone();
                foreach (ViewPlacement view in clone.Views)
                {
                    // Only X and Y are re-based; Z is kept. Example: base (1000, 500) and a view
                    // origin of (1200, 700) are stored as (200, 200).
                    view.OriginX -= baseWcs.X;
                    view.OriginY -= baseWcs.Y;
                }

                exported.Products.Add(ProductJson.Write(clone));
            }

            // The size comes from cabinet specs where there are any, and from the spread of board
            // extents otherwise.
            List<CabinetSpec> cabinets = products.Where(p => p.Cabinet != null).Select(p => p.Cabinet).ToList();
            // Width comes from the cabinet spec only for one product with one cabinet; several
            // products use the spread of all boards along X, because side-by-side cabinets do not
            // add up to the widest one.
            double width = products.Count == 1 && cabinets.Count == 1 ? cabinets[0].Width : Extent(products, Axis.X);
            // Depth and height take the largest cabinet value, since cabinets in a run share these
            // dimensions instead of stacking.
            double depth = cabinets.Count > 0 ? cabinets.Max(c => c.Depth) : Extent(products, Axis.Y);
            double height = cabinets.Count > 0 ? cabinets.Max(c => c.Height) : Extent(products, Axis.Z);

            editor.WriteMessage(string.Format(StringTable.StringAt85(), products.Count));

            ModuleCapture result = new ModuleCapture();
            result.Payload = JsonSerializer.Serialize(exported);
            result.PayloadKind = StringTable.StringAt86();
            // Sizes are rounded to one decimal place, so an extent of 599.96 is stored as 600.0.
            result.Width = Math.Round(width, 1);
            result.Depth = Math.Round(depth, 1);
            result.Height = Math.Round(height, 1);
            // One product keeps its own name; several products get a formatted name built from the
            // first product's name and the count.
            result.SuggestedName = products.Count == 1
                ? products[0].Name
                : string.Format(StringTable.StringAt87(), products[0].Name, products.Count);
            // The description lists every captured product name, joined by a separator from the
            // string table.
            result.Description = string.Join(StringTable.StringAt88(), products.Select(p => p.Name));
            return result;
        }

        /// <summary>Largest spanned extent of the captured boards along one axis.</summary>
        private static double Extent(List<Product> products, Axis axis)
        {
            // Boards from all products are pooled so the extent spans the whole module, not the
            // widest single product.
            var boards = products.SelectMany(p => p.Boards).ToList();
            // The extent is the highest maximum minus the lowest minimum. Example: boards spanning
            // X 0–600 and 600–1200 give 1200. Having no boards gives 0.
            return boards.Count == 0 ? 0 : boards.Max(b => b.Max[axis]) - boards.Min(b => b.Min[axis]);
        }

        /// <summary>
        ///     Commits a captured module at a point the user picks. Each product gets a new id and all of them are written in
        ///     one transaction.
        /// </summary>
        public static CommitResult CommitProducts(Window owner, ModuleItem module, string payload)
        {
            // An empty payload kind is accepted as a product module; any other kind that does not
            // match is refused before the payload is parsed.
            if (module.PayloadKind.Length > 0 && module.PayloadKind != StringTable.StringAt86())
            {
                return new CommitResult(false, StringTable.StringAt89() + module.PayloadKind);
            }

            ProductPayload exported;
            try
            {
                // A malformed payload is reported back in the result together with the parser
                // message, instead of being thrown to the caller.
                exported = JsonSerializer.Deserialize<ProductPayload>(payload);
            }
            catch (Exception error)
            {
                return new CommitResult(false, StringTable.StringAt90() + error.Message);
            }

            // A payload with no Products property keeps the empty list from the initializer and
            // ends up here as a failure.
            if (exported == null || exported.Products.Count == 0)
            {
                return new CommitResult(false, StringTable.StringAt91());
            }

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return new CommitResult(false, StringTable.StringAt9());
            }

            Editor editor = document.Editor;
            Database database = document.Database;
            using var busy = owner == null ? null : editor.StartUserInteraction(owner);

            PromptPointResult anchor = editor.GetPoint(StringTable.StringAt92() + module.Name + StringTable.StringAt93());
            if (anchor.Status != PromptStatus.OK)
            {
                return new CommitResult(false, StringTable.StringAt11());
            }

            // The commit point is converted to WCS so it can be added to the stored relative
            // origins.
            Point3d wantWcs = anchor.Value.TransformBy(editor.CurrentUserCoordinateSystem);

            int committed = 0;
            try
            {
                using DocumentLock dockLock = document.LockDocument();
                // All products share one transaction. An early return before Commit disposes it
                // uncommitted, so products written earlier in the loop are discarded as well.
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    foreach (string item in exported.Products)
                    {
                        Product product = ProductJson.Read(item);
                        // Each committed product gets a fresh GUID, so committing the same module
                        // twice creates two separate products.
                        product.Id = Guid.NewGuid().ToString(StringTable.StringAt94());
                        // The product starts at revision zero instead of keeping the captured
                        // revision.
                        product.Revision = 0;
                        foreach (ViewPlacement view in product.Views)
                        {
                            // This reverses the capture-time shift. Example: a stored offset of
                            // (200, 200) committed at (3000, 0) lands at (3200, 200).
                            view.OriginX += wantWcs.X;
                            view.OriginY += wantWcs.Y;
                        }

                        string error = null;
                        // Cabinet products are rebuilt after the move; a rebuild failure stops the
                        // whole commit and names the product in the message.
                        if (product.Cabinet != null && !CabinetProducts.TryRebuild(product, ref error))
                        {
                            return new CommitResult(false, product.Name + StringTable.StringAt95() + error);
                        }

                        ProductStore.Save(database, transaction, product);
                        BoardWriter.Write(database, transaction, product);
                        committed++;
                    }

                    // Commit runs only after every product has been saved and written, so the
                    // drawing gets either all products or none.
                    transaction.Commit();
                }
            }
            catch (Exception error)
            {
                // Unexpected failures are traced and then returned as a failed result with the
                // exception message.
                Trace.WriteLine(error);
                return new CommitResult(false, StringTable.StringAt96() + error.Message);
            }

            editor.WriteMessage(string.Format(StringTable.StringAt97(), module.Name, committed));
            return new CommitResult(true, string.Format(StringTable.StringAt98(), module.Name, committed));
        }

        /// <summary>
        ///     Applies a module to the drawing. A product-format module is committed as products; a handleless module updates
        ///     the saved handleless defaults and the joints of selected cabinets; a storage module adds a drawer, rod or shelf
        ///     group into a picked cabinet at a picked point; any other module restyles the doors of selected cabinets.
        /// </summary>
        public static CommitResult CommitModule(Window owner, ModuleItem module, string payload)
        {
            // Product modules are recognised by their payload kind alone. Every other module is
            // read as a style payload.
            if (module.PayloadKind == StringTable.StringAt86())
            {
                return CommitProducts(owner, module, payload);
            }

            ModuleStylePayload style;
            try
            {
                // A style payload that cannot be parsed returns a failure and leaves both the
                // drawing and the saved settings untouched.
                style = JsonSerializer.Deserialize<ModuleStylePayload>(payload);
            }
            catch (Exception error)
            {
                return new CommitResult(false, StringTable.StringAt99() + error.Message);
            }

            if (style == null)
            {
                return new CommitResult(false, StringTable.StringAt100());
            }

            // A handleless module updates the saved defaults first, then the joints of any
            // selected cabinets.
            if (module.Kind == ModuleKind.Handleless || style.Kind == ModuleKind.Handleless)
            {
                // The saved defaults are updated before any drawing work, so they persist even
                // when no document is open or the pick is cancelled.
                AdminSettings settings = AdminSettings.Load();
                // Bevel and reveal are taken only when positive, while flat is taken at zero too.
                // A style value of 0 therefore keeps the old bevel but does set flat to 0.
                settings.QuickDraw.Handleless.Bevel = style.HandlelessBevel > 0 ? style.HandlelessBevel : settings.QuickDraw.Handleless.Bevel;
                settings.QuickDraw.Handleless.Reveal = style.HandlelessReveal > 0 ? style.HandlelessReveal : settings.QuickDraw.Handleless.Reveal;
                settings.QuickDraw.Handleless.Flat = style.HandlelessFlat >= 0 ? style.HandlelessFlat : settings.QuickDraw.Handleless.Flat;
                settings.Save();

                // The new defaults are already saved, so an empty drawing is not a failure.
                Document current = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (current == null)
                {
                    // No open drawing still counts as success, because the defaults have already
                    // been saved.
                    return new CommitResult(true, StringTable.StringAt101() + module.Name + StringTable.StringAt102());
                }

                Editor pick = current.Editor;
                Database database = current.Database;
                using var busy = owner == null ? null : pick.StartUserInteraction(owner);

                var handlelessSelection = pick.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.StringAt103() + module.Name + StringTable.StringAt104() });
                if (handlelessSelection.Status != PromptStatus.OK)
                {
                    // A cancelled cabinet selection also succeeds, with the same message as having
                    // no document.
                    return new CommitResult(true, StringTable.StringAt101() + module.Name + StringTable.StringAt102());
                }

                int changed = 0;
                using (DocumentLock dockLock = current.LockDocument())
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    // Pos reduces the selection to distinct product ids, so a cabinet picked
                    // through several of its boards is updated only once.
                    foreach (string id in Pos(transaction, handlelessSelection.Value))
                    {
                        Product product = ProductStore.Load(database, transaction, id);
                        // Products that are not cabinets, or cabinets with no handleless joints,
                        // are skipped silently instead of failing the batch.
                        if (product?.Cabinet == null || product.Cabinet.MlsJoints.Count == 0)
                        {
                            continue;
                        }

                        // The joint edits go into a cloned spec; CabinetEditor.Replace then builds
                        // the result product from the original and the edited spec.
                        CabinetSpec profile = product.Cabinet.Clone();
                        foreach (MlsJoint joint in profile.MlsJoints)
                        {
                            if (style.HandlelessBevel > 0) { joint.Bevel = style.HandlelessBevel; }
                            if (style.HandlelessReveal > 0) { joint.Reveal = style.HandlelessReveal; }
                            if (style.HandlelessFlat >= 0) { joint.Flat = style.HandlelessFlat; }
                        }

                        // Unlike the door restyle below, a failed replace here is just skipped, so
                        // the other selected cabinets are still updated.
                        EditOutcome applied = CabinetEditor.Replace(product, profile);
                        if (applied.Ok)
                        {
                            ProductStore.Save(database, transaction, applied.Result);
                            BoardWriter.Write(database, transaction, applied.Result);
                            // Elevation sync gets both the old and the new product, after the new
                            // one has been saved and its boards written.
                            ElevationSync.UpdateCabinetProduct(database, transaction, pick, product, applied.Result);
                            changed++;
                        }
                    }

                    transaction.Commit();
                }

                // The message reports the number changed, or a separate message when nothing
                // qualified; both cases count as success.
                return new CommitResult(true, changed > 0 ? string.Format(StringTable.StringAt106(), changed) : StringTable.StringAt101() + module.Name + StringTable.StringAt105());
            }
            else
            {
                Document unitDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (unitDocument == null)
                {
                    return new CommitResult(false, StringTable.StringAt9());
                }

                Editor unitEditor = unitDocument.Editor;
                Database database = unitDocument.Database;
                using var busy = owner == null ? null : unitEditor.StartUserInteraction(owner);

                // A storage module inserts into one picked cabinet instead of changing a selection
                // of cabinets.
                if (module.Kind == ModuleKind.StorageUnit || style.Kind == ModuleKind.StorageUnit)
                {
                    PromptEntityOptions options = new PromptEntityOptions(StringTable.StringAt107() + module.Name + StringTable.StringAt108());
                    var picked = unitEditor.GetEntity(options);
                    if (picked.Status != PromptStatus.OK)
                    {
                        return new CommitResult(false, StringTable.StringAt109());
                    }

                    PromptPointResult anchor = unitEditor.GetPoint(StringTable.StringAt110());
                    if (anchor.Status != PromptStatus.OK)
                    {
                        return new CommitResult(false, StringTable.StringAt111());
                    }

                    Point3d wantWcs = anchor.Value.TransformBy(unitEditor.CurrentUserCoordinateSystem);
                    using DocumentLock docLock = unitDocument.LockDocument();
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        // The picked entity must carry a product link; picking an unlinked entity
                        // fails before anything is loaded.
                        var unitEntity = transaction.GetObject(picked.ObjectId, OpenMode.ForRead) as Entity;
                        ProductLink unitPos = unitEntity == null ? null : BoardConverter.ReadLink(unitEntity);
                        if (unitPos == null)
                        {
                            return new CommitResult(false, StringTable.StringAt112());
                        }

                        Product product = ProductStore.Load(database, transaction, unitPos.ProductId);
                        if (product?.Cabinet == null)
                        {
                            return new CommitResult(false, StringTable.StringAt113());
                        }

                        // The insert point is measured from the plan view origin, or from the
                        // first view when there is no plan view.
                        ViewPlacement anchorView = product.Views.FirstOrDefault(v => v.Kind == ViewKind.Plan) ?? product.Views.FirstOrDefault();
                        if (anchorView == null)
                        {
                            return new CommitResult(false, StringTable.StringAt114());
                        }

                        // Product-local coordinates: a pick at (2400, 1300) with a plan origin of
                        // (2000, 1000) gives (400, 300).
                        double atX = wantWcs.X - anchorView.OriginX;
                        double atY = wantWcs.Y - anchorView.OriginY;

                        // Module values override the loaded quick-draw settings only for this
                        // insert; the settings are not saved here.
                        var quick = SettingsStore.LoadQuickDraw();
                        // A positive count sets both the shelf count and the drawer count; zero or
                        // less keeps the loaded values.
                        if (style.Count > 0)
                        {
                            quick.ShelfCount = style.Count;
                            quick.Drawer.Count = style.Count;
                        }

                        // A unit height above 30 becomes a fixed drawer face height and turns auto
                        // height off; 30 or less leaves the loaded behaviour.
                        if (style.UnitHeight > 30)
                        {
                            quick.Drawer.AutoHeight = false;
                            quick.Drawer.FaceHeight = style.UnitHeight;
                        }

                        // A rail depth is used only above 100; smaller values keep the loaded rail
                        // depth.
                        if (style.RailDepth > 100)
                        {
                            quick.Drawer.RailDepth = style.RailDepth;
                        }

                        EditOutcome outcome;
                        string internalKind = style.InternalKind;
                        // Two internal kinds add drawers and one adds a rod; any other kind,
                        // including none, adds a new shelf group.
                        if (internalKind == StringTable.StringAt115() || internalKind == StringTable.StringAt116())
                        {
                            outcome = CellEditor.AddDrawer(product, atX, atY, quick, style.Count > 0 ? style.Count : (int?)null);
                        }
                        else if (internalKind == StringTable.StringAt117())
                        {
                            outcome = CellEditor.AddRod(product, atX, atY, quick);
                        }
                        else
                        {
                            outcome = CellEditor.AddGroup(product, AddedKind.Shelf, atX, atY, quick, GroupMode.New, false, 0, style.Count > 0 ? style.Count : (int?)null);
                        }

                        // When the edit is refused, its message is returned and the transaction is
                        // disposed without a commit, so the drawing is unchanged.
                        if (!outcome.Ok)
                        {
                            return new CommitResult(false, outcome.Message);
                        }

                        ProductStore.Save(database, transaction, outcome.Result);
                        BoardWriter.Write(database, transaction, outcome.Result);
                        ElevationSync.UpdateCabinetProduct(database, transaction, unitEditor, product, outcome.Result);
                        // The result is saved, written and synced before the commit, so the stored
                        // product and its boards change together.
                        transaction.Commit();

                        unitEditor.WriteMessage(StringTable.StringAt118() + outcome.Message);
                        return new CommitResult(true, outcome.Message);
                    }
                }

                // All remaining module kinds restyle the doors of the selected cabinets.
                var unitSelection = unitEditor.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.StringAt119() + module.Name + StringTable.StringAt120() });
                if (unitSelection.Status != PromptStatus.OK)
                {
                    return new CommitResult(false, StringTable.StringAt121());
                }

                int touchedUnits = 0;
                using (DocumentLock docLock = unitDocument.LockDocument())
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    // Entries that are not cabinets are skipped, but a failed replace below stops
                    // the whole restyle.
                    foreach (string id in Pos(transaction, unitSelection.Value))
                    {
                        Product product = ProductStore.Load(database, transaction, id);
                        if (product?.Cabinet == null)
                        {
                            continue;
                        }

                        CabinetSpec profile = product.Cabinet.Clone();
                        // Two overlay strings map to partial and inset; any other value, including
                        // a missing one, becomes full overlay.
                        if (style.Overlay == StringTable.StringAt59())
                        {
                            profile.Overlay = DoorOverlay.Partial;
                        }
                        else if (style.Overlay == StringTable.StringAt60())
                        {
                            profile.Overlay = DoorOverlay.Inset;
                        }
                        else
                        {
                            profile.Overlay = DoorOverlay.Full;
                        }

                        // Door thickness is applied only from 6 up, to both the door field and the
                        // thickness keyed by a string-table name; thinner values keep the
                        // cabinet's own thickness.
                        if (style.DoorThickness >= 6)
                        {
                            profile.DoorThickness = style.DoorThickness;
                            profile.SetThickness(StringTable.StringAt37(), style.DoorThickness);
                        }

                        // The gaps are always copied from the style, so a module with zero gaps
                        // sets zero reveals.
                        profile.DoorRevealLeft = style.DoorSideGap;
                        profile.DoorRevealRight = style.DoorSideGap;
                        profile.DoorRevealTop = style.DoorTopBottomGap;
                        profile.DoorRevealBottom = style.DoorTopBottomGap;
                        // The middle gap is split in half with a floor of 0.5: a value of 3 gives
                        // 1.5, and 0.6 gives 0.5.
                        profile.DoorGap = Math.Max(0.5, style.DoorMidGap / 2);
                        profile.Handle.Enabled = style.HandleEnabled;
                        if (!string.IsNullOrWhiteSpace(style.MaterialName))
                        {
                            profile.Materials.Door = style.MaterialName.Trim();
                        }

                        // Every end panel takes the module's Haitang value.
                        foreach (EndPanel end in profile.EndPanels)
                        {
                            end.Haitang = style.Haitang;
                        }

                        EditOutcome restyled = CabinetEditor.Replace(product, profile);
                        // One failed cabinet returns before Commit, which discards the restyles
                        // already made to earlier cabinets in the selection.
                        if (!restyled.Ok)
                        {
                            return new CommitResult(false, product.Name + StringTable.StringAt95() + restyled.Message);
                        }

                        ProductStore.Save(database, transaction, restyled.Result);
                        BoardWriter.Write(database, transaction, restyled.Result);
                        ElevationSync.UpdateCabinetProduct(database, transaction, unitEditor, product, restyled.Result);
                        touchedUnits++;
                    }

                    // The transaction is committed even when nothing was touched; the zero count
                    // below is then reported as a failure.
                    transaction.Commit();
                }

                if (touchedUnits == 0)
                {
                    return new CommitResult(false, StringTable.StringAt122());
                }

                unitEditor.WriteMessage(string.Format(StringTable.StringAt123(), module.Name, touchedUnits));
                return new CommitResult(true, string.Format(StringTable.StringAt124(), touchedUnits));
            }
        }

        /// <summary>Distinct product ids behind a selection set, read inside an open transaction.</summary>
        private static HashSet<string> Pos(Transaction transaction, SelectionSet selection)
        {
            // Ordinal comparison makes ids that differ only in letter case count as distinct
            // products.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (SelectedObject picked in selection)
            {
                if (picked == null)
                {
                    continue;
                }

                Entity entity = transaction.GetObject(picked.ObjectId, OpenMode.ForRead) as Entity;
                ProductLink position = entity == null ? null : BoardConverter.ReadLink(entity);
                if (position != null)
                {
                    ids.Add(position.ProductId);
                }
            }

            return ids;
        }

        /// <summary>Wrapper for a multi-product payload.</summary>
        private sealed class ProductPayload
        {
            /// <summary>
            /// Format starts at 1 and is serialised along with the product list.
            /// </summary>
            public int Format { get; set; } = 1;
            /// <summary>
            /// Each entry is one product's own JSON text from ProductJson.Write, so the module is
            /// JSON containing JSON strings, and each entry is read back with ProductJson.Read.
            /// </summary>
            public List<string> Products { get; set; } = new List<string>();
        }
    }
}
