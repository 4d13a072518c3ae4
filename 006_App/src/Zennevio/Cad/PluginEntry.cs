/*
 * Hooks AutoCAD document commands and database object events so that edits made with ordinary
 * drawing commands on tagged product entities are turned back into changes to stored product data.
 * Initialize registers grip and transform overrules and attaches per-document hooks. During a
 * command, the erase, append and open-for-modify handlers record object ids and old line points
 * into EditCache, keyed by database. When the command ends, OnDocCommandDone reads that record
 * inside one locked transaction and chooses copy reconciliation, quick-add of newly drawn lines,
 * or a per-product outcome from BuildOutcome. It then writes and redraws products, and resets the
 * recorded state in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App.Cabinet.Ui;
using Localization;
using Zennevio.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Tolerance = Zennevio.Core.Tolerance;

namespace Zennevio.Cad
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate on shutdown; all state lives
    /// in static fields so both calls and the static event handlers share it.
    /// </summary>
    public sealed class PluginEntry : IExtensionApplication
    {
        /// <summary>
        /// The overrule instances are kept so Terminate can remove the exact objects that were
        /// added.
        /// </summary>
        static LineGripOverrule _lineMoveOverrule;
        static TaggedEntityGripOverrule _productMoveOverrule;
        static EntityTransformOverrule _viewMarkMoveOverrule;
        static EntityTransformOverrule _markMoveOverrule;

        /// <summary>
        /// Handler delegates are stored so the same instances can be unsubscribed; a fresh lambda
        /// or method-group conversion would not match on removal.
        /// </summary>
        static DocumentCollectionEventHandler _docCreatedHandler;
        static DocumentCollectionEventHandler _docDestroyingHandler;
        static CommandEventHandler _cmdWillStartHandler;
        static CommandEventHandler _cmdEndedHandler;
        static CommandEventHandler _cmdCancelledHandler;
        static CommandEventHandler _cmdFailedHandler;
        static ObjectErasedEventHandler _erasedHandler;
        static ObjectEventHandler _appendedHandler;
        static ObjectEventHandler _modifiedHandler;

        public void Initialize()
        {
            // 授权校验：先于编辑覆盖的装配
            LicenseHost.Init();

            // Each overrule is given the same XData filter from StringTable, which limits it to
            // entities carrying XData under that registered application name.
            _lineMoveOverrule = new LineGripOverrule();
            _lineMoveOverrule.SetXDataFilter(StringTable.GetCachedString458());

            _productMoveOverrule = new TaggedEntityGripOverrule();
            _productMoveOverrule.SetXDataFilter(StringTable.GetCachedString458());

            _viewMarkMoveOverrule = new EntityTransformOverrule();
            _viewMarkMoveOverrule.SetXDataFilter(StringTable.GetCachedString458());

            _markMoveOverrule = new EntityTransformOverrule();
            _markMoveOverrule.SetXDataFilter(StringTable.GetCachedString458());

            RXClass lineClass = RXObject.GetClass(typeof(Line));
            // Two different overrules are stacked on Line, one for grips and one for transforms.
            Overrule.AddOverrule(lineClass, _lineMoveOverrule, false);
            Overrule.AddOverrule(lineClass, _markMoveOverrule, false);
            // Only the product and view-mark registrations are guarded; if one throws, the
            // exception is traced and the Line overrules registered above stay active.
            try
            {
                foreach (RXClass c in _productMoveClasses)
                    Overrule.AddOverrule(c, _productMoveOverrule, false);
                foreach (RXClass c in _viewMarkMoveClasses)
                    Overrule.AddOverrule(c, _viewMarkMoveOverrule, false);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            // Overrule.Overruling is the global switch; without it none of the added overrules
            // take effect.
            Overrule.Overruling = true;

            // 文档事件：新开文档时挂上编辑钩子 + 命令跟踪
            _docCreatedHandler = (s, e) => AttachDocHooks(e.Document);
            // The `??=` assignments keep an existing delegate, while the four command handlers are
            // assigned unconditionally.
            _docDestroyingHandler      ??= new DocumentCollectionEventHandler(OnDocDestroying);
            _cmdCancelledHandler        = OnDocCommandCancelled;
            _cmdWillStartHandler        = OnDocCommandWillStart;
            _cmdEndedHandler            = OnDocCommandEnded;
            _cmdFailedHandler           = OnDocCommandFailed;
            _erasedHandler             ??= new ObjectErasedEventHandler(OnObjectErasedEdit);
            _appendedHandler           ??= new ObjectEventHandler(OnObjectAppended);
            _modifiedHandler           ??= new ObjectEventHandler(OnObjectLifecycle);

            // DocumentCreated fires only for documents opened later, so documents already open at
            // load time are hooked here; the handlers must be assigned before this loop, because
            // AttachDocHooks skips null handlers.
            foreach (Document d in Application.DocumentManager)
                AttachDocHooks(d);
            Application.DocumentManager.DocumentCreated += _docCreatedHandler;
            Application.DocumentManager.DocumentToBeDestroyed += _docDestroyingHandler;

            // MdiActiveDocument is null when no drawing is open, and the null-conditional then
            // skips the message.
            Application.DocumentManager.MdiActiveDocument?.Editor
                .WriteMessage(StringTable.GetCachedString1230());

            WorkbenchHost.InitializeWorkbench();
            RibbonBootstrap.Initialize();
            // The startup message embeds CommandRegistry.Count between two StringTable fragments.
            WorkbenchHost.ShowMessage(
                $"{StringTable.GetCachedString1231()}{CommandRegistry.Count}{StringTable.GetCachedString1232()}");
        }

        /// <summary>
        /// Unhooks events first so no handler runs while the registries, caches and overrules are
        /// being torn down.
        /// </summary>
        public void Terminate()
        {
            if (_docCreatedHandler != null)
                Application.DocumentManager.DocumentCreated -= _docCreatedHandler;
            if (_docDestroyingHandler != null)
                Application.DocumentManager.DocumentToBeDestroyed -= _docDestroyingHandler;
            // ToList takes a snapshot because DetachDocHooks removes each document from
            // _attachedDocs while the loop runs.
            foreach (Document d in _attachedDocs.ToList()) DetachDocHooks(d);

            LicenseHost.Shutdown();

            CommandRegistry.UnregisterAllCommands();
            TransientOverlay.ClearPreview(null);
            EditCache.ClearState(null);

            // Each removal is guarded by a null check, so Terminate also works when Initialize
            // stopped before creating every overrule.
            RXClass cls = RXObject.GetClass(typeof(Line));
            if (_lineMoveOverrule   != null) Overrule.RemoveOverrule(cls,      _lineMoveOverrule);
            if (_productMoveOverrule!= null) foreach (RXClass c in _productMoveClasses) Overrule.RemoveOverrule(c,  _productMoveOverrule);
            if (_viewMarkMoveOverrule != null) foreach (RXClass c in _viewMarkMoveClasses) Overrule.RemoveOverrule(c,  _viewMarkMoveOverrule);
            if (_markMoveOverrule   != null) Overrule.RemoveOverrule(cls,      _markMoveOverrule);
        }

        // ---------------- 编辑钩子 ----------------

        static readonly HashSet<Document> _attachedDocs = new HashSet<Document>();

        /// <summary>
        /// Classes that receive the product overrule; the view-mark overrule below is registered on
        /// the same four classes.
        /// </summary>
        static readonly RXClass[] _productMoveClasses = new[]
        {
            RXObject.GetClass(typeof(BlockReference)),
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Solid3d)),
        };
        static readonly RXClass[] _viewMarkMoveClasses = new[]
        {
            RXObject.GetClass(typeof(BlockReference)),
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Solid3d)),
        };
        /// <summary>
        /// HashSet.Add returns false for a document already present, so a second attach, for
        /// example from DocumentCreated on a document the startup loop already hooked, does not
        /// subscribe twice and deliver every event twice.
        /// </summary>
        static void AttachDocHooks(Document doc)
        {
            if (doc == null || !_attachedDocs.Add(doc)) return;
            if (_cmdWillStartHandler != null) doc.CommandWillStart += _cmdWillStartHandler;
            if (_cmdEndedHandler     != null) doc.CommandEnded     += _cmdEndedHandler;
            if (_cmdCancelledHandler != null) doc.CommandCancelled += _cmdCancelledHandler;
            if (_cmdFailedHandler    != null) doc.CommandFailed    += _cmdFailedHandler;
            if (_erasedHandler       != null) doc.Database.ObjectErased          += _erasedHandler;
            if (_appendedHandler     != null) doc.Database.ObjectAppended        += _appendedHandler;
            if (_modifiedHandler     != null) doc.Database.ObjectOpenedForModify += _modifiedHandler;
        }

        /// <summary>
        /// Mirrors AttachDocHooks; a document not in the set is left alone, so repeated detaches
        /// are harmless.
        /// </summary>
        static void DetachDocHooks(Document doc)
        {
            if (doc == null || !_attachedDocs.Remove(doc)) return;
            if (_cmdWillStartHandler != null) doc.CommandWillStart -= _cmdWillStartHandler;
            if (_cmdEndedHandler     != null) doc.CommandEnded     -= _cmdEndedHandler;
            if (_cmdCancelledHandler != null) doc.CommandCancelled -= _cmdCancelledHandler;
            if (_cmdFailedHandler    != null) doc.CommandFailed    -= _cmdFailedHandler;
            if (_erasedHandler       != null) doc.Database.ObjectErased          -= _erasedHandler;
            if (_appendedHandler     != null) doc.Database.ObjectAppended        -= _appendedHandler;
            if (_modifiedHandler     != null) doc.Database.ObjectOpenedForModify -= _modifiedHandler;
        }

        /// <summary>
        /// Besides unhooking, drops the per-database state held by TransientOverlay, EditCache and
        /// the ProductStore view-bounds cache, so nothing stays keyed by a database that is going
        /// away.
        /// </summary>
        static void OnDocDestroying(object s, DocumentCollectionEventArgs e)
        {
            Document doc = e.Document;
            DetachDocHooks(doc);
            if (doc != null)
            {
                TransientOverlay.ReleaseOverlay(doc.Database);
                EditCache.ClearState(doc.Database);
                ProductStore.ClearViewBoundsCache(doc.Database);
            }
        }

        /// <summary>
        /// At each command start any preview is cleared and the command's global name is stored per
        /// database in EditCache.
        /// </summary>
        static void OnDocCommandWillStart(object sender, CommandEventArgs e)
        {
            if (!(sender is Document doc)) return;
            TransientOverlay.ClearPreview(doc.Database);
            EditCache.SetCommand(doc.Database, e.GlobalCommandName);
        }

        static void OnDocCommandEnded(object sender, CommandEventArgs e)
        {
            if (sender is Document doc)
                OnDocCommandDone(doc, e.GlobalCommandName);
        }

        /// <summary>
        /// Cancelled and failed commands share the abort path: no reconciliation runs, and the
        /// preview and recorded command state are only cleared.
        /// </summary>
        static void OnDocCommandCancelled(object sender, CommandEventArgs e) =>
            OnDocCommandAborted(sender as Document, e.GlobalCommandName);

        static void OnDocCommandFailed(object sender, CommandEventArgs e) =>
            OnDocCommandAborted(sender as Document, e.GlobalCommandName);

        /// <summary>
        /// When EditCache.CanStartCommand returns false for this database and command name, the
        /// recorded state is left untouched.
        /// </summary>
        static void OnDocCommandAborted(Document doc, string cmd)
        {
            if (doc == null) return;
            if (!EditCache.CanStartCommand(doc.Database, cmd)) return;
            TransientOverlay.ClearPreview(doc.Database);
            EditCache.ResetCommand(doc.Database);
        }

        // 命令结束时做编辑结算：按本轮记录的改动更新产品数据并重画。
        static void OnDocCommandDone(Document doc, string endedCmd)
        {
            Database db = doc.Database;
            // The same CanStartCommand gate as the abort path; when it fails, nothing is cleared
            // or reset.
            if (!EditCache.CanStartCommand(db, endedCmd)) return;
            TransientOverlay.ClearPreview(db);
            // With no pending work, or an ignored operation that has no pending intents, the state
            // is reset so the next command starts from an empty record.
            if (!EditCache.HasPendingWork(db) || (EditCache.IsIgnoredOp(db) && !EditCache.HasPendingIntents(db)))
            {
                EditCache.ResetCommand(db);
                return;
            }
            // Messages and outcomes use the command name stored at command start, read back here,
            // not the name passed with the ended event.
            string cmd = EditCache.GetCommand(db);
            Editor ed = doc.Editor;
            // The elapsed time appears in each per-product message and is passed to
            // RecordEditDuration.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // While suspended, the erase, append and modify handlers return at once, so the
            // entities this method erases and redraws are not recorded as a new edit; the finally
            // block always clears the flag.
            EditCache.SetSuspended(db, true);
            try
            {
                // All changes go through one transaction under a document lock; if an exception
                // escapes, the transaction is disposed without Commit and every change in it is
                // rolled back.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The three branches exclude each other; because of short-circuit evaluation,
                    // ConsumeAutoAddPending is only called when the operation is a line operation.
                    if (EditCache.IsCopyOp(db))
                    {
                        ReconcileCopy(db, tr, ed);
                    }
                    else if (EditCache.IsLineOp(db) && AutoAddState.ConsumeAutoAddPending())
                    {
                        QuickAddLines(db, tr, ed);
                    }
                    else
                    {
                        // Product ids of appended tagged lines are collected before
                        // EraseStrayLines runs, because erased lines are skipped by
                        // CollectAppendedProductIds and would otherwise be missed.
                        HashSet<string> appendedProducts = CollectAppendedProductIds(tr, db);
                        EraseStrayLines(db, tr, ed, cmd);
                        // Erased object ids recorded during the command are turned into product
                        // references here, once the command has ended.
                        foreach (ObjectId id in EditCache.GetErasedObjects(db))
                        {
                            ProductReference reference = ReadErasedReference(tr, id);
                            if (reference != null)
                                EditCache.RecordErase(db, reference);
                        }

                        var plans = new List<(Product Product, EditOutcome Outcome)>();
                        // Each touched product gets one plan: a failure outcome if one of its
                        // lines was appended, a null outcome (redraw only) for a move on ids with
                        // the StringTable prefix that has no moves or intents, and otherwise the
                        // result of BuildOutcome, which can itself be null.
                        foreach (string productId in EditCache.GetTouched(db))
                        {
                            Product product = ProductStore.ReadProduct(db, tr, productId);
                            if (product == null) continue;
                            if (appendedProducts.Contains(productId))
                                plans.Add((product, new EditOutcome(false, product, cmd + StringTable.GetCachedString1233())));
                            else if (EditCache.IsMoveOp(db)
                                && productId.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal)
                                && EditCache.GetMoves(db, productId).Count == 0
                                && EditCache.GetIntents(db, productId).Count == 0)
                                plans.Add((product, null));
                            else
                                plans.Add((product, BuildOutcome(db, tr, product, cmd)));
                        }

                        // FirstOrDefault on a tuple list returns a default tuple whose Outcome is
                        // null when nothing matches, so the null check below means "a failure was
                        // found". A null outcome is not counted as a failure.
                        var failed = plans.FirstOrDefault(p => p.Outcome?.Ok == false);
                        // On any failure no product data is written; every planned product is
                        // redrawn from its stored state and the transaction is still committed, so
                        // the redraw and the erasures made earlier in this branch persist.
                        if (failed.Outcome != null)
                        {
                            foreach (var plan in plans)
                                ProductDrawer.DrawProduct(db, tr, plan.Product, true, true, null);
                            ed.WriteMessage(
                                $"{StringTable.GetCachedString127()}{failed.Product.Name}{StringTable.GetCachedString99()}{failed.Outcome.Message}{StringTable.GetCachedString1234()}");
                            tr.Commit();
                            return;
                        }

                        var removed = new List<string>();
                        foreach (var (product, outcome) in plans)
                        {
                            string productId = product.Id;
                            // A null outcome redraws the stored product without writing anything.
                            if (outcome == null)
                            {
                                ProductDrawer.DrawProduct(db, tr, product, false, false, null);
                            }
                            else if (outcome.Result.Views.Count == 0)
                            {
                                ProductStore.DeleteProductData(db, tr, productId);
                                removed.Add(productId);
                                ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
                            }
                            else
                            {
                                // For move operations the shift per view is the first recorded
                                // move of that view; for example, moves F(10,0), F(10,0) and
                                // T(0,5) give {F:(10,0), T:(0,5)}. GroupBy keys are distinct, so
                                // ToDictionary cannot hit a duplicate key.
                                Dictionary<string, (double, double)> viewShifts = null;
                                if (EditCache.IsMoveOp(db))
                                {
                                    IReadOnlyList<ViewOps.Moved> moves = EditCache.GetMoves(db, productId);
                                    if (moves.Count > 0)
                                        viewShifts = moves.GroupBy(m => m.ViewKey)
                                            .ToDictionary(g => g.Key, g => (g.First().Dx, g.First().Dy));
                                }
                                // The result is written before it is drawn and before the
                                // elevation sync compares the old product with the result.
                                ProductStore.WriteProduct(db, tr, outcome.Result);
                                ProductDrawer.DrawProduct(db, tr, outcome.Result, false, false, viewShifts);
                                ElevationSynchronizer.SyncProductElevation(db, tr, ed, product, outcome.Result);
                                ed.WriteMessage(
                                    $"{StringTable.GetCachedString127()}{outcome.Message}{StringTable.GetCachedString1235()}{sw.ElapsedMilliseconds}{StringTable.GetCachedString1236()}");
                                foreach (string warning in outcome.Result.Warnings)
                                    ed.WriteMessage(StringTable.GetCachedString511() + warning);
                            }
                        }
                        if (removed.Count > 0)
                            ElevationSynchronizer.RemoveGroupsByIds(db, tr, ed, removed);
                    }
                    tr.Commit();
                }
                // Reached only after a normal commit; the early return on failure skips it, though
                // the finally block still runs.
                WorkbenchHost.RecordEditDuration(sw.Elapsed.TotalMilliseconds);
            }
            catch (System.Exception ex)
            {
                // The exception text shown to the user passes through two StringTable
                // replacements; the full exception goes to the trace.
                ed.WriteMessage(StringTable.GetCachedString1237() +
                    ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774())
                    .Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));
                System.Diagnostics.Trace.WriteLine(ex);
            }
            finally
            {
                EditCache.SetSuspended(db, false);
                EditCache.ResetCommand(db);
            }
        }

        /// <summary>
        /// The database comes from the sender, falling back to the object's own database. Events
        /// with Erased false, raised when an object is un-erased, are ignored. Only the five entity
        /// types that can carry product tags are recorded.
        /// </summary>
        static void OnObjectErasedEdit(object sender, ObjectErasedEventArgs e)
        {
            Database db = sender as Database ?? e.DBObject?.Database;
            if (!e.Erased || EditCache.GetSuspended(db) || EditCache.IsIgnoredOp(db))
                return;

            if (e.DBObject is Line || e.DBObject is BlockReference || e.DBObject is Polyline
                || e.DBObject is Circle || e.DBObject is Solid3d)
            {
                EditCache.RecordErasedObject(db, e.DBObject.ObjectId);
            }
        }

        /// <summary>
        /// Subscribed to ObjectOpenedForModify, which fires before the object changes, so the
        /// StartPoint and EndPoint read here are the pre-edit points. CollectLineStretchIntents
        /// later compares them with the final points.
        /// </summary>
        static void OnObjectLifecycle(object sender, ObjectEventArgs e)
        {
            Database db = sender as Database ?? e.DBObject?.Database;
            if (EditCache.GetSuspended(db)) return;
            // Old points are captured only during trim/extend or annotation operations.
            if (!EditCache.IsTrimOrExtendOp(db) && !EditCache.IsAnnotationOp(db)) return;

            if (e.DBObject is Line ln && !ln.ObjectId.IsNull)
            {
                ProductReference reference = BoardEntityReader.ReadReference(ln);
                if (reference != null)
                    EditCache.RecordChange(db, ln.ObjectId, reference, ln.StartPoint, ln.EndPoint);
            }
        }

        /// <summary>
        /// Every appended Line is recorded, tagged or not, because QuickAddLines works on untagged
        /// lines. The other types, including RotatedDimension, are recorded only when they carry a
        /// product id.
        /// </summary>
        static void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            Database db = sender as Database ?? e.DBObject?.Database;
            if (EditCache.GetSuspended(db) || EditCache.IsIgnoredOp(db)) return;

            if (e.DBObject is Line)
            {
                EditCache.RecordAppendedObject(db, e.DBObject.ObjectId);
                return;
            }
            if ((e.DBObject is BlockReference || e.DBObject is Polyline
                || e.DBObject is Circle || e.DBObject is Solid3d
                || e.DBObject is RotatedDimension)
                && BoardEntityReader.ReadProductId(e.DBObject) != null)
            {
                EditCache.RecordAppendedObject(db, e.DBObject.ObjectId);
            }
        }

        /// <summary>
        /// Only valid, non-erased Line entities that carry a product reference contribute; ids are
        /// compared ordinally.
        /// </summary>
        static HashSet<string> CollectAppendedProductIds(Transaction tr, Database db)
        {
            var productIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (ObjectId id in EditCache.GetAppendedObjects(db))
            {
                if (!id.IsValid || id.IsErased) continue;
                Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                if (line == null) continue;
                ProductReference reference = BoardEntityReader.ReadReference(line);
                if (reference != null)
                    productIds.Add(reference.ProductId);
            }
            return productIds;
        }

        /// <summary>
        /// Picks an edit strategy from the operation type recorded for the database. Returning null
        /// tells OnDocCommandDone to redraw only. A non-Ok outcome makes the whole command fail.
        /// </summary>
        static EditOutcome BuildOutcome(Database db, Transaction tr, Product product, string cmd)
        {
            // An empty command name with recorded intents is handled like a stretch. Intents whose
            // |Delta| does not exceed Tolerance.Length are dropped, and if none remain the product
            // is only redrawn.
            if (EditCache.IsStretchOp(db) || (cmd.Length == 0 && EditCache.GetIntents(db, product.Id).Count > 0))
            {
                List<EditIntent> intents = EditCache.GetIntents(db, product.Id)
                    .Where(i => Math.Abs(i.Delta) > Tolerance.Length).ToList();
                if (intents.Count != 0)
                    return ProductEditor.Apply(product, intents);
                return null;
            }
            // For trim/extend, new intents are derived from line endpoint changes; if none are
            // found the edit is refused rather than ignored.
            if (EditCache.IsTrimOrExtendOp(db))
            {
                List<EditIntent> intents = CollectLineStretchIntents(db, tr, product);
                if (intents.Count != 0)
                    return ProductEditor.Apply(product, intents);
                return new EditOutcome(false, product, cmd + StringTable.GetCachedString1238());
            }
            // Annotation operations always end in a non-Ok outcome here.
            if (EditCache.IsAnnotationOp(db))
                return new EditOutcome(false, product, cmd + StringTable.GetCachedString1239());

            Dictionary<string, string> pageMap = ProductStore.ReadPageMap(db, tr, product.Id);
            Dictionary<string, int> lineCounts = ProductDrawer.CountKeysByBase(pageMap);
            Dictionary<string, int> validCounts = ProductDrawer.CountValidKeysByBase(db, pageMap);
            IReadOnlyList<ViewOps.Moved> moves = EditCache.GetMoves(db, product.Id);
            // A view counts as wholly moved when its distinct moved line keys reach its line count
            // in the page map. For example, 4 of 4 lines moved means whole, 3 of 4 does not. A
            // view missing from lineCounts is never whole. If any view is partial, recorded board
            // offsets take priority over ViewOps.Move.
            if (EditCache.IsMoveOp(db) && moves.Count > 0)
            {
                bool wholeViewsMoved = moves.GroupBy(m => m.ViewKey).All(g =>
                    lineCounts.TryGetValue(g.Key, out int total)
                    && g.Select(m => m.LineKey).Distinct().Count() >= total);
                if (wholeViewsMoved)
                    return ViewOps.Move(product, moves, lineCounts);
                IReadOnlyList<EditCache.BoardOffset> offsets = EditCache.GetBoardMoves(db, product.Id);
                if (offsets.Count > 0)
                    return ApplyBoardOffsets(product, offsets);
                return ViewOps.Move(product, moves, lineCounts);
            }
            // Erase is applied only when the operation is an erase and erased view entries exist;
            // any other case falls through to a non-Ok outcome.
            IReadOnlyList<ViewOps.Erased> erased = EditCache.GetErasedViews(db, product.Id);
            if (EditCache.IsEraseOp(db) && erased.Count > 0)
                return ApplyErase(product, erased, lineCounts, validCounts);
            return new EditOutcome(false, product, cmd + StringTable.GetCachedString1240());
        }

        /// <summary>
        /// True for board ids starting with either of two StringTable prefixes; ApplyErase leaves
        /// these out of its erased-line count.
        /// </summary>
        static bool IsInternalBoard(string boardId)
        {
            return boardId.StartsWith(StringTable.GetCachedString767(), StringComparison.Ordinal)
                || boardId.StartsWith(StringTable.GetCachedString991(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Works in three stages on a running outcome: whole views are erased, then individual
        /// boards are removed from the other views, then marks are hidden. A failing stage returns
        /// immediately.
        /// </summary>
        static EditOutcome ApplyErase(Product product, IReadOnlyList<ViewOps.Erased> erased,
            Dictionary<string, int> lineCounts, Dictionary<string, int> validCounts)
        {
            var viewCounts = new Dictionary<string, int>(lineCounts);
            var erasedViews = new HashSet<string>();
            foreach (IGrouping<string, ViewOps.Erased> group in erased.GroupBy(x => x.ViewKey))
            {
                // A view counts as erased when it has at least one erased non-internal line and
                // either no valid lines are left or the erased count reaches its total. For
                // example, total 6 and 6 erased qualifies; 3 erased qualifies only when its valid
                // count is 0 or missing.
                int erasedLines = group.Where(x => !IsInternalBoard(x.BoardId))
                    .Select(x => x.LineKey).Distinct().Count();
                bool noValidLines = !validCounts.TryGetValue(group.Key, out int valid) || valid == 0;
                bool allLines = lineCounts.TryGetValue(group.Key, out int total) && erasedLines >= total;
                if (erasedLines > 0 && (noValidLines || allLines))
                {
                    erasedViews.Add(group.Key);
                    // viewCounts starts as a copy of lineCounts; for erased views the erased-line
                    // count replaces the total before it is passed to ViewOps.Erase.
                    viewCounts[group.Key] = erasedLines;
                }
            }

            EditOutcome outcome = new EditOutcome(true, product, StringTable.GetCachedString2());
            var messages = new List<string>();
            if (erasedViews.Count > 0)
            {
                outcome = ViewOps.Erase(product,
                    erased.Where(x => erasedViews.Contains(x.ViewKey)).ToList(), viewCounts);
                // A result with no views left is returned at once; the caller then deletes the
                // product.
                if (!outcome.Ok || outcome.Result.Views.Count == 0)
                    return outcome;
                messages.Add(outcome.Message);
            }

            // Boards are removed only from views that were not wholly erased and only for
            // non-empty ids. Ids with the prefix from entry 991 are kept out unless they also
            // start with the prefix from entry 1579.
            List<string> boardIds = erased
                .Where(x => !erasedViews.Contains(x.ViewKey) && x.BoardId.Length > 0
                    && (!x.BoardId.StartsWith(StringTable.GetCachedString991(), StringComparison.Ordinal)
                        || x.BoardId.StartsWith(StringTable.GetCachedString1579(), StringComparison.Ordinal)))
                .Select(x => x.BoardId).Distinct().ToList();
            if (boardIds.Count > 0)
            {
                EditOutcome removedBoards = ProductEditor.RemoveBoards(outcome.Result, boardIds);
                if (!removedBoards.Ok)
                    return removedBoards;
                messages.Add(removedBoards.Message);
                outcome = removedBoards;
            }

            // Entries with either of the two mark prefixes hide marks per view instead of removing
            // boards.
            List<ViewOps.Erased> marks = erased
                .Where(x => !erasedViews.Contains(x.ViewKey)
                    && (x.BoardId.StartsWith(StringTable.GetCachedString1241(), StringComparison.Ordinal)
                        || x.BoardId.StartsWith(StringTable.GetCachedString1242(), StringComparison.Ordinal)))
                .ToList();
            if (marks.Count > 0)
            {
                Product updated = outcome.Result.Clone();
                bool cavityHidden = false;
                bool openLinesHidden = false;
                foreach (IGrouping<string, ViewOps.Erased> group in marks.GroupBy(x => x.ViewKey))
                {
                    ViewPlacement placement = updated.Views.FirstOrDefault(v => v.Key == group.Key);
                    if (placement == null) continue;
                    bool cavity = false;
                    bool openLines = false;
                    foreach (ViewOps.Erased mark in group)
                    {
                        // The Contains check keeps HiddenMarks free of duplicate ids.
                        if (!placement.HiddenMarks.Contains(mark.BoardId))
                            placement.HiddenMarks.Add(mark.BoardId);
                        if (mark.BoardId.StartsWith(StringTable.GetCachedString1241(), StringComparison.Ordinal))
                        {
                            cavity = true;
                            cavityHidden = true;
                        }
                        if (mark.BoardId.StartsWith(StringTable.GetCachedString1242(), StringComparison.Ordinal))
                        {
                            openLines = true;
                            openLinesHidden = true;
                        }
                    }
                    // The marks are recomputed after the new ids were hidden. When no Cavity or
                    // OpenLine mark of that kind remains, the view's show flag is turned off and
                    // the per-mark hidden ids of that prefix are dropped.
                    List<Zennevio.Geometry2.ViewMark> viewMarks = Zennevio.Geometry2.ViewMarks.For(updated, placement);
                    if (cavity && !viewMarks.Any(m => m.Kind == Zennevio.Geometry2.MarkKind.Cavity))
                    {
                        placement.ShowCavity = false;
                        placement.HiddenMarks.RemoveAll(id =>
                            id.StartsWith(StringTable.GetCachedString1241(), StringComparison.Ordinal));
                    }
                    if (openLines && !viewMarks.Any(m => m.Kind == Zennevio.Geometry2.MarkKind.OpenLine))
                    {
                        placement.ShowOpenLines = false;
                        placement.HiddenMarks.RemoveAll(id =>
                            id.StartsWith(StringTable.GetCachedString1242(), StringComparison.Ordinal));
                    }
                }
                // The revision is raised only on this mark path; the messages collected from each
                // stage are joined into one at the end.
                updated.Revision++;
                outcome = new EditOutcome(true, updated, StringTable.GetCachedString2());
                if (cavityHidden)
                    messages.Add(StringTable.GetCachedString1243());
                if (openLinesHidden)
                    messages.Add(StringTable.GetCachedString1244());
            }
            return new EditOutcome(true, outcome.Result, string.Join(StringTable.GetCachedString728(), messages));
        }

        static EditOutcome ApplyBoardOffsets(Product product, IReadOnlyList<EditCache.BoardOffset> offsets)
        {
            var intents = new List<EditIntent>();
            // Offsets are grouped by view key, view and board. Every offset in a group must agree
            // within Tolerance.Same, or the whole edit is refused.
            foreach (var group in offsets.GroupBy(o => (o.ViewKey, o.View, o.BoardId)))
            {
                EditCache.BoardOffset first = group.First();
                if (group.Any(o => !Tolerance.Same(o.Dx, first.Dx) || !Tolerance.Same(o.Dy, first.Dy)))
                    return new EditOutcome(false, product, StringTable.GetCachedString1245());

                var (axisX, axisY) = ViewAxes.Of(group.Key.View);
                var (signX, signY) = ViewAxes.SignOf(group.Key.View);
                // The screen offset is mapped into product axes with the view's signs. Each axis
                // that moves more than Tolerance.Length gets intents for both of its faces with
                // the same delta, which shifts the board without resizing it. For example, signX
                // -1 and Dx 20 give -20 on both faces of axisX.
                double dx = signX * first.Dx;
                double dy = signY * first.Dy;
                if (Math.Abs(dx) > Tolerance.Length)
                {
                    intents.Add(new EditIntent(group.Key.BoardId, FaceInfo.Of(axisX, false), dx));
                    intents.Add(new EditIntent(group.Key.BoardId, FaceInfo.Of(axisX, true), dx));
                }
                if (Math.Abs(dy) > Tolerance.Length)
                {
                    intents.Add(new EditIntent(group.Key.BoardId, FaceInfo.Of(axisY, false), dy));
                    intents.Add(new EditIntent(group.Key.BoardId, FaceInfo.Of(axisY, true), dy));
                }
            }
            // If no group produced a movement beyond tolerance, the edit is refused.
            if (intents.Count != 0)
                return ProductEditor.Apply(product, intents);
            return new EditOutcome(false, product, StringTable.GetCachedString1246());
        }

        // 新画的线：在附近产品里识别为新增或恢复板材，识别成功后删掉草线并重画产品。
        static void QuickAddLines(Database db, Transaction tr, Editor ed)
        {
            // Products are cached so that several new lines near the same product build on the
            // previous result, and each changed product is written and drawn once at the end.
            var products = new Dictionary<string, Product>();
            var changed = new HashSet<string>();
            foreach (ObjectId id in EditCache.GetAppendedObjects(db))
            {
                if (!id.IsValid || id.IsErased) continue;
                Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                // Only lines without a product reference are candidates; tagged lines belong to
                // existing drawings.
                if (line == null || BoardEntityReader.ReadReference(line) != null) continue;

                var start = new Zennevio.Geometry2.P2(line.StartPoint.X, line.StartPoint.Y);
                var end = new Zennevio.Geometry2.P2(line.EndPoint.X, line.EndPoint.Y);
                // The search box is the line's bounding box grown by 30 drawing units on each
                // side; 50 is passed as a further argument to FindProductsNear.
                foreach (string productId in ProductStore.FindProductsNear(db, tr,
                    Math.Min(start.X, end.X) - 30d, Math.Min(start.Y, end.Y) - 30d,
                    Math.Max(start.X, end.X) + 30d, Math.Max(start.Y, end.Y) + 30d, 50d))
                {
                    if (!products.TryGetValue(productId, out Product product))
                    {
                        product = ProductStore.ReadProduct(db, tr, productId);
                        // Products without a Cabinet are skipped without caching, so they are read
                        // again for the next line.
                        if (product?.Cabinet == null) continue;
                        products[productId] = product;
                    }
                    Zennevio.Geometry2.QuickAdd quick = Zennevio.Geometry2.QuickDraw.Classify(product, start, end);
                    if (quick == null) continue;

                    EditOutcome outcome = quick.RestoreBoardId != null
                        ? CabinetEditor.RestoreBoard(product, quick.RestoreBoardId)
                        : CabinetEditor.AddCentered(product, quick.Kind, quick.Center, quick.Ref);
                    // A refusal is reported, and the loop stops trying further products for this
                    // line.
                    if (!outcome.Ok)
                    {
                        ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString1247());
                        break;
                    }
                    products[productId] = outcome.Result;
                    changed.Add(productId);
                    // The draft line is erased only when its layer is unlocked. After the first
                    // product accepts the line, the search ends.
                    if (ProductDrawer.IsEntityLayerUnlocked(db, tr, line))
                    {
                        line.UpgradeOpen();
                        line.Erase();
                    }
                    ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
                    foreach (string warning in outcome.Result.Warnings)
                        ed.WriteMessage(StringTable.GetCachedString511() + warning);
                    break;
                }
            }
            foreach (string productId in changed)
            {
                ProductStore.WriteProduct(db, tr, products[productId]);
                ProductDrawer.DrawProduct(db, tr, products[productId], false, false, null);
            }
        }

        // 复制命令：复制出的整视图线转成产品视图副本，其余复制件删掉。
        static void ReconcileCopy(Database db, Transaction tr, Editor ed)
        {
            // Orphaned annotation copies are erased before the copied lines are matched.
            EraseOrphanAnnotations(db, tr);
            var copies = new List<(ObjectId Id, ProductReference Reference, double Dx, double Dy, bool Matched)>();
            var pageMaps = new Dictionary<string, Dictionary<string, string>>();
            foreach (ObjectId id in EditCache.GetAppendedObjects(db))
            {
                if (!id.IsValid || id.IsErased) continue;
                Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                if (line == null) continue;
                ProductReference reference = BoardEntityReader.ReadReference(line);
                if (reference == null) continue;

                if (!pageMaps.TryGetValue(reference.ProductId, out Dictionary<string, string> pageMap))
                    pageMaps[reference.ProductId] = pageMap = ProductStore.ReadPageMap(db, tr, reference.ProductId);
                // A copy is matched when its key resolves, through the page map, to a different
                // source line; the copy offset is the difference between the start points of copy
                // and source.
                if (pageMap.TryGetValue(reference.Key, out string handle)
                    && ProductDrawer.TryGetEntityId(db, handle, out ObjectId sourceId) && sourceId != id)
                {
                    Line source = tr.GetObject(sourceId, OpenMode.ForRead) as Line;
                    if (source != null)
                    {
                        Vector3d delta = line.StartPoint - source.StartPoint;
                        copies.Add((id, reference, delta.X, delta.Y, true));
                        continue;
                    }
                }
                copies.Add((id, reference, 0d, 0d, false));
            }
            if (copies.Count == 0) return;

            // Every tagged copy, matched or not, is erased when its layer is unlocked; matched
            // copies come back as redrawn product views.
            foreach (var copy in copies)
            {
                Entity entity = tr.GetObject(copy.Id, OpenMode.ForRead) as Entity;
                if (entity != null && ProductDrawer.IsEntityLayerUnlocked(db, tr, entity))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                }
            }

            int copiedCount = 0;
            bool partial = copies.Any(c => !c.Matched);
            // Copies are grouped by product and by offset rounded to 3 decimals. For example,
            // offsets 100.0004 and 100.0001 fall in one group, while one product copied to two
            // places yields two duplicates. The unrounded offset of the first copy in a group is
            // used.
            foreach (var group in copies.Where(c => c.Matched)
                .GroupBy(c => (c.Reference.ProductId, Math.Round(c.Dx, 3), Math.Round(c.Dy, 3))))
            {
                Product product = ProductStore.ReadProduct(db, tr, group.Key.ProductId);
                if (product == null) continue;
                Dictionary<string, int> lineCounts = ProductDrawer.CountKeysByBase(pageMaps[group.Key.ProductId]);
                var byView = group.GroupBy(c => c.Reference.ViewId).ToList();
                // Only views whose distinct copied keys reach their line count are duplicated; any
                // view that falls short marks the copy as partial.
                List<string> viewIds = byView
                    .Where(g => lineCounts.TryGetValue(g.Key, out int total)
                        && g.Select(c => c.Reference.Key).Distinct().Count() >= total)
                    .Select(g => g.Key).ToList();
                if (viewIds.Count < byView.Count)
                    partial = true;
                Product duplicate = ViewOps.CopyViews(product, viewIds, group.First().Dx, group.First().Dy);
                // A null result from CopyViews writes nothing and is not counted.
                if (duplicate != null)
                {
                    ProductStore.WriteProduct(db, tr, duplicate);
                    ProductDrawer.DrawProduct(db, tr, duplicate, false, false, null);
                    copiedCount++;
                }
            }
            if (copiedCount > 0)
                ed.WriteMessage($"{StringTable.GetCachedString1248()}{copiedCount}{StringTable.GetCachedString1249()}");
            if (partial)
                ed.WriteMessage(StringTable.GetCachedString1250());
        }

        // 新增的产品附属实体（非线）若不在产品记录的句柄表里，删掉。
        static int EraseOrphanAnnotations(Database db, Transaction tr)
        {
            int erasedCount = 0;
            // Each product's known handles are gathered once from its dimension map, two suffixed
            // maps and its label map.
            var handlesByProduct = new Dictionary<string, HashSet<string>>();
            foreach (ObjectId id in EditCache.GetAppendedObjects(db))
            {
                if (!id.IsValid || id.IsErased) continue;
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is Line) continue;
                Entity entity = obj as Entity;
                if (entity == null) continue;
                string productId = BoardEntityReader.ReadProductId(obj);
                if (productId == null) continue;

                if (!handlesByProduct.TryGetValue(productId, out HashSet<string> handles))
                {
                    handles = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string handle in ProductStore.ReadDimensionMap(db, tr, productId).Values)
                        handles.Add(handle);
                    foreach (string handle in ProductStore.ReadSuffixedMap(db, tr, productId, StringTable.GetCachedString736()).Values)
                        handles.Add(handle);
                    foreach (string handle in ProductStore.ReadSuffixedMap(db, tr, productId, StringTable.GetCachedString747()).Values)
                        handles.Add(handle);
                    foreach (string handle in ProductStore.ReadLabelMap(db, tr, productId).Values)
                        handles.Add(handle);
                    handlesByProduct[productId] = handles;
                }
                // Non-line entities tagged with a product but not in those handle sets are erased
                // if their layer is unlocked. The count is returned for EraseStrayLines;
                // ReconcileCopy ignores it.
                if (!handles.Contains(obj.Handle.ToString()) && ProductDrawer.IsEntityLayerUnlocked(db, tr, entity))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                    erasedCount++;
                }
            }
            return erasedCount;
        }

        // 新增的产品线若不是产品记录里的那条，删掉并提示。
        static void EraseStrayLines(Database db, Transaction tr, Editor ed, string cmd)
        {
            int erasedCount = EraseOrphanAnnotations(db, tr);
            var pageMaps = new Dictionary<string, Dictionary<string, string>>();
            foreach (ObjectId id in EditCache.GetAppendedObjects(db))
            {
                if (!id.IsValid || id.IsErased) continue;
                Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
                if (line == null) continue;
                ProductReference reference = BoardEntityReader.ReadReference(line);
                if (reference == null) continue;

                if (!pageMaps.TryGetValue(reference.ProductId, out Dictionary<string, string> pageMap))
                    pageMaps[reference.ProductId] = pageMap = ProductStore.ReadPageMap(db, tr, reference.ProductId);
                // A tagged line is kept only when the page map entry for its key holds exactly
                // this line's handle; copies and leftovers fail this test.
                if (pageMap.TryGetValue(reference.Key, out string handle) && handle == line.Handle.ToString())
                    continue;
                if (ProductDrawer.IsEntityLayerUnlocked(db, tr, line))
                {
                    line.UpgradeOpen();
                    line.Erase();
                    erasedCount++;
                }
            }
            // The reported count includes the orphaned annotations erased above.
            if (erasedCount > 0)
                ed.WriteMessage(
                    $"{StringTable.GetCachedString127()}{cmd}{StringTable.GetCachedString1251()}{erasedCount}{StringTable.GetCachedString1252()}");
        }

        static List<EditIntent> CollectLineStretchIntents(Database db, Transaction tr, Product product)
        {
            var intents = new List<EditIntent>();
            foreach (EditCache.EntityChange change in EditCache.GetChanges(db, product.Id))
            {
                if (!change.Id.IsValid || change.Id.IsErased) continue;
                Line line = tr.GetObject(change.Id, OpenMode.ForRead) as Line;
                if (line == null) continue;

                // Moves are measured against the endpoints captured in OnObjectLifecycle; an
                // endpoint counts as moved when either coordinate differs by more than
                // Tolerance.Length.
                double startDx = line.StartPoint.X - change.OldA.X;
                double startDy = line.StartPoint.Y - change.OldA.Y;
                double endDx = line.EndPoint.X - change.OldB.X;
                double endDy = line.EndPoint.Y - change.OldB.Y;
                bool startMoved = Math.Abs(startDx) > Tolerance.Length || Math.Abs(startDy) > Tolerance.Length;
                bool endMoved = Math.Abs(endDx) > Tolerance.Length || Math.Abs(endDy) > Tolerance.Length;
                if (!startMoved && !endMoved) continue;

                var oldA = new Zennevio.Geometry2.P2(change.OldA.X, change.OldA.Y);
                var oldB = new Zennevio.Geometry2.P2(change.OldB.X, change.OldB.Y);
                // When both ends moved by different amounts, each end is mapped separately with
                // its own delta.
                if (startMoved && endMoved
                    && (!Tolerance.Same(startDx, endDx) || !Tolerance.Same(startDy, endDy)))
                {
                    intents.AddRange(Zennevio.Geometry2.StretchMap.FromStretch(product, change.Tag.ViewId,
                        change.Tag.BoardId, change.Tag.Face, oldA, oldB, true, false, startDx, startDy));
                    intents.AddRange(Zennevio.Geometry2.StretchMap.FromStretch(product, change.Tag.ViewId,
                        change.Tag.BoardId, change.Tag.Face, oldA, oldB, false, true, endDx, endDy));
                    continue;
                }
                // Otherwise one call covers the move. For example, old A(0,0) B(100,0) and new
                // A(0,0) B(120,0) give startMoved false, endMoved true, dx 20, dy 0.
                double dx = startMoved ? startDx : endDx;
                double dy = startMoved ? startDy : endDy;
                intents.AddRange(Zennevio.Geometry2.StretchMap.FromStretch(product, change.Tag.ViewId,
                    change.Tag.BoardId, change.Tag.Face, oldA, oldB, startMoved, endMoved, dx, dy));
            }
            return intents;
        }

        static ProductReference ReadErasedReference(Transaction tr, ObjectId id)
        {
            if (!id.IsValid) return null;
            // The object was erased during the command, so it is opened with openErased set to
            // true; without that flag GetObject would fail on an erased object.
            DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
            if (!(obj is Line || obj is BlockReference || obj is Polyline || obj is Circle || obj is Solid3d))
                return null;
            return BoardEntityReader.ReadReference(obj);
        }
    }
}
