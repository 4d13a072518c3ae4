/*
 * Provides the plugin's AutoCAD commands: creating boards and cabinets, cutting section views,
 * editing cabinet parameters, switching automatic dimensions, restoring followed values,
 * inspecting products, rebuilding drawings and adding views. Each command checks the license,
 * takes the active document, gathers input through HUD-wrapped prompts, and reads products from
 * ProductStore inside an OpenCloseTransaction. Edits are made on in-memory Product objects. They
 * are written back in a separate write transaction that saves the product, regenerates its board
 * entities through BoardWriter and commits. Elevation groups tie several products together, so the
 * section, rebuild and view commands also refresh group products through ElevationEngine and
 * ElevationSync. Private helpers share entity picking, numeric prompts and outcome saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Capture;
using App.Strings;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench.Admin;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using STransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace Zennevio.Cad
{
    /// <summary>
    /// The class declares no fields. State between prompts lives in each command's locals, and
    /// state between commands lives in the drawing database through the stores.
    /// </summary>
    public sealed class Commands
    {
        /// <summary>SJ2_BOARD — 단일 판재 생성.</summary>
        [CommandMethod("SJ2_BOARD")]
        public void CreateBoard()
        {
            // Ensure receives a string-table entry specific to this command. A false result ends
            // the command before any prompt appears.
            if (!LicenseHost.Ensure(StringTable.StringAt470())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to prompt on, so the command ends without a
            // message.
            if (Document == null) return;
            Editor Editor = Document.Editor;

            // Only the X and Y of this point are used later; they become the board's placement
            // origin.
            PromptPointResult Picked = PromptHud.GetPointWithHudText(Editor, StringTable.StringAt471(), null);
            if (Picked.Status != PromptStatus.OK) return;

            // Height is asked only when Width was answered. A cancel at either prompt leaves a
            // null, and the check below ends the command. Pressing Enter accepts the default
            // shown, 800 for width and 720 for height.
            double? Width = PromptDouble(Editor, StringTable.StringAt28(), 800);
            double? Height = Width == null ? null : PromptDouble(Editor, StringTable.StringAt31(), 720);
            if (Width == null || Height == null) return;

            // Thickness is fixed at 18 here. The Z of the picked point is not used.
            Product Product = ProductFactory.SingleBoard(StringTable.StringAt36(), Width.Value, Height.Value, 18, Picked.Value.X, Picked.Value.Y);
            // Nothing reaches the database unless Commit runs; an exception in Save or Regenerate
            // disposes the transaction uncommitted, which aborts it.
            using (Transaction Txn = Document.Database.TransactionManager.StartTransaction())
            {
                // Save comes before Regenerate in the same transaction, so the drawn entities are
                // produced from the model that was just stored.
                ProductStore.Save(Document.Database, Txn, Product);
                BoardWriter.Regenerate(Document.Database, Txn, Product, false, false, null);
                Txn.Commit();
            }
            // Width and Height are nullable, but both were checked non-null above, so the message
            // shows their values.
            Editor.WriteMessage(string.Format(StringTable.StringAt472(), Width, Height));
        }

        /// <summary>SJ2_CABINET — 기본장 생성: 템플릿 선택 → 치수 입력 → 모델 생성 → 도면층에 즉시 배치.</summary>
        [CommandMethod("SJ2_CABINET")]
        public void CreateCabinet()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt473())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            // Settings are loaded once here and passed into PlaceCabinet, which would otherwise
            // load them again.
            var Admin = AdminSettings.Load(null);
            var General = Admin.General;
            // The default template is looked up by the admin's id and name. If the catalog finds
            // neither, the base template is used, so First is never null.
            CabinetTemplate First = TemplateCatalog.FindDefault(General.DefaultTemplateId, General.DefaultTemplate) ?? TemplateCatalog.Base();
            // Stored user templates. Their keyword is offered only when this list is non-empty, so
            // PickCustom is never handed an empty list.
            IReadOnlyList<CabinetTemplate> Custom = TemplateStore.List();

            // The prompt text embeds the default template's name. AllowNone lets Enter accept that
            // default.
            var TypeOptions = new PromptKeywordOptions(StringTable.StringAt474() + First.Name + StringTable.StringAt475())
            { AllowNone = true };
            TypeOptions.Keywords.Add(StringTable.StringAt476(), StringTable.StringAt135(), StringTable.StringAt477());
            TypeOptions.Keywords.Add(StringTable.StringAt478(), StringTable.StringAt134(), StringTable.StringAt479());
            TypeOptions.Keywords.Add(StringTable.StringAt480(), StringTable.StringAt481(), StringTable.StringAt482());
            if (Custom.Count > 0)
                TypeOptions.Keywords.Add(StringTable.StringAt483(), StringTable.StringAt207(), StringTable.StringAt484());

            PromptResult TypeResult = PromptHud.GetKeywordWithHud(Editor, TypeOptions, null);
            // Only OK and None go on. Cancel or Error end the command.
            if (TypeResult.Status != PromptStatus.OK && TypeResult.Status != PromptStatus.None) return;

            // Enter (None) selects the admin default First. Each matched keyword picks its catalog
            // template. The custom keyword goes through PickCustom, which can return null. Any
            // other OK result falls to the base template.
            CabinetTemplate? Selected = TypeResult.Status != PromptStatus.OK ? First :
                (TypeResult.StringResult == StringTable.StringAt478() ? TemplateCatalog.Wall()
                : TypeResult.StringResult == StringTable.StringAt480() ? TemplateCatalog.Tall()
                : TypeResult.StringResult == StringTable.StringAt483() ? PickCustom(Editor, Custom)
                : TemplateCatalog.Base());
            // Null here means the user backed out of the custom template list.
            if (Selected == null) return;

            PlaceCabinet(Document, Selected, Admin);
        }

        /// <summary>규격 캐비닛 생성 공통 루틴 — 치수 입력 → 모델 생성 → 도면층에 즉시 배치.</summary>
        internal static bool PlaceCabinet(Document Document, CabinetTemplate Selected, AdminSettings? Adm = null)
        {
            // Returns true only after the cabinet is stored and drawn. Any cancelled prompt or
            // factory failure returns false, so callers can tell whether a cabinet was placed.
            Editor Editor = Document.Editor;
            // Callers that pass no settings get a fresh load.
            var Admin = Adm ?? AdminSettings.Load(null);
            // True when a stored system copy of this template id exists.
            bool Builtin = TemplateStore.LoadSystem(Selected.Id) != null;
            // A catalog built-in with no stored system copy gets the admin's default materials and
            // hardware through SeedFromAdmin. Any other template is cloned, so the prompts and the
            // factory below work on Draft rather than on Selected.
            CabinetTemplate Draft = TemplateCatalog.IsBuiltin(Selected.Id) && !Builtin
                ? SeedFromAdmin(Selected, Admin) : Selected.Clone();
            // The point prompt names the template being placed.
            PromptPointResult Picked = PromptHud.GetPointWithHudText(Editor, string.Concat(StringTable.StringAt485(), Draft.Name, StringTable.StringAt486()), null);
            if (Picked.Status != PromptStatus.OK) return false;
            // Each dimension defaults to the template prototype's value and is asked only when the
            // previous one was answered. PromptDouble refuses zero and negative input.
            double? Width = PromptDouble(Editor, StringTable.StringAt28(), Draft.Prototype.Width);
            double? Depth = Width == null ? null : PromptDouble(Editor, StringTable.StringAt30(), Draft.Prototype.Depth);
            double? Height = Depth == null ? null : PromptDouble(Editor, StringTable.StringAt31(), Draft.Prototype.Height);
            if (Width == null || Depth == null || Height == null) return false;

            // The factory receives the nullable dimensions. On failure it returns null and fills
            // Reason, which is printed after the StringAt118 prefix.
            Product? Built = CabinetFactory.Create(Draft, Width, Depth, Height, Picked.Value.X, Picked.Value.Y, out string Reason);
            if (Built == null) { Editor.WriteMessage(string.Concat(StringTable.StringAt118(), Reason)); return false; }
            // View spacing from the admin settings shifts the generated views before they are
            // saved; the 500 baseline is explained at ApplyTemplateViews.
            ApplyTemplateViews(Built, Admin.Drawing.ViewSpacing);
            using (Transaction Txn = Document.Database.TransactionManager.StartTransaction())
            {
                ProductStore.Save(Document.Database, Txn, Built);
                BoardWriter.Regenerate(Document.Database, Txn, Built, false, false, null);
                Txn.Commit();
            }
            // The summary reports the template name, the three dimensions, and the board and hole
            // counts of the built product.
            Editor.WriteMessage(string.Format(StringTable.StringAt487(),
                Draft.Name, Width, Depth, Height, Built.Boards.Count, Built.Holes.Count));
            // Factory warnings are printed after the summary, each with the StringAt488 prefix.
            foreach (string Warning in Built.Warnings)
                Editor.WriteMessage(StringTable.StringAt488() + Warning);
            return true;
        }

        /// <summary>
        /// SJ2_SECTION cuts a section through the view of a picked board. If the board's product
        /// belongs to an elevation group with loadable members, the cut is made on the group's
        /// composite product and stored on the group. Otherwise it is added to the picked product
        /// itself.
        /// </summary>
        [CommandMethod("SJ2_SECTION")]
        public void Section()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt489())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            (ProductLink Board, Product Model)? Hit;
            // Group data is gathered inside the read transaction, so the later steps can use it
            // after that transaction has closed.
            ElevationGroup? ActiveGroup = null;
            List<Product> GroupMembers = new List<Product>();
            List<Product> GeneratedMembers = new List<Product>();
            // This transaction is only for reading; the write happens later in a separate
            // transaction.
            using (OpenCloseTransaction LoadTxn = Document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Hit = PromptEntity(Editor, LoadTxn, Document.Database, StringTable.StringAt490());
                if (Hit != null)
                {
                    // The group is looked up by the picked product's id. A product outside any
                    // group leaves ActiveGroup null and takes the single-product path.
                    ActiveGroup = ElevationStore.FindGroupByNameOrProduct(Document.Database, LoadTxn, Hit.Value.Board.ProductId);
                    if (ActiveGroup != null)
                    {
                        // Members whose product fails to load are skipped, so GroupMembers can be
                        // shorter than the group's member list.
                        foreach (ElevationMember Member in ActiveGroup.Members)
                        {
                            Product? Loaded = ProductStore.Load(Document.Database, LoadTxn, Member.ProductId);
                            if (Loaded != null) GroupMembers.Add(Loaded);
                        }
                        foreach (string Id in ActiveGroup.GeneratedProductIds)
                        {
                            Product? Loaded = ProductStore.Load(Document.Database, LoadTxn, Id);
                            if (Loaded != null) GeneratedMembers.Add(Loaded);
                        }
                    }
                }
            }

            // Null means the pick was cancelled, or it hit something that is not a stored board;
            // PromptEntity has already printed the reason.
            if (Hit == null) return;
            ProductLink SelectedBoard = Hit.Value.Board;
            Product Product = Hit.Value.Model;
            // The view the picked entity was drawn in, matched by the link's ViewId. Without it
            // there is no view frame to map the cut point into.
            ViewPlacement? FirstView = Product.Views.FirstOrDefault(View => View.Key == SelectedBoard.ViewId);
            if (FirstView == null)
            {
                Editor.WriteMessage(StringTable.StringAt491());
                return;
            }

            var ModeOptions = new PromptKeywordOptions(StringTable.StringAt492())
            { AllowNone = true };
            ModeOptions.Keywords.Add(StringTable.StringAt493(), StringTable.StringAt494(), StringTable.StringAt495());
            ModeOptions.Keywords.Add(StringTable.StringAt496(), StringTable.StringAt136(), StringTable.StringAt497());
            // The first keyword is the default, so Enter and that keyword both select target mode.
            ModeOptions.Keywords.Default = StringTable.StringAt493();
            PromptResult ModeResult = PromptHud.GetKeywordWithHud(Editor, ModeOptions, null);
            if (ModeResult.Status != PromptStatus.OK && ModeResult.Status != PromptStatus.None) return;
            // TargetMode decides which screen coordinate of the picked point locates the cut: X in
            // target mode, Y otherwise. It is also passed on to Sections.TryCreate.
            bool TargetMode = ModeResult.Status != PromptStatus.OK || ModeResult.StringResult == StringTable.StringAt493();

            // CurrentUserCoordinateSystem maps UCS to world coordinates. Transforming the pick by
            // it puts the point in the same space as the stored view origins.
            Matrix3d Ucs = Editor.CurrentUserCoordinateSystem;
            PromptPointResult CutPoint = PromptHud.GetPointWithHudText(Editor, TargetMode ? StringTable.StringAt499() : StringTable.StringAt498(), null);
            if (CutPoint.Status != PromptStatus.OK) return;
            Point3d CutUcs = CutPoint.Value.TransformBy(Ucs);

            // The group path needs at least one loaded member; otherwise the code falls through to
            // the single-product cut below.
            if (ActiveGroup != null && GroupMembers.Count > 0)
            {
                // Members are keyed by Id with ordinal comparison. ToDictionary throws if two
                // loaded members share an Id.
                var Members = GroupMembers.ToDictionary(Member => Member.Id, StringComparer.Ordinal);
                Product Composite = ElevationEngine.BuildComposite(ActiveGroup, Members, GeneratedMembers, true);
                // A composite with no views has nothing to cut, so the command stops with a
                // message.
                if (Composite.Views.Count == 0)
                {
                    Editor.WriteMessage(StringTable.StringAt500());
                    return;
                }
                string FirstKey = FirstView.Key;
                // If the picked view's key is one of the three shared keys, the composite view
                // with that key is used as the base. Any other key falls back to the StringAt501
                // key. When the composite lacks the chosen key, its first view is used.
                bool SharedKey = FirstKey == StringTable.StringAt501() || FirstKey == StringTable.StringAt502() || FirstKey == StringTable.StringAt196();
                string BaseKey = SharedKey ? FirstView.Key : StringTable.StringAt501();
                ViewPlacement BaseView = Composite.Views.FirstOrDefault(View => View.Key == BaseKey) ?? Composite.Views[0];
                // Converts the picked screen coordinate back into a model coordinate measured in
                // the picked product's own view frame.
                double LocalX = ViewProjection.ToModel(FirstView, TargetMode, TargetMode ? CutUcs.X : CutUcs.Y);
                double GroupOffset = 0;
                // When the picked product is the composite itself no shift is needed. Otherwise
                // GroupOffset carries the product-local coordinate into the composite's frame.
                if (Product.Id != Composite.Id)
                {
                    // ViewAxes.Of returns two axes for the view kind. Item1 is used in target mode
                    // and Item2 otherwise, and the chosen axis decides how the offset is computed.
                    Axis Fixed = ViewAxes.Of(FirstView.Kind).Item1;
                    Axis Horizontal = ViewAxes.Of(FirstView.Kind).Item2;
                    Axis PointAxis = TargetMode ? Fixed : Horizontal;
                    // For the X axis the offset is the product's front-view origin, preferring
                    // AutoOriginX, minus the group origin. For example, an auto origin of 2600
                    // with a group origin of 2000 gives 600. Without a front view, the picked
                    // view's origin minus the base view's origin is used.
                    if (PointAxis == Axis.X)
                    {
                        ViewPlacement? Front = Product.Views.FirstOrDefault(View => View.Key == StringTable.StringAt501());
                        GroupOffset = Front == null ? FirstView.OriginX - BaseView.OriginX : (Front.AutoOriginX ?? Front.OriginX) - ActiveGroup.OriginX;
                    }
                    else if (PointAxis == Axis.Z)
                    {
                        // Same rule as the X case, applied to the vertical origins.
                        ViewPlacement? Front = Product.Views.FirstOrDefault(View => View.Key == StringTable.StringAt501());
                        GroupOffset = Front == null ? FirstView.OriginY - BaseView.OriginY : (Front.AutoOriginY ?? Front.OriginY) - ActiveGroup.OriginY;
                    }
                    else
                    {
                        // For the remaining axis the offset is how much shallower this cabinet is
                        // than the group depth, clamped at 0. For example, a group depth of 600
                        // and a cabinet depth of 350 give 250. Wall members aligned to the back,
                        // and products without a cabinet, keep 0.
                        double ClosedDepth = ElevationEngine.GroupDepthOf(ActiveGroup, GroupMembers);
                        ElevationMember? CurrentMember = ActiveGroup.Find(Product.Id);
                        if (Product.Cabinet != null && !(CurrentMember?.Layer == ElevationLayer.Wall && CurrentMember.WallAlign == ElevationWallAlign.Back))
                            GroupOffset = Math.Max(0, ClosedDepth - Product.Cabinet.Depth);
                    }
                }
                // SignOf gives multipliers for the base view's horizontal and vertical directions.
                // For example, an origin X of 1000, SignH of -1, LocalX of 200 and an offset of
                // 600 give x = 1000 - 800 = 200. The other coordinate keeps the picked UCS value.
                var (SignH, SignV) = ViewAxes.SignOf(BaseView.Kind);
                double x = TargetMode ? BaseView.OriginX + SignH * (LocalX + GroupOffset) : CutUcs.X;
                double y = TargetMode ? CutUcs.Y : BaseView.OriginY + SignV * (LocalX + GroupOffset);
                // TryCreate builds the section on the composite's base view. On failure its reason
                // is printed and nothing is stored.
                if (!Geometry2.Sections.TryCreate(Composite, BaseView.Key, x, y, TargetMode, out ViewPlacement CompositeSection, out string? CompositeReason))
                {
                    Editor.WriteMessage(string.Concat(StringTable.StringAt118(), CompositeReason));
                    return;
                }
                // The jig lets the user drag the new section. Enter (None) keeps the position
                // TryCreate gave; only OK moves it to the dragged point.
                var CompositeDrag = new PlacementJig(Composite, CompositeSection);
                PromptResult CompositeResult = Editor.Drag(CompositeDrag);
                if (CompositeResult.Status != PromptStatus.OK && CompositeResult.Status != PromptStatus.None) return;
                if (CompositeResult.Status == PromptStatus.OK) Geometry2.Sections.PlaceAt(Composite, CompositeSection, CompositeDrag.Picked.X, CompositeDrag.Picked.Y);
                // The section is attached to the group, not to a member product, and is saved with
                // the group below.
                ActiveGroup.Sections.Add(CompositeSection);
                // SaveGroup and RefreshGroupProducts run in one transaction, and both are
                // committed together. If either throws, the Dispose in finally runs without a
                // commit, and the transaction is aborted.
                var CompositeTxn = Document.Database.TransactionManager.StartTransaction();
                try
                {
                    ElevationStore.SaveGroup(Document.Database, CompositeTxn, ActiveGroup);
                    ElevationSync.RefreshGroupProducts(Document.Database, CompositeTxn, ActiveGroup, GroupMembers, GeneratedMembers);
                    CompositeTxn.Commit();
                    // The screen is refreshed before the message so the new section is already
                    // visible.
                    Editor.UpdateScreen();
                    Editor.WriteMessage(string.Concat(StringTable.StringAt503(), CompositeSection.Label, StringTable.StringAt504(), CompositeReason));
                }
                finally { CompositeTxn?.Dispose(); }
                return;
            }

            // The single-product path cuts the picked product's own view using the raw UCS
            // coordinates, with no group offset.
            if (!Geometry2.Sections.TryCreate(Product, FirstView.Key, CutUcs.X, CutUcs.Y, TargetMode, out ViewPlacement Section, out string? Reason))
            {
                Editor.WriteMessage(string.Concat(StringTable.StringAt118(), Reason));
                return;
            }
            var Drag = new PlacementJig(Product, Section);
            PromptResult DragResult = Editor.Drag(Drag);
            if (DragResult.Status != PromptStatus.OK && DragResult.Status != PromptStatus.None) return;
            // Same drag rule as the group path: only OK relocates the section.
            if (DragResult.Status == PromptStatus.OK) Geometry2.Sections.PlaceAt(Product, Section, Drag.Picked.X, Drag.Picked.Y);
            STransaction Txn = Document.Database.TransactionManager.StartTransaction();
            // AddPlaced yields an EditOutcome. SaveOutcome commits only when the outcome is Ok;
            // otherwise the Dispose here aborts the transaction.
            try { SaveOutcome(Editor, Document.Database, Txn, Geometry2.Sections.AddPlaced(Product, Section, Reason)); }
            finally { Txn?.Dispose(); }
        }

        /// <summary>SJ2_PARAM — 파라미터 설정 창. 입면 그룹 제품을 고르면 해당 층의 캐비닛을 연다.</summary>
        [CommandMethod("SJ2_PARAM")]
        public void ParamWindow()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt505())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;
            Database Db = Document.Database;

            Product? Product = null;
            // Starts as the StringAt5 entry, which is also the fallback when the picked link
            // carries no board id.
            string HighlightId = StringTable.StringAt5();
            using (OpenCloseTransaction Load = Db.TransactionManager.StartOpenCloseTransaction())
            {
                var Hit = PromptEntity(Editor, Load, Db, StringTable.StringAt506());
                // Returning inside the using block still disposes the read transaction.
                if (Hit == null) return;
                HighlightId = Hit.Value.Board.BoardId ?? StringTable.StringAt5();
                Product = Hit.Value.Model;

                // A product without a cabinet whose id starts with the StringAt129 prefix is
                // treated as a product generated for an elevation group. Rebuild uses the same
                // prefix in front of group ids.
                if (Product.Cabinet == null && Product.Id.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal))
                {
                    var Group = ElevationStore.FindGroupByNameOrProduct(Db, Load, Product.Id);
                    if (Group != null)
                    {
                        // Substrings of the id choose a layer: StringAt507 selects Structure and
                        // StringAt508 selects Wall, tested in that order. If neither matches, the
                        // request is null.
                        ElevationLayer? RequestedLayer = Product.Id.Contains(StringTable.StringAt507()) ? ElevationLayer.Structure
                            : Product.Id.Contains(StringTable.StringAt508()) ? ElevationLayer.Wall : (ElevationLayer?)null;
                        ElevationMember? Member = RequestedLayer == null ? null : Group.Members.FirstOrDefault(Item => Item.Layer == RequestedLayer.Value);
                        // With no layer match, or no request, the first member is used. An empty
                        // group leaves Member null, and the generated product stays selected.
                        Member ??= Group.Members.FirstOrDefault();
                        if (Member != null)
                        {
                            // The picked board belongs to the generated product, not to this
                            // member, so the highlight is reset to the StringAt5 entry.
                            Product = ProductStore.Load(Db, Load, Member.ProductId);
                            HighlightId = StringTable.StringAt5();
                        }
                    }
                }
                // Load can return null. Product?.Cabinet therefore rejects both a missing product
                // and a product that is not a cabinet.
                if (Product?.Cabinet == null) { Editor.WriteMessage(StringTable.StringAt509()); return; }
            }
            // The editor is opened after the read transaction has closed.
            EditObjectCommand.EditElevationMember(Document, Product, HighlightId);
        }

        /// <summary>SJ2_DIM — 자동 치수를 전체 또는 선택 캐비닛에 적용·재생성하거나 끈다.</summary>
        [CommandMethod("SJ2_DIM")]
        public void AutoDim()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt510())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;
            Database Db = Document.Database;

            // SetMessageAndKeywords replaces the message and registers the keyword list. AllowNone
            // lets Enter mean every product.
            var Prompt = new PromptEntityOptions(StringTable.StringAt5());
            Prompt.SetMessageAndKeywords(StringTable.StringAt511(), StringTable.StringAt512());
            Prompt.AllowNone = true;
            PromptEntityResult Choice = PromptHud.GetEntityWithHud(Editor, Prompt, StringTable.StringAt513());
            // Only Cancel and Error exit. Enter and keywords select every stored product; an
            // entity pick selects one.
            if (Choice.Status == PromptStatus.Cancel || Choice.Status == PromptStatus.Error) return;

            using (STransaction Txn = Db.TransactionManager.StartTransaction())
            {
                var Targets = new List<Product>();
                bool Off = false;
                if (Choice.Status == PromptStatus.Keyword || Choice.Status == PromptStatus.None)
                {
                    // Dimensions are switched off only when the StringAt514 keyword was typed.
                    // Enter, or any other keyword, enables them on all products.
                    Off = Choice.Status == PromptStatus.Keyword && Choice.StringResult == StringTable.StringAt514();
                    // The ids are materialized with ToList before the products are loaded.
                    foreach (string Id in ProductStore.All(Db, Txn).ToList())
                    {
                        Product? Loaded = ProductStore.Load(Db, Txn, Id);
                        if (Loaded != null) Targets.Add(Loaded);
                    }
                }
                else
                {
                    // The picked entity must map to a board link and a stored product. Otherwise
                    // the command returns, and the transaction is disposed without a commit.
                    ProductLink? Board = BoardConverter.FromObject(Txn.GetObject(Choice.ObjectId, OpenMode.ForRead));
                    Product? Picked = Board == null ? null : ProductStore.Load(Db, Txn, Board.ProductId);
                    if (Picked == null) { Editor.WriteMessage(StringTable.StringAt515()); return; }
                    Targets.Add(Picked);
                }

                int Manual = 0;
                foreach (Product Product in Targets)
                {
                    // Existing settings are cloned, or new defaults are created when a product has
                    // none. Suppressed is cleared in both modes, so per-dimension suppressions are
                    // dropped.
                    DimSettings Dims = Product.Dims?.Clone() ?? new DimSettings();
                    Dims.Enabled = !Off;
                    Dims.Suppressed.Clear();
                    Product.Dims = Dims;
                    ProductStore.Save(Db, Txn, Product);
                    BoardWriter.Regenerate(Db, Txn, Product, false, false, null);
                    // When enabling, the count of stored placements for each product is summed and
                    // reported with the target count.
                    if (!Off) Manual += ProductStore.Placements(Db, Txn, Product.Id).Count;
                }
                // One commit covers every product, so a failure partway through stores none of
                // them.
                Txn.Commit();
                Editor.WriteMessage(Off
                    ? string.Format(StringTable.StringAt517(), Targets.Count)
                    : string.Format(StringTable.StringAt516(), Targets.Count, Manual));
            }
        }

        /// <summary>SJ2_SET — 캐비닛 치수 변경(폭/깊이/높이/선반/도어/킥/경첩/경첩 구멍).</summary>
        [CommandMethod("SJ2_SET")]
        public void SetParam()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt518())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            (ProductLink Board, Product Model)? Hit;
            // The read transaction covers only the entity pick; the write happens later in its own
            // transaction.
            using (OpenCloseTransaction Load = Document.Database.TransactionManager.StartOpenCloseTransaction())
                Hit = PromptEntity(Editor, Load, Document.Database, StringTable.StringAt519());
            if (Hit == null) return;
            Product Product = Hit.Value.Model;
            // Only cabinet products have parameters to set.
            if (Product.Cabinet == null) { Editor.WriteMessage(StringTable.StringAt509()); return; }

            var Options = new PromptKeywordOptions(StringTable.StringAt520());
            Options.Keywords.Add(StringTable.StringAt521(), StringTable.StringAt134(), StringTable.StringAt522());
            Options.Keywords.Add(StringTable.StringAt523(), StringTable.StringAt135(), StringTable.StringAt524());
            Options.Keywords.Add(StringTable.StringAt525(), StringTable.StringAt136(), StringTable.StringAt526());
            Options.Keywords.Add(StringTable.StringAt527(), StringTable.StringAt528(), StringTable.StringAt529());
            Options.Keywords.Add(StringTable.StringAt530(), StringTable.StringAt531(), StringTable.StringAt532());
            Options.Keywords.Add(StringTable.StringAt533(), StringTable.StringAt207(), StringTable.StringAt534());
            Options.Keywords.Add(StringTable.StringAt535(), StringTable.StringAt536(), StringTable.StringAt537());
            Options.Keywords.Add(StringTable.StringAt538(), StringTable.StringAt243(), StringTable.StringAt539());
            PromptResult Result = PromptHud.GetKeywordWithHud(Editor, Options, null);
            // AllowNone is not set, so Enter does not continue; any non-OK result ends the
            // command.
            if (Result.Status != PromptStatus.OK) return;

            // Safe to assert non-null because the check above returned when Cabinet was null.
            var Cabinet = Product.Cabinet!;
            (string Key, double Value)? Update;
            // Case guards are used because StringTable values are method results, not the
            // compile-time constants a case label needs.
            switch (Result.StringResult)
            {
                // Each keyword pairs a parameter key with the cabinet's current value, which
                // becomes the default of the value prompt. Integer counts widen to double.
                case var _ when Result.StringResult == StringTable.StringAt521(): Update = (StringTable.StringAt540(), Cabinet.Width); break;
                case var _ when Result.StringResult == StringTable.StringAt523(): Update = (StringTable.StringAt541(), Cabinet.Depth); break;
                case var _ when Result.StringResult == StringTable.StringAt525(): Update = (StringTable.StringAt542(), Cabinet.Height); break;
                case var _ when Result.StringResult == StringTable.StringAt527(): Update = (StringTable.StringAt543(), Cabinet.ShelfCount); break;
                case var _ when Result.StringResult == StringTable.StringAt530(): Update = (StringTable.StringAt544(), Cabinet.EffectiveDoorCount); break;
                case var _ when Result.StringResult == StringTable.StringAt533(): Update = (StringTable.StringAt545(), Cabinet.EffectiveKickHeight); break;
                // The hinge branch gets its value from PromptHinge and writes it directly,
                // skipping the shared value prompt below.
                case var _ when Result.StringResult == StringTable.StringAt538():
                    (string Key, double Value)? HingePrompt = PromptHinge(Editor, Cabinet.Hinge);
                    if (HingePrompt == null) return;
                    // SaveOutcome commits on success. On failure the using block disposes the
                    // transaction uncommitted, which aborts it.
                    using (STransaction Txn = Document.Database.TransactionManager.StartTransaction())
                    {
                        SaveOutcome(Editor, Document.Database, Txn, CabinetEditor.Set(Product, HingePrompt.Value.Key, HingePrompt.Value.Value));
                    }
                    return;
                // Any remaining keyword goes to hinge-hole selection. The chosen hole's height
                // becomes the default value.
                default:
                    (string Key, double Value)? HolePrompt = PromptHingeHole(Editor, Product);
                    if (HolePrompt == null) return;
                    Update = HolePrompt.Value;
                    break;
            }

            // PromptDoubleOr accepts zero, unlike PromptDouble, so a parameter can be set to 0.
            // Enter keeps the current value.
            double? Value2 = PromptDoubleOr(Editor, StringTable.StringAt546(), Update.Value.Value);
            if (Value2 == null) return;
            STransaction SetTxn = Document.Database.TransactionManager.StartTransaction();
            try
            {
                SaveOutcome(Editor, Document.Database, SetTxn, CabinetEditor.Set(Product, Update.Value.Key, Value2.Value));
            }
            finally { SetTxn?.Dispose(); }
        }

        /// <summary>SJ2_FOLLOW — 판재 또는 파라미터를 기본값으로 복귀한다.</summary>
        [CommandMethod("SJ2_FOLLOW")]
        public void RestoreFollow()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt547())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            (ProductLink Board, Product Model)? Hit;
            using (OpenCloseTransaction Load = Document.Database.TransactionManager.StartOpenCloseTransaction())
                Hit = PromptEntity(Editor, Load, Document.Database, StringTable.StringAt548());
            if (Hit == null) return;
            ProductLink Link = Hit.Value.Board;
            Product Product = Hit.Value.Model;
            // Restoring follow values applies only to cabinets.
            if (Product.Cabinet == null) { Editor.WriteMessage(StringTable.StringAt549()); return; }

            var Options = new PromptKeywordOptions(StringTable.StringAt550()) { AllowNone = true };
            Options.Keywords.Add(StringTable.StringAt551(), StringTable.StringAt246(), StringTable.StringAt552());
            Options.Keywords.Add(StringTable.StringAt553(), StringTable.StringAt135(), StringTable.StringAt554());
            Options.Keywords.Add(StringTable.StringAt535(), StringTable.StringAt536(), StringTable.StringAt555());
            Options.Keywords.Add(StringTable.StringAt556(), StringTable.StringAt557(), StringTable.StringAt558());
            // Enter selects the StringAt551 mode, which restores the picked board.
            Options.Keywords.Default = StringTable.StringAt551();
            PromptResult Selection = PromptHud.GetKeywordWithHud(Editor, Options, null);
            if (Selection.Status != PromptStatus.OK && Selection.Status != PromptStatus.None) return;

            string Mode = Selection.Status == PromptStatus.OK ? Selection.StringResult : StringTable.StringAt551();
            EditOutcome Result;
            // StringAt556 restores the parameter key StringAt559, and StringAt553 restores
            // StringAt560. StringAt535 restores the key of a chosen hinge hole. The default, or
            // any other mode, restores the picked board by its id.
            if (Mode == StringTable.StringAt556()) Result = CabinetEditor.RestoreFollow(Product, StringTable.StringAt559());
            else if (Mode == StringTable.StringAt553()) Result = CabinetEditor.RestoreFollow(Product, StringTable.StringAt560());
            else if (Mode == StringTable.StringAt535())
            {
                (string Key, double Value)? Choice = PromptHingeHole(Editor, Product);
                if (Choice == null) return;
                Result = CabinetEditor.RestoreFollow(Product, Choice.Value.Key);
            }
            else Result = CabinetEditor.RestoreBoard(Product, Link.BoardId);
            // SaveOutcome commits only an Ok result; otherwise Dispose aborts.
            STransaction Txn = Document.Database.TransactionManager.StartTransaction();
            try { SaveOutcome(Editor, Document.Database, Txn, Result); }
            finally { Txn?.Dispose(); }
        }

        /// <summary>SJ2_INFO — 인스펙터. 판재를 골라 제품 정보·파라미터·천공 수량을 표시한다.</summary>
        [CommandMethod("SJ2_INFO")]
        public void Info()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt561())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            // The whole inspector runs inside one read-only transaction, and nothing is committed.
            using (OpenCloseTransaction Txn = Document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var Hit = PromptEntity(Editor, Txn, Document.Database, StringTable.StringAt562());
                if (Hit == null) return;
                var (Link, Product) = Hit.Value;
                // Target is null when the link's board id is not found. The concatenation below
                // then shows an empty name.
                var Target = Product.FindBoard(Link.BoardId);

                Editor.WriteMessage(string.Format(StringTable.StringAt563(), Product.Name, Product.Revision, Product.Boards.Count, Product.Holes.Count));
                Editor.WriteMessage(StringTable.StringAt564() + Link.ViewId + StringTable.StringAt565() + Target?.Name + StringTable.StringAt566() + FaceInfo.Name(Link.Face));

                // A product that is not a cabinet has no parameters, so only each board's X, Y and
                // Z size is listed.
                if (Product.Cabinet == null)
                {
                    foreach (Board Part in Product.Boards)
                        Editor.WriteMessage(string.Format(StringTable.StringAt567(), Part.Name, Part.Size(Axis.X), Part.Size(Axis.Y), Part.Size(Axis.Z)));
                    return;
                }

                Editor.WriteMessage(StringTable.StringAt568());
                // Each parameter is shown with its state through StateName.
                foreach (ParamInfo P in CabinetEditor.Describe(Product))
                    Editor.WriteMessage(string.Format(StringTable.StringAt569(), P.Label, P.Value, StateName(P.State)));

                // Holes are counted per kind, one line per kind.
                foreach (IGrouping<HoleKind, Hole> Group in Product.Holes.GroupBy(Item => Item.Kind))
                    Editor.WriteMessage(string.Format(StringTable.StringAt570(), Hole.KindName(Group.Key), Group.Count()));

                foreach (string Warning in Product.Warnings)
                    Editor.WriteMessage(StringTable.StringAt488() + Warning);
            }
        }

        /// <summary>SJ2_REBUILD — 저장된 제품과 입면 그룹을 다시 그린다.</summary>
        [CommandMethod("SJ2_REBUILD")]
        public void Rebuild()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt571())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            PromptKeywordOptions Scope = new PromptKeywordOptions(StringTable.StringAt572())
            { AllowNone = true };
            Scope.Keywords.Add(StringTable.StringAt573(), StringTable.StringAt243(), StringTable.StringAt574());
            Scope.Keywords.Add(StringTable.StringAt575(), StringTable.StringAt207(), StringTable.StringAt576());
            Scope.Keywords.Default = StringTable.StringAt573();
            // The plain editor prompt is used here, without the HUD wrapper.
            PromptResult Choice = Editor.GetKeywords(Scope);
            if (Choice.Status == PromptStatus.Cancel || Choice.Status == PromptStatus.Error) return;
            // Enter or the first keyword selects the full rebuild. The other keyword only
            // regenerates and refreshes.
            bool WholePlant = Choice.Status == PromptStatus.None || Choice.StringResult == StringTable.StringAt573();

            int Rebuilt = 0;
            int Cleaned = 0;
            int Composites = 0;
            // One transaction covers the whole rebuild; the finally block aborts it if anything
            // throws before Commit.
            STransaction Txn = Document.Database.TransactionManager.StartTransaction();
            try
            {
                if (WholePlant)
                {
                    // The first pass collects every id a group owns: member products, generated
                    // products and the prefixed group id. The later pass over all products skips
                    // these ids.
                    List<ElevationGroup> Groups = ElevationStore.LoadAll(Document.Database, Txn);
                    var GeneratedIds = new HashSet<string>(StringComparer.Ordinal);
                    foreach (ElevationGroup Group in Groups)
                    {
                        foreach (ElevationMember Member in Group.Members) GeneratedIds.Add(Member.ProductId);
                        foreach (string Id in Group.GeneratedProductIds) GeneratedIds.Add(Id);
                        GeneratedIds.Add(StringTable.StringAt129() + Group.Id);
                    }
                    // Each member's default views are rebuilt around the group origin and saved.
                    // ApplyElevation then redraws the group, and each true return is counted as a
                    // composite.
                    foreach (ElevationGroup Group in Groups)
                    {
                        foreach (ElevationMember Member in Group.Members)
                        {
                            Product? Loaded = ProductStore.Load(Document.Database, Txn, Member.ProductId);
                            if (Loaded == null) continue;
                            RebuildDefaultViews(Loaded, Group.OriginX, Group.OriginY);
                            ProductStore.Save(Document.Database, Txn, Loaded);
                            Rebuilt++;
                        }
                        if (ElevationSync.ApplyElevation(Document.Database, Txn, Editor, Group, true)) Composites++;
                    }
                    // Ids are snapshotted with ToList before products are saved during the loop.
                    foreach (string Id in ProductStore.All(Document.Database, Txn).ToList())
                    {
                        if (GeneratedIds.Contains(Id)) continue;
                        Product? Loaded = ProductStore.Load(Document.Database, Txn, Id);
                        if (Loaded == null) continue;
                        // Standalone cabinets get their default views rebuilt, anchored at the
                        // front view, or else the first view. The anchor's auto origin is
                        // preferred, then its origin, then 0. Products that are not cabinets are
                        // regenerated as stored.
                        if (Loaded.Cabinet != null)
                        {
                            ViewPlacement? Anchor = Loaded.Views.FirstOrDefault(View => View.Key == StringTable.StringAt501()) ?? Loaded.Views.FirstOrDefault();
                            RebuildDefaultViews(Loaded, Anchor?.AutoOriginX ?? Anchor?.OriginX ?? 0, Anchor?.AutoOriginY ?? Anchor?.OriginY ?? 0);
                            ProductStore.Save(Document.Database, Txn, Loaded);
                        }
                        // Regenerate returns a count that is summed as Cleaned. The full-rebuild
                        // message reports Rebuilt and Composites instead.
                        Cleaned += BoardWriter.Regenerate(Document.Database, Txn, Loaded, false, false, null);
                        Rebuilt++;
                    }
                }
                else
                {
                    // The narrower scope regenerates each product with its views unchanged, then
                    // refreshes each group from whatever members and generated products still
                    // load.
                    foreach (string Id in ProductStore.All(Document.Database, Txn).ToList())
                    {
                        Product? Loaded = ProductStore.Load(Document.Database, Txn, Id);
                        if (Loaded == null) continue;
                        Cleaned += BoardWriter.Regenerate(Document.Database, Txn, Loaded, false, false, null);
                        Rebuilt++;
                    }
                    foreach (ElevationGroup Group in ElevationStore.LoadAll(Document.Database, Txn))
                    {
                        // Null loads are filtered out before Cast, so missing products are skipped
                        // rather than passed on.
                        var Ordinaries = Group.Members.Select(Member => ProductStore.Load(Document.Database, Txn, Member.ProductId)).Where(Item => Item != null).Cast<Product>().ToList();
                        var Generated = Group.GeneratedProductIds.Select(Id => ProductStore.Load(Document.Database, Txn, Id)).Where(Item => Item != null).Cast<Product>().ToList();
                        ElevationSync.RefreshGroupProducts(Document.Database, Txn, Group, Ordinaries, Generated);
                    }
                }
                Txn.Commit();
            }
            finally { Txn?.Dispose(); }
            // The screen is refreshed after the commit so the redrawn entities show.
            Editor.UpdateScreen();
            Editor.WriteMessage(WholePlant ? string.Format(StringTable.StringAt578(), Rebuilt, Composites) : string.Format(StringTable.StringAt577(), Rebuilt, Cleaned));
        }

        /// <summary>SJ2_ADDVIEW — 기본 뷰를 추가하거나 다시 만들어 도면층에 즉시 배치한다.</summary>
        [CommandMethod("SJ2_ADDVIEW")]
        public void AddView()
        {
            if (!LicenseHost.Ensure(StringTable.StringAt579())) return;
            Document? Document = Application.DocumentManager.MdiActiveDocument;
            if (Document == null) return;
            Editor Editor = Document.Editor;

            (ProductLink Board, Product Model)? Hit;
            using (OpenCloseTransaction Load = Document.Database.TransactionManager.StartOpenCloseTransaction())
                Hit = PromptEntity(Editor, Load, Document.Database, StringTable.StringAt580());
            if (Hit == null) return;
            Product Product = Hit.Value.Model;
            // Products generated for elevation groups carry the StringAt129 prefix and are
            // refused, since their views come from the group.
            if (Product.Id.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal))
            {
                Editor.WriteMessage(StringTable.StringAt581());
                return;
            }

            // The default keyword is the first missing view, checked in the order StringAt502,
            // StringAt501, StringAt596, StringAt196. When all four exist, it falls back to the
            // StringAt582 keyword.
            bool HasSecondary = Product.Views.Any(View => View.Key == StringTable.StringAt502());
            bool HasPrimary = Product.Views.Any(View => View.Key == StringTable.StringAt501());
            bool HasTertiary = Product.Views.Any(View => View.Key == StringTable.StringAt596());
            bool HasQuaternary = Product.Views.Any(View => View.Key == StringTable.StringAt196());
            string Default = !HasSecondary ? StringTable.StringAt582()
                : !HasPrimary ? StringTable.StringAt584()
                : !HasTertiary ? StringTable.StringAt583()
                : !HasQuaternary ? StringTable.StringAt442() : StringTable.StringAt582();

            // Only the first character of the default keyword is shown in the prompt text.
            var Kind = new PromptKeywordOptions(string.Format(StringTable.StringAt585(), Default[0]))
            { AllowNone = true };
            Kind.Keywords.Add(StringTable.StringAt582(), StringTable.StringAt586(), StringTable.StringAt587());
            Kind.Keywords.Add(StringTable.StringAt584(), StringTable.StringAt588(), StringTable.StringAt589());
            Kind.Keywords.Add(StringTable.StringAt583(), StringTable.StringAt528(), StringTable.StringAt590());
            Kind.Keywords.Add(StringTable.StringAt442(), StringTable.StringAt169(), StringTable.StringAt591());
            Kind.Keywords.Add(StringTable.StringAt556(), StringTable.StringAt557(), StringTable.StringAt592());
            Kind.Keywords.Default = Default;

            PromptResult Type = PromptHud.GetKeywordWithHud(Editor, Kind, null);
            if (Type.Status == PromptStatus.Cancel || Type.Status == PromptStatus.Error) return;
            // Enter takes the computed default keyword.
            string Added = Type.Status == PromptStatus.None ? Default : Type.StringResult;

            Point3d? viewOrigin = null;
            // The all-views keyword StringAt556 skips the origin prompt. For a single view, Enter
            // leaves viewOrigin null and the view keeps its computed origin.
            if (Added != StringTable.StringAt556())
            {
                var AtOptions = new PromptPointOptions(StringTable.StringAt593());
                AtOptions.AllowNone = true;
                PromptPointResult At = PromptHud.GetPointWithHud(Editor, AtOptions, null);
                if (At.Status == PromptStatus.Cancel || At.Status == PromptStatus.Error) return;
                // The picked point is mapped from the UCS to world coordinates to match the stored
                // origins.
                if (At.Status == PromptStatus.OK) viewOrigin = At.Value.TransformBy(Editor.CurrentUserCoordinateSystem);
            }
            AdminSettings Admin = AdminSettings.Load(null);
            // The document lock is held across the write transaction and the palette refresh
            // request.
            using (Document.LockDocument())
            {
                using (Transaction Txn = Document.Database.TransactionManager.StartTransaction())
                {
                    // The product is reloaded inside the write transaction instead of reusing the
                    // earlier pick, which was read in a transaction that is now closed.
                    Product? Live = ProductStore.Load(Document.Database, Txn, Product.Id);
                    if (Live == null) { Editor.WriteMessage(StringTable.StringAt594()); return; }
                    // Live stays unmodified as the before-state that UpdateCabinetProduct compares
                    // against Updated.
                    Product Updated = Live.Clone();
                    // Default views are built from the product's anchor and the admin view
                    // spacing. They serve as templates for the additions below.
                    List<ViewPlacement> Defaults = CabinetFactory.BuildDefaultViewsFromAnchor(Updated, Admin.Drawing.ViewSpacing);

                    var Added2 = new List<string>();
                    // Only default views whose key is absent are added. If none are missing, the
                    // command reports it and returns without committing.
                    if (Added == StringTable.StringAt556())
                    {
                        foreach (ViewPlacement V in Defaults)
                            if (!Updated.Views.Any(View => View.Key == V.Key)) { Updated.Views.Add(V.Clone()); Added2.Add(V.Label); }
                        if (Added2.Count == 0) { Editor.WriteMessage(StringTable.StringAt595()); return; }
                    }
                    else
                    {
                        // Maps the keyword to a view key: StringAt584 to StringAt501, StringAt583
                        // to StringAt596, StringAt442 to StringAt196, and anything else to
                        // StringAt502.
                        string Key = Added == StringTable.StringAt584() ? StringTable.StringAt501()
                            : Added == StringTable.StringAt583() ? StringTable.StringAt596()
                            : Added == StringTable.StringAt442() ? StringTable.StringAt196()
                            : StringTable.StringAt502();
                        ViewPlacement? Source = Defaults.FirstOrDefault(View => View.Key == Key);
                        if (Source == null) { Editor.WriteMessage(StringTable.StringAt597()); return; }
                        ViewPlacement Template = Source.Clone();
                        ViewPlacement? Existing = Updated.Views.FirstOrDefault(View => View.Key == Key);
                        // When the view exists, its three display toggles carry over. Every view
                        // with that key is then removed, so only the rebuilt one remains.
                        if (Existing != null)
                        {
                            Template.ShowOpenLines = Existing.ShowOpenLines;
                            Template.ShowCavity = Existing.ShowCavity;
                            Template.ShowHoles = Existing.ShowHoles;
                            Updated.Views.RemoveAll(View => View.Key == Key);
                        }
                        // A picked origin marks the view as user-placed; without one, UserPlaced
                        // is cleared.
                        if (viewOrigin.HasValue)
                        {
                            Template.OriginX = viewOrigin.Value.X; Template.OriginY = viewOrigin.Value.Y;
                            Template.UserPlaced = true;
                        }
                        else
                            Template.UserPlaced = false;
                        Updated.Views.Add(Template);
                        Added2.Add(Template.Label);
                    }

                    // The revision is bumped before saving.
                    Updated.Revision++;
                    ProductStore.Save(Document.Database, Txn, Updated);
                    BoardWriter.Regenerate(Document.Database, Txn, Updated, false, false, null);
                    // Passing both the stored and updated product lets the elevation sync reflect
                    // the view change in any group.
                    ElevationSync.UpdateCabinetProduct(Document.Database, Txn, Editor, Live, Updated);
                    Txn.Commit();
                    Editor.UpdateScreen();
                    Editor.WriteMessage(StringTable.StringAt598() + string.Join(StringTable.StringAt88(), Added2) + StringTable.StringAt599());
                }
                // The palette refresh is requested after the transaction has been disposed, while
                // the lock is still held.
                PaletteHost.ScheduleRefresh();
            }
        }

        /// <summary>엔티티를 골라 판재 연결 정보와 제품 모델을 불러온다.</summary>
        private static (ProductLink Board, Product Model)? PromptEntity(Editor Ed, STransaction Txn, Database Db, string Message)
        {
            // Returns null for any status other than OK. Entities that are not boards and links to
            // products that are not stored each print their own message first.
            PromptEntityResult Result = PromptHud.GetEntityWithHudText(Ed, Message, null);
            if (Result.Status != PromptStatus.OK) return null;
            ProductLink? Board = BoardConverter.FromObject(Txn.GetObject(Result.ObjectId, OpenMode.ForRead));
            if (Board == null) { Ed.WriteMessage(StringTable.StringAt600()); return null; }
            Product? Model = ProductStore.Load(Db, Txn, Board.ProductId);
            if (Model == null) { Ed.WriteMessage(StringTable.StringAt601()); return null; }
            // Both parts were read through the caller's transaction, so the caller controls their
            // lifetime.
            return (Board, Model);
        }

        /// <summary>도어를 고른 뒤 그 도어의 경첩 구멍 하나를 높이 순 목록에서 선택받는다.</summary>
        private static (string Key, double Value)? PromptHingeHole(Editor Editor, Product Product)
        {
            // Doors are counted by board role. With none, there are no hinge holes to choose from.
            int DoorCount = Product.Boards.Count(Item => Item.Role == BoardRole.Door);
            if (DoorCount == 0)
            {
                Editor.WriteMessage(StringTable.StringAt602());
                return null;
            }
            // The door index is 1-based. With one door the prompt is skipped, and Enter keeps door
            // 1.
            int DoorIndex = 1;
            if (DoorCount > 1)
            {
                var DoorOptions = new PromptIntegerOptions(StringTable.StringAt603());
                DoorOptions.AllowNone = true;
                DoorOptions.LowerLimit = 1;
                DoorOptions.UpperLimit = DoorCount;
                DoorOptions.DefaultValue = 1;
                DoorOptions.UseDefaultValue = true;
                PromptIntegerResult Door = Editor.GetInteger(DoorOptions);
                if (Door.Status == PromptStatus.Cancel || Door.Status == PromptStatus.Error) return null;
                if (Door.Status == PromptStatus.OK) DoorIndex = Door.Value;
            }
            // CabinetIds.Door takes a 0-based index, hence DoorIndex - 1. Holes are sorted by
            // height, so list numbers rise upward; for example, Z values 100, 1900 and 1000 are
            // listed as 1:100, 2:1000 and 3:1900.
            List<Hole> Holes = Product.Holes
                .Where(Item => Item.Kind == HoleKind.Hinge && Item.BoardId == CabinetIds.Door(DoorIndex - 1))
                .OrderBy(Item => Item.Center.Z)
                .ToList();
            if (Holes.Count == 0)
            {
                Editor.WriteMessage(StringTable.StringAt604());
                return null;
            }
            for (int Index = 0; Index < Holes.Count; Index++)
                Editor.WriteMessage(string.Format(StringTable.StringAt605(), Index + 1, Holes[Index].Center.Z, StateName(Holes[Index].State)));
            // No AllowNone or default is set, so a non-OK result, including Enter, returns null.
            PromptIntegerResult Pick = Editor.GetInteger(new PromptIntegerOptions(StringTable.StringAt606()) { LowerLimit = 1, UpperLimit = Holes.Count });
            if (Pick.Status != PromptStatus.OK) return null;
            Hole Selected = Holes[Pick.Value - 1];
            // The key is the StringAt607 prefix plus the hole's Group with its first prefix-length
            // characters removed. The value is the hole's height, which callers use as the prompt
            // default.
            return (string.Concat(StringTable.StringAt607(), Selected.Group.Substring(StringTable.StringAt607().Length)), Selected.Center.Z);
        }

        /// <summary>경첩 배치 설정(아래·위 거리, 간격, 최소 여유, 선반 회피, 회피 방향, 배치 방식) 중 하나를 바꾼다.</summary>
        private static (string Key, double Value)? PromptHinge(Editor Editor, HingeSpec Current)
        {
            // The current layout, end distances, spacing, minimum gap, shelf clearance and avoid
            // direction are printed before the choice.
            Editor.WriteMessage(string.Format(StringTable.StringAt608(), HingeSpec.LayoutName(Current.Layout), Current.BottomDistance, Current.TopDistance)
                + string.Format(StringTable.StringAt609(), Current.Spacing, Current.MinGapToTop, Current.ShelfClearance, HingeSpec.AvoidName(Current.Avoid)));
            var Choice = new PromptKeywordOptions(StringTable.StringAt610());
            Choice.Keywords.Add(StringTable.StringAt443(), StringTable.StringAt246(), StringTable.StringAt611());
            Choice.Keywords.Add(StringTable.StringAt442(), StringTable.StringAt169(), StringTable.StringAt612());
            Choice.Keywords.Add(StringTable.StringAt613(), StringTable.StringAt614(), StringTable.StringAt615());
            Choice.Keywords.Add(StringTable.StringAt616(), StringTable.StringAt481(), StringTable.StringAt617());
            Choice.Keywords.Add(StringTable.StringAt514(), StringTable.StringAt618(), StringTable.StringAt619());
            Choice.Keywords.Add(StringTable.StringAt620(), StringTable.StringAt557(), StringTable.StringAt621());
            Choice.Keywords.Add(StringTable.StringAt622(), StringTable.StringAt241(), StringTable.StringAt623());
            PromptResult Field = Editor.GetKeywords(Choice);
            // Any result other than OK, including Enter, means no change.
            if (Field.Status != PromptStatus.OK) return null;

            // The layout choice is returned as an index stored in a double: 1 for StringAt450, 2
            // for StringAt628, and 0 otherwise.
            if (Field.StringResult == StringTable.StringAt620())
            {
                PromptKeywordOptions LayoutOption = new PromptKeywordOptions(StringTable.StringAt624());
                LayoutOption.Keywords.Add(StringTable.StringAt448(), StringTable.StringAt625(), StringTable.StringAt626());
                LayoutOption.Keywords.Add(StringTable.StringAt450(), StringTable.StringAt528(), StringTable.StringAt627());
                LayoutOption.Keywords.Add(StringTable.StringAt628(), StringTable.StringAt94(), StringTable.StringAt629());
                PromptResult Layout = Editor.GetKeywords(LayoutOption);
                if (Layout.Status != PromptStatus.OK) return null;
                int LayoutIndex = Layout.StringResult == StringTable.StringAt450() ? 1 : Layout.StringResult == StringTable.StringAt628() ? 2 : 0;
                return (StringTable.StringAt630(), LayoutIndex);
            }
            // The avoid direction is returned as 1 for StringAt456, and 0 otherwise.
            if (Field.StringResult == StringTable.StringAt622())
            {
                PromptKeywordOptions AvoidOption = new PromptKeywordOptions(StringTable.StringAt631());
                AvoidOption.Keywords.Add(StringTable.StringAt454(), StringTable.StringAt536(), StringTable.StringAt632());
                AvoidOption.Keywords.Add(StringTable.StringAt456(), StringTable.StringAt531(), StringTable.StringAt633());
                PromptResult Avoid = Editor.GetKeywords(AvoidOption);
                if (Avoid.Status != PromptStatus.OK) return null;
                return (StringTable.StringAt634(), Avoid.StringResult == StringTable.StringAt456() ? 1 : 0);
            }

            (string Key, string Label, double Current) Selected = Field.StringResult == StringTable.StringAt443() ? (StringTable.StringAt635(), StringTable.StringAt636(), Current.BottomDistance)
                : Field.StringResult == StringTable.StringAt442() ? (StringTable.StringAt637(), StringTable.StringAt638(), Current.TopDistance)
                : Field.StringResult == StringTable.StringAt613() ? (StringTable.StringAt639(), StringTable.StringAt640(), Current.Spacing)
                : Field.StringResult == StringTable.StringAt616() ? (StringTable.StringAt641(), StringTable.StringAt642(), Current.MinGapToTop)
                : (StringTable.StringAt643(), StringTable.StringAt644(), Current.ShelfClearance);
            // The remaining keywords map to numeric fields, and anything unmatched falls to shelf
            // clearance. The field's current value is the default, and zero is accepted.
            double? Distance = PromptDoubleOr(Editor, Selected.Label, Selected.Current);
            if (Distance == null) return null;
            return (Selected.Key, Distance.Value);
        }

        /// <summary>편집 결과를 기록한다 — 성공 시 모델을 저장·재생성하고 커밋한다.</summary>
        private static void SaveOutcome(Editor Editor, Database Db, STransaction Txn, EditOutcome Result)
        {
            // On failure the message is printed and Txn stays uncommitted. The caller's dispose
            // then aborts it.
            if (!Result.Ok)
            {
                Editor.WriteMessage(StringTable.StringAt118() + Result.Message + StringTable.StringAt645());
                return;
            }
            // The edited product in Result.Result is saved and redrawn before the commit.
            ProductStore.Save(Db, Txn, Result.Result);
            BoardWriter.Regenerate(Db, Txn, Result.Result, false, false, null);
            // The commit happens before the messages, so a success report always follows a
            // completed write.
            Txn.Commit();
            Editor.WriteMessage(StringTable.StringAt118() + Result.Message);
            foreach (string Warning in Result.Result.Warnings) Editor.WriteMessage(StringTable.StringAt488() + Warning);
        }

        /// <summary>
        /// Follow and Overridden have their own labels; any other state uses StringAt648.
        /// </summary>
        private static string StateName(ParamState State)
        {
            switch (State)
            {
                case ParamState.Follow: return StringTable.StringAt646();
                case ParamState.Overridden: return StringTable.StringAt647();
                default: return StringTable.StringAt648();
            }
        }

        /// <summary>
        /// Templates are listed with 1-based numbers, along with category and version.
        /// </summary>
        private static CabinetTemplate? PickCustom(Editor Editor, IReadOnlyList<CabinetTemplate> Templates)
        {
            for (int Index = 0; Index < Templates.Count; Index++)
                Editor.WriteMessage(string.Format(StringTable.StringAt649(), Index + 1, Templates[Index].Name, Templates[Index].Category, Templates[Index].Version));
            // The limits restrict input to 1 through Count, and AllowNone is false, so Enter is
            // not accepted. The chosen number minus one indexes the list.
            var Options = new PromptIntegerOptions(string.Format(StringTable.StringAt650(), Templates.Count)) { LowerLimit = 1, UpperLimit = Templates.Count };
            Options.AllowNone = false;
            PromptIntegerResult Pick = Editor.GetInteger(Options);
            if (Pick.Status != PromptStatus.OK) return null;
            return Templates[Pick.Value - 1];
        }

        /// <summary>
        /// Used for dimensions that must be positive. Zero and negative values are refused, Enter
        /// returns DefaultValue, and a cancel returns null. For example, a default of 800 with
        /// Enter yields 800.
        /// </summary>
        private static double? PromptDouble(Editor Ed, string Label, double DefaultValue)
        {
            PromptDoubleOptions Opt = new PromptDoubleOptions(string.Format(StringTable.StringAt651(), Label, DefaultValue));
            Opt.AllowNegative = false;
            Opt.AllowZero = false;
            Opt.AllowNone = true;
            Opt.DefaultValue = DefaultValue;
            Opt.UseDefaultValue = true;
            PromptDoubleResult Result = PromptHud.GetDoubleWithHud(Ed, Opt, null);
            return Result.Status == PromptStatus.OK ? Result.Value
                : Result.Status == PromptStatus.None ? DefaultValue
                : (double?)null;
        }

        /// <summary>
        /// Same as PromptDouble, except zero is accepted and the prompt text uses the StringAt652
        /// format.
        /// </summary>
        private static double? PromptDoubleOr(Editor Ed, string Label, double DefaultValue)
        {
            PromptDoubleOptions Opt = new PromptDoubleOptions(string.Format(StringTable.StringAt652(), Label, DefaultValue));
            Opt.AllowNegative = false;
            Opt.AllowZero = true;
            Opt.AllowNone = true;
            Opt.DefaultValue = DefaultValue;
            Opt.UseDefaultValue = true;
            PromptDoubleResult Result = PromptHud.GetDoubleWithHud(Ed, Opt, null);
            return Result.Status == PromptStatus.OK ? Result.Value
                : Result.Status == PromptStatus.None ? DefaultValue
                : (double?)null;
        }

        /// <summary>템플릿 복제본에 관리자 설정의 기본 재료·경첩·손잡이·선반핀 값을 반영한다(원본은 건드리지 않음).</summary>
        private static CabinetTemplate SeedFromAdmin(CabinetTemplate Source, AdminSettings Admin)
        {
            // Works on a clone, and P is the clone's prototype, so Source is not touched by the
            // assignments below.
            var T = Source.Clone();
            var P = T.Prototype;
            var Boards = Admin.Materials.Boards;
            // For each usage, the admin's default board material sets the matching thickness, but
            // only when its thickness is positive. Body sets the carcass thickness, Surface sets
            // the door thickness, and Auxiliary sets the back thickness.
            var S = Boards.FirstOrDefault(M => M.Usage == MaterialUsage.Body && M.IsDefault);
            if (S != null && S.Thickness > 0) P.Thickness = S.Thickness;
            var Ho = Boards.FirstOrDefault(M => M.Usage == MaterialUsage.Surface && M.IsDefault);
            if (Ho != null && Ho.Thickness > 0) P.DoorThickness = Ho.Thickness;
            var B = Boards.FirstOrDefault(M => M.Usage == MaterialUsage.Auxiliary && M.IsDefault);
            if (B != null && B.Thickness > 0) P.BackThickness = B.Thickness;
            var Hinge = Admin.Hardware.Hinges.FirstOrDefault(H => H.IsDefault);
            // The default hinge's values are copied field by field. Avoid becomes Open when
            // Direction equals StringAt451, and Closed otherwise.
            if (Hinge != null) { P.Hinge.CupDiameter = Hinge.CupDiameter; P.Hinge.CupDepth = Hinge.CupDepth; P.Hinge.CupEdgeDistance = Hinge.K; P.Hinge.CupPilotSpacing = Hinge.PilotSpacing; P.Hinge.CupPilotOffset = Hinge.PilotOffset; P.Hinge.PlateSetback = Hinge.PlateFront; P.Hinge.PlatePilotSpacing = Hinge.PlatePitch; P.Hinge.TopDistance = Hinge.EndTop; P.Hinge.BottomDistance = Hinge.EndBottom; P.Hinge.Spacing = Hinge.MaxSpacing; P.Hinge.ShelfClearance = Hinge.ShelfAvoid; P.Hinge.Avoid = Hinge.Direction == StringTable.StringAt451() ? HingeAvoid.Open : HingeAvoid.Closed; }
            var Handle = Admin.Hardware.Handles.FirstOrDefault(H => H.IsDefault);
            // The default handle sets the hole spacing and the edge and end distances.
            if (Handle != null) { P.Handle.HoleSpacing = Handle.HoleSpacing; P.Handle.EdgeDistance = Handle.EdgeDistance; P.Handle.EndDistance = Handle.EndDistance; }
            var Pin = Admin.Hardware.ShelfPins.FirstOrDefault(H => H.IsDefault);
            // One FrontBack value sets both the front and back pin distances.
            if (Pin != null) { P.ShelfPin.Diameter = Pin.HoleDiameter; P.ShelfPin.Depth = Pin.HoleDepth; P.ShelfPin.FrontDistance = Pin.FrontBack; P.ShelfPin.BackDistance = Pin.FrontBack; P.ShelfPin.BelowShelf = Pin.BelowBoard; }
            return T;
        }

        /// <summary>뷰 간격 설정이 기본값(500)과 다르면 정면 뷰를 기준으로 다른 뷰들을 그만큼 옮긴다.</summary>
        private static void ApplyTemplateViews(Product Product, double Spacing)
        {
            // Nothing moves when spacing is not positive, is within 0.001 of the 500 baseline, or
            // the product has fewer than two views.
            if (Spacing <= 0 || Math.Abs(Spacing - 500) <= 0.001 || Product.Views.Count < 2) return;
            // Delta is the extra spacing beyond 500; for example, a spacing of 600 gives 100.
            double Delta = Spacing - 500;
            // The anchor is the first front view that shows doors and is not a cut. Without one,
            // no view moves.
            ViewPlacement? Anchor = Product.Views.FirstOrDefault(View => View.Kind == ViewKind.Front && View.ShowDoors && !View.CutAt.HasValue);
            if (Anchor == null) return;
            int Step = 1;
            foreach (ViewPlacement View in Product.Views)
            {
                if (View.Key == Anchor.Key) continue;
                // A plan view within 1 unit of the anchor's X moves down by Delta. Every other
                // view moves right by Delta times a step that grows only for these views; with
                // Delta 100 they shift by 100, 200, 300 in list order.
                if (View.Kind == ViewKind.Plan && Math.Abs(View.OriginX - Anchor.OriginX) < 1)
                    View.OriginY -= Delta;
                else
                    View.OriginX += Delta * Step++;
            }
        }

        /// <summary>기본 뷰를 주어진 원점 기준으로 다시 만들고, 기존 뷰의 표시 설정과 절단 뷰를 유지한다.</summary>
        internal static void RebuildDefaultViews(Product Product, double OriginX, double OriginY)
        {
            // Products without a cabinet keep their views unchanged.
            if (Product.Cabinet == null) return;
            // The old views are keyed by Key with ordinal comparison. ToDictionary throws if two
            // views share a key.
            Dictionary<string, ViewPlacement> Previous = Product.Views.ToDictionary(View => View.Key, StringComparer.Ordinal);
            // Fresh default views are created at the given origin from the cabinet's dimensions.
            List<ViewPlacement> Defaults = CabinetFactory.CreateDefaultViews(Product.Cabinet, OriginX, OriginY);
            foreach (ViewPlacement View in Defaults)
            {
                // A default view that existed before keeps its open-line, cavity and hole display
                // toggles.
                if (Previous.TryGetValue(View.Key, out ViewPlacement Old))
                {
                    View.ShowOpenLines = Old.ShowOpenLines;
                    View.ShowCavity = Old.ShowCavity;
                    View.ShowHoles = Old.ShowHoles;
                }
            }
            // Cut views are cloned and marked not user-placed.
            List<ViewPlacement> Cuts = Product.Views
                .Where(View => View.CutAt.HasValue)
                .Select(View =>
                {
                    ViewPlacement Copy = View.Clone();
                    Copy.UserPlaced = false;
                    return Copy;
                })
                .ToList();
            // The final list is the defaults followed by the cuts. Any earlier view that is
            // neither a default key nor a cut is dropped.
            Product.Views.Clear();
            Product.Views.AddRange(Defaults);
            Product.Views.AddRange(Cuts);
        }
    }
}
