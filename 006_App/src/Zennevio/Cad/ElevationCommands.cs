/*
 * Implements the SJ2_ELEVATION AutoCAD command, which builds and edits elevation groups of cabinet
 * products. After a license check, the user picks one keyword. The Create keyword reads the
 * existing groups in a read-only transaction, chooses or builds a group and passes it to
 * ElevationSync.PushElevation. Every other keyword runs inside one transaction: a handler prompts
 * for products or a group, produces an edited ElevationGroup (through ElevationEdit or a Clone),
 * and hands it to ElevationSynchronizer.ApplyElevation. The transaction is committed only when the
 * handler reports success, and exceptions are logged and shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Localization;
using App.Cabinet.Ui;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad {
    /// <summary>Elevation (정면도) commands.</summary>
    public sealed class ElevationCommands {
        [CommandMethod("SJ2_ELEVATION")]
        public void Elevation() {
            // Stops before any prompt when the license check fails.
            if (!LicenseHost.Ensure(StringTable.CmdElevation()))
                return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            // AllowNone is false, so pressing Enter without a keyword is not accepted; the user
            // must pick a keyword or cancel.
            var pko = new PromptKeywordOptions(StringTable.ElevOptions()) { AllowNone = false };
            pko.Keywords.Add(StringTable.ElevCreate(), StringTable.ElevCreateGlobal(), StringTable.ElevCreateKeys());
            pko.Keywords.Add(StringTable.ElevNew(), StringTable.GetCachedString98(), StringTable.ElevNewKeys());
            pko.Keywords.Add(StringTable.ElevExtent(), StringTable.GetCachedString146(), StringTable.ElevExtentKeys());
            pko.Keywords.Add(StringTable.ElevAdd(), StringTable.ElevAddGlobal(), StringTable.ElevAddKeys());
            pko.Keywords.Add(StringTable.ElevRemove(), StringTable.GetCachedString257(), StringTable.ElevRemoveKeys());
            pko.Keywords.Add(StringTable.ElevWidth(), StringTable.ElevWidthGlobal(), StringTable.ElevWidthKeys());
            pko.Keywords.Add(StringTable.ElevBoundary(), StringTable.GetCachedString260(), StringTable.ElevBoundaryKeys());
            pko.Keywords.Add(StringTable.ElevTrim(), StringTable.GetCachedString183(), StringTable.ElevTrimKeys());
            pko.Keywords.Add(StringTable.ElevHeight(), StringTable.GetCachedString148(), StringTable.ElevHeightKeys());
            var pr = ed.GetKeywords(pko);
            // Cancelling the keyword prompt returns without the idle refresh at the end.
            if (pr.Status != PromptStatus.OK) return;
            ElevationGroup preset;
            // The chosen keyword is matched by comparing StringResult with the local keyword names
            // from StringTable.
            if (pr.StringResult == StringTable.ElevCreate()) {
                preset = null;
                // This open-close transaction is never committed; it is only used for reading, and
                // the group it yields is used after it is disposed.
                using (var tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    var existing = ElevationRepository.GetAll(db, tr);
                    // If ChooseGroup returns null (Enter or cancel with zero or several groups, or
                    // an invalid pick), a fresh group is numbered one past the current count; for
                    // example, with 2 existing groups the suffix is 3.
                    preset = ChooseGroup(ed, db, tr, existing)
                             ?? new ElevationGroup {
                                 Name = StringTable.ElevGroupName() + (existing.Count + 1),
                                 SyncAppearance = true
                             };
                }
                // The push runs outside the try block, so exceptions from the Create path are not
                // caught here, and the idle refresh is skipped.
                ElevationSync.PushElevation(doc, preset);
                return;
            }
            try {
                // One transaction is shared by every prompt and write of the chosen verb, so the
                // products a handler writes and the group it applies land together or not at all.
                using (var tr = db.TransactionManager.StartTransaction()) {
                    // If no handler sets this to true, the transaction is disposed without Commit,
                    // and AutoCAD rolls back its changes.
                    var committed = false;
                    var keyword = pr.StringResult;
                    // Extent, Trim and Height use the overload that picks a whole group; Remove,
                    // Width and Boundary use the overload that also passes the picked member's
                    // product id.
                    if (keyword == StringTable.ElevNew())
                        committed = RunCabinetCreate(ed, db, tr);
                    else if (keyword == StringTable.ElevExtent())
                        committed = RunGroupEdit(ed, db, tr, g => PromptWallLength(ed, g));
                    else if (keyword == StringTable.ElevAdd())
                        committed = RunMemberEdit(ed, db, tr);
                    else if (keyword == StringTable.ElevRemove())
                        committed = RunGroupEdit(ed, db, tr, (g, id) => ElevationEdit.Remove(g, id));
                    else if (keyword == StringTable.ElevWidth())
                        committed = RunGroupEdit(ed, db, tr, (g, id) => PromptWidth(ed, g, id));
                    else if (keyword == StringTable.ElevBoundary())
                        committed = RunGroupEdit(ed, db, tr, (g, id) => PromptBoundaryMove(ed, db, tr, g, id));
                    else if (keyword == StringTable.ElevTrim())
                        committed = RunGroupEdit(ed, db, tr, g => PromptTrim(ed, g));
                    else if (keyword == StringTable.ElevHeight())
                        committed = RunGroupEdit(ed, db, tr, g => PromptHeights(ed, g));
                    if (committed) tr.Commit();
                }
            } catch (System.Exception ex) {
                Trace.WriteLine(ex);
                // Before printing, two substrings of the exception message are swapped for
                // replacement texts from StringTable.
                ed.WriteMessage(StringTable.ElevError() + ex.Message.Replace(StringTable.RegentityError(),
                                    StringTable.RegentityErrorActual())
                                       .Replace(StringTable.IlseError(), StringTable.IlseErrorActual()));
            }
            // Runs after both a successful edit and a caught error, but not on the Create path or
            // when the keyword prompt is cancelled.
            WorkbenchHost.RequestIdleRefresh();
        }

        // ---------------- sources & defaults ----------------

        static ElevationLayer DefaultLayer(CabinetSpec c) {
            // The height check comes first, so any cabinet 1600 or taller is Tall, whatever its
            // kick or depth.
            if (c.Height >= 1600.0) return ElevationLayer.Tall;
            // Example: height 720, kick 0, depth 350 gives WallUpper; the same cabinet with kick
            // 100 gives Base.
            if (c.EffectiveKickHeight <= 0.000001 && c.Depth <= 450.0) return ElevationLayer.WallUpper;
            return ElevationLayer.Base;
        }

        static double ViewOriginX(Product p) {
            // Prefers the first uncut elevation view that shows doors, and otherwise falls back to
            // the first view; First throws if the product has no views.
            var v = p.Views.FirstOrDefault(x => x.Kind == ViewKind.Elevation && x.ShowDoors
                                                && !x.CutAt.HasValue)
                    ?? p.Views.First();
            return v.OriginX;
        }

        static double ViewOriginY(Product p) {
            // Uses the same view selection as ViewOriginX, so X and Y always come from the same
            // view.
            var v = p.Views.FirstOrDefault(x => x.Kind == ViewKind.Elevation && x.ShowDoors
                                                && !x.CutAt.HasValue)
                    ?? p.Views.First();
            return v.OriginY;
        }

        /// <summary>
        /// Returns an empty list on cancel, so callers only need to check Count.
        /// </summary>
        static List<Product> PickStocks(Editor ed, Database db, Transaction tr, string message) {
            var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
            var result = new List<Product>();
            if (sel.Status != PromptStatus.OK) return result;
            var added = new HashSet<string>();
            foreach (ObjectId id in sel.Value.GetObjectIds()) {
                ProductReference pr = BoardEntityReader.TryGetProduct(tr.GetObject(id, OpenMode.ForRead));
                // Several selected entities can belong to one product; the set keeps only the
                // first entity of each ProductId.
                if (pr == null || !added.Add(pr.ProductId)) continue;
                var prod = ProductStore.ReadProduct(db, tr, pr.ProductId);
                // Products that cannot be read, or that have no cabinet, are skipped without a
                // message.
                if (prod != null && prod.Cabinet != null) result.Add(prod);
            }
            return result;
        }

        // ---------------- create / add ----------------

        static bool RunCabinetCreate(Editor ed, Database db, Transaction tr) {
            var products = PickStocks(ed, db, tr, StringTable.ElevCreatePick());
            if (products.Count == 0) {
                ed.WriteMessage(StringTable.ElevCreateNone());
                return false;
            }
            // Creation is refused if any selected product already belongs to a group, and the
            // first such group is named in the message.
            var existing = products.Select(p => ElevationRepository.FindByName(db, tr, p.Id))
                                   .FirstOrDefault(g => g != null);
            if (existing != null) {
                ed.WriteMessage(StringTable.ElevCreateExists() + existing.Name + StringTable.ElevCreateExistsTail());
                return false;
            }
            var group = new ElevationGroup {
                Name = StringTable.ElevGroupName() + (ElevationRepository.GetAll(db, tr).Count + 1)
            };
            var order = 0;
            // Members are numbered 0..n-1 from left to right by view origin X, not in the order
            // they were selected.
            foreach (var product in products.OrderBy(ViewOriginX))
                group.Members.Add(new ElevationMember {
                    ProductId = product.Id,
                    Layer = DefaultLayer(product.Cabinet),
                    Order = order++,
                    Mode = WidthMode.Auto
                });
            // The suggested wall length is the larger of the two width totals. Example: base
            // widths 600 and 900, plus one upper of 800, give max(1500, 800) = 1500.
            var standardWidth = products.Where(p => DefaultLayer(p.Cabinet) != ElevationLayer.WallUpper)
                                        .Sum(p => p.Cabinet.Width);
            var upperWidth = products.Where(p => DefaultLayer(p.Cabinet) == ElevationLayer.WallUpper)
                                     .Sum(p => p.Cabinet.Width);
            var suggested = Math.Max(standardWidth, upperWidth);
            var extent = ed.GetDouble(new PromptDoubleOptions(
                             StringTable.ElevExtentPrompt() + suggested.ToString(StringTable.NumberFormat())
                             + StringTable.BracketPromptClose()) {
                // Enter accepts the suggested value; zero and negative lengths are rejected.
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = suggested,
                UseDefaultValue = true
            });
            // Cancelling here discards the whole creation, and the caller does not commit.
            if (extent.Status != PromptStatus.OK) return false;
            group.WallLength = extent.Value;
            // The group origin is the leftmost view origin among the selected products.
            group.OriginX = products.Min(ViewOriginX);
            var grounded = products.Where(p => DefaultLayer(p.Cabinet) != ElevationLayer.WallUpper).ToList();
            // The origin Y is the lowest grounded view. If only wall-upper cabinets were picked,
            // it is the lowest view minus WallBottom, matching how CreateGroupFor places
            // wall-upper groups.
            group.OriginY = grounded.Count > 0
                            ? grounded.Min(ViewOriginY)
                            : products.Min(ViewOriginY) - group.WallBottom;
            return ElevationSynchronizer.ApplyElevation(db, tr, ed, group, true);
        }

        /// <summary>
        /// The target group is picked before the products to add; returns false if either prompt
        /// yields nothing.
        /// </summary>
        static bool RunMemberEdit(Editor ed, Database db, Transaction tr) {
            var target = PickTarget(ed, db, tr, StringTable.ElevAddPickGroup());
            if (target == null) return false;
            var products = PickStocks(ed, db, tr, StringTable.ElevAddPick());
            if (products.Count == 0) return false;
            var group = target;
            foreach (var product in products) {
                // Products already in any group, including the target, are reported and skipped.
                if (ElevationRepository.FindByName(db, tr, product.Id) != null) {
                    ed.WriteMessage(StringTable.GetCachedString127() + product.Name + StringTable.ElevAddExistsTail());
                    continue;
                }
                // The view placement flags are cleared and the product is written back before
                // insertion.
                foreach (var view in product.Views) {
                    view.UserPlaced = false;
                    view.AutoOriginX = null;
                    view.AutoOriginY = null;
                }
                ProductStore.WriteProduct(db, tr, product);
                // The lookup is rebuilt on every pass because Insert returns a new group that
                // already holds the previous additions.
                var byId = group.Members.Select(m => ProductStore.ReadProduct(db, tr, m.ProductId))
                                        .Where(p => p != null)
                                        .ToDictionary(p => p.Id, p => p);
                // Inserts one past the highest Order among members lying left of the new product,
                // or 0 if none do. Example: members with orders 0, 1 and 2 at X 0, 600 and 1500; a
                // product at X 1000 gets max(1, 2) = 2.
                var order = group.Members
                                 .Where(m => byId.TryGetValue(m.ProductId, out var other)
                                             && ViewOriginX(other) < ViewOriginX(product))
                                 .Select(m => m.Order + 1)
                                 .DefaultIfEmpty(0)
                                 .Max();
                group = ElevationEdit.Insert(group, product.Id, DefaultLayer(product.Cabinet), order,
                                             WidthMode.Auto, 0.0);
            }
            // The group is applied once after all insertions, even when every product was skipped.
            return ElevationSynchronizer.ApplyElevation(db, tr, ed, group, false);
        }

        /// <summary>
        /// Used by the Create path. Returns an existing group, a new one-member group, or null,
        /// which makes the caller build an empty group.
        /// </summary>
        internal static ElevationGroup ChooseGroup(
                Editor ed,
                Database db,
                Transaction tr,
                IReadOnlyList<ElevationGroup> groups) {
            var popts = new PromptEntityOptions(
                    StringTable.ElevCreateTargetPrompt()
                    + (groups.Count == 1
                        ? StringTable.ElevCreateAddOpenPrefix() + groups[0].Name
                          + StringTable.GetCachedString53()
                        : StringTable.ElevCreateNewOpen()) + StringTable.ElevCreateTargetClose()) {
                AllowNone = true
            };
            var pr = ed.GetEntity(popts);
            // Enter or a cancelled pick both fall back to the single group, or to null when there
            // are zero or several groups.
            if (pr.Status == PromptStatus.None)
                return groups.Count == 1 ? groups[0] : null;
            if (pr.Status != PromptStatus.OK)
                return groups.Count == 1 ? groups[0] : null;
            var picked = BoardEntityReader.TryGetProduct(tr.GetObject(pr.ObjectId, OpenMode.ForRead));
            if (picked == null) {
                ed.WriteMessage(StringTable.ElevCreateInvalid());
                return null;
            }
            // A picked cabinet that is already grouped returns its existing group rather than a
            // new one.
            var group = ElevationRepository.FindByName(db, tr, picked.ProductId);
            if (group != null) return group;
            var product = ProductStore.ReadProduct(db, tr, picked.ProductId);
            if (product?.Cabinet == null) {
                ed.WriteMessage(StringTable.ElevCreateNonCab());
                return null;
            }
            // Numbers the new group one past the current group count.
            return CreateGroupFor(product, groups.Count + 1);
        }

        /// <summary>
        /// Builds a single-member group whose heights are derived from the cabinet's layer.
        /// </summary>
        internal static ElevationGroup CreateGroupFor(Product product, int ordinal) {
            var cab = product.Cabinet;
            var layer = DefaultLayer(cab);
            var x = ViewOriginX(product);
            var baseY = ViewOriginY(product);
            var wall = Math.Max(cab.Width, layer == ElevationLayer.WallUpper ? cab.Width : cab.Width);
            // Example for a Base cabinet 870 high: baseHeight 870, wallBottom max(1070, 1500) =
            // 1500, topLine max(2200, 2200) = 2200, and TotalHeight is raised to 2400.
            var baseHeight = layer == ElevationLayer.Base ? cab.Height : 800.0;
            var wallBottom = layer == ElevationLayer.WallUpper ? 1500.0 : Math.Max(baseHeight + 200.0, 1500.0);
            // A WallUpper cabinet 700 high gives topLine 1500 + 700 = 2200. A Tall cabinet keeps
            // its own height, for example 2100, with wallBottom 1500 and baseHeight 800.
            var topLine = layer == ElevationLayer.WallUpper ? wallBottom + cab.Height
                         : layer == ElevationLayer.Tall ? cab.Height
                         : Math.Max(2200.0, wallBottom + 700.0);
            var group = new ElevationGroup {
                Name = product.Name + StringTable.ElevCreateFromStockSuffix() + ordinal,
                WallLength = wall,
                TotalHeight = Math.Max(topLine, 2400.0),
                TotalDepth = layer == ElevationLayer.WallUpper ? 600.0 : cab.Depth,
                WallDepth = layer == ElevationLayer.WallUpper ? cab.Depth : 350.0,
                WallGap = cab.WallGap,
                BaseHeight = baseHeight,
                WallBottom = wallBottom,
                TopLine = topLine,
                KickHeight = layer == ElevationLayer.WallUpper ? (double?)null : cab.KickHeight ?? cab.KickHeightDefault,
                KickSetback = cab.KickSetback,
                ContinuousKick = cab.ContinuousKick,
                HandleEnabled = cab.Handle.Enabled,
                Wall = cab.Wall ?? WallPreset.None,
                OriginX = x,
                OriginY = layer == ElevationLayer.WallUpper ? baseY - wallBottom : baseY,
                SyncAppearance = true
            };
            group.Members.Add(new ElevationMember {
                ProductId = product.Id,
                Layer = layer,
                Mode = WidthMode.Auto,
                FixedWidth = cab.Width,
                Order = 0,
                DepthOverride = cab.Depth,
                LeftPanel = cab.EndPanels.Any(e => e.Left),
                RightPanel = cab.EndPanels.Any(e => !e.Left),
                LeftPanelRearFiller = cab.EndPanels.FirstOrDefault(e => e.Left)?.RearFiller == true,
                RightPanelRearFiller = cab.EndPanels.FirstOrDefault(e => !e.Left)?.RearFiller == true
            });
            return group;
        }

        // ---------------- edit verbs (shared pick) ----------------

        static bool RunGroupEdit(Editor ed, Database db, Transaction tr, Func<ElevationGroup, ElevationGroup> edit) {
            // Shared by the whole-group verbs: a null result from the edit means the user
            // cancelled, so nothing is applied and the caller does not commit.
            var group = PickTarget(ed, db, tr, StringTable.ElevEditPick());
            if (group == null) return false;
            var result = edit(group);
            return result != null && ElevationSynchronizer.ApplyElevation(db, tr, ed, result, false);
        }

        static bool RunGroupEdit(Editor ed, Database db, Transaction tr, Func<ElevationGroup, string, ElevationGroup> edit) {
            // The picked entity must be a product that belongs to a group; its product id tells
            // the edit which member to change.
            var pe = ed.GetEntity(StringTable.ElevPickMember());
            if (pe.Status != PromptStatus.OK) return false;
            var picked = BoardEntityReader.TryGetProduct(tr.GetObject(pe.ObjectId, OpenMode.ForRead));
            var group = picked == null ? null : ElevationRepository.FindByName(db, tr, picked.ProductId);
            // Both non-product picks and ungrouped products get the same message.
            if (group == null || picked == null) {
                ed.WriteMessage(StringTable.ElevPickMemberMissing());
                return false;
            }
            var result = edit(group, picked.ProductId);
            return result != null && ElevationSynchronizer.ApplyElevation(db, tr, ed, result, false);
        }

        // ---------------- prompts ----------------

        static double? PromptValue(Editor ed, string label, double current) {
            var pdo = new PromptDoubleOptions(
                    StringTable.MenuPromptLabel() + label + StringTable.BracketPromptOpen()
                    + current.ToString(StringTable.NumberFormat())
                    + StringTable.BracketPromptClose()) {
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = current,
                UseDefaultValue = true
            };
            var pr = ed.GetDouble(pdo);
            return pr.Status == PromptStatus.OK ? pr.Value : (double?)null;
        }

        static ElevationGroup PromptWidth(Editor ed, ElevationGroup group, string id) {
            var pko = new PromptKeywordOptions(StringTable.ElevWidthOptions());
            pko.Keywords.Add(StringTable.ElevWidthAuto(), StringTable.ElevWidthAutoGlobal(), StringTable.ElevWidthAutoKeys());
            pko.Keywords.Add(StringTable.ElevWidthSet(), StringTable.ElevWidthSetGlobal(), StringTable.ElevWidthSetKeys());
            pko.Keywords.Add(StringTable.ElevWidthFixed(), StringTable.ElevWidthGlobal(), StringTable.ElevWidthFixedKeys());
            var pr = ed.GetKeywords(pko);
            // Cancelling the keyword returns null, which RunGroupEdit treats as no change.
            if (pr.Status != PromptStatus.OK) return null;
            // Only the set keyword asks for a number. The two other keywords just switch the
            // member's WidthMode between Fixed and Auto.
            if (pr.StringResult == StringTable.ElevWidthSet()) {
                var w = ed.GetDouble(new PromptDoubleOptions(StringTable.ElevWidthValuePrompt()) {
                    AllowNegative = false, AllowZero = false
                });
                return w.Status == PromptStatus.OK ? ElevationEdit.SetWidth(group, id, w.Value) : null;
            }
            return ElevationEdit.SetMode(group, id,
                pr.StringResult == StringTable.ElevWidthFixed() ? WidthMode.Fixed : WidthMode.Auto);
        }

        static ElevationGroup PromptBoundaryMove(Editor ed, Database db, Transaction tr, ElevationGroup group, string id) {
            // The offset may be negative, which presumably moves the boundary the other way; zero
            // is rejected.
            var pr = ed.GetDouble(new PromptDoubleOptions(StringTable.ElevBoundaryPrompt()) {
                AllowNegative = true,
                AllowZero = false
            });
            if (pr.Status != PromptStatus.OK) return null;
            var byId = group.Members.Select(m => ProductStore.ReadProduct(db, tr, m.ProductId))
                                    .Where(p => p != null)
                                    .ToDictionary(p => p.Id, p => p);
            // The current layout is computed from the group and its readable products, so
            // MoveBoundary can work from the actual positions.
            var layout = ElevationEngine.Compute(group, byId);
            var moved = ElevationEdit.MoveBoundary(group, layout, id, pr.Value, out var error, null);
            // A non-empty error text from MoveBoundary is shown, and the edit is dropped.
            if (error.Length > 0) {
                ed.WriteMessage(StringTable.GetCachedString127() + error);
                return null;
            }
            return moved;
        }

        static ElevationGroup PromptWallLength(Editor ed, ElevationGroup group) {
            var pr = ed.GetDouble(new PromptDoubleOptions(
                       StringTable.ElevExtentPrompt() + group.WallLength.ToString(StringTable.NumberFormat())
                       + StringTable.BracketPromptClose()) {
                // Enter keeps the current wall length.
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = group.WallLength,
                UseDefaultValue = true
            });
            return pr.Status == PromptStatus.OK ? ElevationEdit.SetWallLength(group, pr.Value) : null;
        }

        static ElevationGroup PromptTrim(Editor ed, ElevationGroup group) {
            var left = ed.GetDouble(new PromptDoubleOptions(
                           StringTable.ElevTrimLeftPrompt() + group.LeftTrim.ToString(StringTable.NumberFormat())
                           + StringTable.BracketPromptClose()) {
                // Zero is allowed for trims because AllowZero is not switched off, unlike the
                // other prompts.
                AllowNone = true,
                AllowNegative = false,
                DefaultValue = group.LeftTrim,
                UseDefaultValue = true
            });
            if (left.Status != PromptStatus.OK) return null;
            var right = ed.GetDouble(new PromptDoubleOptions(
                            StringTable.ElevTrimRightPrompt() + group.RightTrim.ToString(StringTable.NumberFormat())
                            + StringTable.BracketPromptClose()) {
                AllowNone = true,
                AllowNegative = false,
                DefaultValue = group.RightTrim,
                UseDefaultValue = true
            });
            if (right.Status != PromptStatus.OK) return null;
            // Both values are collected before anything changes, so cancelling the right-trim
            // prompt leaves the group untouched.
            var copy = group.Clone();
            copy.LeftTrim = left.Value;
            copy.RightTrim = right.Value;
            return copy;
        }

        static ElevationGroup PromptHeights(Editor ed, ElevationGroup group) {
            // The three heights are asked in order on a clone; cancelling at any step discards the
            // earlier answers.
            var copy = group.Clone();
            var bottom = PromptValue(ed, StringTable.ElevBackBottomPrompt(), copy.BaseHeight);
            if (bottom == null) return null;
            copy.BaseHeight = bottom.Value;
            var upper = PromptValue(ed, StringTable.ElevBackUpperPrompt(), copy.WallBottom);
            if (upper == null) return null;
            copy.WallBottom = upper.Value;
            var top = PromptValue(ed, StringTable.ElevBackTopPrompt(), copy.TopLine);
            if (top == null) return null;
            copy.TopLine = top.Value;
            return copy;
        }

        // ---------------- pick ----------------

        static ElevationGroup PickTarget(Editor ed, Database db, Transaction tr, string message) {
            // Returns null on cancel, on a non-product pick, or when the product belongs to no
            // group; the last two print different messages.
            var pe = ed.GetEntity(message);
            if (pe.Status != PromptStatus.OK) return null;
            var picked = BoardEntityReader.TryGetProduct(tr.GetObject(pe.ObjectId, OpenMode.ForRead));
            if (picked == null) {
                ed.WriteMessage(StringTable.ElevPickInvalid());
                return null;
            }
            var group = ElevationRepository.FindByName(db, tr, picked.ProductId);
            if (group == null) ed.WriteMessage(StringTable.ElevPickMemberNone());
            return group;
        }
    }
}
