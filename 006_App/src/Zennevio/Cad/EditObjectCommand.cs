/*
 * Implements the SJ2_EDIT command: the user picks an entity, the command reads the product
 * reference stored on it, loads that product, and picks an editor from the kind of product and the
 * picked board id. Each cabinet-part editor clones the cabinet spec, fills a QuickSettingsWindow
 * from the clone, copies the accepted values back and returns an EditOutcome from
 * CabinetEditor.Replace without touching the drawing. The three-argument EditGeneric then stores,
 * redraws and syncs the elevation in one committed transaction. Elevation parts and the full
 * parameter sheet write through their own transactions. Reads use open-close transactions that end
 * before any modal dialog opens, and each writer reads the product or elevation group again under
 * a document lock before changing it, with EditCache.Suspended set around the drawing updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using App.Cabinet.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad
{
    /// <summary>Edits a cabinet, board or elevation part picked in the drawing.</summary>
    public sealed class EditObjectCommand
    {
        /// <summary>
        /// Command entry point. The flow is licence check, pick, read the reference and product,
        /// dispatch to an editor, then report or write. Editors that return an EditOutcome leave
        /// the writing to EditGeneric; the elevation, generic and parameter-sheet paths write on
        /// their own and return here with nothing more to do.
        /// </summary>
        [CommandMethod("SJ2_EDIT")]
        public void EditObject()
        {
            // When LicenseHost.Ensure returns false the command returns before looking at the
            // active document, so nothing is picked or changed.
            if (!LicenseHost.Ensure(StringTable.GetCachedString759())) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor or database to work on, so the command
            // ends without a message.
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The try covers picking, every dialog and every write. An exception from any of them
            // is traced and reported on the command line instead of leaving the command method.
            try
            {
                Product? product;
                ProductReference? entry;
                // A read-only open-close transaction, never committed. It closes at the end of
                // this block, before any dialog opens, which is why product and entry are declared
                // outside it: they must outlive the transaction.
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Any prompt status other than OK, such as a cancelled pick, ends the command
                    // without a message.
                    PromptEntityResult picked = HudOverlay.GetEntityWithHud(ed, StringTable.GetCachedString760(), StringTable.GetCachedString761());
                    if (picked.Status != PromptStatus.OK) return;
                    // The picked object is opened for read and passed to BoardEntityReader; a null
                    // reference means the entity carries no product data, which is reported and
                    // ends the command.
                    entry = BoardEntityReader.ReadReference(tr.GetObject(picked.ObjectId, OpenMode.ForRead));
                    if (entry is null) { ed.WriteMessage(StringTable.GetCachedString762()); return; }
                    // The whole product is loaded by the reference's product id inside the same
                    // read transaction; a missing product is reported and nothing else happens.
                    product = ProductStore.ReadProduct(db, tr, entry.ProductId);
                    if (product is null) { ed.WriteMessage(StringTable.GetCachedString763()); return; }
                }
                // A product with no cabinet spec is not edited through the cabinet editors. Ids
                // starting with the prefix from GetCachedString141 go to the elevation-part
                // editor, all others to the plain width, depth and height dialog.
                if (product.Cabinet is null)
                {
                    if (product.Id.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal))
                        EditElevationPart(doc, product);
                    else
                        EditGeneric(doc, product);
                    return;
                }
                // A null board id is replaced with a table string so the StartsWith and equality
                // tests below always run on a non-null value.
                string boardId = entry.BoardId ?? StringTable.GetCachedString2();
                // Stays null only when the chosen editor's dialog is closed without confirming;
                // every branch below either assigns it or returns.
                EditOutcome? outcome = null;
                // The tests run in this order and the first match wins, so an id matching two
                // prefixes goes to the earlier branch. Drawer, door and board-group ids are
                // reduced with CabinetIds.UnitOf; added, light or rod, MLS and end editors get the
                // full board id and do their own matching.
                if (boardId.StartsWith(StringTable.GetCachedString764(), StringComparison.Ordinal))
                    outcome = EditDrawerUnit(product, CabinetIds.UnitOf(boardId));
                else if (boardId.StartsWith(StringTable.GetCachedString408(), StringComparison.Ordinal))
                    outcome = EditDoor(product, CabinetIds.UnitOf(boardId));
                else if (boardId.StartsWith(StringTable.GetCachedString765(), StringComparison.Ordinal))
                    outcome = EditBoardGroup(product, CabinetIds.UnitOf(boardId));
                else if (boardId.StartsWith(StringTable.GetCachedString766(), StringComparison.Ordinal))
                    outcome = EditAdded(product, boardId);
                else if (boardId.StartsWith(StringTable.GetCachedString767(), StringComparison.Ordinal)
                         || boardId.StartsWith(StringTable.GetCachedString768(), StringComparison.Ordinal))
                    outcome = EditLightOrRod(product, boardId);
                else if (boardId.StartsWith(StringTable.GetCachedString769(), StringComparison.Ordinal))
                    outcome = EditMls(product, boardId);
                else if (boardId == StringTable.GetCachedString336() || boardId == StringTable.GetCachedString339()
                         || boardId == StringTable.GetCachedString770() || boardId == StringTable.GetCachedString771()
                         || boardId.StartsWith(StringTable.GetCachedString328(), StringComparison.Ordinal))
                    outcome = EditEnd(product, boardId);
                else
                {
                    // Any board id not claimed above opens the full parameter sheet, which writes
                    // through its own callback, so no outcome comes back and the method returns
                    // here.
                    EditCabinetSpec(doc, product, boardId);
                    return;
                }

                // A null outcome means the dialog was dismissed; nothing is written and no message
                // is shown.
                if (outcome is null) return;
                // A failed outcome is reported between two table strings and nothing is written,
                // so the drawing keeps the product as it was before the command.
                if (!outcome.Ok)
                {
                    ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString689());
                    return;
                }

                // Only a successful outcome reaches the writer, which stores, redraws and syncs
                // the elevation for outcome.Result.
                EditGeneric(doc, product, outcome);
            }
            catch (System.Exception ex)
            {
                // The full exception, including its stack, goes to the trace listeners; the user
                // sees only the message text.
                Trace.WriteLine(ex);
                // The message is shown after two replacements, each swapping one table string for
                // another, applied in this order.
                ed.WriteMessage(StringTable.GetCachedString772() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774()).Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));
            }
        }

        /// <summary>Write the edited product back into the drawing and report.</summary>
        private static void EditGeneric(Document doc, Product product, EditOutcome outcome)
        {
            // Writes an already computed outcome into the drawing. The reads, the write, the
            // redraw and the elevation sync happen in one transaction, so either all of them are
            // committed or none.
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Writing needs the document lock and a full transaction; if anything returns or
            // throws before Commit, disposing the transaction leaves the drawing unchanged.
            using (doc.LockDocument()) using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The product is read from the drawing before writing and passed to
                // SyncProductElevation as the state before the edit, with outcome.Result as the
                // state after. If the product has been removed since the pick, this is reported
                // and the using blocks release the lock and transaction uncommitted.
                Product? latest = ProductStore.ReadProduct(db, tr, product.Id);
                if (latest is null) { ed.WriteMessage(StringTable.GetCachedString777()); return; }

                // EditCache.Suspended stays true for the store, redraw and sync, and the finally
                // block resets it even when one of them throws; the exception then reaches the
                // command's catch with the transaction still uncommitted.
                EditCache.Suspended = true;
                try
                {
                    // Order matters: the product data is stored first, then the entities are drawn
                    // from the same result, and only then is the elevation synchronised against
                    // the before and after products.
                    ProductStore.WriteProduct(db, tr, outcome.Result);
                    ProductDrawer.DrawProduct(db, tr, outcome.Result, false, false, null);
                    ElevationSynchronizer.SyncProductElevation(db, tr, ed, latest, outcome.Result);
                }
                finally { EditCache.Suspended = false; }

                // Commit runs only after all three steps succeed; UpdateScreen follows so the
                // redrawn entities show at once.
                tr.Commit();
                ed.UpdateScreen();
                // The success message wraps outcome.Message between two table strings; each
                // warning of the result then follows on its own, prefixed with a table string.
                ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString778());
                foreach (string warning in outcome.Result.Warnings)
                    ed.WriteMessage(StringTable.GetCachedString511() + warning);
            }

            // The refresh request is made after the transaction and document lock have been
            // released.
            WorkbenchHost.RequestIdleRefresh();
        }

        /// <summary>
        /// Edits a product that has no cabinet spec, or an elevation part this command cannot
        /// place, as a plain box. A product with no boards is left alone without a message.
        /// </summary>
        private static void EditGeneric(Document doc, Product product)
        {
            if (product.Boards.Count == 0) return;
            // Only the first board fills the dialog, and only its id appears in the edit intents
            // built below.
            Board first = product.Boards[0];
            // Three number fields for X, Y and Z size, each limited to 1–5000 with zero refused.
            // The keys from GetCachedString359–361 are read back below and reused by the
            // free-board dialog.
            QuickField[] fields =
            {
                new QuickField { Key = StringTable.GetCachedString359(), Label = StringTable.GetCachedString25(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(first.Size(Axis.X)), Min = 1, Max = 5000, AllowZero = false },
                new QuickField { Key = StringTable.GetCachedString360(), Label = StringTable.GetCachedString780(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(first.Size(Axis.Y)), Min = 1, Max = 5000, AllowZero = false },
                new QuickField { Key = StringTable.GetCachedString361(), Label = StringTable.GetCachedString29(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(first.Size(Axis.Z)), Min = 1, Max = 5000, AllowZero = false },
            };
            // One section titled with a table string plus the product name; the window title,
            // heading and button text also come from the table, with a 520 by 320 size.
            QuickSection[] sections = { new QuickSection { Title = StringTable.GetCachedString779() + product.Name, Fields = fields } };
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString781(), StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString783(), sections, StringTable.GetCachedString784(), 520, 320);

            // ShowModalWindow returns a nullable bool; false and null are treated alike, so
            // closing the window changes nothing.
            if (Application.ShowModalWindow(dialog) != true) return;

            // Each value is read by key, with the board's current size passed as the second
            // argument.
            double w = dialog.GetDouble(StringTable.GetCachedString359(), first.Size(Axis.X));
            double d = dialog.GetDouble(StringTable.GetCachedString360(), first.Size(Axis.Y));
            double h = dialog.GetDouble(StringTable.GetCachedString361(), first.Size(Axis.Z));
            // Each dimension becomes a move of one face by the difference: width moves Right,
            // depth moves Back, height moves Top. Example: a width of 600 entered as 650 gives an
            // intent of +50 on the Right face; an unchanged dimension gives a delta of 0.
            EditOutcome outcome = ProductEditor.Apply(product, new[]
            {
                new EditIntent(first.Id, Face.Right, w - first.Size(Axis.X)),
                new EditIntent(first.Id, Face.Back, d - first.Size(Axis.Y)),
                new EditIntent(first.Id, Face.Top, h - first.Size(Axis.Z))
            });
            // A failed edit is reported with the table prefix and nothing is written.
            if (!outcome.Ok)
            {
                doc.Editor.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
                return;
            }
            // A successful edit goes through the same writer the cabinet editors use.
            EditGeneric(doc, product, outcome);
        }

        /// <summary>
        /// Edits an elevation-level part picked in the drawing: the countertop, the wall bottom
        /// panel or one free board, chosen by markers in the product id. When no elevation matches
        /// the id, or no free board matches, it falls back to the plain size dialog.
        /// </summary>
        private static void EditElevationPart(Document doc, Product product)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            ElevationGroup? elevation;
            // The elevation is looked up by the product id in a read-only open-close transaction
            // that ends before any dialog opens.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                elevation = ElevationRepository.FindByKey(db, tr, product.Id);
            }

            // A part whose id matches no elevation key is edited like any other cabinet-less
            // product.
            if (elevation == null)
            {
                EditGeneric(doc, product);
                return;
            }

            // The marker tests run in order: the GetCachedString530 marker first, then
            // GetCachedString531, then the free-board marker, so an id with several markers goes
            // to the first branch that matches.
            if (product.Id.Contains(StringTable.GetCachedString530()))
            {
                // A stored thickness of 0 or less is replaced by 20 for display and as the
                // read-back argument. Example: CounterThickness 0 shows 20, and confirming without
                // change writes 20.
                double thickness = elevation.CounterThickness > 0 ? elevation.CounterThickness : 20;
                QuickField[] fields =
                {
                    new QuickField { Key = StringTable.GetCachedString788(), Label = StringTable.GetCachedString297(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(elevation.CountertopEnabled) },
                    new QuickField { Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString299(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(thickness), Min = 5, Max = 100, AllowZero = false },
                    new QuickField { Key = StringTable.GetCachedString789(), Label = StringTable.GetCachedString302(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(elevation.CountertopOverhang), Min = 0, Max = 200 },
                };
                // One section with the enable switch, a thickness of 5–100 with zero refused, and
                // an overhang of 0–200.
                QuickSection[] sections = { new QuickSection { Title = StringTable.GetCachedString349(), Fields = fields } };
                QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString785(), StringTable.GetCachedString786() + elevation.Name + StringTable.GetCachedString787(), sections, StringTable.GetCachedString784(), 520, 320);
                // Dismissing the dialog leaves the elevation untouched.
                if (Application.ShowModalWindow(dialog) != true) return;

                // The write runs under a document lock in a full transaction, separate from the
                // read used to fill the dialog.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The group is read again inside the write transaction and matched by Id,
                    // rather than reusing the instance read before the dialog; if it is gone, the
                    // method returns and the transaction is disposed uncommitted.
                    ElevationGroup? group = ElevationRepository.GetAll(db, tr).FirstOrDefault(g => g.Id == elevation.Id);
                    if (group == null) return;
                    // Only the three countertop fields of the clone are set from the dialog; every
                    // other group setting keeps the value it has in the drawing at this moment.
                    ElevationGroup updated = group.Clone();
                    updated.CountertopEnabled = dialog.GetBool(StringTable.GetCachedString788());
                    updated.CounterThickness = dialog.GetDouble(StringTable.GetCachedString369(), thickness);
                    updated.CountertopOverhang = dialog.GetDouble(StringTable.GetCachedString789(), elevation.CountertopOverhang);

                    EditCache.Suspended = true;
                    try
                    {
                        // If ApplyElevation returns false the method returns from inside the using
                        // blocks: the finally resets the cache flag, the transaction is disposed
                        // uncommitted, and no refresh is requested.
                        if (!ElevationSynchronizer.ApplyElevation(db, tr, ed, updated, false)) return;
                    }
                    finally { EditCache.Suspended = false; }
                    tr.Commit();
                    ed.UpdateScreen();
                    // In this branch the refresh request is made inside the using block, right
                    // after commit and screen update.
                    WorkbenchHost.RequestIdleRefresh();
                }
                return;
            }

            // Wall bottom panel branch, built like the countertop branch but with two fields and a
            // 290-high window.
            if (product.Id.Contains(StringTable.GetCachedString531()))
            {
                // A stored thickness of 0 or less is replaced by 18. The range is 5–60 with zero
                // refused.
                double thickness = elevation.WallBottomPanelThickness > 0 ? elevation.WallBottomPanelThickness : 18;
                QuickField[] fields =
                {
                    new QuickField { Key = StringTable.GetCachedString788(), Label = StringTable.GetCachedString307(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(elevation.WallBottomPanelEnabled) },
                    new QuickField { Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString197(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(thickness), Min = 5, Max = 60, AllowZero = false },
                };
                QuickSection[] sections = { new QuickSection { Title = StringTable.GetCachedString792(), Fields = fields } };
                QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString790(), StringTable.GetCachedString786() + elevation.Name + StringTable.GetCachedString791(), sections, StringTable.GetCachedString784(), 520, 290);
                if (Application.ShowModalWindow(dialog) != true) return;

                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The group is read again by Id in the write transaction; a missing group ends
                    // the method without commit.
                    ElevationGroup? group = ElevationRepository.GetAll(db, tr).FirstOrDefault(g => g.Id == elevation.Id);
                    if (group == null) return;
                    ElevationGroup updated = group.Clone();
                    updated.WallBottomPanelEnabled = dialog.GetBool(StringTable.GetCachedString788());
                    updated.WallBottomPanelThickness = dialog.GetDouble(StringTable.GetCachedString369(), thickness);

                    EditCache.Suspended = true;
                    try
                    {
                        // A false result from ApplyElevation returns without commit and without a
                        // refresh request, as in the countertop branch.
                        if (!ElevationSynchronizer.ApplyElevation(db, tr, ed, updated, false)) return;
                    }
                    finally { EditCache.Suspended = false; }
                    tr.Commit();
                    ed.UpdateScreen();
                    WorkbenchHost.RequestIdleRefresh();
                }
                return;
            }

            // Stays -1 unless the id carries the free-board marker and the extracted id matches a
            // free board; -1 sends the part to the plain size dialog.
            int index = -1;
            if (product.Id.Contains(StringTable.GetCachedString793()))
            {
                // The free-board id is the rest of the product id from four characters after the
                // position where the marker begins. Example: if the marker starts at index 10, the
                // free-board id is the substring from index 14 to the end.
                string freeId = product.Id.Substring(product.Id.IndexOf(StringTable.GetCachedString793(), StringComparison.Ordinal) + 4);
                // FindIndex compares ids exactly and returns -1 when none match.
                index = elevation.FreeBoards.FindIndex(f => f.Id == freeId);
            }
            if (index < 0)
            {
                EditGeneric(doc, product);
                return;
            }

            // The board from the pre-dialog read only fills the dialog; the write below edits the
            // matching element of a fresh clone.
            ElevationFreeBoard existing = elevation.FreeBoards[index];
            // Six number fields: width, depth and height must be positive (width and height up to
            // 5000, depth up to 2000); the X, Y and Z positions accept negatives within their own
            // ranges.
            QuickField[] freeFields =
            {
                new QuickField { Key = StringTable.GetCachedString359(), Label = StringTable.GetCachedString25(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.Width), Min = 1, Max = 5000, AllowZero = false },
                new QuickField { Key = StringTable.GetCachedString360(), Label = StringTable.GetCachedString28(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.Depth), Min = 1, Max = 2000, AllowZero = false },
                new QuickField { Key = StringTable.GetCachedString361(), Label = StringTable.GetCachedString29(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.Height), Min = 1, Max = 5000, AllowZero = false },
                new QuickField { Key = StringTable.GetCachedString362(), Label = StringTable.GetCachedString316(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.X), Min = -5000, Max = 10000 },
                new QuickField { Key = StringTable.GetCachedString363(), Label = StringTable.GetCachedString318(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.Y), Min = -1000, Max = 2000 },
                new QuickField { Key = StringTable.GetCachedString364(), Label = StringTable.GetCachedString319(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(existing.Z), Min = -5000, Max = 10000 },
            };
            QuickSection[] freeSections = { new QuickSection { Title = existing.Name, Fields = freeFields } };
            // The window heading joins the elevation name and the board name with table strings;
            // the window is 520 by 420.
            QuickSettingsWindow freeDialog = new QuickSettingsWindow(StringTable.GetCachedString794(), StringTable.GetCachedString786() + elevation.Name + StringTable.GetCachedString795() + existing.Name, freeSections, StringTable.GetCachedString784(), 520, 420);
            // Dismissing the dialog ends the method without any write.
            if (Application.ShowModalWindow(freeDialog) != true) return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The stored index is checked against the group read in the write transaction,
                // since the list may have fewer entries now than when the dialog was filled; a
                // missing group or out-of-range index ends the method without commit.
                ElevationGroup? group = ElevationRepository.GetAll(db, tr).FirstOrDefault(g => g.Id == elevation.Id);
                if (group == null || index >= group.FreeBoards.Count) return;
                ElevationGroup updated = group.Clone();
                // fb is an element of the cloned group, so setting its fields changes updated;
                // each read-back passes fb's current value as the second argument.
                ElevationFreeBoard fb = updated.FreeBoards[index];
                fb.Width = freeDialog.GetDouble(StringTable.GetCachedString359(), fb.Width);
                fb.Depth = freeDialog.GetDouble(StringTable.GetCachedString360(), fb.Depth);
                fb.Height = freeDialog.GetDouble(StringTable.GetCachedString361(), fb.Height);
                fb.X = freeDialog.GetDouble(StringTable.GetCachedString362(), fb.X);
                fb.Y = freeDialog.GetDouble(StringTable.GetCachedString363(), fb.Y);
                fb.Z = freeDialog.GetDouble(StringTable.GetCachedString364(), fb.Z);

                EditCache.Suspended = true;
                try
                {
                    // A false result returns without commit; the refresh below is then skipped.
                    if (!ElevationSynchronizer.ApplyElevation(db, tr, ed, updated, false)) return;
                }
                finally { EditCache.Suspended = false; }
                tr.Commit();
                ed.UpdateScreen();
            }
            // Here the refresh is requested after the transaction and lock have been released.
            WorkbenchHost.RequestIdleRefresh();
        }

        /// <summary>
        /// Opens the full cabinet parameter sheet for a product with a cabinet spec. It first works
        /// out the product's place in its elevation so the sheet can show and edit group settings,
        /// and hands the sheet a callback that writes each change and returns the text and data the
        /// sheet shows next.
        /// </summary>
        internal static void EditCabinetSpec(Document doc, Product product, string boardId)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A board id with the door prefix passes its unit id to the sheet. EditObject never
            // calls here with that prefix, because such ids go to EditDoor first.
            string? doorId = boardId.StartsWith(StringTable.GetCachedString408(), StringComparison.Ordinal)
                ? CabinetIds.UnitOf(boardId)
                : null;
            // Callers must pass a product whose Cabinet is set; the null-forgiving operator
            // assumes it.
            CabinetSpec cabinet = product.Cabinet!;
            ElevationPlacement? context = null;
            // The elevation context is gathered in a read-only open-close transaction that ends
            // before the sheet opens.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The group is looked up with the product id; no group or no member for this
                // product leaves context null.
                ElevationGroup? owner = ElevationRepository.FindByName(db, tr, product.Id);
                if (owner != null)
                {
                    ElevationMember? member = owner.Find(product.Id);
                    if (member != null)
                    {
                        // Every member product that can still be read is collected by id for the
                        // layout engine; members whose product is missing are skipped, and a
                        // repeated id keeps the last one read.
                        Dictionary<string, Product> products = new Dictionary<string, Product>();
                        foreach (ElevationMember candidate in owner.Members)
                        {
                            Product? other = ProductStore.ReadProduct(db, tr, candidate.ProductId);
                            if (other != null) products[other.Id] = other;
                        }
                        // ElevationEngine.Compute lays out the whole group from these products,
                        // and Find picks this product's place, which may be null.
                        MemberPlace? place = ElevationEngine.Compute(owner, products).Find(product.Id);
                        // The outer X is the member's X minus the group panel thickness when the
                        // member has a left panel. Example: X 1200 with a left panel of thickness
                        // 18 gives 1182; without a place it is 0.
                        double memberOuterX = place != null
                            ? place.X - (member.LeftPanel ? owner.PanelThickness : 0)
                            : 0;
                        double memberZ = place?.Z ?? 0;
                        // This context's MemberOuterX and MemberZ are also used later to place the
                        // extent shown after each applied edit.
                        context = new ElevationPlacement(owner, member, memberOuterX, memberZ);
                    }
                }
            }
            // The catalog name is shown when the template id is known; otherwise the raw template
            // id is used.
            string template = TemplateCatalog.Find(cabinet.TemplateId)?.Name ?? cabinet.TemplateId;
            string name = product.Name;
            // The callback runs each time the sheet applies an edit and returns a tuple of
            // success, message text, the resulting cabinet and the resulting group, which the
            // sheet uses to refresh itself.
            Application.ShowModalWindow(ParamSheetFactory.CreateParamsWindowAttached(name, StringTable.GetCachedString796() + template + StringTable.GetCachedString66() + cabinet.TemplateVersion, cabinet, context, (CabinetSpec editedCabinet, ElevationGroup? editedGroup) =>
            {
                // Each applied edit gets its own document lock and full transaction; an early
                // return disposes it uncommitted.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The product is read fresh in the write transaction, so edits made since the
                    // sheet opened are the base of this replacement; a missing product returns a
                    // failure tuple with a table string.
                    Product? live = ProductStore.ReadProduct(db, tr, product.Id);
                    if (live == null) return (false, StringTable.GetCachedString1661(), null, null);
                    // The replacement is built on the live product, not on the product captured
                    // when the command started.
                    EditOutcome outcome = CabinetEditor.Replace(live, editedCabinet);
                    if (!outcome.Ok) return (false, outcome.Message, null, null);
                    // EditCache.Suspended is held through the store, redraw and elevation update,
                    // and reset in finally.
                    EditCache.Suspended = true;
                    try
                    {
                        ProductStore.WriteProduct(db, tr, outcome.Result);
                        ProductDrawer.DrawProduct(db, tr, outcome.Result, false, false, null);
                        // When the sheet returns a group, its group-level settings are copied onto
                        // a clone of the live group and the member sizes are adjusted below;
                        // otherwise the product's elevation is synced from the before and after
                        // products.
                        if (editedGroup != null)
                        {
                            ElevationGroup? liveGroup = ElevationRepository.GetAll(db, tr).FirstOrDefault(g => g.Id == editedGroup.Id);
                            if (liveGroup != null)
                            {
                                // Only the fields listed here come from the sheet's group; members
                                // and all other settings come from the live group.
                                ElevationGroup applied = liveGroup.Clone();
                                applied.CountertopEnabled = editedGroup.CountertopEnabled;
                                applied.CounterThickness = editedGroup.CounterThickness;
                                applied.CountertopOverhang = editedGroup.CountertopOverhang;
                                applied.WallBottomPanelEnabled = editedGroup.WallBottomPanelEnabled;
                                applied.WallBottomPanelThickness = editedGroup.WallBottomPanelThickness;
                                // The free-board list is replaced by clones of the edited group's
                                // boards, so the applied group does not hold the sheet's board
                                // objects.
                                applied.FreeBoards = editedGroup.FreeBoards.Select(f => f.Clone()).ToList();
                                // Each dimension counts as changed only when old and new differ by
                                // at least 0.000001. Example: 600 against 600.0000004 is
                                // unchanged, 600 against 601 is changed. With no live cabinet
                                // nothing counts as changed.
                                bool sizeChanged = live.Cabinet != null && Math.Abs(live.Cabinet.Width - outcome.Result.Cabinet!.Width) >= 0.000001;
                                bool depthChanged = live.Cabinet != null && Math.Abs(live.Cabinet.Depth - outcome.Result.Cabinet!.Depth) >= 0.000001;
                                bool heightChanged = live.Cabinet != null && Math.Abs(live.Cabinet.Height - outcome.Result.Cabinet!.Height) >= 0.000001;
                                // A width change in a one-member group sets the wall length to
                                // width plus both trims, e.g. 600 + 20 + 20 = 640; with more
                                // members ElevationEdit.SetWidth returns a new group that replaces
                                // applied.
                                if (sizeChanged)
                                {
                                    if (applied.Members.Count == 1)
                                        applied.WallLength = outcome.Result.Cabinet!.Width + applied.LeftTrim + applied.RightTrim;
                                    else
                                        applied = ElevationEdit.SetWidth(applied, outcome.Result.Id, outcome.Result.Cabinet!.Width);
                                }
                                // The member is looked up after any SetWidth call, so it belongs
                                // to the group that will be applied.
                                ElevationMember? member = applied.Find(outcome.Result.Id);
                                if (member != null)
                                {
                                    if (depthChanged)
                                    {
                                        // A depth change always sets the member's override. If the
                                        // member is the only wall-layer member, the group
                                        // WallDepth follows; if it is the only non-wall member,
                                        // TotalDepth follows; otherwise group depths stay.
                                        member.DepthOverride = outcome.Result.Cabinet!.Depth;
                                        if (member.Layer == ElevationLayer.Wall && applied.Members.Count(m => m.Layer == ElevationLayer.Wall) == 1)
                                            applied.WallDepth = outcome.Result.Cabinet.Depth;
                                        else if (member.Layer != ElevationLayer.Wall && applied.Members.Count(m => m.Layer != ElevationLayer.Wall) == 1)
                                            applied.TotalDepth = outcome.Result.Cabinet.Depth;
                                    }
                                    if (heightChanged)
                                    {
                                        // A height change on the only base-layer member moves the
                                        // group BaseHeight and clears the member override so the
                                        // member follows the group; any other member gets a height
                                        // override.
                                        if (member.Layer == ElevationLayer.Base && applied.Members.Count(m => m.Layer == ElevationLayer.Base) == 1)
                                        {
                                            applied.BaseHeight = outcome.Result.Cabinet!.Height;
                                            member.HeightOverride = null;
                                        }
                                        else
                                            member.HeightOverride = outcome.Result.Cabinet!.Height;
                                    }
                                }
                                // The result of ApplyElevation is not checked here, so the product
                                // write above is committed either way.
                                ElevationSynchronizer.ApplyElevation(db, tr, ed, applied, false);
                            }
                        }
                        else
                        {
                            ElevationSynchronizer.SyncProductElevation(db, tr, ed, live, outcome.Result);
                        }
                    }
                    finally { EditCache.Suspended = false; }
                    // Product and group are read back after the writes but before commit, inside
                    // the same transaction, so they reflect this edit and are returned to the
                    // sheet.
                    Product? latest = ProductStore.ReadProduct(db, tr, product.Id);
                    ElevationGroup? resultOwner = ElevationRepository.FindByName(db, tr, product.Id);
                    tr.Commit();
                    ed.UpdateScreen();
                    // Warnings are joined with a table separator after a table prefix; with none,
                    // a table string is used.
                    string warnings = outcome.Result.Warnings.Count > 0
                        ? StringTable.GetCachedString1613() + string.Join(StringTable.GetCachedString728(), outcome.Result.Warnings)
                        : StringTable.GetCachedString2();
                    // The extent is computed only when the re-read product has a cabinet; it uses
                    // the position captured before the sheet opened, or 0 when there was no
                    // context.
                    ElevationEngine.OuterExtent extent = latest?.Cabinet is null
                        ? default
                        : ElevationEngine.ComputeOuterExtent(
                            resultOwner,
                            resultOwner?.Find(product.Id),
                            latest.Cabinet,
                            context?.MemberOuterX ?? 0,
                            context?.MemberZ ?? 0);
                    // The three totals are formatted with the same table format string and
                    // separated by another table string.
                    string extentText = latest?.Cabinet is null
                        ? StringTable.GetCachedString2()
                        : extent.TotalW.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString23() + extent.TotalD.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString23() + extent.TotalH.ToString(StringTable.GetCachedString22());
                    // Success returns the message text, the re-read cabinet and the group for the
                    // sheet to refresh from.
                    return (true, StringTable.GetCachedString1662() + extentText + StringTable.GetCachedString1663() + warnings, latest?.Cabinet, resultOwner);
                }
            }, false, doorId));
            // The refresh is requested once the modal sheet closes, whether or not any edit was
            // applied.
            WorkbenchHost.RequestIdleRefresh();
        }

        /// <summary>Edit one drawer unit's layout, front and box boards.</summary>
        private static EditOutcome? EditDrawerUnit(Product product, string id)
        {
            // Works on a clone of the cabinet spec; the unit is found in the clone, so every field
            // set below changes the clone, which is handed to CabinetEditor.Replace at the end.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            DrawerUnit? unit = cabinet.Drawers.FirstOrDefault(u => u.Id == id);
            // An unknown unit id yields a failed outcome with the product unchanged, which
            // EditObject reports.
            if (unit == null) return new EditOutcome(false, product, StringTable.GetCachedString797());

            // The cabinet's thickness for a table key is shown when the unit has no face thickness
            // of its own.
            double defaultFace = cabinet.T(StringTable.GetCachedString34());
            // No tiers show a table string; otherwise each tier is rounded to a whole number and
            // joined with a table separator. Example: 400.4 and 350 show as 400 and 350.
            string tierText = unit.DepthTiers.Count == 0
                ? StringTable.GetCachedString798()
                : string.Join(StringTable.GetCachedString748(), unit.DepthTiers.Select(d => ((int)Math.Round(d)).ToString(CultureInfo.InvariantCulture)));
            // Three sections: layout, front and rails, and the box. Each field key is read back
            // below with the same key, so a key changed in one place must change in both.
            QuickSection[] sections =
            {
                new QuickSection
                {
                    Title = StringTable.GetCachedString799(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString801(), Unit = StringTable.GetCachedString802(), Kind = QuickFieldKind.Integer, Value = unit.Count.ToString(CultureInfo.InvariantCulture), Min = 1, Max = 20, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString803(), Label = StringTable.GetCachedString804(), Kind = QuickFieldKind.Choice, Value = unit.AutoHeight ? StringTable.GetCachedString806() : StringTable.GetCachedString805(), Choices = new[] { StringTable.GetCachedString806(), StringTable.GetCachedString805() } },
                        new QuickField { Key = StringTable.GetCachedString807(), Label = StringTable.GetCachedString808(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.FaceHeight), Min = 30, Max = 800, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString809(), Label = StringTable.GetCachedString810(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.OffsetZ), Min = -2000, Max = 2000, Hint = StringTable.GetCachedString811() },
                        new QuickField { Key = StringTable.GetCachedString812(), Label = StringTable.GetCachedString813(), Kind = QuickFieldKind.Choice, Value = unit.Mount == DrawerMount.SideRail ? StringTable.GetCachedString815() : StringTable.GetCachedString814(), Choices = new[] { StringTable.GetCachedString814(), StringTable.GetCachedString815() } },
                        new QuickField { Key = StringTable.GetCachedString816(), Label = StringTable.GetCachedString817(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.TopGap), Min = 0, Max = 200 },
                        new QuickField { Key = StringTable.GetCachedString818(), Label = StringTable.GetCachedString819(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.MidGap), Min = 0, Max = 200 },
                        new QuickField { Key = StringTable.GetCachedString820(), Label = StringTable.GetCachedString821(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BottomGap), Min = 0, Max = 200 },
                    },
                },
                new QuickSection
                {
                    Title = StringTable.GetCachedString822(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString823(), Label = StringTable.GetCachedString824(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(unit.FaceThickness is null) },
                        new QuickField { Key = StringTable.GetCachedString825(), Label = StringTable.GetCachedString826(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.FaceThickness ?? defaultFace), Min = 5, Max = 50, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString827(), Label = StringTable.GetCachedString828(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.SideWidth), Min = 0, Max = 100 },
                        new QuickField { Key = StringTable.GetCachedString829(), Label = StringTable.GetCachedString830(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.InstallSideThickness), Min = 5, Max = 50, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString831(), Label = StringTable.GetCachedString832(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.FrontRecess), Min = 0, Max = 200 },
                        new QuickField { Key = StringTable.GetCachedString833(), Label = StringTable.GetCachedString834(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(unit.HasInnerFront) },
                        new QuickField { Key = StringTable.GetCachedString835(), Label = StringTable.GetCachedString836(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.UpperShelfThickness), Min = 0, Max = 60 },
                        new QuickField { Key = StringTable.GetCachedString837(), Label = StringTable.GetCachedString838(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.RailFrontInset), Min = 0, Max = 300 },
                        new QuickField { Key = StringTable.GetCachedString839(), Label = StringTable.GetCachedString840(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.RailDepth), Min = 20, Max = 300, AllowZero = false },
                    },
                },
                new QuickSection
                {
                    Title = StringTable.GetCachedString841(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString842(), Label = StringTable.GetCachedString843(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BoxBoardThickness), Min = 5, Max = 40, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString844(), Label = StringTable.GetCachedString845(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BottomThickness), Min = 3, Max = 30, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString846(), Label = StringTable.GetCachedString847(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BottomDrop), Min = 0, Max = 40 },
                        new QuickField { Key = StringTable.GetCachedString848(), Label = StringTable.GetCachedString849(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BottomGrooveInsert), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString850(), Label = StringTable.GetCachedString851(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BottomGrooveDepth), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString852(), Label = StringTable.GetCachedString853(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BoxSideClearance), Min = 0, Max = 40 },
                        new QuickField { Key = StringTable.GetCachedString854(), Label = StringTable.GetCachedString855(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(unit.AutoDepth) },
                        new QuickField { Key = StringTable.GetCachedString856(), Label = StringTable.GetCachedString857(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(unit.BoxDepth), Min = 150, Max = 800, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString858(), Label = StringTable.GetCachedString859(), Kind = QuickFieldKind.Text, Value = tierText, Hint = StringTable.GetCachedString860() },
                    },
                },
            };
            // The window is 580 by 700, larger than the other part dialogs, to hold all three
            // sections.
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString861(), StringTable.GetCachedString862() + product.Name + StringTable.GetCachedString863(), sections, StringTable.GetCachedString784(), 580, 700);
            // Dismissing returns null, which makes EditObject stop without writing.
            if (Application.ShowModalWindow(dialog) != true) return null;

            unit.Count = dialog.GetInt(StringTable.GetCachedString800(), unit.Count);
            // AutoHeight is true only when the choice equals the GetCachedString806 text exactly.
            unit.AutoHeight = dialog.GetString(StringTable.GetCachedString803()) == StringTable.GetCachedString806();
            unit.FaceHeight = dialog.GetDouble(StringTable.GetCachedString807(), unit.FaceHeight);
            unit.OffsetZ = dialog.GetDouble(StringTable.GetCachedString809(), unit.OffsetZ);
            // SideRail when the chosen text starts with the GetCachedString864 string, CenterSlide
            // for anything else; the success message uses the same string for SideRail.
            unit.Mount = dialog.GetString(StringTable.GetCachedString812()).StartsWith(StringTable.GetCachedString864()) ? DrawerMount.SideRail : DrawerMount.CenterSlide;
            unit.TopGap = dialog.GetDouble(StringTable.GetCachedString816(), unit.TopGap);
            unit.MidGap = dialog.GetDouble(StringTable.GetCachedString818(), unit.MidGap);
            unit.BottomGap = dialog.GetDouble(StringTable.GetCachedString820(), unit.BottomGap);
            // With the bool field on, FaceThickness becomes null, matching how the dialog shows
            // null as the cabinet default; otherwise the entered thickness is stored.
            unit.FaceThickness = dialog.GetBool(StringTable.GetCachedString823()) ? (double?)null : dialog.GetDouble(StringTable.GetCachedString825(), unit.FaceThickness ?? defaultFace);
            unit.SideWidth = dialog.GetDouble(StringTable.GetCachedString827(), unit.SideWidth);
            unit.InstallSideThickness = dialog.GetDouble(StringTable.GetCachedString829(), unit.InstallSideThickness);
            unit.FrontRecess = dialog.GetDouble(StringTable.GetCachedString831(), unit.FrontRecess);
            unit.HasInnerFront = dialog.GetBool(StringTable.GetCachedString833());
            unit.UpperShelfThickness = dialog.GetDouble(StringTable.GetCachedString835(), unit.UpperShelfThickness);
            unit.RailFrontInset = dialog.GetDouble(StringTable.GetCachedString837(), unit.RailFrontInset);
            unit.RailDepth = dialog.GetDouble(StringTable.GetCachedString839(), unit.RailDepth);
            unit.BoxBoardThickness = dialog.GetDouble(StringTable.GetCachedString842(), unit.BoxBoardThickness);
            unit.BottomThickness = dialog.GetDouble(StringTable.GetCachedString844(), unit.BottomThickness);
            unit.BottomDrop = dialog.GetDouble(StringTable.GetCachedString846(), unit.BottomDrop);
            unit.BottomGrooveInsert = dialog.GetDouble(StringTable.GetCachedString848(), unit.BottomGrooveInsert);
            unit.BottomGrooveDepth = dialog.GetDouble(StringTable.GetCachedString850(), unit.BottomGrooveDepth);
            unit.BoxSideClearance = dialog.GetDouble(StringTable.GetCachedString852(), unit.BoxSideClearance);
            unit.AutoDepth = dialog.GetBool(StringTable.GetCachedString854());
            unit.BoxDepth = dialog.GetDouble(StringTable.GetCachedString856(), unit.BoxDepth);
            // The tier text is split on commas, full-width commas, spaces and semicolons;
            // unparseable parts become -1 and, with values under 150, are dropped; duplicates go
            // and the rest sort descending. Example: "400,350 120 abc 400" gives 400 and 350.
            List<double> tiers = dialog.GetString(StringTable.GetCachedString858())
                .Split(new[] { ',', '，', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => { double value; return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : -1; })
                .Where(d => d >= 150)
                .Distinct()
                .OrderByDescending(d => d)
                .ToList();
            // Tiers are replaced only when at least one valid value remains, so text without valid
            // values keeps the existing tiers.
            if (tiers.Count > 0) unit.DepthTiers = tiers;
            // The original product and the edited clone go to Replace, which produces the outcome
            // EditObject writes.
            EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
            if (!outcome.Ok) return outcome;
            // The with expression keeps Ok and Result and swaps only the message, which reports
            // the drawer count and mount type.
            return outcome with { Message = StringTable.GetCachedString865() + unit.Count + StringTable.GetCachedString866() + (unit.Mount == DrawerMount.SideRail ? StringTable.GetCachedString864() : StringTable.GetCachedString485()) + StringTable.GetCachedString416() };
        }

        /// <summary>Edit one door cell's door count, edge covers and reveals.</summary>
        private static EditOutcome? EditDoor(Product product, string id)
        {
            // Works on a clone of the cabinet spec; the cell found in it is edited and the clone
            // is passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            CellDoor? cell = cabinet.CellDoors.FirstOrDefault(d => d.Id == id);
            // An unknown cell id returns a failed outcome with the product unchanged.
            if (cell == null) return new EditOutcome(false, product, StringTable.GetCachedString867());

            // Four table strings form the choices shared by all four cover fields; the current
            // covers are shown with the enum's ToString.
            string[] choices = { StringTable.GetCachedString868(), StringTable.GetCachedString60(), StringTable.GetCachedString58(), StringTable.GetCachedString59() };
            QuickSection[] sections =
            {
                new QuickSection
                {
                    Title = StringTable.GetCachedString869(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString870(), Unit = StringTable.GetCachedString871(), Kind = QuickFieldKind.Integer, Value = cell.Count.ToString(CultureInfo.InvariantCulture), Min = 1, Max = 12, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString255(), Label = StringTable.GetCachedString872(), Kind = QuickFieldKind.Choice, Value = cell.LeftCover.ToString(), Choices = choices },
                        new QuickField { Key = StringTable.GetCachedString257(), Label = StringTable.GetCachedString873(), Kind = QuickFieldKind.Choice, Value = cell.RightCover.ToString(), Choices = choices },
                        new QuickField { Key = StringTable.GetCachedString183(), Label = StringTable.GetCachedString874(), Kind = QuickFieldKind.Choice, Value = cell.TopCover.ToString(), Choices = choices },
                        new QuickField { Key = StringTable.GetCachedString260(), Label = StringTable.GetCachedString875(), Kind = QuickFieldKind.Choice, Value = cell.BottomCover.ToString(), Choices = choices },
                        new QuickField { Key = StringTable.GetCachedString876(), Label = StringTable.GetCachedString877(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(cell.RevealLeft), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString878(), Label = StringTable.GetCachedString879(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(cell.RevealTop), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString818(), Label = StringTable.GetCachedString880(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(cell.MidGap), Min = 0, Max = 20 },
                    },
                },
            };
            // The window is 520 by 480 with one section of count, four covers, two reveals and a
            // mid gap.
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString881(), StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString882(), sections, StringTable.GetCachedString784(), 520, 480);
            // Dismissing returns null and nothing is written.
            if (Application.ShowModalWindow(dialog) != true) return null;

            cell.Count = dialog.GetInt(StringTable.GetCachedString800(), cell.Count);
            // Each cover is set only when the chosen text parses as a DoorEdgeCover name; text
            // that does not parse leaves that cover as it was.
            if (Enum.TryParse(dialog.GetString(StringTable.GetCachedString255()), out DoorEdgeCover left)) cell.LeftCover = left;
            if (Enum.TryParse(dialog.GetString(StringTable.GetCachedString257()), out DoorEdgeCover right)) cell.RightCover = right;
            if (Enum.TryParse(dialog.GetString(StringTable.GetCachedString183()), out DoorEdgeCover top)) cell.TopCover = top;
            if (Enum.TryParse(dialog.GetString(StringTable.GetCachedString260()), out DoorEdgeCover bottom)) cell.BottomCover = bottom;
            // One reveal field sets both left and right, the other both top and bottom; the
            // previous right and bottom values are overwritten.
            cell.RevealLeft = cell.RevealRight = dialog.GetDouble(StringTable.GetCachedString876(), cell.RevealLeft);
            cell.RevealTop = cell.RevealBottom = dialog.GetDouble(StringTable.GetCachedString878(), cell.RevealTop);
            cell.MidGap = dialog.GetDouble(StringTable.GetCachedString818(), cell.MidGap);
            EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
            if (!outcome.Ok) return outcome;
            // The message reports the new door count between two table strings.
            return outcome with { Message = StringTable.GetCachedString883() + cell.Count + StringTable.GetCachedString884() };
        }

        /// <summary>Edit one board group's mode, count, position and thickness.</summary>
        private static EditOutcome? EditBoardGroup(Product product, string id)
        {
            // Works on a clone of the cabinet spec; the group found in it is edited and the clone
            // is passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            BoardGroup? target = cabinet.Groups.FirstOrDefault(b => b.Id == id);
            // An unknown group id returns a failed outcome with the product unchanged.
            if (target == null) return new EditOutcome(false, product, StringTable.GetCachedString885());

            // Horizontal groups choose the title, the thickness key and the pair of side choices;
            // every other kind uses the vertical set.
            bool horizontal = target.Kind == AddedKind.Horizontal;
            string title = horizontal ? StringTable.GetCachedString887() : StringTable.GetCachedString886();
            // Horizontal uses the GetCachedString36 key and other kinds GetCachedString199 for the
            // thickness shown when the group has none of its own.
            double defaultThickness = cabinet.T(horizontal ? StringTable.GetCachedString36() : StringTable.GetCachedString199());
            QuickSection[] sections =
            {
                new QuickSection
                {
                    Title = title + StringTable.GetCachedString888(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString889(), Label = StringTable.GetCachedString890(), Kind = QuickFieldKind.Choice, Value = target.Mode == GroupMode.Manual ? StringTable.GetCachedString892() : StringTable.GetCachedString891(), Choices = new[] { StringTable.GetCachedString891(), StringTable.GetCachedString892() } },
                        new QuickField { Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString893(), Unit = StringTable.GetCachedString170(), Kind = QuickFieldKind.Integer, Value = target.Count.ToString(CultureInfo.InvariantCulture), Min = 1, Max = 20, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString894(), Label = StringTable.GetCachedString895(), Kind = QuickFieldKind.Choice, Value = target.FromHigh ? (horizontal ? StringTable.GetCachedString897() : StringTable.GetCachedString242()) : (horizontal ? StringTable.GetCachedString896() : StringTable.GetCachedString243()), Choices = horizontal ? new[] { StringTable.GetCachedString896(), StringTable.GetCachedString897() } : new[] { StringTable.GetCachedString243(), StringTable.GetCachedString242() } },
                        new QuickField { Key = StringTable.GetCachedString898(), Label = StringTable.GetCachedString899(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Offset), Min = 0, Max = 3000 },
                        new QuickField { Key = StringTable.GetCachedString900(), Label = StringTable.GetCachedString901(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(target.Thickness == null) },
                        new QuickField { Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString902(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Thickness ?? defaultThickness), Min = 5, Max = 80, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString524(), Label = StringTable.GetCachedString903(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.FrontInset), Min = 0, Max = 300 },
                        new QuickField { Key = StringTable.GetCachedString904(), Label = StringTable.GetCachedString905(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.RearGap), Min = 0, Max = 300 },
                    },
                },
            };
            // The title text joins into both window title and heading; the window is 520 by 480.
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString906() + title, StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString907() + title, sections, StringTable.GetCachedString784(), 520, 480);
            // Dismissing returns null and nothing is written.
            if (Application.ShowModalWindow(dialog) != true) return null;

            // Manual only when the choice equals the GetCachedString892 text exactly; any other
            // value gives Even.
            target.Mode = dialog.GetString(StringTable.GetCachedString889()) == StringTable.GetCachedString892() ? GroupMode.Manual : GroupMode.Even;
            target.Count = dialog.GetInt(StringTable.GetCachedString800(), target.Count);
            string side = dialog.GetString(StringTable.GetCachedString894());
            // FromHigh is true when the chosen side is the high-side text of either the horizontal
            // or the vertical pair.
            target.FromHigh = side == StringTable.GetCachedString897() || side == StringTable.GetCachedString242();
            target.Offset = dialog.GetDouble(StringTable.GetCachedString898(), target.Offset);
            // With the automatic switch on, Thickness becomes null; otherwise the entered value is
            // stored.
            target.Thickness = dialog.GetBool(StringTable.GetCachedString900()) ? (double?)null : dialog.GetDouble(StringTable.GetCachedString369(), target.Thickness ?? defaultThickness);
            target.FrontInset = dialog.GetDouble(StringTable.GetCachedString524(), target.FrontInset);
            target.RearGap = dialog.GetDouble(StringTable.GetCachedString904(), target.RearGap);
            EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
            if (!outcome.Ok) return outcome;
            return outcome with { Message = title + StringTable.GetCachedString908() };
        }

        /// <summary>Edit one user-defined divider board's position and thickness.</summary>
        private static EditOutcome? EditAdded(Product product, string id)
        {
            // Works on a clone of the cabinet spec; the added board found in it is edited and the
            // clone is passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            AddedBoard? target = cabinet.Added.FirstOrDefault(b => b.Id == id);
            // An unknown board id returns a failed outcome with the product unchanged.
            if (target == null) return new EditOutcome(false, product, StringTable.GetCachedString909());

            // Vertical boards use the GetCachedString199 thickness key and position label; every
            // other kind uses GetCachedString36, the same key mapping as the board-group editor.
            bool vertical = target.Kind == AddedKind.Vertical;
            double defaultThickness = cabinet.T(vertical ? StringTable.GetCachedString199() : StringTable.GetCachedString36());
            QuickSection[] sections =
            {
                new QuickSection
                {
                    Title = target.Name,
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString368(), Label = vertical ? StringTable.GetCachedString323() : StringTable.GetCachedString322(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Pos), Min = 0, Max = 5000 },
                        new QuickField { Key = StringTable.GetCachedString900(), Label = StringTable.GetCachedString901(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(target.Thickness == null) },
                        new QuickField { Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString902(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Thickness ?? defaultThickness), Min = 5, Max = 80, AllowZero = false },
                    },
                },
            };
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString910(), StringTable.GetCachedString906() + target.Name + StringTable.GetCachedString911(), sections, StringTable.GetCachedString784(), 520, 340);
            // Dismissing returns null and nothing is written.
            if (Application.ShowModalWindow(dialog) != true) return null;

            target.Pos = dialog.GetDouble(StringTable.GetCachedString368(), target.Pos);
            // With the automatic switch on, Thickness becomes null; otherwise the entered value is
            // stored.
            target.Thickness = dialog.GetBool(StringTable.GetCachedString900()) ? (double?)null : dialog.GetDouble(StringTable.GetCachedString369(), target.Thickness ?? defaultThickness);
            EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
            if (!outcome.Ok) return outcome;
            // The message names the board followed by a table string.
            return outcome with { Message = target.Name + StringTable.GetCachedString912() };
        }

        /// <summary>Edit one light strip or clothes rod of the cabinet.</summary>
        private static EditOutcome? EditLightOrRod(Product product, string boardId)
        {
            // Works on a clone of the cabinet spec; the light or rod found in it is edited and the
            // clone is passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            // Whichever of the two prefixes matches is stripped, the GetCachedString767 prefix
            // tested first; an id with neither is used unchanged.
            string upperId = boardId.StartsWith(StringTable.GetCachedString767(), StringComparison.Ordinal)
                ? boardId.Substring(StringTable.GetCachedString767().Length)
                : boardId.StartsWith(StringTable.GetCachedString768(), StringComparison.Ordinal)
                    ? boardId.Substring(StringTable.GetCachedString768().Length)
                    : boardId;
            // A light matches on an equal id or when the stripped id starts with the light's id;
            // the first light in list order wins, and lights are tried before rods.
            LightStrip? light = cabinet.Lights.FirstOrDefault(s => s.Id == upperId || upperId.StartsWith(s.Id, StringComparison.Ordinal));
            if (light != null)
            {
                QuickSection[] sections =
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString913(),
                        Fields = new[]
                        {
                            new QuickField { Key = StringTable.GetCachedString914(), Label = StringTable.GetCachedString915(), Kind = QuickFieldKind.Choice, Value = light.FromRear ? StringTable.GetCachedString917() : StringTable.GetCachedString916(), Choices = new[] { StringTable.GetCachedString916(), StringTable.GetCachedString917() } },
                            new QuickField { Key = StringTable.GetCachedString524(), Label = StringTable.GetCachedString918(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(light.Distance), Min = 0, Max = 500 },
                            new QuickField { Key = StringTable.GetCachedString919(), Label = StringTable.GetCachedString920(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(light.Width), Min = 4, Max = 60, AllowZero = false },
                            new QuickField { Key = StringTable.GetCachedString921(), Label = StringTable.GetCachedString922(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(light.Depth), Min = 2, Max = 40, AllowZero = false },
                        },
                    },
                };
                QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString923(), StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString924(), sections, StringTable.GetCachedString784(), 520, 360);
                // Dismissing returns null and nothing is written.
                if (Application.ShowModalWindow(dialog) != true) return null;
                // FromRear is true only when the choice equals the GetCachedString917 text
                // exactly.
                light.FromRear = dialog.GetString(StringTable.GetCachedString914()) == StringTable.GetCachedString917();
                light.Distance = dialog.GetDouble(StringTable.GetCachedString524(), light.Distance);
                light.Width = dialog.GetDouble(StringTable.GetCachedString919(), light.Width);
                light.Depth = dialog.GetDouble(StringTable.GetCachedString921(), light.Depth);
                EditOutcome lightOutcome = CabinetEditor.Replace(product, cabinet);
                if (!lightOutcome.Ok) return lightOutcome;
                return lightOutcome with { Message = StringTable.GetCachedString925() };
            }

            // Rods match only on an exact id.
            ClothesRod? rod = cabinet.Rods.FirstOrDefault(r => r.Id == upperId);
            if (rod != null)
            {
                QuickSection[] sections =
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString926(),
                        Fields = new[]
                        {
                            new QuickField { Key = StringTable.GetCachedString927(), Label = StringTable.GetCachedString928(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(rod.Indent), Min = 0, Max = 200 },
                        },
                    },
                };
                QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString929(), StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString930(), sections, StringTable.GetCachedString784(), 520, 280);
                if (Application.ShowModalWindow(dialog) != true) return null;
                // Only the indent is editable for a rod.
                rod.Indent = dialog.GetDouble(StringTable.GetCachedString927(), rod.Indent);
                EditOutcome rodOutcome = CabinetEditor.Replace(product, cabinet);
                if (!rodOutcome.Ok) return rodOutcome;
                return rodOutcome with { Message = StringTable.GetCachedString931() };
            }

            // An id matching neither a light nor a rod gives a failed outcome with the product
            // unchanged.
            return new EditOutcome(false, product, StringTable.GetCachedString932());
        }

        /// <summary>Edit one MLS joint's style and dimensions.</summary>
        private static EditOutcome? EditMls(Product product, string boardId)
        {
            // Works on a clone of the cabinet spec; the joint found in it is edited and the clone
            // is passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            // A joint matches when the board id starts with the MLS prefix, the joint's LowerId
            // and a further table string; the first matching joint wins.
            MlsJoint? target = cabinet.MlsJoints.FirstOrDefault(j => boardId.StartsWith(StringTable.GetCachedString769() + j.LowerId + StringTable.GetCachedString1091(), StringComparison.Ordinal));
            // No matching joint returns a failed outcome with the product unchanged.
            if (target == null) return new EditOutcome(false, product, StringTable.GetCachedString933());

            QuickSection[] sections =
            {
                new QuickSection
                {
                    // Style 2 and 3 show their own texts; any other stored style shows the
                    // GetCachedString939 text.
                    Title = StringTable.GetCachedString934(),
                    Fields = new[]
                    {
                        new QuickField { Key = StringTable.GetCachedString935(), Label = StringTable.GetCachedString936(), Kind = QuickFieldKind.Choice, Value = target.Style == 2 ? StringTable.GetCachedString937() : target.Style == 3 ? StringTable.GetCachedString938() : StringTable.GetCachedString939(), Choices = new[] { StringTable.GetCachedString939(), StringTable.GetCachedString937(), StringTable.GetCachedString938() } },
                        new QuickField { Key = StringTable.GetCachedString940(), Label = StringTable.GetCachedString941(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Flat), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString942(), Label = StringTable.GetCachedString943(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Bevel), Min = 5, Max = 40, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString944(), Label = StringTable.GetCachedString945(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Reveal), Min = 0, Max = 20 },
                        new QuickField { Key = StringTable.GetCachedString946(), Label = StringTable.GetCachedString947(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.Board), Min = 5, Max = 40, AllowZero = false },
                        new QuickField { Key = StringTable.GetCachedString948(), Label = StringTable.GetCachedString949(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(target.CoreHeight), Min = 20, Max = 200, AllowZero = false },
                    },
                },
            };
            QuickSettingsWindow dialog = new QuickSettingsWindow(StringTable.GetCachedString950(), StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString951(), sections, StringTable.GetCachedString784(), 520, 420);
            // Dismissing returns null and nothing is written.
            if (Application.ShowModalWindow(dialog) != true) return null;

            string style = dialog.GetString(StringTable.GetCachedString935());
            // Text starting with the GetCachedString952 string gives style 2, with
            // GetCachedString953 gives 3, anything else gives 1.
            target.Style = style.StartsWith(StringTable.GetCachedString952()) ? 2 : style.StartsWith(StringTable.GetCachedString953()) ? 3 : 1;
            target.Flat = dialog.GetDouble(StringTable.GetCachedString940(), target.Flat);
            target.Bevel = dialog.GetDouble(StringTable.GetCachedString942(), target.Bevel);
            target.Reveal = dialog.GetDouble(StringTable.GetCachedString944(), target.Reveal);
            target.Board = dialog.GetDouble(StringTable.GetCachedString946(), target.Board);
            target.CoreHeight = dialog.GetDouble(StringTable.GetCachedString948(), target.CoreHeight);
            EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
            if (!outcome.Ok) return outcome;
            // The message ends with the numeric style written.
            return outcome with { Message = StringTable.GetCachedString954() + target.Style };
        }

        /// <summary>Edit the end panel or filler on one side of the cabinet.</summary>
        private static EditOutcome? EditEnd(Product product, string boardId)
        {
            // Works on a clone of the cabinet spec; the end panel or filler for the resolved side
            // is edited in the clone and passed to Replace.
            CabinetSpec cabinet = product.Cabinet!.Clone();
            // The side key comes from the board id: three id forms map to left, three to right,
            // one prefix to top, and everything else to bottom.
            string side = boardId == StringTable.GetCachedString336() || boardId == StringTable.GetCachedString770() || boardId.StartsWith(StringTable.GetCachedString337(), StringComparison.Ordinal)
                ? StringTable.GetCachedString255()
                : boardId == StringTable.GetCachedString339() || boardId == StringTable.GetCachedString771() || boardId.StartsWith(StringTable.GetCachedString340(), StringComparison.Ordinal)
                    ? StringTable.GetCachedString257()
                    : boardId.StartsWith(StringTable.GetCachedString342(), StringComparison.Ordinal)
                        ? StringTable.GetCachedString183()
                        : StringTable.GetCachedString260();
            // Only left and right count as sides; top and bottom get no end-panel styles or panel
            // fields.
            bool isSide = side == StringTable.GetCachedString255() || side == StringTable.GetCachedString257();
            bool isLeft = side == StringTable.GetCachedString255();
            // The part name for titles and the message is a table string chosen by side.
            string partName = side == StringTable.GetCachedString255()
                ? StringTable.GetCachedString256()
                : side == StringTable.GetCachedString257()
                    ? StringTable.GetCachedString258()
                    : side == StringTable.GetCachedString183()
                        ? StringTable.GetCachedString259()
                        : StringTable.GetCachedString261();
            // For sides, the last end panel on that side fills the dialog; top and bottom never
            // have one.
            EndPanel? legacy = isSide ? cabinet.EndPanels.LastOrDefault(p => p.Left == isLeft) : null;
            // The filler spec for the side, which may be null.
            FillerSpec? spec = side == StringTable.GetCachedString255()
                ? cabinet.LeftFiller
                : side == StringTable.GetCachedString257()
                    ? cabinet.RightFiller
                    : side == StringTable.GetCachedString183()
                        ? cabinet.TopFiller
                        : cabinet.BottomFiller;
            // An end panel on the side decides the shown style by its Haitang flag; otherwise the
            // filler style name is shown, or a table default when there is no filler.
            string currentStyle = legacy != null
                ? (legacy.Haitang ? StringTable.GetCachedString391() : StringTable.GetCachedString390())
                : spec?.Style.ToString() ?? StringTable.GetCachedString162();
            // Sides offer five styles, two of them end-panel styles; top and bottom offer three.
            string[] styles = isSide
                ? new[] { StringTable.GetCachedString162(), StringTable.GetCachedString390(), StringTable.GetCachedString391(), StringTable.GetCachedString392(), StringTable.GetCachedString393() }
                : new[] { StringTable.GetCachedString162(), StringTable.GetCachedString392(), StringTable.GetCachedString393() };
            // Style and the cabinet-wide covers-sides choice come first for every side.
            List<QuickField> panelFields = new List<QuickField>
            {
                new QuickField { Key = StringTable.GetCachedString389(), Label = StringTable.GetCachedString955(), Kind = QuickFieldKind.Choice, Value = currentStyle, Choices = styles },
                new QuickField { Key = StringTable.GetCachedString956(), Label = StringTable.GetCachedString249(), Kind = QuickFieldKind.Choice, Value = cabinet.FillerTopBottomCoversSides ? StringTable.GetCachedString251() : StringTable.GetCachedString250(), Choices = new[] { StringTable.GetCachedString250(), StringTable.GetCachedString251() } },
            };
            // Panel fields appear only for sides, defaulting when there is no panel to cabinet
            // thickness, gap 1, front reveal 0, reveal 5, flat 4, back extra 0 and no rear filler.
            if (isSide)
            {
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString394(), Label = StringTable.GetCachedString957(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.Thickness ?? cabinet.Thickness), Min = 5, Max = 60, AllowZero = false });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString397(), Label = StringTable.GetCachedString958(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.CabinetGap ?? 1), Min = 0, Max = 30 });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString398(), Label = StringTable.GetCachedString959(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.FrontReveal ?? 0), Min = -20, Max = 50 });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString395(), Label = StringTable.GetCachedString960(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.HaitangReveal ?? 5), Min = 1, Max = 30, AllowZero = false });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString396(), Label = StringTable.GetCachedString961(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.HaitangFlat ?? 4), Min = 0, Max = 20 });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString399(), Label = StringTable.GetCachedString962(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(legacy?.BackExtra ?? 0), Min = -200, Max = 300 });
                panelFields.Add(new QuickField { Key = StringTable.GetCachedString400(), Label = StringTable.GetCachedString963(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(legacy?.RearFiller ?? false) });
            }
            // Filler fields appear for every side, defaulting to width 9, depth 80 and cabinet
            // thickness when there is no filler.
            panelFields.Add(new QuickField { Key = StringTable.GetCachedString964(), Label = StringTable.GetCachedString965(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(spec?.Width ?? 9), Min = 2, Max = 300, AllowZero = false });
            panelFields.Add(new QuickField { Key = StringTable.GetCachedString966(), Label = StringTable.GetCachedString967(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(spec?.Depth ?? 80), Min = 10, Max = 300, AllowZero = false });
            panelFields.Add(new QuickField { Key = StringTable.GetCachedString968(), Label = StringTable.GetCachedString969(), Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number, Value = QuickField.Num(spec?.Thickness ?? cabinet.Thickness), Min = 5, Max = 40, AllowZero = false });
            QuickSection[] panelSections = { new QuickSection { Title = partName + StringTable.GetCachedString247(), Fields = panelFields } };
            string settingsTitle = StringTable.GetCachedString906() + partName + StringTable.GetCachedString970();
            // The window is 640 high for sides to hold the extra panel fields and 420 otherwise.
            QuickSettingsWindow panelDialog = new QuickSettingsWindow(settingsTitle, StringTable.GetCachedString782() + product.Name + StringTable.GetCachedString53() + partName + StringTable.GetCachedString971(), panelSections, StringTable.GetCachedString784(), 520, isSide ? 640 : 420);
            {
                // Dismissing returns null and nothing is written.
                if (Application.ShowModalWindow(panelDialog) != true) return null;

                // This setting belongs to the whole cabinet, so editing any side changes it.
                cabinet.FillerTopBottomCoversSides = panelDialog.GetString(StringTable.GetCachedString956()) == StringTable.GetCachedString251();
                string style = panelDialog.GetString(StringTable.GetCachedString389());
                // Choosing one of the two end-panel styles is possible only for sides.
                if (isSide && (style == StringTable.GetCachedString390() || style == StringTable.GetCachedString391()))
                {
                    // The side's filler is cleared and every end panel on that side removed before
                    // one new panel is added, so a side ends with exactly one panel.
                    if (isLeft)
                        cabinet.LeftFiller = null;
                    else
                        cabinet.RightFiller = null;
                    cabinet.EndPanels.RemoveAll(p => p.Left == isLeft);
                    cabinet.EndPanels.Add(new EndPanel
                    {
                        Left = isLeft,
                        Haitang = style == StringTable.GetCachedString391(),
                        Thickness = panelDialog.GetDouble(StringTable.GetCachedString394(), legacy?.Thickness ?? cabinet.Thickness),
                        CabinetGap = panelDialog.GetDouble(StringTable.GetCachedString397(), legacy?.CabinetGap ?? 1),
                        FrontReveal = panelDialog.GetDouble(StringTable.GetCachedString398(), legacy?.FrontReveal ?? 0),
                        HaitangReveal = panelDialog.GetDouble(StringTable.GetCachedString395(), legacy?.HaitangReveal ?? 5),
                        HaitangFlat = panelDialog.GetDouble(StringTable.GetCachedString396(), legacy?.HaitangFlat ?? 4),
                        BackExtra = panelDialog.GetDouble(StringTable.GetCachedString399(), legacy?.BackExtra ?? 0),
                        RearFiller = panelDialog.GetBool(StringTable.GetCachedString400()),
                    });
                }
                else
                {
                    // Any other style removes end panels from a side; top and bottom have none to
                    // remove.
                    if (isSide)
                        cabinet.EndPanels.RemoveAll(p => p.Left == isLeft);
                    // The GetCachedString392 style gives Filler, GetCachedString393 gives
                    // SideDoorCover, and any other text, the default included, gives BackRail.
                    FillerStyle chosen = style == StringTable.GetCachedString392()
                        ? FillerStyle.Filler
                        : style == StringTable.GetCachedString393()
                            ? FillerStyle.SideDoorCover
                            : FillerStyle.BackRail;
                    // The entered width, read with 9 as the second argument.
                    double wide = panelDialog.GetDouble(StringTable.GetCachedString964(), 9);
                    // Only when the style changes, a door cover narrower than 20 becomes 60 and a
                    // filler wider than 30 becomes 9. Example: switching to the door cover with
                    // width 9 stores 60.
                    if (chosen == FillerStyle.SideDoorCover && wide < 20 && style != currentStyle) wide = 60;
                    if (chosen == FillerStyle.Filler && wide > 30 && style != currentStyle) wide = 9;
                    // TopBottom is set for the top and bottom sides only.
                    FillerSpec newSpec = new FillerSpec
                    {
                        Style = chosen,
                        TopBottom = !isSide,
                        Width = wide,
                        Depth = panelDialog.GetDouble(StringTable.GetCachedString966(), spec?.Depth ?? 80),
                        Thickness = panelDialog.GetDouble(StringTable.GetCachedString968(), spec?.Thickness ?? cabinet.Thickness),
                    };
                    if (side == StringTable.GetCachedString255())
                        cabinet.LeftFiller = newSpec;
                    else if (side == StringTable.GetCachedString257())
                        cabinet.RightFiller = newSpec;
                    else if (side == StringTable.GetCachedString183())
                        cabinet.TopFiller = newSpec;
                    else
                    {
                        // A bottom filler other than BackRail sets the kick height to 0; BackRail
                        // leaves it unchanged.
                        cabinet.BottomFiller = newSpec;
                        if (chosen != FillerStyle.BackRail)
                            cabinet.KickHeight = 0;
                    }
                }
                // The original product and the edited clone go to Replace.
                EditOutcome outcome = CabinetEditor.Replace(product, cabinet);
                if (!outcome.Ok) return outcome;
                // The message names the part and the chosen style text between table strings.
                return outcome with { Message = partName + StringTable.GetCachedString972() + style + StringTable.GetCachedString53() };
            }
        }
    }
}
