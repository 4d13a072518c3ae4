/*
 * Hooks AutoCAD document, command and database events so that edits made to tagged board entities
 * with ordinary commands become changes to the stored product, which is then redrawn. While a
 * command runs, the object event handlers record appended, erased and modify-opened entities in
 * EditTracker, keyed by database. When the command ends, RefreshAuditState reads that record
 * inside one locked transaction and sends it to copy handling, quick-draw handling or per-product
 * outcomes chosen by command kind (stretch, trim/extend, move, erase), and a single rejected
 * outcome rewrites every touched product instead of saving any. Initialize must build the event
 * delegates before documents are attached, because Attach only subscribes delegates that already
 * exist, and Terminate undoes the subscriptions and overrules with the same static instances.
 * Tracking is suspended while results are written, so the plugin's own erases and appends are not
 * recorded as user edits.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using App.Capture;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using CoreEditOutcome = Zennevio.Core.EditOutcome;
using CoreEditIntent = Zennevio.Core.EditIntent;
using CoreProduct = Zennevio.Core.Product;
using CoreProductEditor = Zennevio.Core.ProductEditor;
using CoreTolerance = Zennevio.Core.Tolerance;
using CoreViewAxes = Zennevio.Core.ViewAxes;
using CoreAxis = Zennevio.Core.Axis;
using CoreFaceInfo = Zennevio.Core.FaceInfo;
using CoreViewOps = Zennevio.Core.ViewOps;
using CoreViewPlacement = Zennevio.Core.ViewPlacement;
using CoreViewMark = Zennevio.Geometry2.ViewMark;
using CoreViewMarks = Zennevio.Geometry2.ViewMarks;
using CoreMarkKind = Zennevio.Geometry2.MarkKind;
using CoreQuickDraw = Zennevio.Geometry2.QuickDraw;
using CoreQuickAdd = Zennevio.Geometry2.QuickAdd;
using CoreCabinetEditor = Zennevio.Core.CabinetEditor;
using CoreStretchMap = Zennevio.Geometry2.StretchMap;
using P2 = Zennevio.Geometry2.P2;
using System.Diagnostics;

namespace Zennevio.Cad
{
    /// <summary>
    /// AutoCAD 조립도 판재 편집 플러그인. 판재 선을 편집하면 그 변경을 품목에 반영해
    /// 같은 품목의 모든 뷰를 다시 그린다.
    /// </summary>
    public sealed class PluginEntry : IExtensionApplication
    {
        /// <summary>
        /// Overrule instances are held statically so Terminate can pass the exact same objects to
        /// RemoveOverrule. Each one is filtered by the plugin's XData application name; the tag
        /// transform overrule reuses the LineTransformOverrule type on the non-line tag classes.
        /// </summary>
        static LineGripOverrule lineGripOverrule;
        static LineTransformOverrule lineTransformOverrule;
        static TagGripOverrule tagGripOverrule;
        static LineTransformOverrule tagTransformOverrule;
        /// <summary>
        /// Event delegates are created once in Initialize and stored so Attach and Detach add and
        /// remove identical instances. A C# event only drops a delegate equal to the one added, so
        /// fresh lambdas in Detach would leave the handlers subscribed.
        /// </summary>
        static DocumentCollectionEventHandler docCreated;
        static DocumentCollectionEventHandler docToBeDestroyed;
        static CommandEventHandler cmdWillStart;
        static CommandEventHandler cmdEnded;
        static CommandEventHandler cmdCancelled;
        static CommandEventHandler cmdFailed;
        static ObjectErasedEventHandler objErased;
        static ObjectEventHandler objAppended;
        static ObjectEventHandler objOpenedForModify;

        /// <summary>우리가 부착한 문서(중복 부착 방지용 참조 집합).</summary>
        static readonly HashSet<Document> attached = new HashSet<Document>();

        /// <summary>
        /// Entity classes that receive the tag grip overrule; Terminate iterates the same array, so
        /// every class registered here is also passed to RemoveOverrule.
        /// </summary>
        static readonly RXClass[] TagTypes =
        {
            RXObject.GetClass(typeof(BlockReference)),
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Solid3d))
        };

        /// <summary>
        /// Entity classes that receive the tag transform overrule. Terminate removes from this
        /// array exactly the classes Initialize registered from it.
        /// </summary>
        static readonly RXClass[] AuditTagTypes =
        {
            RXObject.GetClass(typeof(BlockReference)),
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Solid3d))
        };

        /// <summary>
        /// Set on the first call of ConfigureTransport so the AssemblyResolve handler is added at
        /// most once per AppDomain, even if Initialize runs again.
        /// </summary>
        static bool assemblyResolverDone;

        /// <summary>
        /// Per-thread reentrancy guard for ResolveFromPluginFolder. Assembly.LoadFrom can raise
        /// AssemblyResolve again on the same thread while it loads dependencies, and that nested
        /// call returns null instead of recursing.
        /// </summary>
        [ThreadStatic] static bool resolvingAssembly;

        /// <summary>
        /// Setup order matters. The transport settings and the assembly resolver come first, so
        /// dependency loads triggered by LicenseHost.Init and later calls can be satisfied from the
        /// plugin folder. The event delegates are built before the document loop because Attach
        /// skips any delegate that is still null.
        /// </summary>
        public void Initialize()
        {
            ConfigureTransport();
            LicenseHost.Init();

            lineGripOverrule = new LineGripOverrule();
            // SetXDataFilter limits each overrule to objects carrying XData under the plugin's
            // application name, so ordinary lines and entities in the drawing keep their default
            // grip and transform behaviour.
            lineGripOverrule.SetXDataFilter(StringTable.XDataAppName());
            lineTransformOverrule = new LineTransformOverrule();
            lineTransformOverrule.SetXDataFilter(StringTable.XDataAppName());
            tagGripOverrule = new TagGripOverrule();
            tagGripOverrule.SetXDataFilter(StringTable.XDataAppName());
            tagTransformOverrule = new LineTransformOverrule();
            tagTransformOverrule.SetXDataFilter(StringTable.XDataAppName());

            RXClass lineClass = RXObject.GetClass(typeof(Line));
            // Line overrules are registered outside the try block, so an exception here propagates
            // out of Initialize, while failures for the tag classes below are only traced.
            Overrule.AddOverrule(lineClass, lineGripOverrule, false);
            Overrule.AddOverrule(lineClass, lineTransformOverrule, false);
            // An exception from AddOverrule for a tag class is written to the trace and loading
            // continues with line editing still overruled; classes after the failing one in that
            // loop are not registered.
            try
            {
                foreach (RXClass cls in TagTypes)
                    Overrule.AddOverrule(cls, tagGripOverrule, false);
                foreach (RXClass cls in AuditTagTypes)
                    Overrule.AddOverrule(cls, tagTransformOverrule, false);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            // Overrule.Overruling is the global switch; without it AutoCAD consults none of the
            // registered overrules.
            Overrule.Overruling = true;

            docCreated = (sender, e) => Attach(e.Document);
            docToBeDestroyed = OnDocumentToBeDestroyed;
            // At command start the previous overlay is cleared and the global command name is
            // stored, because the later tracking and apply decisions read that name back from
            // EditTracker.
            cmdWillStart = (sender, e) =>
            {
                // Document events pass the Document as sender; any other sender is ignored.
                if (!(sender is Document doc))
                {
                    return;
                }

                TransientOverlay.ClearTransients(doc.Database);
                EditTracker.SetCommand(doc.Database, e.GlobalCommandName);
            };
            // Only a normal command end applies the recorded edits. Cancel and failure go to
            // AbandonCommand, which only clears the overlay and resets the command.
            cmdEnded = (sender, e) =>
            {
                if (sender is Document doc)
                {
                    RefreshAuditState(doc, e.GlobalCommandName);
                }
            };
            cmdCancelled = (sender, e) => AbandonCommand(sender as Document, e.GlobalCommandName);
            cmdFailed = (sender, e) => AbandonCommand(sender as Document, e.GlobalCommandName);
            // Records erasures of the five entity kinds that can carry board tags. e.Erased is
            // false when an object is unerased, for example by undo, and those events are skipped.
            // Nothing is recorded while tracking is suspended or during a command EditTracker
            // ignores. The database comes from the sender, falling back to the object's own
            // database.
            objErased = (sender, e) =>
            {
                Database db = sender as Database ?? e.DBObject?.Database;
                if (!e.Erased || EditTracker.GetSuspended(db) || EditTracker.IsIgnoredCommand(db))
                {
                    return;
                }

                if (e.DBObject is Line ||
                    e.DBObject is BlockReference ||
                    e.DBObject is Polyline ||
                    e.DBObject is Circle ||
                    e.DBObject is Solid3d)
                {
                    EditTracker.AddErasedId(db, e.DBObject.ObjectId);
                }
            };
            // Every new Line is recorded, because whether it belongs to a product is judged later
            // from its link. Other tag kinds and rotated dimensions are recorded only when
            // BoardConverter finds a product id on them, so unrelated geometry drawn during a
            // command is not tracked.
            objAppended = (sender, e) =>
            {
                Database db = sender as Database ?? e.DBObject?.Database;
                if (EditTracker.GetSuspended(db) || EditTracker.IsIgnoredCommand(db))
                {
                    return;
                }

                if (e.DBObject is Line)
                {
                    EditTracker.AddAppendedId(db, e.DBObject.ObjectId);
                    return;
                }

                if (e.DBObject is BlockReference ||
                    e.DBObject is Polyline ||
                    e.DBObject is Circle ||
                    e.DBObject is Solid3d ||
                    e.DBObject is RotatedDimension)
                {
                    if (BoardConverter.GetProductId(e.DBObject) != null)
                    {
                        EditTracker.AddAppendedId(db, e.DBObject.ObjectId);
                    }
                }
            };
            // ObjectOpenedForModify fires before the object changes, so the start and end points
            // captured here are the line's pre-edit coordinates, which CollectStretchIntents later
            // subtracts from the final points. Capture runs only during trim/extend and drawing
            // commands and only for lines with a product link.
            objOpenedForModify = (sender, e) =>
            {
                Database db = sender as Database ?? e.DBObject?.Database;
                if (EditTracker.GetSuspended(db))
                {
                    return;
                }

                if (!EditTracker.IsTrimOrExtendCommand(db) && !EditTracker.IsDrawingCommand(db))
                {
                    return;
                }

                // Lines without an ObjectId cannot be looked up again at command end, so they are
                // not tracked.
                if (e.DBObject is Line line && !line.ObjectId.IsNull)
                {
                    ProductLink link = BoardConverter.GetLink(line);
                    if (link != null)
                    {
                        EditTracker.AddTrackedEntity(db, line.ObjectId, link, line.StartPoint, line.EndPoint);
                    }
                }
            };

            // Documents already open when the plugin loads never raise DocumentCreated, so they
            // are attached here; the attached set makes any later duplicate attach a no-op.
            foreach (Document d in Application.DocumentManager)
            {
                Attach(d);
            }

            Application.DocumentManager.DocumentCreated += docCreated;
            Application.DocumentManager.DocumentToBeDestroyed += docToBeDestroyed;

            // MdiActiveDocument is null when no drawing is open; the banner is then skipped, but
            // palette and ribbon setup still run.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(StringTable.LoadedBanner());
            PaletteHost.InitializeWorkbench();
            RibbonTabBootstrapper.Initialize();
            PaletteHost.LogMessage(string.Format(StringTable.LoadedFormat(), CommandRegistry.Count));
        }

        /// <summary>
        /// Reverses Initialize. Document-collection handlers go first so no new document is
        /// attached during teardown, then the per-document handlers, services and per-database
        /// state, and the overrules last. Each step is guarded so a partly completed Initialize,
        /// with some statics never assigned, can still be torn down.
        /// </summary>
        public void Terminate()
        {
            if (docCreated != null)
            {
                Application.DocumentManager.DocumentCreated -= docCreated;
            }

            if (docToBeDestroyed != null)
            {
                Application.DocumentManager.DocumentToBeDestroyed -= docToBeDestroyed;
            }

            // Detach removes the document from attached, so the set is copied with ToList first;
            // removing from a HashSet while enumerating it would throw.
            foreach (Document c in attached.ToList())
            {
                Detach(c);
            }

            LicenseHost.Shutdown();
            CommandRegistry.UnregisterAll();
            TransientOverlay.ClearTransients(null);
            EditTracker.ClearDatabase(null);

            RXClass lineClass = RXObject.GetClass(typeof(Line));
            if (lineGripOverrule != null)
            {
                Overrule.RemoveOverrule(lineClass, lineGripOverrule);
            }

            if (lineTransformOverrule != null)
            {
                Overrule.RemoveOverrule(lineClass, lineTransformOverrule);
            }

            if (tagGripOverrule != null)
            {
                foreach (RXClass cls in TagTypes)
                    Overrule.RemoveOverrule(cls, tagGripOverrule);
            }

            if (tagTransformOverrule != null)
            {
                foreach (RXClass cls in AuditTagTypes)
                    Overrule.RemoveOverrule(cls, tagTransformOverrule);
            }
        }

        /// <summary>
        /// Subscribes the stored command delegates to the document and the object delegates to its
        /// database. attached.Add returns false when the document is already hooked, so repeated
        /// calls cannot double the subscriptions and run every handler twice per event.
        /// </summary>
        static void Attach(Document c)
        {
            if (c == null || !attached.Add(c))
            {
                return;
            }

            if (cmdWillStart != null)
            {
                c.CommandWillStart += cmdWillStart;
            }

            if (cmdEnded != null)
            {
                c.CommandEnded += cmdEnded;
            }

            if (cmdCancelled != null)
            {
                c.CommandCancelled += cmdCancelled;
            }

            if (cmdFailed != null)
            {
                c.CommandFailed += cmdFailed;
            }

            if (objErased != null)
            {
                c.Database.ObjectErased += objErased;
            }

            if (objAppended != null)
            {
                c.Database.ObjectAppended += objAppended;
            }

            if (objOpenedForModify != null)
            {
                c.Database.ObjectOpenedForModify += objOpenedForModify;
            }
        }

        /// <summary>
        /// Mirror of Attach. A document that was never attached, or has already been detached,
        /// returns early, so no unsubscription is attempted on it.
        /// </summary>
        static void Detach(Document c)
        {
            if (c == null || !attached.Remove(c))
            {
                return;
            }

            if (cmdWillStart != null)
            {
                c.CommandWillStart -= cmdWillStart;
            }

            if (cmdEnded != null)
            {
                c.CommandEnded -= cmdEnded;
            }

            if (cmdCancelled != null)
            {
                c.CommandCancelled -= cmdCancelled;
            }

            if (cmdFailed != null)
            {
                c.CommandFailed -= cmdFailed;
            }

            if (objErased != null)
            {
                c.Database.ObjectErased -= objErased;
            }

            if (objAppended != null)
            {
                c.Database.ObjectAppended -= objAppended;
            }

            if (objOpenedForModify != null)
            {
                c.Database.ObjectOpenedForModify -= objOpenedForModify;
            }
        }

        /// <summary>
        /// Runs before the document closes. Handlers are detached first so no further events reach
        /// the per-database stores, then the overlay, tracker and product caches for that database
        /// are released.
        /// </summary>
        static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs c)
        {
            Document doc = c.Document;
            Detach(doc);
            if (doc != null)
            {
                TransientOverlay.Forget(doc.Database);
                EditTracker.ClearDatabase(doc.Database);
                ProductStore.ForgetDocument(doc.Database);
            }
        }

        /// <summary>
        /// Called for cancelled and failed commands. No recorded edit is applied; the overlay is
        /// cleared and the tracked command is reset. The CanSetCommand gate is the same one
        /// RefreshAuditState uses, so an end event it rejects changes nothing.
        /// </summary>
        static void AbandonCommand(Document c, string endedCmd)
        {
            if (c == null || !EditTracker.CanSetCommand(c.Database, endedCmd))
            {
                return;
            }

            TransientOverlay.ClearTransients(c.Database);
            EditTracker.ResetCommand(c.Database);
        }

        /// <summary>
        /// Applies what was recorded during the finished command. Nothing happens unless
        /// CanSetCommand accepts the ended name. The tracker is only reset when there is no pending
        /// work, or when the command is one EditTracker ignores and no edit intents were queued.
        /// Otherwise all work runs under one document lock and one transaction, with tracking
        /// suspended so the plugin's own erases and appends are not recorded as user edits.
        /// </summary>
        static void RefreshAuditState(Document c, string endedCmd)
        {
            Database db = c.Database;
            if (!EditTracker.CanSetCommand(db, endedCmd))
            {
                return;
            }

            TransientOverlay.ClearTransients(db);
            if (!EditTracker.HasPendingWork(db) || (EditTracker.IsIgnoredCommand(db) && !EditTracker.HasEditIntents(db)))
            {
                EditTracker.ResetCommand(db);
                return;
            }

            string command = EditTracker.GetCommand(db);
            Editor ed = c.Editor;
            // Started before any work, so each applied message reports the time elapsed since
            // applying began.
            Stopwatch sw = Stopwatch.StartNew();
            EditTracker.SetSuspended(db, true);
            try
            {
                // The document is locked because this runs from a CommandEnded handler rather than
                // inside a command, and AutoCAD requires a lock to modify a document's database
                // from such a context.
                using (c.LockDocument())
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    // Exactly one of three paths runs. Copies go to ApplyCopies. Lines drawn with
                    // the line command go to quick draw when its feature flag is on. Everything
                    // else goes through per-product outcomes.
                    if (EditTracker.IsCopyCommand(db))
                    {
                        ApplyCopies(db, t, ed);
                    }
                    else if (EditTracker.IsLineCommand(db) && FeatureFlags.QuickDrawEnabled())
                    {
                        ApplyDrawnLines(db, t, ed);
                    }
                    else
                    {
                        // Product ids of newly appended linked lines are collected before
                        // RemoveStrayLines, because that step erases those lines and
                        // CollectAppendedProductIds skips erased ids. Reversing the order would
                        // lose the rejection below.
                        HashSet<string> appendedProductIds = CollectAppendedProductIds(t, db);
                        RemoveStrayLines(db, t, ed, command);
                        // Erased ids become product links only here. GetErasedLink opens each
                        // erased object to read its tag, and AddErased stores the link for the
                        // outcome building below.
                        foreach (ObjectId id in EditTracker.GetErasedIds(db))
                        {
                            ProductLink link = GetErasedLink(t, id);
                            if (link != null)
                            {
                                EditTracker.AddErased(db, link);
                            }
                        }

                        List<(CoreProduct Product, CoreEditOutcome Outcome)> plans = new List<(CoreProduct Product, CoreEditOutcome Outcome)>();
                        // One plan is built per touched product. A null outcome means the stored
                        // product is redrawn unchanged. BuildOutcome can also return null, when a
                        // stretch produced no intent larger than the tolerance.
                        foreach (string productId in EditTracker.GetTouched(db))
                        {
                            CoreProduct product = ProductStore.Load(db, t, productId);
                            if (product == null)
                            {
                                continue;
                            }

                            // A product that received a new linked line during this command is
                            // rejected outright, whatever else happened to it.
                            if (appendedProductIds.Contains(productId))
                            {
                                plans.Add((product, new CoreEditOutcome(false, product, command + StringTable.AppendedLineRejected())));
                            }
                            else if (EditTracker.IsMoveCommand(db) &&
                                     productId.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal) &&
                                     EditTracker.GetMoved(db, productId).Count == 0 &&
                                     EditTracker.GetEditIntents(db, productId).Count == 0)
                            {
                                // During a move, a product whose id has this prefix and that has
                                // neither moved lines nor edit intents is only redrawn, not
                                // edited.
                                plans.Add((product, null));
                            }
                            else
                            {
                                plans.Add((product, BuildOutcome(db, t, product, command)));
                            }
                        }

                        (CoreProduct Product, CoreEditOutcome Outcome) rejected = plans.FirstOrDefault(p => p.Outcome?.Ok == false);
                        // Any single rejected plan cancels the whole command. Every touched
                        // product is rewritten from the state loaded from ProductStore, the first
                        // rejection is reported, and the transaction is committed with only those
                        // rewrites. The return skips RecordElapsed, while the finally block still
                        // resumes tracking.
                        if (rejected.Outcome != null)
                        {
                            foreach ((CoreProduct Product, CoreEditOutcome Outcome) plan in plans)
                            {
                                BoardWriter.Write(db, t, plan.Product, true, true, null);
                            }

                            ed.WriteMessage(StringTable.StringAt118() + rejected.Product.Name + StringTable.StringAt95() + rejected.Outcome.Message + StringTable.EditRevertedSuffix());
                            t.Commit();
                            return;
                        }

                        // Second pass, reached only when no plan was rejected.
                        List<string> removed = new List<string>();
                        foreach ((CoreProduct Product, CoreEditOutcome Outcome) plan in plans)
                        {
                            CoreProduct product = plan.Product;
                            CoreEditOutcome outcome = plan.Outcome;
                            string productId = product.Id;
                            if (outcome == null)
                            {
                                BoardWriter.Write(db, t, product, false, false, null);
                            }
                            else if (outcome.Result.Views.Count == 0)
                            {
                                // An edit that left the product with no views deletes it from the
                                // store. The ids are collected so the elevation data is cleaned
                                // once after the loop.
                                ProductStore.Remove(db, t, productId);
                                removed.Add(productId);
                                ed.WriteMessage(StringTable.StringAt118() + outcome.Message);
                            }
                            else
                            {
                                // Per-view translations are passed to the writer only for move
                                // commands. When a view has several moved entries, the first
                                // entry's offset is used for the whole view; for example, entries
                                // (F, 10, 0) and (F, 10, 0) give F -> (10, 0).
                                Dictionary<string, (double Dx, double Dy)> translations = null;
                                if (EditTracker.IsMoveCommand(db))
                                {
                                    IReadOnlyList<CoreViewOps.Moved> moved = EditTracker.GetMoved(db, productId);
                                    if (moved.Count > 0)
                                    {
                                        translations = moved.GroupBy(m => m.ViewKey).ToDictionary(
                                            g => g.Key, g => (g.First().Dx, g.First().Dy));
                                    }
                                }

                                // The edited product is saved before it is drawn so the store and
                                // the drawing agree, and the cabinet elevation is then
                                // synchronised using both the old and the new product.
                                ProductStore.Save(db, t, outcome.Result);
                                BoardWriter.Write(db, t, outcome.Result, false, false, translations);
                                ElevationSync.UpdateCabinetProduct(db, t, ed, product, outcome.Result);
                                ed.WriteMessage(string.Format(StringTable.AppliedFormat(), outcome.Message, sw.ElapsedMilliseconds));
                                foreach (string warning in outcome.Result.Warnings)
                                {
                                    ed.WriteMessage(StringTable.WarningPrefix() + warning);
                                }
                            }
                        }

                        // Removed products are passed together after all plans, so ElevationSync
                        // receives the full set in a single call.
                        if (removed.Count > 0)
                        {
                            ElevationSync.RemoveProducts(db, t, ed, removed);
                        }
                    }

                    t.Commit();
                }

                PaletteHost.RecordElapsed(sw.Elapsed.TotalMilliseconds);
            }
            catch (System.Exception ex)
            {
                // Failures are reported with two fixed text substitutions applied to the exception
                // message and also written to the trace. The transaction is disposed without
                // Commit, so its changes are rolled back.
                ed.WriteMessage(StringTable.ApplyFailedPrefix() + ex.Message.Replace(StringTable.MessageFindFirst(), StringTable.MessageReplaceFirst()).Replace(StringTable.MessageFindSecond(), StringTable.MessageReplaceSecond()));
                System.Diagnostics.Trace.WriteLine(ex);
            }
            finally
            {
                // Always runs, so tracking resumes and the command state is reset even after an
                // exception or the early return on rejection.
                EditTracker.SetSuspended(db, false);
                EditTracker.ResetCommand(db);
            }
        }

        /// <summary>
        /// Returns the product ids, compared ordinally, of lines appended during the command that
        /// carry a product link. Non-line objects, invalid ids and already erased ids are skipped.
        /// </summary>
        static HashSet<string> CollectAppendedProductIds(Transaction t, Database db)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ObjectId id in EditTracker.GetAppendedIds(db))
            {
                if (!id.IsValid || id.IsErased || !(t.GetObject(id, OpenMode.ForRead) is Line line))
                {
                    continue;
                }

                ProductLink link = BoardConverter.GetLink(line);
                if (link != null)
                {
                    ids.Add(link.ProductId);
                }
            }

            return ids;
        }

        /// <summary>
        /// Chooses one edit strategy by command kind, checked in a fixed order: stretch (or an
        /// empty command name that still queued intents), trim/extend, drawing commands, move, then
        /// erase. Null means there is nothing to change. A failed outcome carries a message
        /// prefixed with the command name and makes the caller revert every product.
        /// </summary>
        static CoreEditOutcome BuildOutcome(Database db, Transaction t, CoreProduct product, string command)
        {
            if (EditTracker.IsStretchCommand(db) || (command.Length == 0 && EditTracker.GetEditIntents(db, product.Id).Count > 0))
            {
                // Intents whose delta is within 1e-6 are dropped, so a stretch that moves nothing
                // returns null and the product is only redrawn.
                List<CoreEditIntent> intents = EditTracker.GetEditIntents(db, product.Id).Where(i => Math.Abs(i.Delta) > 1e-06).ToList();
                if (intents.Count != 0)
                {
                    return CoreProductEditor.Apply(product, intents);
                }

                return null;
            }

            if (EditTracker.IsTrimOrExtendCommand(db))
            {
                // Trim and extend are measured by comparing each tracked line's current endpoints
                // with those captured when it was opened. If no endpoint moved, the command is
                // rejected rather than ignored.
                List<CoreEditIntent> intents = CollectStretchIntents(db, t, product);
                if (intents.Count != 0)
                {
                    return CoreProductEditor.Apply(product, intents);
                }

                return new CoreEditOutcome(false, product, command + StringTable.NoStretchDetected());
            }

            if (EditTracker.IsDrawingCommand(db))
            {
                return new CoreEditOutcome(false, product, command + StringTable.DrawingCommandUnsupported());
            }

            // The manifest line counts per view serve both as the whole-view test for moves and as
            // the erase totals; liveCounts is taken from the lines currently in the drawing.
            Dictionary<string, string> manifest = ProductStore.LoadManifest(db, t, product.Id);
            Dictionary<string, int> movedCounts = BoardWriter.CountLines(manifest);
            Dictionary<string, int> liveCounts = BoardWriter.CountLiveLines(db, manifest);
            IReadOnlyList<CoreViewOps.Moved> moved = EditTracker.GetMoved(db, product.Id);
            // A move counts as a whole-view move when every moved view has at least as many
            // distinct line keys as its manifest count. For example, a view with 8 manifest lines
            // and 8 distinct moved keys passes, while 5 keys fails. Partial views fall back to
            // per-board moves, and when there are none of those the view move is still attempted.
            if (EditTracker.IsMoveCommand(db) && moved.Count > 0)
            {
                if (moved.GroupBy(m => m.ViewKey).All(g =>
                        movedCounts.TryGetValue(g.Key, out int count) &&
                        g.Select(m => m.LineKey).Distinct().Count() >= count))
                {
                    return CoreViewOps.Move(product, moved, movedCounts);
                }

                IReadOnlyList<EditTracker.BoardMove> boardMoves = EditTracker.GetBoardMoves(db, product.Id);
                if (boardMoves.Count > 0)
                {
                    return ApplyBoardMoves(product, boardMoves);
                }

                return CoreViewOps.Move(product, moved, movedCounts);
            }

            // Erase is handled only when at least one erased link belongs to this product; any
            // other command that touched it is rejected as unsupported.
            IReadOnlyList<CoreViewOps.Erased> erased = EditTracker.GetErased(db, product.Id);
            if (EditTracker.IsEraseCommand(db) && erased.Count > 0)
            {
                return ApplyErase(product, erased, movedCounts, liveCounts);
            }

            return new CoreEditOutcome(false, product, command + StringTable.CommandUnsupported());
        }

        /// <summary>
        /// True for board ids with either of the two reserved prefixes; ApplyErase leaves these out
        /// when counting a view's erased lines.
        /// </summary>
        static bool IsManagedBoardId(string boardId)
        {
            return boardId.StartsWith(StringTable.ManagedBoardPrefix(), StringComparison.Ordinal) ||
                   boardId.StartsWith(StringTable.AuxiliaryBoardPrefix(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Splits erased items three ways. Views where enough lines were erased are erased whole.
        /// Items in other views with a qualifying board id remove those boards. Items whose board
        /// id has a cavity or open-line mark prefix hide that mark in their view. Each stage works
        /// on the previous stage's result, and the messages from every stage are joined into one
        /// outcome.
        /// </summary>
        static CoreEditOutcome ApplyErase(CoreProduct product, IReadOnlyList<CoreViewOps.Erased> erased, Dictionary<string, int> lineCounts, Dictionary<string, int> liveCounts)
        {
            // counts starts as a copy, so the manifest totals passed in are not altered when kept
            // views get their erased totals.
            Dictionary<string, int> counts = new Dictionary<string, int>(lineCounts);
            HashSet<string> keptViewKeys = new HashSet<string>();
            foreach (IGrouping<string, CoreViewOps.Erased> group in erased.GroupBy(e => e.ViewKey))
            {
                // Only distinct line keys of non-managed boards count toward erasing a view, so
                // erasing reserved-prefix lines alone never removes a view.
                int erasedLines = group.Where(e => !IsManagedBoardId(e.BoardId)).Select(e => e.LineKey).Distinct().Count();
                bool noLiveLines = !liveCounts.TryGetValue(group.Key, out int live) || live == 0;
                bool allLines = lineCounts.TryGetValue(group.Key, out int total) && !(erasedLines < total);
                // Because | binds tighter than &&, this reads erasedLines > 0 && (noLiveLines ||
                // allLines). Example: with 10 lines in total, 10 distinct erased keys give
                // allLines; 4 erased while 6 lines still exist gives neither, so that view's items
                // go to the board and mark stages instead.
                if (erasedLines > 0 && noLiveLines | allLines)
                {
                    keptViewKeys.Add(group.Key);
                    counts[group.Key] = erasedLines;
                }
            }

            // Default success outcome wrapping the unchanged product, so later stages can read
            // outcome.Result whether or not any view was erased.
            CoreEditOutcome outcome = new CoreEditOutcome(true, product, StringTable.StringAt5());
            List<string> messages = new List<string>();
            if (keptViewKeys.Count > 0)
            {
                outcome = CoreViewOps.Erase(product, erased.Where(e => keptViewKeys.Contains(e.ViewKey)).ToList(), counts);
                // A failure, or an erase that left no views, is returned as is; the caller then
                // either reverts every product or deletes this one.
                if (!outcome.Ok || outcome.Result.Views.Count == 0)
                {
                    return outcome;
                }

                messages.Add(outcome.Message);
            }

            // Boards to remove come only from views not erased whole and must have a non-empty id.
            // Auxiliary-prefixed boards qualify only when they also carry the removable auxiliary
            // prefix.
            List<string> boardIds = erased
                .Where(e => !keptViewKeys.Contains(e.ViewKey) &&
                            e.BoardId.Length > 0 &&
                            (!e.BoardId.StartsWith(StringTable.AuxiliaryBoardPrefix(), StringComparison.Ordinal) ||
                             e.BoardId.StartsWith(StringTable.RemovableAuxiliaryPrefix(), StringComparison.Ordinal)))
                .Select(e => e.BoardId)
                .Distinct()
                .ToList();
            if (boardIds.Count > 0)
            {
                CoreEditOutcome removed = CoreProductEditor.RemoveBoards(outcome.Result, boardIds);
                if (!removed.Ok)
                {
                    return removed;
                }

                messages.Add(removed.Message);
                outcome = removed;
            }

            List<CoreViewOps.Erased> marks = erased
                .Where(e => !keptViewKeys.Contains(e.ViewKey) &&
                            (e.BoardId.StartsWith(StringTable.CavityMarkPrefix(), StringComparison.Ordinal) ||
                             e.BoardId.StartsWith(StringTable.OpenLineMarkPrefix(), StringComparison.Ordinal)))
                .ToList();
            // Mark hiding edits a clone of the current result, so the outcome from earlier stages
            // is not modified in place.
            if (marks.Count > 0)
            {
                CoreProduct edited = outcome.Result.Clone();
                bool cavityHidden = false;
                bool openLinesHidden = false;
                foreach (IGrouping<string, CoreViewOps.Erased> viewGroup in marks.GroupBy(e => e.ViewKey))
                {
                    CoreViewPlacement view = edited.Views.FirstOrDefault(v => v.Key == viewGroup.Key);
                    if (view == null)
                    {
                        continue;
                    }

                    bool cavity = false;
                    bool openLines = false;
                    foreach (CoreViewOps.Erased mark in viewGroup)
                    {
                        // HiddenMarks stays free of duplicates when the same mark id is erased
                        // more than once.
                        if (!view.HiddenMarks.Contains(mark.BoardId))
                        {
                            view.HiddenMarks.Add(mark.BoardId);
                        }

                        if (mark.BoardId.StartsWith(StringTable.CavityMarkPrefix(), StringComparison.Ordinal))
                        {
                            cavity = true;
                            cavityHidden = true;
                        }

                        if (mark.BoardId.StartsWith(StringTable.OpenLineMarkPrefix(), StringComparison.Ordinal))
                        {
                            openLines = true;
                            openLinesHidden = true;
                        }
                    }

                    // When ViewMarks.For reports no Front mark for the view, the cavity display is
                    // switched off and its individual hidden ids are cleared. Back marks play the
                    // same role for open lines.
                    List<CoreViewMark> viewMarks = CoreViewMarks.For(edited, view);
                    if (cavity && !viewMarks.Any(m => m.Kind == CoreMarkKind.Front))
                    {
                        view.ShowCavity = false;
                        view.HiddenMarks.RemoveAll(id => id.StartsWith(StringTable.CavityMarkPrefix(), StringComparison.Ordinal));
                    }

                    if (openLines && !viewMarks.Any(m => m.Kind == CoreMarkKind.Back))
                    {
                        view.ShowOpenLines = false;
                        view.HiddenMarks.RemoveAll(id => id.StartsWith(StringTable.OpenLineMarkPrefix(), StringComparison.Ordinal));
                    }
                }

                // The outcome is rebuilt around the clone, so its Result is the edited copy with
                // the bumped revision.
                edited.Revision++;
                outcome = new CoreEditOutcome(true, edited, StringTable.StringAt5());
                if (cavityHidden)
                {
                    messages.Add(StringTable.CavityHiddenMessage());
                }

                if (openLinesHidden)
                {
                    messages.Add(StringTable.OpenLinesHiddenMessage());
                }
            }

            // Messages are joined with the separator. When no stage ran, the message is empty and
            // the unchanged product is returned as a success.
            return new CoreEditOutcome(true, outcome.Result, string.Join(StringTable.MessageSeparator(), messages));
        }

        /// <summary>
        /// Converts board moves into edit intents. Moves are grouped by view key, view and board,
        /// and a board moved by different offsets within one group is rejected, because each board
        /// takes a single translation per view.
        /// </summary>
        static CoreEditOutcome ApplyBoardMoves(CoreProduct product, IReadOnlyList<EditTracker.BoardMove> moves)
        {
            List<CoreEditIntent> intents = new List<CoreEditIntent>();
            foreach (var group in moves.GroupBy(m => (m.ViewKey, m.View, m.BoardId)))
            {
                EditTracker.BoardMove firstMove = group.First();
                if (group.Any(m => !CoreTolerance.Same(m.Dx, firstMove.Dx) || !CoreTolerance.Same(m.Dy, firstMove.Dy)))
                {
                    return new CoreEditOutcome(false, product, StringTable.UnevenBoardMove());
                }

                (CoreAxis horizontal, CoreAxis vertical) = CoreViewAxes.Of(group.Key.View);
                (int signX, int signY) = CoreViewAxes.SignOf(group.Key.View);
                // View offsets are mapped to product axes with their signs. Each axis move shifts
                // both faces of the board by the same amount, which translates it without
                // resizing. For example, dx 5 in a view whose horizontal sign is -1 yields two
                // intents of -5 on the horizontal axis. Components within 1e-6 add nothing.
                double dx = signX * firstMove.Dx;
                double dy = signY * firstMove.Dy;
                if (Math.Abs(dx) > 1e-06)
                {
                    intents.Add(new CoreEditIntent(group.Key.BoardId, CoreFaceInfo.Of(horizontal, false), dx));
                    intents.Add(new CoreEditIntent(group.Key.BoardId, CoreFaceInfo.Of(horizontal, true), dx));
                }

                if (Math.Abs(dy) > 1e-06)
                {
                    intents.Add(new CoreEditIntent(group.Key.BoardId, CoreFaceInfo.Of(vertical, false), dy));
                    intents.Add(new CoreEditIntent(group.Key.BoardId, CoreFaceInfo.Of(vertical, true), dy));
                }
            }

            // With no intents the move is rejected instead of returning an unchanged product.
            if (intents.Count != 0)
            {
                return CoreProductEditor.Apply(product, intents);
            }

            return new CoreEditOutcome(false, product, StringTable.NoBoardMove());
        }

        /// <summary>
        /// Treats each new unlinked line as a quick-draw gesture. Candidate products are those
        /// ProductStore.FindInBounds returns for the line's bounding box grown by 30 on every side,
        /// and products without a cabinet are ignored. Loaded and edited products are cached, so
        /// several lines drawn in one command build on each other's results.
        /// </summary>
        static void ApplyDrawnLines(Database db, Transaction t, Editor ed)
        {
            Dictionary<string, CoreProduct> products = new Dictionary<string, CoreProduct>();
            HashSet<string> changed = new HashSet<string>();
            foreach (ObjectId id in EditTracker.GetAppendedIds(db))
            {
                if (!id.IsValid || id.IsErased)
                {
                    continue;
                }

                // Linked lines are skipped because they already belong to a product and are not
                // new sketches.
                if (!(t.GetObject(id, OpenMode.ForRead) is Line line) || BoardConverter.GetLink(line) != null)
                {
                    continue;
                }

                P2 start = new P2(line.StartPoint.X, line.StartPoint.Y);
                P2 end = new P2(line.EndPoint.X, line.EndPoint.Y);
                foreach (string productId in ProductStore.FindInBounds(
                    db,
                    t,
                    Math.Min(start.X, end.X) - 30d,
                    Math.Min(start.Y, end.Y) - 30d,
                    Math.Max(start.X, end.X) + 30d,
                    Math.Max(start.Y, end.Y) + 30d,
                    50d))
                {
                    CoreProduct product;
                    if (!products.TryGetValue(productId, out product))
                    {
                        product = ProductStore.Load(db, t, productId);
                        if (product?.Cabinet == null)
                        {
                            continue;
                        }

                        products[productId] = product;
                    }

                    // Classify returns null when the line matches nothing in this product, and the
                    // next candidate is tried.
                    CoreQuickAdd addition = CoreQuickDraw.Classify(product, start, end);
                    if (addition == null)
                    {
                        continue;
                    }

                    // A classification either restores the board named by RestoreBoardId or adds
                    // one of the classified kind centred on Center relative to Ref.
                    CoreEditOutcome outcome = addition.RestoreBoardId != null
                        ? CoreCabinetEditor.RestoreBoard(product, addition.RestoreBoardId)
                        : CoreCabinetEditor.AddCentered(product, addition.Kind, addition.Center, addition.Ref);
                    // A rejected addition is reported and the search stops for this line, leaving
                    // the drawn line in place.
                    if (!outcome.Ok)
                    {
                        ed.WriteMessage(StringTable.StringAt118() + outcome.Message + StringTable.QuickDrawRejectedSuffix());
                        break;
                    }

                    products[productId] = outcome.Result;
                    changed.Add(productId);
                    // On success the sketch line is erased when BoardWriter allows it, and the
                    // break stops after the first matching product, so one line edits at most one
                    // product.
                    if (BoardWriter.CanErase(db, t, line))
                    {
                        line.UpgradeOpen();
                        line.Erase();
                    }

                    ed.WriteMessage(StringTable.StringAt118() + outcome.Message);
                    foreach (string warning in outcome.Result.Warnings)
                    {
                        ed.WriteMessage(StringTable.WarningPrefix() + warning);
                    }

                    break;
                }
            }

            // Each changed product is saved and drawn once, in its final accumulated state.
            foreach (string productId in changed)
            {
                ProductStore.Save(db, t, products[productId]);
                BoardWriter.Write(db, t, products[productId], false, false, null);
            }
        }

        /// <summary>
        /// Turns copied product lines into copied views. Each appended linked line is paired with
        /// the original its manifest names, and the offset between their start points is the copy
        /// displacement. Every copied line is then erased. Linked copies are regrouped by product
        /// and offset into ViewOps.CopyViews calls, and each non-null result is saved and drawn.
        /// </summary>
        static void ApplyCopies(Database db, Transaction t, Editor ed)
        {
            // Copied tag entities are removed first, because the copy is redrawn from the product
            // instead.
            DeleteOrphanTagEntities(db, t);
            List<(ObjectId Id, ProductLink Link, double Dx, double Dy, bool Linked)> copies = new List<(ObjectId Id, ProductLink Link, double Dx, double Dy, bool Linked)>();
            Dictionary<string, Dictionary<string, string>> manifests = new Dictionary<string, Dictionary<string, string>>();
            foreach (ObjectId id in EditTracker.GetAppendedIds(db))
            {
                if (!id.IsValid || id.IsErased || !(t.GetObject(id, OpenMode.ForRead) is Line line))
                {
                    continue;
                }

                ProductLink link = BoardConverter.GetLink(line);
                if (link == null)
                {
                    continue;
                }

                Dictionary<string, string> manifest;
                if (!manifests.TryGetValue(link.ProductId, out manifest))
                {
                    manifest = ProductStore.LoadManifest(db, t, link.ProductId);
                    manifests[link.ProductId] = manifest;
                }

                // A copy is linked only if the manifest entry for its key resolves to a different
                // line. If the appended line is itself the manifest's line, or the original cannot
                // be resolved, it is kept as unlinked with zero offset and only makes the result
                // partial.
                if (manifest.TryGetValue(link.Key, out string handle) &&
                    BoardWriter.TryResolveHandle(db, handle, out ObjectId originalId) &&
                    originalId != id)
                {
                    if (t.GetObject(originalId, OpenMode.ForRead) is Line original)
                    {
                        // Displacement is the copy's start minus the original's start; for
                        // example, an original at (100, 50) copied to (600, 50) gives (500, 0).
                        Vector3d offset = line.StartPoint - original.StartPoint;
                        copies.Add((id, link, offset.X, offset.Y, true));
                        continue;
                    }
                }

                copies.Add((id, link, 0d, 0d, false));
            }

            if (copies.Count == 0)
            {
                return;
            }

            // Every collected copy is erased, linked or not, before the regrouping.
            foreach ((ObjectId Id, ProductLink Link, double Dx, double Dy, bool Linked) copy in copies)
            {
                Entity entity = t.GetObject(copy.Id, OpenMode.ForRead) as Entity;
                if (entity != null && BoardWriter.CanErase(db, t, entity))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                }
            }

            int created = 0;
            bool partial = copies.Any(c => !c.Linked);
            // Offsets are rounded to three decimals for grouping, so lines from one copy operation
            // with tiny floating differences, such as 500.0001 and 499.9999, fall into the same
            // group (500.000).
            foreach (var group in copies
                .Where(c => c.Linked)
                .GroupBy(c => (ProductId: c.Link.ProductId, Dx: Math.Round(c.Dx, 3), Dy: Math.Round(c.Dy, 3))))
            {
                CoreProduct product = ProductStore.Load(db, t, group.Key.ProductId);
                if (product == null)
                {
                    continue;
                }

                Dictionary<string, int> placementCounts = BoardWriter.CountLines(manifests[group.Key.ProductId]);
                List<IGrouping<string, (ObjectId Id, ProductLink Link, double Dx, double Dy, bool Linked)>> byView =
                    group.GroupBy(c => c.Link.ViewId).ToList();
                // A view is copied only when its distinct copied line keys reach the manifest's
                // line count for that view; otherwise it is left out and the partial notice is
                // shown.
                List<string> fullViews = byView
                    .Where(v => placementCounts.TryGetValue(v.Key, out int count) &&
                                v.Select(c => c.Link.Key).Distinct().Count() >= count)
                    .Select(v => v.Key)
                    .ToList();
                if (fullViews.Count < byView.Count)
                {
                    partial = true;
                }

                // The first entry's offset stands for the whole group, since group members differ
                // only below the rounding step.
                CoreProduct copied = CoreViewOps.CopyViews(product, fullViews, group.First().Dx, group.First().Dy);
                if (copied != null)
                {
                    ProductStore.Save(db, t, copied);
                    BoardWriter.Write(db, t, copied, false, false, null);
                    created++;
                }
            }

            if (created > 0)
            {
                ed.WriteMessage(string.Format(StringTable.CopiesCreatedFormat(), created));
            }

            if (partial)
            {
                ed.WriteMessage(StringTable.PartialCopyNotice());
            }
        }

        /// <summary>
        /// Erases appended non-line entities that carry a product id but whose handle is not among
        /// that product's recorded tag, added, restored or label handles. A copied tag keeps its
        /// product id but gets a new handle, so it fails the lookup. Handle sets are loaded once
        /// per product and compared ordinally, and the number of erasures is returned.
        /// </summary>
        static int DeleteOrphanTagEntities(Database db, Transaction t)
        {
            int deleted = 0;
            Dictionary<string, HashSet<string>> markedHandles = new Dictionary<string, HashSet<string>>();
            foreach (ObjectId id in EditTracker.GetAppendedIds(db))
            {
                if (!id.IsValid || id.IsErased)
                {
                    continue;
                }

                DBObject obj = t.GetObject(id, OpenMode.ForRead);
                if (obj is Line)
                {
                    continue;
                }

                if (!(obj is Entity entity))
                {
                    continue;
                }

                string productId = BoardConverter.GetProductId(obj);
                if (productId == null)
                {
                    continue;
                }

                HashSet<string> handles;
                if (!markedHandles.TryGetValue(productId, out handles))
                {
                    handles = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string stored in ProductStore.LoadTagHandles(db, t, productId).Values)
                    {
                        handles.Add(stored);
                    }

                    foreach (string added in ProductStore.LoadHandles(db, t, productId, StringTable.AddedHandlesSection()).Values)
                    {
                        handles.Add(added);
                    }

                    foreach (string restored in ProductStore.LoadHandles(db, t, productId, StringTable.RestoredHandlesSection()).Values)
                    {
                        handles.Add(restored);
                    }

                    foreach (string labelled in ProductStore.LoadLabelHandles(db, t, productId).Values)
                    {
                        handles.Add(labelled);
                    }

                    markedHandles[productId] = handles;
                }

                if (!handles.Contains(obj.Handle.ToString()) && BoardWriter.CanErase(db, t, entity))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                    deleted++;
                }
            }

            return deleted;
        }

        /// <summary>
        /// Removes appended linked lines that are not the line the manifest records for their key,
        /// such as a copied product line whose handle differs from the stored one. The reported
        /// count includes tag entities removed by DeleteOrphanTagEntities, and nothing is printed
        /// when the total is zero.
        /// </summary>
        static void RemoveStrayLines(Database db, Transaction t, Editor ed, string command)
        {
            int removed = DeleteOrphanTagEntities(db, t);
            Dictionary<string, Dictionary<string, string>> manifests = new Dictionary<string, Dictionary<string, string>>();
            foreach (ObjectId id in EditTracker.GetAppendedIds(db))
            {
                if (!id.IsValid || id.IsErased || !(t.GetObject(id, OpenMode.ForRead) is Line line))
                {
                    continue;
                }

                ProductLink link = BoardConverter.GetLink(line);
                if (link == null)
                {
                    continue;
                }

                Dictionary<string, string> manifest;
                if (!manifests.TryGetValue(link.ProductId, out manifest))
                {
                    manifest = ProductStore.LoadManifest(db, t, link.ProductId);
                    manifests[link.ProductId] = manifest;
                }

                if (manifest.TryGetValue(link.Key, out string stored) && stored == line.Handle.ToString())
                {
                    continue;
                }

                if (BoardWriter.CanErase(db, t, line))
                {
                    line.UpgradeOpen();
                    line.Erase();
                    removed++;
                }
            }

            if (removed > 0)
            {
                ed.WriteMessage(string.Format(StringTable.StrayLinesRemovedFormat(), command, removed));
            }
        }

        /// <summary>
        /// Compares each tracked line of the product with the endpoints captured before
        /// modification. Lines that are gone, are no longer lines, or moved by at most 1e-6 at both
        /// ends add nothing.
        /// </summary>
        static List<CoreEditIntent> CollectStretchIntents(Database db, Transaction t, CoreProduct product)
        {
            List<CoreEditIntent> intents = new List<CoreEditIntent>();
            foreach (EditTracker.TrackedEntity tracked in EditTracker.EnumerateTracked(db, product.Id))
            {
                if (!tracked.Id.IsValid || tracked.Id.IsErased)
                {
                    continue;
                }

                if (!(t.GetObject(tracked.Id, OpenMode.ForRead) is Line line))
                {
                    continue;
                }

                double startDx = line.StartPoint.X - tracked.OldA.X;
                double startDy = line.StartPoint.Y - tracked.OldA.Y;
                double endDx = line.EndPoint.X - tracked.OldB.X;
                double endDy = line.EndPoint.Y - tracked.OldB.Y;
                bool startMoved = Math.Abs(startDx) > 1e-06 || Math.Abs(startDy) > 1e-06;
                bool endMoved = Math.Abs(endDx) > 1e-06 || Math.Abs(endDy) > 1e-06;
                if (!startMoved && !endMoved)
                {
                    continue;
                }

                P2 oldA = new P2(tracked.OldA.X, tracked.OldA.Y);
                P2 oldB = new P2(tracked.OldB.X, tracked.OldB.Y);
                // Both ends moving by different amounts is treated as two independent endpoint
                // stretches. Equal movement, or movement of one end only, is a single call. For
                // example, a trim that pulls the end from x 200 to 180 gives endDx -20, so
                // FromStretch receives startMoved false, endMoved true, -20 and 0.
                if (startMoved & endMoved &&
                    (!CoreTolerance.Same(startDx, endDx) || !CoreTolerance.Same(startDy, endDy)))
                {
                    intents.AddRange(CoreStretchMap.FromStretch(product, tracked.Tag.ViewId, tracked.Tag.BoardId, tracked.Tag.Face, oldA, oldB, true, false, startDx, startDy));
                    intents.AddRange(CoreStretchMap.FromStretch(product, tracked.Tag.ViewId, tracked.Tag.BoardId, tracked.Tag.Face, oldA, oldB, false, true, endDx, endDy));
                    continue;
                }

                double dx = startMoved ? startDx : endDx;
                double dy = startMoved ? startDy : endDy;
                intents.AddRange(CoreStretchMap.FromStretch(product, tracked.Tag.ViewId, tracked.Tag.BoardId, tracked.Tag.Face, oldA, oldB, startMoved, endMoved, dx, dy));
            }

            return intents;
        }

        /// <summary>
        /// Opens with openErased true because the object was erased during the command. Only the
        /// five tag-capable kinds are read for a link; anything else returns null.
        /// </summary>
        static ProductLink GetErasedLink(Transaction t, ObjectId id)
        {
            if (!id.IsValid)
            {
                return null;
            }

            DBObject obj = t.GetObject(id, OpenMode.ForRead, true);
            if (!(obj is Line ||
                  obj is BlockReference ||
                  obj is Polyline ||
                  obj is Circle ||
                  obj is Solid3d))
            {
                return null;
            }

            return BoardConverter.GetLink(obj);
        }

        /// <summary>
        /// Adds TLS 1.2 and then TLS 1.3 to the allowed protocols by OR-ing, so protocols already
        /// set are kept. Each is tried separately, so a runtime that rejects TLS 1.3 still keeps
        /// TLS 1.2, and any failure is ignored so loading continues.
        /// </summary>
        static void ConfigureTransport()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
                }
                catch
                {
                }
            }
            catch
            {
            }

            // The assembly resolver is registered only once. If the plugin's assembly has no file
            // location, as when it is loaded from bytes, there is no folder to probe and no
            // resolver is added.
            if (assemblyResolverDone)
            {
                return;
            }

            assemblyResolverDone = true;
            string pluginFolder = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location);
            if (string.IsNullOrEmpty(pluginFolder))
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => ResolveFromPluginFolder(pluginFolder, e);
        }

        /// <summary>
        /// Looks for the requested assembly's simple name plus the configured extension in the
        /// plugin folder and loads it with LoadFrom; version and culture in the request are not
        /// checked. An empty name, a missing file, a nested request on the same thread or any load
        /// error returns null, so other resolvers or the default failure can take over.
        /// </summary>
        static Assembly ResolveFromPluginFolder(string pluginFolder, ResolveEventArgs e)
        {
            if (resolvingAssembly)
            {
                return null;
            }

            try
            {
                resolvingAssembly = true;
                string name = new AssemblyName(e.Name).Name;
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                string path = Path.Combine(pluginFolder, name + StringTable.AssemblyExtension());
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                resolvingAssembly = false;
            }
        }
    }
}
