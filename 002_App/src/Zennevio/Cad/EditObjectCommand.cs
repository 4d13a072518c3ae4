/*
 * Runs the SJ2_EDIT command, which edits a placed product again after the user picks one of its
 * entities. The pick is resolved to a product in a read-only transaction, and then the work is
 * sent on by kind. Products without a cabinet go to the elevation-accessory or generic-box
 * editors. Cabinet products are routed by the picked board's role prefix to one part editor or to
 * the attached cabinet parameters window. Each part editor clones the cabinet spec, shows a modal
 * QuickSettingsWindow, writes the answers into the clone and rebuilds through
 * CabinetEditor.Replace. Results are written in a fresh locked transaction that re-reads the
 * product, with the shared static EditTracker.Suspended flag raised only while writing and cleared
 * in a finally block, then the palette refresh is scheduled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Capture;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Workbench;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad
{
    /// <summary>二次编辑命令：选产品 → 改参数 → CabinetEditor 重建再绘。</summary>
    public sealed class EditObjectCommand
    {
        /// <summary>
        /// Registers the SJ2_EDIT command. The whole edit runs inside one try block, so any
        /// exception from picking, a dialog or the later write path is traced and shown as a
        /// message rather than leaving the command.
        /// </summary>
        [CommandMethod("SJ2_EDIT")]
        public void EditObject()
        {
            // When the licence check fails, the command ends here with no further output from this
            // method.
            if (!LicenseHost.Ensure(StringTable.StringAt711())) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to prompt, so the command ends silently.
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // Both values are filled inside the read-only transaction below and used after it
                // ends; the dialogs that follow never run while that transaction is open.
                Product product = null;
                ProductLink info = null;
                // An open-close transaction is used only for reading and is never committed;
                // leaving the using block just ends it.
                using (OpenCloseTransaction otr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    PromptEntityResult pr = PromptHud.GetEntityWithHudText(ed, StringTable.StringAt712(), StringTable.StringAt713());
                    // Any status other than OK, such as a cancelled pick, ends the command without
                    // a message.
                    if (pr.Status != PromptStatus.OK) return;
                    // The picked object is converted to a product link; a null result means the
                    // entity does not belong to a product, which is reported before returning.
                    info = BoardConverter.ToProductLink(otr.GetObject(pr.ObjectId, OpenMode.ForRead));
                    if (info == null) { ed.WriteMessage(StringTable.StringAt714()); return; }

                    // The product is looked up by the id stored on the picked entity; if it is no
                    // longer in the store, a message is shown instead.
                    product = ProductStore.Find(db, otr, info.ProductId);
                    if (product == null) { ed.WriteMessage(StringTable.StringAt715()); return; }
                }

                // A product without cabinet parameters cannot go through CabinetEditor, so it is
                // handled by id: ids starting with the StringAt129 prefix are treated as elevation
                // accessories and all others as a generic box.
                if (product.Cabinet == null)
                {
                    if (product.Id.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal))
                        EditElevationAccessory(doc, product);
                    else
                        EditGenericBox(doc, product);
                    // Both non-cabinet editors save on their own, so nothing further is done here.
                    return;
                }
                // A missing board id becomes StringAt5, so the prefix and equality tests below
                // never run on null.
                string role = info.BoardId ?? StringTable.StringAt5();
                // Stays null when the chosen dialog is cancelled; the part editors return null for
                // that case.
                EditOutcome editResult = null;

                // The tests run in this order and the first match wins, so a role matching an
                // earlier prefix never reaches a later branch. Drawer, door and group roles pass
                // CabinetIds.UnitOf(role) as the lookup id, while the other editors get the whole
                // role. Filler panels are matched by four exact ids or the StringAt314 prefix.
                if (role.StartsWith(StringTable.StringAt716(), StringComparison.Ordinal))
                    editResult = EditDrawer(product, CabinetIds.UnitOf(role));
                else if (role.StartsWith(StringTable.StringAt392(), StringComparison.Ordinal))
                    editResult = EditDoor(product, CabinetIds.UnitOf(role));
                else if (role.StartsWith(StringTable.StringAt717(), StringComparison.Ordinal))
                    editResult = EditGroup(product, CabinetIds.UnitOf(role));
                else if (role.StartsWith(StringTable.StringAt718(), StringComparison.Ordinal))
                    editResult = EditAddedBoard(product, role);
                else if (role.StartsWith(StringTable.StringAt719(), StringComparison.Ordinal)
                      || role.StartsWith(StringTable.StringAt720(), StringComparison.Ordinal))
                    editResult = EditLightOrRod(product, role);
                else if (role.StartsWith(StringTable.StringAt721(), StringComparison.Ordinal))
                    editResult = EditMls(product, role);
                else if (role == StringTable.StringAt322() || role == StringTable.StringAt325()
                      || role == StringTable.StringAt722() || role == StringTable.StringAt723()
                      || role.StartsWith(StringTable.StringAt314(), StringComparison.Ordinal))
                    editResult = EditFillerPanel(product, role);
                else
                {
                    // Any role not matched above opens the full cabinet parameters window, which
                    // saves through its own callback, so the shared apply step below is skipped.
                    EditElevationMember(doc, product, role);
                    return;
                }

                // A null outcome is a cancelled dialog and produces no message.
                if (editResult == null) return;                 // 用户取消
                // A failed outcome, for example a part id that no longer exists in the cloned
                // spec, is shown to the user and nothing is written.
                if (!editResult.Ok) { ed.WriteMessage(StringTable.StringAt118() + editResult.Message + StringTable.StringAt645()); return; }

                // Only a successful outcome reaches the drawing write.
                ApplyEditedProduct(doc, product, editResult);
            }
            catch (System.Exception ex)
            {
                // The full exception goes to the trace output, and only its message, with two
                // substring replacements applied, is shown in the editor.
                Trace.WriteLine(ex);
                ed.WriteMessage(StringTable.StringAt724() + ex.Message.Replace(StringTable.StringAt725(), StringTable.StringAt726()).Replace(StringTable.StringAt727(), StringTable.StringAt728()));
            }
        }

        /// <summary>把编辑结果落地并重绘。</summary>
        private static void ApplyEditedProduct(Document doc, Product product, EditOutcome editResult)
        {
            // Writes an edit outcome produced by a part editor. The same path serves EditObject
            // and EditGenericBox, so both get the same locking, flag handling and refresh
            // behaviour.
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The document is locked before the write transaction starts and released after it is
            // disposed, because the database is modified here outside the read-only pick phase.
            using (doc.LockDocument())
            using (Transaction xtr = db.TransactionManager.StartTransaction())
            {
                // The product is read again inside the write transaction, because the outcome was
                // built from the copy read before the dialog opened. This fresh copy is the
                // "before" state handed to ElevationSync, while editResult.Result is the "after"
                // state.
                Product current = ProductStore.Find(db, xtr, product.Id);      // 用最新图内容
                // If the product vanished while the dialog was open, the method returns from
                // inside the using blocks, so nothing is saved and the palette refresh at the end
                // is also skipped.
                if (current == null) { ed.WriteMessage(StringTable.StringAt729()); return; }
                // The flag is raised only around the three writes. The finally block clears it
                // even when a write throws, so it is never left set after this method.
                EditTracker.Suspended = true;
                try
                {
                    // The product data is saved first, then its boards are rewritten, and only
                    // then is the elevation layout updated from the before and after products.
                    ProductStore.Save(db, xtr, editResult.Result);
                    BoardWriter.Write(db, xtr, editResult.Result, false, false, null);
                    ElevationSync.UpdateCabinetProduct(db, xtr, ed, current, editResult.Result);
                }
                finally
                {
                    EditTracker.Suspended = false;
                }
                // Commit is reached only when all writes succeed; an exception skips it, the
                // transaction is disposed uncommitted, and the error reaches EditObject's catch
                // block.
                xtr.Commit();
                ed.UpdateScreen();
                // The success message reuses the editor's own message, for example the drawer
                // count text from EditDrawer.
                ed.WriteMessage(StringTable.StringAt118() + editResult.Message + StringTable.StringAt730());
                // Rebuild warnings are printed one per line after the success message, so they
                // appear only for committed edits.
                foreach (string w in editResult.Result.Warnings)
                    ed.WriteMessage(StringTable.StringAt488() + w);
            }
            // Scheduled after the lock and transaction are released, and only on the committed
            // path.
            PaletteHost.ScheduleRefresh();
        }

        /// <summary>无柜体参数的产品：按首块板件改长宽高。</summary>
        private static void EditGenericBox(Document doc, Product product)
        {
            // A product without boards has nothing to measure, so the method returns with no
            // message.
            if (product.Boards.Count == 0) return;
            // Only the first board is read and edited; any other boards change only as far as
            // ProductEditor.Apply carries the face moves.
            Board board = product.Boards[0];
            // The width, depth and height fields are prefilled from the board's sizes along H, D
            // and V, each limited to 1 to 5000 with zero not allowed.
            var panel = new QuickSettingsWindow(StringTable.StringAt733(), StringTable.StringAt734() + product.Name + StringTable.StringAt735(), new[]
            {
                new QuickSection { Title = StringTable.StringAt731() + product.Name, Fields = new[] {
                    new QuickField { Key = StringTable.StringAt343(), Label = StringTable.StringAt28(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Size(Axis.H)), Min = 1, Max = 5000, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt344(), Label = StringTable.StringAt732(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Size(Axis.D)), Min = 1, Max = 5000, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt345(), Label = StringTable.StringAt31(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Size(Axis.V)), Min = 1, Max = 5000, AllowZero = false }
                } }
            }, StringTable.StringAt736(), 520, 320);
            // ShowModalWindow returns a nullable bool, so both false and null count as cancel.
            if (Application.ShowModalWindow(panel) != true) return;

            // Each read falls back to the current size, so a field the panel cannot return leaves
            // that dimension unchanged.
            double width = panel.GetDouble(StringTable.StringAt343(), board.Size(Axis.H));
            double depth = panel.GetDouble(StringTable.StringAt344(), board.Size(Axis.D));
            double height = panel.GetDouble(StringTable.StringAt345(), board.Size(Axis.V));
            // Each intent moves one face by the difference between the new and old size: width
            // moves the Right face, depth the Back face and height the Top face. For example, a
            // board 600 wide edited to 650 gives a +50 move of the Right face, and unchanged
            // fields give moves of 0.
            EditOutcome result = ProductEditor.Apply(product, new[]
            {
                new EditIntent(board.Id, Zennevio.Core.Face.Right, width - board.Size(Axis.H)),
                new EditIntent(board.Id, Zennevio.Core.Face.Back, depth - board.Size(Axis.D)),
                new EditIntent(board.Id, Zennevio.Core.Face.Top, height - board.Size(Axis.V))
            });
            // On success the outcome goes through the shared apply path; on failure only the
            // editor's message is printed, without the suffix EditObject adds.
            if (result.Ok) ApplyEditedProduct(doc, product, result);
            else doc.Editor.WriteMessage(StringTable.StringAt118() + result.Message);
        }

        /// <summary>立面组的台面、吊柜底板与自由板编辑。</summary>
        private static void EditElevationAccessory(Document doc, Product product)
        {
            // Lets the user edit one piece of an elevation group from a product whose id marks it
            // as an accessory. Products whose group or free board cannot be found fall back to
            // generic box editing.
            Database db = doc.Database;
            ElevationGroup group;
            // The group is found by name or product id in a read-only transaction that closes
            // before any dialog opens.
            using (OpenCloseTransaction otr = db.TransactionManager.StartOpenCloseTransaction())
                group = ElevationStore.FindGroupByNameOrProduct(db, otr, product.Id);
            // With no matching group the product is handled as a plain box.
            if (group == null)
            {
                EditGenericBox(doc, product);
                return;
            }

            // Ids containing StringAt507 edit the group's countertop settings: enabled flag,
            // thickness and overhang.
            if (product.Id.Contains(StringTable.StringAt507()))
            {
                // A stored thickness of zero or less is shown as 20, so the dialog starts inside
                // its 5 to 100 range. If the user keeps it, 20 is what gets saved.
                double thickness = group.CounterThickness > 0 ? group.CounterThickness : 20;
                var panel = new QuickSettingsWindow(StringTable.StringAt737(), StringTable.StringAt738() + group.Name + StringTable.StringAt739(), new[]
                {
                    new QuickSection { Title = StringTable.StringAt333(), Fields = new[] {
                        new QuickField { Key = StringTable.StringAt740(), Label = StringTable.StringAt282(), Kind = QuickFieldKind.Boolean, Value = QuickField.OnOff(group.CountertopEnabled) },
                        new QuickField { Key = StringTable.StringAt353(), Label = StringTable.StringAt284(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(thickness), Min = 5, Max = 100, AllowZero = false },
                        new QuickField { Key = StringTable.StringAt741(), Label = StringTable.StringAt287(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(group.CountertopOverhang), Min = 0, Max = 200 }
                    } }
                }, StringTable.StringAt736(), 520, 320);
                // Cancel leaves the group untouched.
                if (Application.ShowModalWindow(panel) != true) return;
                // The lambda changes a fresh clone loaded inside SaveElevationGroup, not the group
                // read above; that earlier copy only supplies the fallback values.
                SaveElevationGroup(doc, group.Id, g =>
                {
                    g.CountertopEnabled = panel.GetBool(StringTable.StringAt740());
                    g.CounterThickness = panel.GetDouble(StringTable.StringAt353(), thickness);
                    g.CountertopOverhang = panel.GetDouble(StringTable.StringAt741(), group.CountertopOverhang);
                    return g;
                });
                return;
            }

            // Ids containing StringAt508 edit the wall-bottom-panel flag and thickness in the same
            // way.
            if (product.Id.Contains(StringTable.StringAt508()))
            {
                // A stored thickness of zero or less is shown as 18, inside the dialog's 5 to 60
                // range.
                double thickness = group.WallBottomPanelThickness > 0 ? group.WallBottomPanelThickness : 18;
                var panel = new QuickSettingsWindow(StringTable.StringAt742(), StringTable.StringAt738() + group.Name + StringTable.StringAt743(), new[]
                {
                    new QuickSection { Title = StringTable.StringAt744(), Fields = new[] {
                        new QuickField { Key = StringTable.StringAt740(), Label = StringTable.StringAt292(), Kind = QuickFieldKind.Boolean, Value = QuickField.OnOff(group.WallBottomPanelEnabled) },
                        new QuickField { Key = StringTable.StringAt353(), Label = StringTable.StringAt183(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(thickness), Min = 5, Max = 60, AllowZero = false }
                    } }
                }, StringTable.StringAt736(), 520, 290);
                if (Application.ShowModalWindow(panel) != true) return;
                SaveElevationGroup(doc, group.Id, g =>
                {
                    g.WallBottomPanelEnabled = panel.GetBool(StringTable.StringAt740());
                    g.WallBottomPanelThickness = panel.GetDouble(StringTable.StringAt353(), thickness);
                    return g;
                });
                return;
            }

            // The index stays -1 unless a free board with the id taken from the product id is
            // found.
            int index = -1;
            if (product.Id.Contains(StringTable.StringAt745()))
            {
                // The free-board id is the rest of the product id, starting four characters after
                // the first occurrence of the StringAt745 marker.
                string boardId = product.Id.Substring(product.Id.IndexOf(StringTable.StringAt745(), StringComparison.Ordinal) + 4);
                // FindIndex returns -1 when no free board has that id, which leads to the fallback
                // below.
                index = group.FreeBoards.FindIndex(f => f.Id == boardId);
            }
            // Product ids without the marker, or with an unknown board id, are edited as a generic
            // box instead.
            if (index < 0)
            {
                EditGenericBox(doc, product);
                return;
            }

            // This board comes from the copy read earlier and only prefills the fields. Position
            // fields allow negative values: X and Z from -5000 to 10000, and Y from -1000 to 2000.
            ElevationFreeBoard board = group.FreeBoards[index];
            var boardPanel = new QuickSettingsWindow(StringTable.StringAt746(), StringTable.StringAt738() + group.Name + StringTable.StringAt747() + board.Name, new[]
            {
                new QuickSection { Title = board.Name, Fields = new[] {
                    new QuickField { Key = StringTable.StringAt343(), Label = StringTable.StringAt28(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Width), Min = 1, Max = 5000, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt344(), Label = StringTable.StringAt30(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Depth), Min = 1, Max = 2000, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt345(), Label = StringTable.StringAt31(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Height), Min = 1, Max = 5000, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt346(), Label = StringTable.StringAt301(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.X), Min = -5000, Max = 10000 },
                    new QuickField { Key = StringTable.StringAt347(), Label = StringTable.StringAt303(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Y), Min = -1000, Max = 2000 },
                    new QuickField { Key = StringTable.StringAt348(), Label = StringTable.StringAt305(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(board.Z), Min = -5000, Max = 10000 }
                } }
            }, StringTable.StringAt736(), 520, 420);
            // Cancel leaves the group unchanged.
            if (Application.ShowModalWindow(boardPanel) != true) return;
            // The fresh group clone is edited at the same index found earlier, not looked up again
            // by id.
            SaveElevationGroup(doc, group.Id, g =>
            {
                // If the fresh copy has fewer free boards than the index needs, the lambda returns
                // null and SaveElevationGroup writes nothing.
                if (index >= g.FreeBoards.Count) return null;
                ElevationFreeBoard edited = g.FreeBoards[index];
                // Each value falls back to the fresh board's own current value when the panel
                // gives none.
                edited.Width = boardPanel.GetDouble(StringTable.StringAt343(), edited.Width);
                edited.Depth = boardPanel.GetDouble(StringTable.StringAt344(), edited.Depth);
                edited.Height = boardPanel.GetDouble(StringTable.StringAt345(), edited.Height);
                edited.X = boardPanel.GetDouble(StringTable.StringAt346(), edited.X);
                edited.Y = boardPanel.GetDouble(StringTable.StringAt347(), edited.Y);
                edited.Z = boardPanel.GetDouble(StringTable.StringAt348(), edited.Z);
                return g;
            });
        }

        /// <summary>取图内最新的立面组副本，交给 edit 修改后重排；edit 返回 null 则放弃。</summary>
        private static void SaveElevationGroup(Document doc, string groupId, Func<ElevationGroup, ElevationGroup> edit)
        {
            // Loads the stored group, lets the caller's function edit a clone and re-applies the
            // elevation. Nothing is written when the group is missing, the function returns null
            // or the apply fails.
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The document lock and write transaction wrap the whole read, edit and apply
            // sequence, so the group is loaded and saved in the same transaction.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The group is looked up by id among every stored group; if none matches, stored
                // is null and the edit function is never called.
                ElevationGroup stored = ElevationStore.LoadAll(db, tr).FirstOrDefault(g => g.Id == groupId);
                // The edit function receives a clone, so returning null or failing later leaves
                // the loaded stored object itself unmodified.
                ElevationGroup edited = stored == null ? null : edit(stored.Clone());
                // Returning here disposes the transaction without commit and skips the palette
                // refresh.
                if (edited == null) return;
                // The tracker flag is held only around the apply call and cleared in finally,
                // whether the apply succeeds, fails or throws.
                EditTracker.Suspended = true;
                try
                {
                    // A false result returns before Commit, so the uncommitted transaction is
                    // discarded when disposed, and the refresh below is skipped.
                    if (!ElevationSync.ApplyElevation(db, tr, ed, edited, false)) return;
                }
                finally
                {
                    EditTracker.Suspended = false;
                }
                // The group layout is committed only after ApplyElevation reports success.
                tr.Commit();
                ed.UpdateScreen();
            }
            // The palette refresh runs only on the committed path, outside the lock.
            PaletteHost.ScheduleRefresh();
        }

        /// <summary>
        /// Opens the full cabinet parameters window for a cabinet product. When the product belongs
        /// to an elevation group, its placement in that group is computed first. product.Cabinet
        /// must be non-null, because its template id is read below.
        /// </summary>
        internal static void EditElevationMember(Document doc, Product product, string boardId)
        {
            Database db = doc.Database;
            // The focus unit is set only for ids with the StringAt392 prefix. From EditObject it
            // is always null, since roles with that prefix are sent to EditDoor before this method
            // is reached.
            string focusUnit = boardId.StartsWith(StringTable.StringAt392(), StringComparison.Ordinal) ? CabinetIds.UnitOf(boardId) : null;
            CabinetSpec spec = product.Cabinet;
            // Stays null when the product is not a member of any elevation group; ApplyCabinetEdit
            // then reports its size with a zero origin.
            ElevationPlacement placement = null;
            using (OpenCloseTransaction otr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The group and member are looked up by product id; the null-conditional call
                // leaves member null when no group is found.
                ElevationGroup group = ElevationStore.FindGroup(db, otr, product.Id);
                ElevationMember member = group?.Find(product.Id);
                if (member != null)
                {
                    // The layout needs every member's product, so each one is loaded. Members
                    // whose product is missing are left out of the map rather than failing.
                    var products = new Dictionary<string, Product>();
                    foreach (ElevationMember m in group.Members)
                    {
                        Product p = ProductStore.Find(db, otr, m.ProductId);
                        if (p != null) products[p.Id] = p;
                    }
                    // The whole group layout is computed, and then only this product's place is
                    // taken from it.
                    MemberPlace place = ElevationEngine.Compute(group, products).Find(product.Id);
                    // The outer X of the member includes its left panel. For example, a place X of
                    // 600 with a left panel and a group panel thickness of 18 gives 582, and with
                    // no computed place the value is 0.
                    double outerX = place != null ? place.X - (member.LeftPanel ? group.PanelThickness : 0) : 0;
                    double z = place?.Z ?? 0;
                    placement = new ElevationPlacement(group, member, outerX, z);
                }
            }
            // The window title shows the catalogue name of the template, or the raw template id
            // when the catalogue has no entry for it.
            string templateName = TemplateCatalog.Find(spec.TemplateId)?.Name ?? spec.TemplateId;
            // The window is given ApplyCabinetEdit as its apply callback, bound to this document,
            // product and placement. Saving happens through that callback, not after the window
            // closes.
            Application.ShowModalWindow(CabinetParamsFactory.CreateAttachedCabinetParamsWindow(
                product.Name,
                string.Format(StringTable.StringAt748(), templateName, spec.TemplateVersion),
                spec,
                placement,
                (edited, editedGroup) => ApplyCabinetEdit(doc, product, placement, edited, editedGroup),
                false,
                focusUnit));
            // The refresh is scheduled once the modal window closes, whatever the user did in it.
            PaletteHost.ScheduleRefresh();
        }

        /// <summary>参数窗口的应用回调：重建柜体，并把尺寸变化同步到所在立面组。</summary>
        private static (bool Ok, string Message, CabinetSpec Spec, ElevationGroup Group) ApplyCabinetEdit(
            Document doc, Product product, ElevationPlacement placement, CabinetSpec edited, ElevationGroup editedGroup)
        {
            // Called with the spec and group edited in the parameters window. It rebuilds the
            // cabinet, pushes size changes into the elevation group, and returns a success flag,
            // message, saved spec and saved group for the window to show.
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Every call takes its own lock and transaction, so each apply from the window is
            // committed on its own.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The product is read fresh, so a repeated apply builds on the last committed
                // version rather than on the product first picked.
                Product current = ProductStore.Find(db, tr, product.Id);
                // A missing product fails before anything is written.
                if (current == null) return (false, StringTable.StringAt1574(), null, null);
                // The rebuild is checked before any write, so a failed rebuild returns its message
                // and the transaction is dropped uncommitted.
                EditOutcome outcome = CabinetEditor.Replace(current, edited);
                if (!outcome.Ok) return (false, outcome.Message, null, null);

                // The tracker flag covers every write below and is cleared in finally, even if the
                // elevation update throws.
                EditTracker.Suspended = true;
                try
                {
                    // Product data and boards are written before the group is touched, so the
                    // group update works on the rebuilt product.
                    ProductStore.Save(db, tr, outcome.Result);
                    BoardWriter.Write(db, tr, outcome.Result, false, false, null);
                    // With an edited group, the stored group is re-applied with the window's
                    // accessory settings; without one, only this cabinet's product is synced.
                    if (editedGroup != null)
                    {
                        // The group is reloaded by id and cloned, so fields the window does not
                        // send, such as members and trims, keep their stored values.
                        ElevationGroup stored = ElevationStore.LoadAll(db, tr).FirstOrDefault(g => g.Id == editedGroup.Id);
                        if (stored != null)
                        {
                            ElevationGroup group = stored.Clone();
                            group.CountertopEnabled = editedGroup.CountertopEnabled;
                            group.CounterThickness = editedGroup.CounterThickness;
                            group.CountertopOverhang = editedGroup.CountertopOverhang;
                            group.WallBottomPanelEnabled = editedGroup.WallBottomPanelEnabled;
                            group.WallBottomPanelThickness = editedGroup.WallBottomPanelThickness;
                            // Each free board is taken through its own Clone rather than sharing
                            // the list held by the window's group.
                            group.FreeBoards = editedGroup.FreeBoards.Select(f => f.Clone()).ToList();

                            CabinetSpec after = outcome.Result.Cabinet;
                            // Sizes count as changed only when they differ by at least 1e-6, so
                            // 600 against 600.0000001 is treated as unchanged. When the old
                            // product has no cabinet, all three flags stay false.
                            bool widthChanged = current.Cabinet != null && Math.Abs(current.Cabinet.Width - after.Width) >= 1e-6;
                            bool depthChanged = current.Cabinet != null && Math.Abs(current.Cabinet.Depth - after.Depth) >= 1e-6;
                            bool heightChanged = current.Cabinet != null && Math.Abs(current.Cabinet.Height - after.Height) >= 1e-6;
                            if (widthChanged)
                            {
                                // With only one member, the wall length follows the cabinet: a
                                // width of 800 with trims of 10 and 15 gives 825. With several
                                // members, only this member's width is set.
                                if (group.Members.Count == 1)
                                    group.WallLength = after.Width + group.LeftTrim + group.RightTrim;
                                else
                                    group = ElevationEdit.SetWidth(group, outcome.Result.Id, after.Width);
                            }
                            // The member is looked up after the width step because SetWidth may
                            // return a different group object.
                            ElevationMember member = group.Find(outcome.Result.Id);
                            if (member != null)
                            {
                                // A new depth is always stored as the member's override. When the
                                // member is the only one in its wall or non-wall layer, the
                                // group's wall depth or total depth follows it too.
                                if (depthChanged)
                                {
                                    member.DepthOverride = after.Depth;
                                    if (member.Layer == ElevationLayer.Wall && group.Members.Count(m => m.Layer == ElevationLayer.Wall) == 1)
                                        group.WallDepth = after.Depth;
                                    else if (member.Layer != ElevationLayer.Wall && group.Members.Count(m => m.Layer != ElevationLayer.Wall) == 1)
                                        group.TotalDepth = after.Depth;
                                }
                                // For the only base-layer member, the new height becomes the
                                // group's base height and its override is cleared. Any other
                                // member keeps the height as its own override.
                                if (heightChanged)
                                {
                                    if (member.Layer == ElevationLayer.Base && group.Members.Count(m => m.Layer == ElevationLayer.Base) == 1)
                                    {
                                        group.BaseHeight = after.Height;
                                        member.HeightOverride = null;
                                    }
                                    else
                                    {
                                        member.HeightOverride = after.Height;
                                    }
                                }
                            }
                            // The rebuilt group is written back, and it lays out all members
                            // again.
                            ElevationSync.ApplyElevation(db, tr, ed, group, false);
                        }
                    }
                    else
                    {
                        // Without a group, only this product's elevation entry is updated, from
                        // the before and after products.
                        ElevationSync.UpdateCabinetProduct(db, tr, ed, current, outcome.Result);
                    }
                }
                finally
                {
                    EditTracker.Suspended = false;
                }

                // The product and group are read again inside the same transaction before commit,
                // so they reflect the writes just made and are returned to the window.
                Product saved = ProductStore.Find(db, tr, product.Id);
                ElevationGroup savedGroup = ElevationStore.FindGroup(db, tr, product.Id);
                tr.Commit();
                ed.UpdateScreen();

                // Warnings are joined into one suffix; with none, the StringAt5 string is used.
                string warnings = outcome.Result.Warnings.Count > 0
                    ? StringTable.StringAt1528() + string.Join(StringTable.StringAt679(), outcome.Result.Warnings)
                    : StringTable.StringAt5();
                // The outer extent needs a saved cabinet; otherwise the default extent is used and
                // the size text is StringAt5. The member's outer X and Z come from the placement,
                // or 0 when the product has no group.
                ElevationEngine.OuterExtent extent = saved?.Cabinet == null
                    ? default(ElevationEngine.OuterExtent)
                    : ElevationEngine.ComputeOuterExtent(savedGroup, savedGroup?.Find(product.Id), saved.Cabinet, placement?.MemberOuterX ?? 0, placement?.MemberZ ?? 0);
                // The three total sizes are formatted into one size string for the success
                // message.
                string size = saved?.Cabinet != null
                    ? string.Format(StringTable.StringAt26(), extent.TotalW, extent.TotalD, extent.TotalH)
                    : StringTable.StringAt5();
                // The saved spec and group let the window show the state that was actually
                // committed.
                return (true, StringTable.StringAt1575() + size + StringTable.StringAt1576() + warnings, saved?.Cabinet, savedGroup);
            }
        }

        /// <summary>
        /// Edits one drawer unit found by id in a clone of the cabinet spec and rebuilds through
        /// CabinetEditor.Replace. It returns null on cancel and a failed outcome when the id is
        /// unknown.
        /// </summary>
        private static EditOutcome EditDrawer(Product product, string drawerId)
        {
            // All changes go into a clone, so product.Cabinet stays as it was when the dialog is
            // cancelled or the rebuild fails.
            CabinetSpec spec = product.Cabinet.Clone();
            // The first drawer with a matching id is edited.
            var target = spec.Drawers.FirstOrDefault(d => d.Id == drawerId);
            if (target == null) return new EditOutcome(false, product, StringTable.StringAt749());

            // This thickness is the default used when the drawer's face thickness is not set.
            double t = spec.T(StringTable.StringAt37());
            // Depth tiers are shown as whole numbers in invariant culture, for example 349.6 and
            // 250 as "350" and "250" joined by StringAt698. With no tiers, the StringAt750 text is
            // shown instead.
            string tierText = target.DepthTiers.Count > 0
                ? string.Join(StringTable.StringAt698(), target.DepthTiers.Select(x => ((int)Math.Round(x)).ToString(System.Globalization.CultureInfo.InvariantCulture)))
                : StringTable.StringAt750();
            string mm = StringTable.StringAt140();
            // Three sections: layout and gaps, face and rail settings, and box construction. The
            // face-thickness checkbox starts ticked when the drawer has no own thickness.
            var panel = new QuickSettingsWindow(StringTable.StringAt813(), StringTable.StringAt814() + product.Name + StringTable.StringAt815(), new[]
            {
                new QuickSection { Title = StringTable.StringAt751(), Fields = new[] {
                    new QuickField { Key = StringTable.StringAt752(), Label = StringTable.StringAt753(), Unit = StringTable.StringAt754(), Kind = QuickFieldKind.Integer, Value = target.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Min = 1, Max = 20, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt755(), Label = StringTable.StringAt756(), Kind = QuickFieldKind.Choice, Value = target.AutoHeight ? StringTable.StringAt758() : StringTable.StringAt757(), Choices = new[] { StringTable.StringAt758(), StringTable.StringAt757() } },
                    new QuickField { Key = StringTable.StringAt759(), Label = StringTable.StringAt760(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.FaceHeight), Min = 30, Max = 800, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt761(), Label = StringTable.StringAt762(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.OffsetZ), Min = -2000, Max = 2000, Hint = StringTable.StringAt763() },
                    new QuickField { Key = StringTable.StringAt764(), Label = StringTable.StringAt765(), Kind = QuickFieldKind.Choice, Value = target.Mount == DrawerMount.Bottom ? StringTable.StringAt767() : StringTable.StringAt766(), Choices = new[] { StringTable.StringAt766(), StringTable.StringAt767() } },
                    new QuickField { Key = StringTable.StringAt768(), Label = StringTable.StringAt769(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.TopGap), Min = 0, Max = 200 },
                    new QuickField { Key = StringTable.StringAt770(), Label = StringTable.StringAt771(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.MidGap), Min = 0, Max = 200 },
                    new QuickField { Key = StringTable.StringAt772(), Label = StringTable.StringAt773(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BottomGap), Min = 0, Max = 200 }
                } },
                new QuickSection { Title = StringTable.StringAt774(), Fields = new[] {
                    new QuickField { Key = StringTable.StringAt775(), Label = StringTable.StringAt776(), Kind = QuickFieldKind.Boolean, Value = QuickField.OnOff(target.FaceThickness == null) },
                    new QuickField { Key = StringTable.StringAt777(), Label = StringTable.StringAt778(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.FaceThickness ?? t), Min = 5, Max = 50, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt779(), Label = StringTable.StringAt780(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.SideWidth), Min = 0, Max = 100 },
                    new QuickField { Key = StringTable.StringAt781(), Label = StringTable.StringAt782(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.InstallSideThickness), Min = 5, Max = 50, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt783(), Label = StringTable.StringAt784(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.FrontRecess), Min = 0, Max = 200 },
                    new QuickField { Key = StringTable.StringAt785(), Label = StringTable.StringAt786(), Kind = QuickFieldKind.Boolean, Value = QuickField.OnOff(target.HasInnerFront) },
                    new QuickField { Key = StringTable.StringAt787(), Label = StringTable.StringAt788(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.UpperShelfThickness), Min = 0, Max = 60 },
                    new QuickField { Key = StringTable.StringAt789(), Label = StringTable.StringAt790(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.RailFrontInset), Min = 0, Max = 300 },
                    new QuickField { Key = StringTable.StringAt791(), Label = StringTable.StringAt792(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.RailDepth), Min = 20, Max = 300, AllowZero = false }
                } },
                new QuickSection { Title = StringTable.StringAt793(), Fields = new[] {
                    new QuickField { Key = StringTable.StringAt794(), Label = StringTable.StringAt795(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BoxBoardThickness), Min = 5, Max = 40, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt796(), Label = StringTable.StringAt797(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BottomThickness), Min = 3, Max = 30, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt798(), Label = StringTable.StringAt799(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BottomDrop), Min = 0, Max = 40 },
                    new QuickField { Key = StringTable.StringAt800(), Label = StringTable.StringAt801(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BottomGrooveInsert), Min = 0, Max = 20 },
                    new QuickField { Key = StringTable.StringAt802(), Label = StringTable.StringAt803(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BottomGrooveDepth), Min = 0, Max = 20 },
                    new QuickField { Key = StringTable.StringAt804(), Label = StringTable.StringAt805(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BoxSideClearance), Min = 0, Max = 40 },
                    new QuickField { Key = StringTable.StringAt806(), Label = StringTable.StringAt807(), Kind = QuickFieldKind.Boolean, Value = QuickField.OnOff(target.AutoDepth) },
                    new QuickField { Key = StringTable.StringAt808(), Label = StringTable.StringAt809(), Unit = mm, Kind = QuickFieldKind.Number, Value = QuickField.Num(target.BoxDepth), Min = 150, Max = 800, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt810(), Label = StringTable.StringAt811(), Kind = QuickFieldKind.Text, Value = tierText, Hint = StringTable.StringAt812() }
                } }
            }, StringTable.StringAt736(), 580, 700);
            // Cancel returns null, which EditObject treats as silent cancellation.
            if (Application.ShowModalWindow(panel) != true) return null;

            // Each value falls back to the drawer's current value when the panel gives none.
            target.Count = panel.GetInt(StringTable.StringAt752(), target.Count);
            // Auto height is on only when the chosen text equals StringAt758; any other choice
            // turns it off.
            target.AutoHeight = panel.GetString(StringTable.StringAt755()) == StringTable.StringAt758();
            target.FaceHeight = panel.GetDouble(StringTable.StringAt759(), target.FaceHeight);
            target.OffsetZ = panel.GetDouble(StringTable.StringAt761(), target.OffsetZ);
            // The mount is Bottom when the choice starts with StringAt816 and Side for anything
            // else.
            target.Mount = panel.GetString(StringTable.StringAt764()).StartsWith(StringTable.StringAt816()) ? DrawerMount.Bottom : DrawerMount.Side;
            target.TopGap = panel.GetDouble(StringTable.StringAt768(), target.TopGap);
            target.MidGap = panel.GetDouble(StringTable.StringAt770(), target.MidGap);
            target.BottomGap = panel.GetDouble(StringTable.StringAt772(), target.BottomGap);
            // Ticking the default box stores null, so the spec default is used; otherwise the
            // entered thickness is kept.
            target.FaceThickness = panel.GetBool(StringTable.StringAt775()) ? (double?)null : panel.GetDouble(StringTable.StringAt777(), target.FaceThickness ?? t);
            target.SideWidth = panel.GetDouble(StringTable.StringAt779(), target.SideWidth);
            target.InstallSideThickness = panel.GetDouble(StringTable.StringAt781(), target.InstallSideThickness);
            target.FrontRecess = panel.GetDouble(StringTable.StringAt783(), target.FrontRecess);
            target.HasInnerFront = panel.GetBool(StringTable.StringAt785());
            target.UpperShelfThickness = panel.GetDouble(StringTable.StringAt787(), target.UpperShelfThickness);
            target.RailFrontInset = panel.GetDouble(StringTable.StringAt789(), target.RailFrontInset);
            target.RailDepth = panel.GetDouble(StringTable.StringAt791(), target.RailDepth);
            target.BoxBoardThickness = panel.GetDouble(StringTable.StringAt794(), target.BoxBoardThickness);
            target.BottomThickness = panel.GetDouble(StringTable.StringAt796(), target.BottomThickness);
            target.BottomDrop = panel.GetDouble(StringTable.StringAt798(), target.BottomDrop);
            target.BottomGrooveInsert = panel.GetDouble(StringTable.StringAt800(), target.BottomGrooveInsert);
            target.BottomGrooveDepth = panel.GetDouble(StringTable.StringAt802(), target.BottomGrooveDepth);
            target.BoxSideClearance = panel.GetDouble(StringTable.StringAt804(), target.BoxSideClearance);
            target.AutoDepth = panel.GetBool(StringTable.StringAt806());
            target.BoxDepth = panel.GetDouble(StringTable.StringAt808(), target.BoxDepth);
            // The text is split on commas, full-width commas, spaces and semicolons. Parts that
            // cannot be parsed become -1, and only values of at least 150 are kept, without
            // duplicates and largest first. For example, "300, 200，100;abc" gives 300 and 200.
            var tiers = panel.GetString(StringTable.StringAt810()).Split(new[] { ',', '，', ' ', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1)
                .Where(x => x >= 150).Distinct().OrderByDescending(x => x).ToList();
            // When no valid tier remains, the drawer keeps its previous tiers, so emptying the
            // field does not remove them.
            if (tiers.Count > 0) target.DepthTiers = tiers;

            // A failed rebuild is passed back with its own message; on success only the message is
            // replaced, using the record's with expression.
            EditOutcome out1 = CabinetEditor.Replace(product, spec);
            if (!out1.Ok) return out1;
            return out1 with { Message = string.Format(StringTable.StringAt817(), target.Count, target.Mount == DrawerMount.Bottom ? StringTable.StringAt816() : StringTable.StringAt465()) };
        }

        /// <summary>
        /// Edits one door unit found by id in a cloned spec: leaf count, edge cover per side,
        /// reveals and middle gap.
        /// </summary>
        private static EditOutcome EditDoor(Product product, string doorId)
        {
            // The clone keeps product.Cabinet unchanged on cancel or failure.
            CabinetSpec spec = product.Cabinet.Clone();
            var target = spec.CellDoors.FirstOrDefault(c => c.Id == doorId);
            if (target == null) return new EditOutcome(false, product, StringTable.StringAt818());
            // All four edge-cover fields share these four choices, and each is prefilled with its
            // enum value's name.
            string[] covers = { StringTable.StringAt819(), StringTable.StringAt61(), StringTable.StringAt59(), StringTable.StringAt60() };
            string mm = StringTable.StringAt140();
            var panel = new QuickSettingsWindow(StringTable.StringAt832(), StringTable.StringAt734() + product.Name + StringTable.StringAt833(), new[]
            {
                new QuickSection { Title=StringTable.StringAt820(), Fields=new[]{
                    new QuickField { Key=StringTable.StringAt752(), Label=StringTable.StringAt821(), Unit=StringTable.StringAt822(), Kind=QuickFieldKind.Integer, Value=target.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Min=1,Max=12, AllowZero=false },
                    new QuickField { Key=StringTable.StringAt241(), Label=StringTable.StringAt823(), Kind=QuickFieldKind.Choice, Value=target.LeftCover.ToString(), Choices=covers },
                    new QuickField { Key=StringTable.StringAt243(), Label=StringTable.StringAt824(), Kind=QuickFieldKind.Choice, Value=target.RightCover.ToString(), Choices=covers },
                    new QuickField { Key=StringTable.StringAt169(), Label=StringTable.StringAt825(), Kind=QuickFieldKind.Choice, Value=target.TopCover.ToString(), Choices=covers },
                    new QuickField { Key=StringTable.StringAt246(), Label=StringTable.StringAt826(), Kind=QuickFieldKind.Choice, Value=target.BottomCover.ToString(), Choices=covers },
                    new QuickField { Key=StringTable.StringAt827(), Label=StringTable.StringAt828(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.RevealLeft), Min=0,Max=20 },
                    new QuickField { Key=StringTable.StringAt829(), Label=StringTable.StringAt830(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.RevealTop), Min=0,Max=20 },
                    new QuickField { Key=StringTable.StringAt770(), Label=StringTable.StringAt831(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.MidGap), Min=0,Max=20 }
                } }
            }, StringTable.StringAt736(), 520, 480);
            // Cancel returns null to EditObject.
            if (Application.ShowModalWindow(panel) != true) return null;
            target.Count = panel.GetInt(StringTable.StringAt752(), target.Count);
            // Each cover is parsed back with Enum.TryParse; a choice that is not a DoorEdgeCover
            // name leaves that side's cover unchanged.
            if (Enum.TryParse(panel.GetString(StringTable.StringAt241()), out DoorEdgeCover lc)) target.LeftCover = lc;
            if (Enum.TryParse(panel.GetString(StringTable.StringAt243()), out DoorEdgeCover rc)) target.RightCover = rc;
            if (Enum.TryParse(panel.GetString(StringTable.StringAt169()), out DoorEdgeCover tc)) target.TopCover = tc;
            if (Enum.TryParse(panel.GetString(StringTable.StringAt246()), out DoorEdgeCover bc)) target.BottomCover = bc;
            // One reveal field sets both sides and another sets top and bottom, so reveals stay
            // symmetric: entering 3 sets left and right to 3.
            target.RevealLeft = target.RevealRight = panel.GetDouble(StringTable.StringAt827(), target.RevealLeft);
            target.RevealTop = target.RevealBottom = panel.GetDouble(StringTable.StringAt829(), target.RevealTop);
            target.MidGap = panel.GetDouble(StringTable.StringAt770(), target.MidGap);
            // The rebuilt outcome is returned with the door count in its message.
            EditOutcome out1 = CabinetEditor.Replace(product, spec);
            if (!out1.Ok) return out1;
            return out1 with { Message = string.Format(StringTable.StringAt834(), target.Count) };
        }

        /// <summary>
        /// Edits an added group of shelves or other added boards in a cloned spec. The labels,
        /// choices and default thickness depend on whether the group is made of shelves.
        /// </summary>
        private static EditOutcome EditGroup(Product product, string groupId)
        {
            CabinetSpec spec = product.Cabinet.Clone();
            var target = spec.Groups.FirstOrDefault(g => g.Id == groupId);
            if (target == null) return new EditOutcome(false, product, StringTable.StringAt835());
            // Shelf groups use their own labels, their own from-high choices and the StringAt39
            // thickness key; other groups use StringAt185.
            bool shelves = target.Kind == AddedKind.Shelf;
            string kindName = shelves ? StringTable.StringAt837() : StringTable.StringAt836();
            double defaultThickness = spec.T(shelves ? StringTable.StringAt39() : StringTable.StringAt185());
            string mm = StringTable.StringAt140();
            // The thickness checkbox starts ticked when the group has no own thickness; the offset
            // may range from 0 to 3000.
            var panel = new QuickSettingsWindow(StringTable.StringAt856() + kindName, StringTable.StringAt734() + product.Name + StringTable.StringAt857() + kindName, new[]
            {
                new QuickSection { Title=kindName + StringTable.StringAt838(), Fields=new[]{
                    new QuickField { Key=StringTable.StringAt839(), Label=StringTable.StringAt840(), Kind=QuickFieldKind.Choice, Value=target.Mode == GroupMode.Fixed ? StringTable.StringAt842() : StringTable.StringAt841(), Choices=new[]{ StringTable.StringAt841(), StringTable.StringAt842() } },
                    new QuickField { Key=StringTable.StringAt752(), Label=StringTable.StringAt843(), Unit=StringTable.StringAt158(), Kind=QuickFieldKind.Integer, Value=target.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Min=1,Max=20, AllowZero=false },
                    new QuickField { Key=StringTable.StringAt844(), Label=StringTable.StringAt845(), Kind=QuickFieldKind.Choice,
                        Value=target.FromHigh ? (shelves ? StringTable.StringAt847() : StringTable.StringAt228()) : (shelves ? StringTable.StringAt846() : StringTable.StringAt229()),
                        Choices=shelves ? new[]{ StringTable.StringAt846(), StringTable.StringAt847() } : new[]{ StringTable.StringAt229(), StringTable.StringAt228() } },
                    new QuickField { Key=StringTable.StringAt848(), Label=StringTable.StringAt849(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Offset), Min=0,Max=3000 },
                    new QuickField { Key=StringTable.StringAt850(), Label=StringTable.StringAt851(), Kind=QuickFieldKind.Boolean, Value=QuickField.OnOff(target.Thickness == null) },
                    new QuickField { Key=StringTable.StringAt353(), Label=StringTable.StringAt852(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Thickness ?? defaultThickness), Min=5,Max=80, AllowZero=false },
                    new QuickField { Key=StringTable.StringAt501(), Label=StringTable.StringAt853(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.FrontInset), Min=0,Max=300 },
                    new QuickField { Key=StringTable.StringAt854(), Label=StringTable.StringAt855(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.RearGap), Min=0,Max=300 }
                } }
            }, StringTable.StringAt736(), 520, 480);
            // Cancel returns null.
            if (Application.ShowModalWindow(panel) != true) return null;
            // Mode is Fixed only for the StringAt842 choice and Even for any other.
            target.Mode = panel.GetString(StringTable.StringAt839()) == StringTable.StringAt842() ? GroupMode.Fixed : GroupMode.Even;
            target.Count = panel.GetInt(StringTable.StringAt752(), target.Count);
            string from = panel.GetString(StringTable.StringAt844());
            // Either of the two "high" labels, one for shelves and one for other groups, sets
            // FromHigh.
            target.FromHigh = from == StringTable.StringAt847() || from == StringTable.StringAt228();
            target.Offset = panel.GetDouble(StringTable.StringAt848(), target.Offset);
            // A ticked default box stores null so the spec default applies; otherwise the entered
            // thickness is stored.
            target.Thickness = panel.GetBool(StringTable.StringAt850()) ? (double?)null : panel.GetDouble(StringTable.StringAt353(), target.Thickness ?? defaultThickness);
            target.FrontInset = panel.GetDouble(StringTable.StringAt501(), target.FrontInset);
            target.RearGap = panel.GetDouble(StringTable.StringAt854(), target.RearGap);
            // A failed rebuild is passed back; on success the message names the kind of group.
            EditOutcome out1 = CabinetEditor.Replace(product, spec);
            if (!out1.Ok) return out1;
            return out1 with { Message = kindName + StringTable.StringAt858() };
        }

        /// <summary>
        /// Edits the position and thickness of one added board in a cloned spec.
        /// </summary>
        private static EditOutcome EditAddedBoard(Product product, string boardId)
        {
            CabinetSpec spec = product.Cabinet.Clone();
            var target = spec.Added.FirstOrDefault(x => x.Id == boardId);
            if (target == null) return new EditOutcome(false, product, StringTable.StringAt859());
            // Subpanels use the vertical position label and the StringAt185 thickness default;
            // other added boards use the other label and StringAt39. This is the opposite pairing
            // to EditGroup's shelf case.
            bool vertical = target.Kind == AddedKind.Subpanel;
            double defaultThickness = spec.T(vertical ? StringTable.StringAt185() : StringTable.StringAt39());
            string mm = StringTable.StringAt140();
            var panel = new QuickSettingsWindow(StringTable.StringAt860(), StringTable.StringAt856() + target.Name + StringTable.StringAt861(), new[]
            {
                new QuickSection { Title=target.Name, Fields=new[]{
                    new QuickField { Key=StringTable.StringAt352(), Label=vertical ? StringTable.StringAt309() : StringTable.StringAt308(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Pos), Min=0,Max=5000 },
                    new QuickField { Key=StringTable.StringAt850(), Label=StringTable.StringAt851(), Kind=QuickFieldKind.Boolean, Value=QuickField.OnOff(target.Thickness == null) },
                    new QuickField { Key=StringTable.StringAt353(), Label=StringTable.StringAt852(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Thickness ?? defaultThickness), Min=5,Max=80, AllowZero=false }
                } }
            }, StringTable.StringAt736(), 520, 340);
            // Cancel returns null.
            if (Application.ShowModalWindow(panel) != true) return null;
            target.Pos = panel.GetDouble(StringTable.StringAt352(), target.Pos);
            // A ticked default box stores null; otherwise the entered thickness is kept.
            target.Thickness = panel.GetBool(StringTable.StringAt850()) ? (double?)null : panel.GetDouble(StringTable.StringAt353(), target.Thickness ?? defaultThickness);
            // A failed rebuild is passed back; on success the message names the board.
            EditOutcome out1 = CabinetEditor.Replace(product, spec);
            if (!out1.Ok) return out1;
            return out1 with { Message = target.Name + StringTable.StringAt862() };
        }

        /// <summary>
        /// Edits a light strip or a rod. The id is matched against lights first and then rods, and
        /// a failed outcome is returned when neither matches.
        /// </summary>
        private static EditOutcome EditLightOrRod(Product product, string id)
        {
            CabinetSpec spec = product.Cabinet.Clone();
            // Either known prefix is removed to get the item id; an id with neither prefix is used
            // as it is.
            string sid = id.StartsWith(StringTable.StringAt719(), StringComparison.Ordinal) ? id.Substring(StringTable.StringAt719().Length)
                       : id.StartsWith(StringTable.StringAt720(), StringComparison.Ordinal) ? id.Substring(StringTable.StringAt720().Length) : id;
            string mm = StringTable.StringAt140();
            // A light matches either by equal id or when the item id starts with the light's id,
            // so ids that extend a light's id still find it. The first such light in the list is
            // used.
            var strip = spec.Lights.FirstOrDefault(x => x.Id == sid || sid.StartsWith(x.Id, StringComparison.Ordinal));
            if (strip != null)
            {
                var panel = new QuickSettingsWindow(StringTable.StringAt873(), StringTable.StringAt734() + product.Name + StringTable.StringAt874(), new[]
                {
                    new QuickSection { Title=StringTable.StringAt863(), Fields=new[]{
                        new QuickField { Key=StringTable.StringAt864(), Label=StringTable.StringAt865(), Kind=QuickFieldKind.Choice, Value=strip.FromRear ? StringTable.StringAt867() : StringTable.StringAt866(), Choices=new[]{ StringTable.StringAt866(), StringTable.StringAt867() } },
                        new QuickField { Key=StringTable.StringAt501(), Label=StringTable.StringAt868(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(strip.Distance), Min=0,Max=500 },
                        new QuickField { Key=StringTable.StringAt869(), Label=StringTable.StringAt870(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(strip.Width), Min=4,Max=60, AllowZero=false },
                        new QuickField { Key=StringTable.StringAt871(), Label=StringTable.StringAt872(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(strip.Depth), Min=2,Max=40, AllowZero=false }
                    } }
                }, StringTable.StringAt736(), 520, 360);
                // Cancel returns null.
                if (Application.ShowModalWindow(panel) != true) return null;
                // FromRear is true only for the StringAt867 choice.
                strip.FromRear = panel.GetString(StringTable.StringAt864()) == StringTable.StringAt867();
                strip.Distance = panel.GetDouble(StringTable.StringAt501(), strip.Distance);
                strip.Width = panel.GetDouble(StringTable.StringAt869(), strip.Width);
                strip.Depth = panel.GetDouble(StringTable.StringAt871(), strip.Depth);
                // A light edit ends here; rods are checked only when no light matched.
                EditOutcome out1 = CabinetEditor.Replace(product, spec);
                if (!out1.Ok) return out1;
                return out1 with { Message = StringTable.StringAt875() };
            }
            // Rods match by exact id only.
            var rod = spec.Rods.FirstOrDefault(x => x.Id == sid);
            if (rod != null)
            {
                var panel = new QuickSettingsWindow(StringTable.StringAt879(), StringTable.StringAt734() + product.Name + StringTable.StringAt880(), new[]
                {
                    new QuickSection { Title=StringTable.StringAt876(), Fields=new[]{
                        new QuickField { Key=StringTable.StringAt877(), Label=StringTable.StringAt878(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(rod.Indent), Min=0,Max=200 }
                    } }
                }, StringTable.StringAt736(), 520, 280);
                // Cancel returns null.
                if (Application.ShowModalWindow(panel) != true) return null;
                rod.Indent = panel.GetDouble(StringTable.StringAt877(), rod.Indent);
                EditOutcome out1 = CabinetEditor.Replace(product, spec);
                if (!out1.Ok) return out1;
                return out1 with { Message = StringTable.StringAt881() };
            }
            // With neither a light nor a rod matched, this failure is what EditObject reports.
            return new EditOutcome(false, product, StringTable.StringAt882());
        }

        /// <summary>
        /// Edits one MLS joint, found by id prefix, in a cloned spec: style, flat, bevel, reveal,
        /// board and core height.
        /// </summary>
        private static EditOutcome EditMls(Product product, string id)
        {
            CabinetSpec spec = product.Cabinet.Clone();
            // The first joint whose StringAt721 + LowerId + StringAt1040 text starts the id is
            // used.
            var target = spec.MlsJoints.FirstOrDefault(j => id.StartsWith(StringTable.StringAt721() + j.LowerId + StringTable.StringAt1040(), StringComparison.Ordinal));
            if (target == null) return new EditOutcome(false, product, StringTable.StringAt883());
            // Style 2 and 3 have their own labels; every other value, including 1, shows the
            // StringAt889 label.
            string styleName = target.Style == 2 ? StringTable.StringAt887() : target.Style == 3 ? StringTable.StringAt888() : StringTable.StringAt889();
            string mm = StringTable.StringAt140();
            var panel = new QuickSettingsWindow(StringTable.StringAt900(), StringTable.StringAt734() + product.Name + StringTable.StringAt901(), new[]
            {
                new QuickSection { Title=StringTable.StringAt884(), Fields=new[]{
                    new QuickField { Key=StringTable.StringAt885(), Label=StringTable.StringAt886(), Kind=QuickFieldKind.Choice, Value=styleName, Choices=new[]{ StringTable.StringAt889(), StringTable.StringAt887(), StringTable.StringAt888() } },
                    new QuickField { Key=StringTable.StringAt890(), Label=StringTable.StringAt891(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Flat), Min=0,Max=20 },
                    new QuickField { Key=StringTable.StringAt892(), Label=StringTable.StringAt893(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Bevel), Min=5,Max=40, AllowZero=false },
                    new QuickField { Key=StringTable.StringAt894(), Label=StringTable.StringAt895(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Reveal), Min=0,Max=20 },
                    new QuickField { Key=StringTable.StringAt896(), Label=StringTable.StringAt897(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.Board), Min=5,Max=40, AllowZero=false },
                    new QuickField { Key=StringTable.StringAt898(), Label=StringTable.StringAt899(), Unit=mm, Kind=QuickFieldKind.Number, Value=QuickField.Num(target.CoreHeight), Min=20,Max=200, AllowZero=false }
                } }
            }, StringTable.StringAt736(), 520, 420);
            // Cancel returns null.
            if (Application.ShowModalWindow(panel) != true) return null;
            string style = panel.GetString(StringTable.StringAt885());
            // The choice is turned back into a number by prefix: StringAt902 gives 2, StringAt903
            // gives 3, and anything else gives 1. A joint with any other style value is therefore
            // saved as 1.
            target.Style = style.StartsWith(StringTable.StringAt902()) ? 2 : style.StartsWith(StringTable.StringAt903()) ? 3 : 1;
            target.Flat = panel.GetDouble(StringTable.StringAt890(), target.Flat);
            target.Bevel = panel.GetDouble(StringTable.StringAt892(), target.Bevel);
            target.Reveal = panel.GetDouble(StringTable.StringAt894(), target.Reveal);
            target.Board = panel.GetDouble(StringTable.StringAt896(), target.Board);
            target.CoreHeight = panel.GetDouble(StringTable.StringAt898(), target.CoreHeight);
            // A failed rebuild is passed back; on success the message carries the new style
            // number.
            EditOutcome out1 = CabinetEditor.Replace(product, spec);
            if (!out1.Ok) return out1;
            return out1 with { Message = string.Format(StringTable.StringAt904(), target.Style) };
        }

        /// <summary>左/右包边与上/下补板的编辑：样式及其数值。</summary>
        private static EditOutcome EditFillerPanel(Product product, string boardId)
        {
            // The clone keeps product.Cabinet unchanged on cancel or failure.
            CabinetSpec spec = product.Cabinet.Clone();
            // These strings serve both as side markers and as the lookup keys below.
            string left = StringTable.StringAt241();
            string right = StringTable.StringAt243();
            string top = StringTable.StringAt169();
            string side;
            // The side is chosen from the board id: two exact ids or a prefix for left, the same
            // for right, then the StringAt328 prefix for top, and anything else is bottom.
            if (boardId == StringTable.StringAt322() || boardId == StringTable.StringAt722() || boardId.StartsWith(StringTable.StringAt323(), StringComparison.Ordinal))
                side = left;
            else if (boardId == StringTable.StringAt325() || boardId == StringTable.StringAt723() || boardId.StartsWith(StringTable.StringAt326(), StringComparison.Ordinal))
                side = right;
            else
                side = boardId.StartsWith(StringTable.StringAt328(), StringComparison.Ordinal) ? top : StringTable.StringAt246();
            // Only the left and right sides can carry an end panel, so they get extra choices and
            // fields.
            bool end = side == left || side == right;
            bool leftSide = side == left;
            string title = side == left ? StringTable.StringAt242()
                         : side == right ? StringTable.StringAt244()
                         : side == top ? StringTable.StringAt245() : StringTable.StringAt247();

            // The last end panel on this side is the one shown; top and bottom never have one.
            EndPanel endNow = end ? spec.EndPanels.LastOrDefault(p => p.Left == leftSide) : null;
            // The current filler for the side, which may be null.
            FillerSpec fillerNow = side == left ? spec.LeftFiller
                                 : side == right ? spec.RightFiller
                                 : side == top ? spec.TopFiller : spec.BottomFiller;
            // The prefilled choice is the end-panel kind when one exists, otherwise the filler
            // style name, or StringAt150 when there is no filler.
            string applied = endNow != null
                ? (endNow.Haitang ? StringTable.StringAt375() : StringTable.StringAt374())
                : (fillerNow?.Style.ToString() ?? StringTable.StringAt150());

            // End sides offer two end-panel kinds in addition to no filler and the two filler
            // styles.
            string[] choices = end
                ? new[] { StringTable.StringAt150(), StringTable.StringAt374(), StringTable.StringAt375(), StringTable.StringAt376(), StringTable.StringAt377() }
                : new[] { StringTable.StringAt150(), StringTable.StringAt376(), StringTable.StringAt377() };
            string mm = StringTable.StringAt140();
            // Every side shows the style choice and the spec-wide setting for whether top and
            // bottom fillers cover the sides.
            var fields = new List<QuickField>
            {
                new QuickField { Key = StringTable.StringAt373(), Label = StringTable.StringAt905(), Kind = QuickFieldKind.Choice, Value = applied, Choices = choices },
                new QuickField { Key = StringTable.StringAt906(), Label = StringTable.StringAt235(), Kind = QuickFieldKind.Choice,
                    Value = spec.FillerTopBottomCoversSides ? StringTable.StringAt237() : StringTable.StringAt236(),
                    Choices = new[] { StringTable.StringAt236(), StringTable.StringAt237() } }
            };
            // End-panel fields use defaults when no end panel exists: spec thickness, gap 1, front
            // reveal 0, reveals 5 and 4, back extra 0 and no rear filler.
            if (end)
            {
                fields.Add(new QuickField { Key = StringTable.StringAt378(), Label = StringTable.StringAt907(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.Thickness ?? spec.Thickness), Min = 5, Max = 60, AllowZero = false });
                fields.Add(new QuickField { Key = StringTable.StringAt381(), Label = StringTable.StringAt908(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.CabinetGap ?? 1), Min = 0, Max = 30 });
                fields.Add(new QuickField { Key = StringTable.StringAt382(), Label = StringTable.StringAt909(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.FrontReveal ?? 0), Min = -20, Max = 50 });
                fields.Add(new QuickField { Key = StringTable.StringAt379(), Label = StringTable.StringAt910(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.HaitangReveal ?? 5), Min = 1, Max = 30, AllowZero = false });
                fields.Add(new QuickField { Key = StringTable.StringAt380(), Label = StringTable.StringAt911(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.HaitangFlat ?? 4), Min = 0, Max = 20 });
                fields.Add(new QuickField { Key = StringTable.StringAt383(), Label = StringTable.StringAt912(), Unit = mm, Kind = QuickFieldKind.Number,
                    Value = QuickField.Num(endNow?.BackExtra ?? 0), Min = -200, Max = 300 });
                fields.Add(new QuickField { Key = StringTable.StringAt384(), Label = StringTable.StringAt913(), Kind = QuickFieldKind.Boolean,
                    Value = QuickField.OnOff(endNow?.RearFiller ?? false) });
            }
            // Filler fields default to width 9, depth 80 and the spec thickness when the side has
            // no filler.
            fields.Add(new QuickField { Key = StringTable.StringAt914(), Label = StringTable.StringAt915(), Unit = mm, Kind = QuickFieldKind.Number,
                Value = QuickField.Num(fillerNow?.Width ?? 9), Min = 2, Max = 300, AllowZero = false });
            fields.Add(new QuickField { Key = StringTable.StringAt916(), Label = StringTable.StringAt917(), Unit = mm, Kind = QuickFieldKind.Number,
                Value = QuickField.Num(fillerNow?.Depth ?? 80), Min = 10, Max = 300, AllowZero = false });
            fields.Add(new QuickField { Key = StringTable.StringAt918(), Label = StringTable.StringAt919(), Unit = mm, Kind = QuickFieldKind.Number,
                Value = QuickField.Num(fillerNow?.Thickness ?? spec.Thickness), Min = 5, Max = 40, AllowZero = false });

            // The window is taller for end sides because they show seven more fields.
            var panel = new QuickSettingsWindow(StringTable.StringAt856() + title + StringTable.StringAt920(),
                StringTable.StringAt734() + product.Name + StringTable.StringAt54() + title + StringTable.StringAt921(), new[]
            {
                new QuickSection { Title = title + StringTable.StringAt233(), Fields = fields }
            }, StringTable.StringAt736(), 520, end ? 640 : 420);
            // Cancel returns null.
            if (Application.ShowModalWindow(panel) != true) return null;

            // This setting belongs to the whole spec, so it is written whichever side was edited.
            spec.FillerTopBottomCoversSides = panel.GetString(StringTable.StringAt906()) == StringTable.StringAt237();
            string pickedMode = panel.GetString(StringTable.StringAt373());
            // Choosing an end panel clears that side's filler and replaces every end panel on that
            // side with a single new one.
            if (end && (pickedMode == StringTable.StringAt374() || pickedMode == StringTable.StringAt375()))
            {
                if (leftSide) spec.LeftFiller = null; else spec.RightFiller = null;
                spec.EndPanels.RemoveAll(p => p.Left == leftSide);
                // Each value falls back to the previous end panel's value or the same defaults
                // used for the fields.
                spec.EndPanels.Add(new EndPanel
                {
                    Left = leftSide,
                    Haitang = pickedMode == StringTable.StringAt375(),
                    Thickness = panel.GetDouble(StringTable.StringAt378(), endNow?.Thickness ?? spec.Thickness),
                    CabinetGap = panel.GetDouble(StringTable.StringAt381(), endNow?.CabinetGap ?? 1),
                    FrontReveal = panel.GetDouble(StringTable.StringAt382(), endNow?.FrontReveal ?? 0),
                    HaitangReveal = panel.GetDouble(StringTable.StringAt379(), endNow?.HaitangReveal ?? 5),
                    HaitangFlat = panel.GetDouble(StringTable.StringAt380(), endNow?.HaitangFlat ?? 4),
                    BackExtra = panel.GetDouble(StringTable.StringAt383(), endNow?.BackExtra ?? 0),
                    RearFiller = panel.GetBool(StringTable.StringAt384())
                });
            }
            else
            {
                // Any other choice removes the end panels from a left or right side before the
                // filler is set.
                if (end) spec.EndPanels.RemoveAll(p => p.Left == leftSide);
                // The StringAt150 choice, or any unknown text, gives FillerStyle.None.
                FillerStyle style = pickedMode == StringTable.StringAt376() ? FillerStyle.Haitang
                                  : pickedMode == StringTable.StringAt377() ? FillerStyle.Kick : FillerStyle.None;
                // A width the panel cannot return falls back to 9, not to the old filler's width.
                double width = panel.GetDouble(StringTable.StringAt914(), 9);
                // 切换样式时，宽度若仍是旧样式的量级则换成新样式的默认值。
                if (style == FillerStyle.Kick && width < 20 && pickedMode != applied) width = 60;
                if (style == FillerStyle.Haitang && width > 30 && pickedMode != applied) width = 9;
                // TopBottom is set for top and bottom fillers only.
                var filler = new FillerSpec
                {
                    Style = style,
                    TopBottom = !end,
                    Width = width,
                    Depth = panel.GetDouble(StringTable.StringAt916(), fillerNow?.Depth ?? 80),
                    Thickness = panel.GetDouble(StringTable.StringAt918(), fillerNow?.Thickness ?? spec.Thickness)
                };
                // The new filler replaces the side's old one.
                if (side == left) spec.LeftFiller = filler;
                else if (side == right) spec.RightFiller = filler;
                else if (side == top) spec.TopFiller = filler;
                else
                {
                    spec.BottomFiller = filler;
                    // A bottom filler with a style sets the kick height to 0; choosing None leaves
                    // the kick height as it was.
                    if (style != FillerStyle.None) spec.KickHeight = 0;
                }
            }
            // A failed rebuild is passed back; on success the message names the side and the
            // chosen mode.
            EditOutcome endResult = CabinetEditor.Replace(product, spec);
            if (!endResult.Ok) return endResult;
            return endResult with { Message = title + StringTable.StringAt922() + pickedMode + StringTable.StringAt54() };
        }
    }
}
