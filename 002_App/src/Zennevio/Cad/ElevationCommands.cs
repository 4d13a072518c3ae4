/*
 * Implements the SJ2_ELEVATION command, which checks a licence feature, shows one keyword menu and
 * then either opens the composer for a chosen or newly built elevation group, or runs an edit on
 * the group that owns a picked cabinet inside a single transaction. Every edit path follows the
 * same shape: pick an entity, follow its product link to the stored product and its elevation
 * group, prompt for values, build an updated group and hand it to ElevationSync.ApplyElevation.
 * The transaction is committed only when that call reports success, so a cancelled prompt at any
 * step leaves the drawing unchanged. Helpers that place a product on the wall read its position
 * from one preferred view, and its layer comes from its cabinet's height, kick and depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Capture;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;

namespace Zennevio.Cad
{
    /// <summary>
    /// 입면도 명령 — SJ2_ELEVATION 하나로 입면 그룹의 만들기·편집을 키워드로 처리한다.
    /// </summary>
    public sealed class ElevationCommands
    {
        /// <summary>
        /// Entry point for the command; the licence check runs first, so nothing is prompted
        /// without the feature.
        /// </summary>
        [CommandMethod("SJ2_ELEVATION")]
        public void Elevation()
        {
            if (!LicenseHost.Ensure(StringTable.ElevationLicenseFeature())) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // AllowNone is false, so pressing Enter does not count as a choice; cancelling returns
            // before any transaction opens.
            PromptKeywordOptions pko = new PromptKeywordOptions(StringTable.ElevationMenuMessage())
            {
                AllowNone = false
            };
            // Keywords.Add takes the global name first, and GetKeywords returns that global name,
            // so each branch below compares StringResult against the same first argument.
            pko.Keywords.Add(StringTable.ElevationCreateMessage(), StringTable.ElevationCreateLocal(), StringTable.ElevationCreateGlobal());
            pko.Keywords.Add(StringTable.ElevationNewMessage(), StringTable.StringAt94(), StringTable.ElevationNewGlobal());
            pko.Keywords.Add(StringTable.ElevationWallMessage(), StringTable.StringAt134(), StringTable.ElevationWallGlobal());
            pko.Keywords.Add(StringTable.ElevationInsertMessage(), StringTable.ElevationInsertLocal(), StringTable.ElevationInsertGlobal());
            pko.Keywords.Add(StringTable.ElevationRemoveMessage(), StringTable.StringAt243(), StringTable.ElevationRemoveGlobal());
            pko.Keywords.Add(StringTable.ElevationModeMessage(), StringTable.ElevationModeLocal(), StringTable.ElevationModeGlobal());
            pko.Keywords.Add(StringTable.ElevationBoundaryMessage(), StringTable.StringAt246(), StringTable.ElevationBoundaryGlobal());
            pko.Keywords.Add(StringTable.ElevationTrimMessage(), StringTable.StringAt169(), StringTable.ElevationTrimGlobal());
            pko.Keywords.Add(StringTable.ElevationHeightMessage(), StringTable.StringAt136(), StringTable.ElevationHeightGlobal());

            PromptResult pr = ed.GetKeywords(pko);
            if (pr.Status != PromptStatus.OK)
                return;

            // Create opens the composer instead of editing in place; it returns before the palette
            // refresh at the end.
            if (pr.StringResult == StringTable.ElevationCreateMessage())
            {
                ElevationGroup created = null;
                // An open-close transaction is used only to read groups and entities and is never
                // committed, so this path writes nothing itself; the group goes to the composer
                // after the transaction is disposed.
                using (OpenCloseTransaction oc = db.TransactionManager.StartOpenCloseTransaction())
                {
                    List<ElevationGroup> groups = ElevationStore.LoadAll(db, oc);
                    created = ChooseElevationGroup(ed, db, oc, groups);
                    // If no group was returned (Enter or cancel with zero or several groups, or an
                    // unusable pick), a blank group is named from the group count plus one, e.g.
                    // the fourth group when three exist.
                    if (created == null)
                    {
                        created = new ElevationGroup
                        {
                            Name = StringTable.ElevationGroupDefaultNameMessage() + (groups.Count + 1).ToString(),
                            SyncAppearance = true
                        };
                    }
                }
                ComposerCommands.ShowComposer(doc, created);
                return;
            }

            try
            {
                // Disposing this transaction without Commit discards every change the chosen edit
                // made.
                using var tr = db.TransactionManager.StartTransaction();
                bool commit;
                string choice = pr.StringResult;
                if (choice == StringTable.ElevationNewMessage())
                {
                    commit = CreateGroup(ed, db, tr);
                }
                else if (choice == StringTable.ElevationWallMessage())
                {
                    // Pressing Enter keeps the current wall length as the default; zero and
                    // negative lengths are refused by the prompt.
                    commit = EditGroup(ed, db, tr, c =>
                    {
                        PromptDoubleOptions pdoWall = new PromptDoubleOptions(string.Format(StringTable.ElevationWallLengthPromptMessage(), c.WallLength))
                        {
                            AllowNone = true,
                            AllowNegative = false,
                            AllowZero = false,
                            DefaultValue = c.WallLength,
                            UseDefaultValue = true
                        };
                        PromptDoubleResult pdrWall = ed.GetDouble(pdoWall);
                        if (pdrWall.Status != PromptStatus.OK)
                            return null;
                        return ElevationEdit.SetWallLength(c, pdrWall.Value);
                    });
                }
                else if (choice == StringTable.ElevationInsertMessage())
                {
                    commit = AddProducts(ed, db, tr);
                }
                else if (choice == StringTable.ElevationRemoveMessage())
                {
                    // Removing needs no further input, so the member is dropped as soon as its
                    // entity is picked.
                    commit = EditSelectedMember(ed, db, tr, (g, productId) => ElevationEdit.Remove(g, productId));
                }
                else if (choice == StringTable.ElevationModeMessage())
                {
                    // Fixed asks for a width and sets it; any other choice sets the mode, with Fit
                    // mapped to WidthMode.Fit and the equal split mapped to
                    // WidthMode.Proportional.
                    commit = EditSelectedMember(ed, db, tr, (c, productId) =>
                    {
                        PromptKeywordOptions split = new PromptKeywordOptions(StringTable.ElevationSplitPromptMessage());
                        split.Keywords.Add(StringTable.ElevationSplitEqualMessage(), StringTable.ElevationSplitEqualLocal(), StringTable.ElevationSplitEqualGlobal());
                        split.Keywords.Add(StringTable.ElevationSplitFixedMessage(), StringTable.ElevationSplitFixedLocal(), StringTable.ElevationSplitFixedGlobal());
                        split.Keywords.Add(StringTable.ElevationSplitFitMessage(), StringTable.ElevationModeLocal(), StringTable.ElevationSplitFitGlobal());
                        PromptResult mr = ed.GetKeywords(split);
                        if (mr.Status != PromptStatus.OK)
                            return null;
                        if (mr.StringResult == StringTable.ElevationSplitFixedMessage())
                        {
                            PromptDoubleOptions width = new PromptDoubleOptions(StringTable.ElevationSplitWidthPromptMessage())
                            {
                                AllowNegative = false,
                                AllowZero = false
                            };
                            PromptDoubleResult wr = ed.GetDouble(width);
                            if (wr.Status != PromptStatus.OK)
                                return null;
                            return ElevationEdit.SetWidth(c, productId, wr.Value);
                        }
                        return ElevationEdit.SetMode(c, productId,
                            mr.StringResult == StringTable.ElevationSplitFitMessage() ? WidthMode.Fit : WidthMode.Proportional);
                    });
                }
                else if (choice == StringTable.ElevationBoundaryMessage())
                {
                    // Negative values are allowed, so the offset is signed; only zero is refused.
                    commit = EditSelectedMember(ed, db, tr, (group, productId) =>
                    {
                        PromptDoubleOptions pdo = new PromptDoubleOptions(StringTable.ElevationBoundaryPromptMessage())
                        {
                            AllowNegative = true,
                            AllowZero = false
                        };
                        PromptDoubleResult pdr = ed.GetDouble(pdo);
                        if (pdr.Status != PromptStatus.OK)
                            return null;

                        // The layout is computed from the products now stored for each member,
                        // skipping members whose product no longer loads, so the boundary moves
                        // relative to the current positions.
                        Dictionary<string, Product> productMap = group.Members
                            .Select(m => ProductStore.LoadOrNull(db, tr, m.ProductId))
                            .Where(p => p != null)
                            .ToDictionary(p => p.Id, p => p);
                        ElevationLayout layout = ElevationEngine.Compute(group, productMap);
                        ElevationGroup updated = ElevationEdit.MoveBoundary(group, layout, productId, pdr.Value, out string error, null);
                        // An empty error string means success; any text aborts the edit and is
                        // shown to the user.
                        if (error.Length > 0)
                        {
                            ed.WriteMessage(StringTable.StringAt118() + error);
                            return null;
                        }
                        return updated;
                    });
                }
                else if (choice == StringTable.ElevationTrimMessage())
                {
                    // Both trims accept zero, because AllowZero is left unset; Enter keeps each
                    // current value, and cancelling the second prompt also drops the first answer.
                    commit = EditGroup(ed, db, tr, c =>
                    {
                        PromptDoubleOptions ltOpt = new PromptDoubleOptions(string.Format(StringTable.ElevationLeftTrimPromptMessage(), c.LeftTrim))
                        {
                            AllowNone = true,
                            AllowNegative = false,
                            DefaultValue = c.LeftTrim,
                            UseDefaultValue = true
                        };
                        PromptDoubleResult ltr = ed.GetDouble(ltOpt);
                        if (ltr.Status != PromptStatus.OK)
                            return null;
                        PromptDoubleOptions rtOpt = new PromptDoubleOptions(string.Format(StringTable.ElevationRightTrimPromptMessage(), c.RightTrim))
                        {
                            AllowNone = true,
                            AllowNegative = false,
                            DefaultValue = c.RightTrim,
                            UseDefaultValue = true
                        };
                        PromptDoubleResult rtr = ed.GetDouble(rtOpt);
                        if (rtr.Status != PromptStatus.OK)
                            return null;
                        ElevationGroup trimGroup = c.Clone();
                        trimGroup.LeftTrim = ltr.Value;
                        trimGroup.RightTrim = rtr.Value;
                        return trimGroup;
                    });
                }
                else if (choice == StringTable.ElevationHeightMessage())
                {
                    // The three heights are asked in a fixed order on one clone; cancelling any of
                    // them returns null, so none of the new values are applied.
                    commit = EditGroup(ed, db, tr, c =>
                    {
                        ElevationGroup boundaryGroup = c.Clone();
                        double? bo1 = PromptBoundaryHeight(ed, StringTable.ElevationBaseHeightLabel(), boundaryGroup.BaseHeight);
                        if (!bo1.HasValue)
                            return null;
                        boundaryGroup.BaseHeight = bo1.Value;
                        double? bo2 = PromptBoundaryHeight(ed, StringTable.ElevationWallBottomLabel(), boundaryGroup.WallBottom);
                        if (!bo2.HasValue)
                            return null;
                        boundaryGroup.WallBottom = bo2.Value;
                        double? bo3 = PromptBoundaryHeight(ed, StringTable.ElevationTopLineLabel(), boundaryGroup.TopLine);
                        if (!bo3.HasValue)
                            return null;
                        boundaryGroup.TopLine = bo3.Value;
                        return boundaryGroup;
                    });
                }
                else
                {
                    // An unmatched keyword commits nothing.
                    commit = false;
                }
                if (commit)
                    tr.Commit();
            }
            catch (System.Exception ex)
            {
                // Failures are traced and reported; the transaction is left uncommitted, so its
                // changes roll back.
                System.Diagnostics.Trace.WriteLine(ex);
                // Two marker strings in the exception message are replaced with escaped forms
                // before the message is written to the command line.
                ed.WriteMessage(StringTable.ElevationFailurePrefix() + ex.Message.Replace(StringTable.CommandNextCommandMarker(), StringTable.CommandNextCommandEscaped()).Replace(StringTable.CommandCurrentMarker(), StringTable.CommandCurrentEscaped()));
            }
            // Runs after every edit path, whether it succeeded, was cancelled or threw, but not
            // after the Create path or an early return.
            PaletteHost.ScheduleRefresh();
        }

        /// <summary>
        /// Picks a layer from cabinet size: e.g. Height 2000 gives UpperCabinet; Height 900 with no
        /// kick and Depth 400 gives ShallowAppliance; Height 900 with a 100 kick gives BaseCabinet.
        /// The height test is checked first, so a tall shallow unit counts as upper.
        /// </summary>
        private static ElevationLayer AutoLayer(CabinetSpec c)
        {
            if (c.Height >= 1600)
                return ElevationLayer.UpperCabinet;
            if (c.EffectiveKickHeight <= 1e-6 && c.Depth <= 450)
                return ElevationLayer.ShallowAppliance;
            return ElevationLayer.BaseCabinet;
        }

        /// <summary>
        /// Uses the first ApplianceZero view that shows doors and has no cut height, otherwise the
        /// product's first view; First throws when a product has no views.
        /// </summary>
        private static double ProductX(Product p)
        {
            ViewPlacement v = p.Views.FirstOrDefault(x => x.Kind == ViewKind.ApplianceZero && x.ShowDoors && !x.CutAt.HasValue)
                ?? p.Views.First();
            return v.OriginX;
        }

        /// <summary>
        /// Same view choice as ProductX, so X and Y always come from the same view.
        /// </summary>
        private static double ProductY(Product p)
        {
            ViewPlacement v = p.Views.FirstOrDefault(x => x.Kind == ViewKind.ApplianceZero && x.ShowDoors && !x.CutAt.HasValue)
                ?? p.Views.First();
            return v.OriginY;
        }

        /// <summary>
        /// Returns an empty list on cancel, so callers treat cancel and an empty selection the same
        /// way.
        /// </summary>
        private static List<Product> SelectProducts(Editor ed, Database db, Transaction tr, string prompt)
        {
            PromptSelectionOptions opts = new PromptSelectionOptions { MessageForAdding = prompt };
            PromptSelectionResult sel = ed.GetSelection(opts);
            List<Product> products = new List<Product>();
            if (sel.Status != PromptStatus.OK)
                return products;
            // Several entities can link to one product; the set keeps only the first entity for
            // each product id, and products without a cabinet are skipped.
            HashSet<string> seen = new HashSet<string>();
            foreach (SelectedObject so in sel.Value)
            {
                if (so == null)
                    continue;
                ProductLink link = BoardConverter.ReadLink(tr.GetObject(so.ObjectId, OpenMode.ForRead));
                if (link == null || !seen.Add(link.ProductId))
                    continue;
                Product p = ProductStore.LoadOrNull(db, tr, link.ProductId);
                if (p != null && p.Cabinet != null)
                    products.Add(p);
            }
            return products;
        }

        /// <summary>
        /// Refuses the whole selection if any product already belongs to a group, so a product
        /// never joins two groups this way.
        /// </summary>
        private static bool CreateGroup(Editor ed, Database db, Transaction tr)
        {
            List<Product> products = SelectProducts(ed, db, tr, StringTable.ElevationSelectPrompt());
            if (products.Count == 0)
            {
                ed.WriteMessage(StringTable.ElevationNoCabinetFoundMessage());
                return false;
            }

            ElevationGroup exists = products
                .Select(p => ElevationStore.FindGroup(db, tr, p.Id))
                .FirstOrDefault(g => g != null);
            if (exists != null)
            {
                ed.WriteMessage(StringTable.ElevationAlreadyInGroupPrefix() + exists.Name + StringTable.ElevationAlreadyInGroupSuffix());
                return false;
            }

            ElevationGroup group = new ElevationGroup
            {
                Name = StringTable.ElevationGroupDefaultNameMessage() + (ElevationStore.LoadAll(db, tr).Count + 1).ToString()
            };
            // Members are numbered 0, 1, 2… from left to right by ProductX, and each starts in
            // Proportional mode.
            int next = 0;
            foreach (Product p in products.OrderBy(ProductX))
            {
                group.Members.Add(new ElevationMember
                {
                    ProductId = p.Id,
                    Layer = AutoLayer(p.Cabinet),
                    Order = next++,
                    Mode = WidthMode.Proportional
                });
            }
            // The default wall length is the larger of the two layer width sums: base widths 600
            // and 600 plus a shallow appliance of 900 give lower 1200 and upper 900, so 1200 is
            // offered.
            double lower = products.Where(p => AutoLayer(p.Cabinet) != ElevationLayer.ShallowAppliance).Sum(p => p.Cabinet.Width);
            double upper = products.Where(p => AutoLayer(p.Cabinet) == ElevationLayer.ShallowAppliance).Sum(p => p.Cabinet.Width);
            PromptDoubleOptions len = new PromptDoubleOptions(string.Format(StringTable.ElevationWallLengthPromptMessage(), Math.Max(lower, upper)))
            {
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = Math.Max(lower, upper),
                UseDefaultValue = true
            };
            PromptDoubleResult lr = ed.GetDouble(len);
            if (lr.Status != PromptStatus.OK)
                return false;
            group.WallLength = lr.Value;
            // The group origin takes the leftmost X of all selected products.
            group.OriginX = products.Min(ProductX);
            List<Product> lowerProducts = products.Where(p => AutoLayer(p.Cabinet) != ElevationLayer.ShallowAppliance).ToList();
            // Y comes from the lowest non-shallow product; with only shallow appliances, the
            // group's WallBottom as set on the new object is subtracted from their lowest Y.
            group.OriginY = lowerProducts.Count > 0
                ? lowerProducts.Min(ProductY)
                : products.Min(ProductY) - group.WallBottom;
            // The true flag is passed only when a group is created here; the edit paths pass
            // false.
            return ElevationSync.ApplyElevation(db, tr, ed, group, true);
        }

        /// <summary>
        /// Adds products one at a time to a running copy of the group, so later products see the
        /// ones inserted before them.
        /// </summary>
        private static bool AddProducts(Editor ed, Database db, Transaction tr)
        {
            ElevationGroup group = SelectGroup(ed, db, tr, StringTable.ElevationInsertGroupPrompt());
            if (group == null)
                return false;
            List<Product> products = SelectProducts(ed, db, tr, StringTable.ElevationInsertSelectPrompt());
            if (products.Count == 0)
                return false;

            ElevationGroup current = group;
            foreach (Product product in products)
            {
                // Products already in any group are reported and skipped, while the rest of the
                // selection is still inserted.
                if (ElevationStore.FindGroup(db, tr, product.Id) != null)
                {
                    ed.WriteMessage(StringTable.StringAt118() + product.Name + StringTable.ElevationAlreadyMemberSuffix());
                    continue;
                }
                // Manual placement flags and auto origins are cleared and saved, so the product
                // carries no user-placed position when ApplyElevation runs.
                foreach (ViewPlacement view in product.Views)
                {
                    view.UserPlaced = false;
                    view.AutoOriginX = null;
                    view.AutoOriginY = null;
                }
                ProductStore.Save(db, tr, product);
                Dictionary<string, Product> productMap = current.Members
                    .Select(m => ProductStore.LoadOrNull(db, tr, m.ProductId))
                    .Where(p => p != null)
                    .ToDictionary(p => p.Id, p => p);
                // The insert position is one past the highest order of members lying left of the
                // new product, or 0 if none do: with members 0, 1, 2 at X 0, 600, 1200, a product
                // at X 900 gets order 2.
                int order = current.Members
                    .Where(m => productMap.TryGetValue(m.ProductId, out Product other) && ProductX(other) < ProductX(product))
                    .Select(m => m.Order + 1)
                    .DefaultIfEmpty(0)
                    .Max();
                current = ElevationEdit.Insert(current, product.Id, AutoLayer(product.Cabinet), order, WidthMode.Proportional, 0);
            }
            // The group is synced once after all inserts; if every product was skipped, the
            // unchanged group is still applied.
            return ElevationSync.ApplyElevation(db, tr, ed, current, false);
        }

        /// <summary>
        /// Resolves a picked entity to the group containing its product, writing a message and
        /// returning null when the entity has no product link or the product is in no group.
        /// </summary>
        private static ElevationGroup SelectGroup(Editor ed, Database db, Transaction tr, string prompt)
        {
            PromptEntityResult pr = ed.GetEntity(prompt);
            if (pr.Status != PromptStatus.OK)
                return null;
            ProductLink link = BoardConverter.ReadLink(tr.GetObject(pr.ObjectId, OpenMode.ForRead));
            if (link == null)
            {
                ed.WriteMessage(StringTable.ElevationEntityMustBeCabinetMessage());
                return null;
            }
            ElevationGroup group = ElevationStore.FindGroup(db, tr, link.ProductId);
            if (group == null)
                ed.WriteMessage(StringTable.ElevationMemberNotFoundMessage());
            return group;
        }

        /// <summary>
        /// When exactly one group exists, the prompt names it, and Enter or any other non-OK status
        /// returns that group; with zero or several groups those cases return null.
        /// </summary>
        internal static ElevationGroup ChooseElevationGroup(Editor ed, Database db, Transaction tr, IReadOnlyList<ElevationGroup> groups)
        {
            PromptEntityOptions opts = new PromptEntityOptions(
                StringTable.ElevationEntityPromptPrefix() +
                (groups.Count == 1 ? StringTable.ElevationOrEnterLabel() + groups[0].Name + StringTable.StringAt54() : StringTable.ElevationOr()) +
                StringTable.ElevationEntityPromptSuffix()) { AllowNone = true };
            PromptEntityResult pr = ed.GetEntity(opts);
            if (pr.Status == PromptStatus.None)
            {
                if (groups.Count != 1)
                    return null;
                return groups[0];
            }
            if (pr.Status != PromptStatus.OK)
            {
                if (groups.Count != 1)
                    return null;
                return groups[0];
            }
            ProductLink link = BoardConverter.ReadLink(tr.GetObject(pr.ObjectId, OpenMode.ForRead));
            if (link == null)
            {
                ed.WriteMessage(StringTable.ElevationPickMustBeCabinetMessage());
                return null;
            }
            // Picking a grouped cabinet returns its stored group; picking an ungrouped cabinet
            // builds a new unsaved group for it, numbered after the existing groups.
            ElevationGroup group = ElevationStore.FindGroup(db, tr, link.ProductId);
            if (group != null)
                return group;

            Product product = ProductStore.LoadOrNull(db, tr, link.ProductId);
            if (product?.Cabinet == null)
            {
                ed.WriteMessage(StringTable.ElevationBlockTagNotFoundMessage());
                return null;
            }
            return BuildElevationGroup(product, groups.Count + 1);
        }

        /// <summary>
        /// Derives a one-member group from a single cabinet. For a base cabinet of height 870:
        /// bottom 870, gap max(1070, 1500) = 1500, top max(2200, 2200) = 2200. For an upper cabinet
        /// of height 2100: bottom 800, gap 1500, top 2100. For a shallow appliance of height 900:
        /// bottom 800, gap 1500, top 2400. TotalHeight is at least 2400 in every case.
        /// </summary>
        internal static ElevationGroup BuildElevationGroup(Product product, int groupIndex)
        {
            CabinetSpec spec = product.Cabinet;
            ElevationLayer layer = AutoLayer(spec);
            double x = ProductX(product);
            double y = ProductY(product);
            double wall = Math.Max(spec.Width, layer == ElevationLayer.ShallowAppliance ? spec.Width : spec.Width);
            double bottom = layer == ElevationLayer.BaseCabinet ? spec.Height : 800;
            double gap = layer == ElevationLayer.ShallowAppliance ? 1500 : Math.Max(bottom + 200, 1500);
            double top = layer == ElevationLayer.ShallowAppliance
                ? gap + spec.Height
                : layer == ElevationLayer.UpperCabinet
                    ? spec.Height
                    : Math.Max(2200, gap + 700);
            ElevationGroup group = new ElevationGroup
            {
                Name = string.Format(StringTable.ElevationNewGroupNameFormat(), (object)product.Name, (object)groupIndex),
                WallLength = wall,
                TotalHeight = Math.Max(top, 2400),
                TotalDepth = layer == ElevationLayer.ShallowAppliance ? 600 : spec.Depth,
                WallDepth = layer == ElevationLayer.ShallowAppliance ? spec.Depth : 350,
                WallGap = spec.WallGap,
                BaseHeight = bottom,
                WallBottom = gap,
                TopLine = top,
                KickHeight = layer == ElevationLayer.ShallowAppliance ? (double?)null : spec.KickHeight ?? spec.KickHeightDefault,
                KickSetback = spec.KickSetback,
                ContinuousKick = spec.ContinuousKick,
                HandleEnabled = spec.Handle.Enabled,
                Wall = spec.Wall,
                OriginX = x,
                OriginY = layer == ElevationLayer.ShallowAppliance ? y - gap : y,
                SyncAppearance = true
            };
            // End panels map to left and right flags, and each rear filler comes from the first
            // panel on that side, or false when that side has none.
            group.Members.Add(new ElevationMember
            {
                ProductId = product.Id,
                Layer = layer,
                Mode = WidthMode.Proportional,
                FixedWidth = spec.Width,
                Order = 0,
                DepthOverride = spec.Depth,
                LeftPanel = spec.EndPanels.Any(e => e.Left),
                RightPanel = spec.EndPanels.Any(e => !e.Left),
                LeftPanelRearFiller = spec.EndPanels.FirstOrDefault(e => e.Left)?.RearFiller ?? false,
                RightPanelRearFiller = spec.EndPanels.FirstOrDefault(e => !e.Left)?.RearFiller ?? false
            });
            return group;
        }

        /// <summary>
        /// A null result from the edit callback means the user cancelled, so false is returned and
        /// nothing is committed.
        /// </summary>
        private static bool EditGroup(Editor ed, Database db, Transaction tr, System.Func<ElevationGroup, ElevationGroup> edit)
        {
            ElevationGroup group = SelectGroup(ed, db, tr, StringTable.ElevationEditGroupPrompt());
            if (group == null)
                return false;
            ElevationGroup edited = edit(group);
            return edited != null && ElevationSync.ApplyElevation(db, tr, ed, edited, false);
        }

        /// <summary>
        /// The picked entity must link to a product that belongs to a group; otherwise one
        /// not-found message covers both cases.
        /// </summary>
        private static bool EditSelectedMember(Editor ed, Database db, Transaction tr,
            System.Func<ElevationGroup, string, ElevationGroup> edit)
        {
            PromptEntityResult pr = ed.GetEntity(StringTable.ElevationMemberPrompt());
            if (pr.Status != PromptStatus.OK)
                return false;
            ProductLink link = BoardConverter.ReadLink(tr.GetObject(pr.ObjectId, OpenMode.ForRead));
            ElevationGroup group = link == null ? null : ElevationStore.FindGroup(db, tr, link.ProductId);
            if (group == null || link == null)
            {
                ed.WriteMessage(StringTable.ElevationNotFoundMessage());
                return false;
            }
            ElevationGroup edited = edit(group, link.ProductId);
            return edited != null && ElevationSync.ApplyElevation(db, tr, ed, edited, false);
        }

        /// <summary>
        /// Enter accepts the current height as the default; zero and negative values are refused,
        /// and null signals cancel to the caller.
        /// </summary>
        private static double? PromptBoundaryHeight(Editor ed, string label, double current)
        {
            PromptDoubleOptions opt = new PromptDoubleOptions(string.Format(StringTable.ElevationHeightPromptMessage(), label, current))
            {
                AllowNone = true,
                AllowNegative = false,
                AllowZero = false,
                DefaultValue = current,
                UseDefaultValue = true
            };
            PromptDoubleResult r = ed.GetDouble(opt);
            if (r.Status != PromptStatus.OK)
                return null;
            return r.Value;
        }
    }
}
