/*
 * Moves cabinet products between the active AutoCAD drawing and a module library, and applies
 * library style modules to products already drawn. CaptureModule finds the products behind the
 * selected entities and stores their view origins relative to a picked base point. It serializes
 * each product into a ProductBundle and measures the overall size. CommitModule reverses this: it
 * reads the bundle, gives each product a new id and revision 0, and adds the picked target point
 * back to the view origins. It then rebuilds, stores and draws every product in one transaction.
 * ApplyModule sends bundles to CommitModule and handleless, internal and door styles to their own
 * helpers, which share one flow: clone the cabinet spec, change it, Replace, write, redraw, sync
 * elevation, commit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace App.Cabinet.Ui;

// 관리자가 모듈 라이브러리를 다룰 때의 AutoCAD 쪽 브리지다. 선택한 제품(들)을
// 묶음 형식으로 내보내고, 받은 묶음을 현재 문서 좌표에 맞게 놓아 그리며,
// 스타일 모듈은 선택한 기존 제품에 적용한다.
internal static class ModuleCommands
{
    public const string ProductFormatTag = "elvavio-products/1";

    /// <summary>Selects products to exchange, measures the
    /// selection, and describes the bundle for library capture.</summary>
    public static ModuleCapture CaptureModule(Window owner)
    {
        // With no active document the method returns a ModuleCapture that carries an Error. A null
        // return is kept for the user cancelling a prompt.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return new ModuleCapture { Error = StringTable.GetCachedString5() };

        Editor editor = doc.Editor;
        Database db = doc.Database;

        // When an owner window is given, StartUserInteraction gives the drawing editor control for
        // the prompts and is disposed afterwards. With a null owner the using statement disposes
        // nothing, which C# allows.
        using (owner != null ? editor.StartUserInteraction(owner) : null)
        {
            PromptSelectionResult selected = editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = StringTable.GetCachedString84() });
            if (selected.Status != PromptStatus.OK)
                return null;

            PromptPointResult origin = editor.GetPoint(StringTable.GetCachedString85());
            if (origin.Status != PromptStatus.OK)
                return null;
            // Points are picked in the current UCS, and TransformBy turns them into world
            // coordinates. This keeps the stored offsets in the same world frame that CommitModule
            // adds its target to.
            Point3d relativeOrigin = origin.Value.TransformBy(editor.CurrentUserCoordinateSystem);

            var products = new List<Product>();
            // Nothing is modified here, so this read-only transaction is disposed without a
            // Commit.
            using (OpenCloseTransaction transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                // One product is usually drawn with many board entities. The set keeps each
                // product id once, so a product selected through several boards is exported only
                // once.
                var ids = new HashSet<string>();
                foreach (SelectedObject selectedObject in selected.Value)
                {
                    if (selectedObject is null)
                        continue;
                    Entity entity = transaction.GetObject(selectedObject.ObjectId, OpenMode.ForRead) as Entity;
                    // Objects that are not entities fail the as-cast and are skipped before the
                    // product lookup. Entities that resolve to no product reference add nothing.
                    ProductReference reference = entity is null ? null : BoardEntityReader.ResolveProductRef(entity);
                    if (reference is not null)
                        ids.Add(reference.ProductId);
                }

                foreach (string id in ids)
                {
                    // An id whose product cannot be read is dropped without a message. If every id
                    // drops, the empty-selection error below is returned.
                    Product product = ProductStore.ReadProduct(db, transaction, id);
                    if (product is not null)
                        products.Add(product);
                }
            }

            if (products.Count == 0)
                return new ModuleCapture { Error = StringTable.GetCachedString86() };

            // 각 제품의 뷰 원점을 고른 기준점에 대한 상대 좌표로 옮겨 묶음에 싣는다.
            var bundle = new ProductBundle();
            foreach (Product captured in products)
            {
                // Shifting is done on a clone so the products list keeps drawing coordinates. That
                // list is still used below for sizes and names.
                Product product = captured.Clone();
                foreach (ViewPlacement placement in product.Views)
                {
                    // Only X and Y are shifted. For example, a view origin of (1500, 800) with
                    // base point (1000, 500) is stored as (500, 300), and CommitModule later adds
                    // the chosen target back.
                    placement.OriginX -= relativeOrigin.X;
                    placement.OriginY -= relativeOrigin.Y;
                }

                bundle.Products.Add(ProductJson.Write(product));
            }

            // A product without a cabinet spec adds nothing here. If at least one product has a
            // spec, depth and height come from specs alone, even when other products lack one.
            CabinetSpec[] specs = products.Where(product => product.Cabinet is not null)
                .Select(product => product.Cabinet).ToArray();
            // The spec width is used only for a single product that has a spec; otherwise the
            // board span along X is used. For example, cabinets 600 and 900 wide placed side by
            // side give a width equal to their combined board span, such as 1500.
            double width = products.Count == 1 && specs.Length == 1
                ? specs[0].Width
                : Extent(products, Axis.X);
            // Depth and height take the largest spec value rather than a span. Cabinets 560 and
            // 580 deep give a depth of 580.
            double depth = specs.Length > 0 ? specs.Max(spec => spec.Depth) : Extent(products, Axis.Y);
            double height = specs.Length > 0 ? specs.Max(spec => spec.Height) : Extent(products, Axis.Z);

            editor.WriteMessage($"{StringTable.GetCachedString87()}{products.Count}{StringTable.GetCachedString88()}");
            // Sizes are rounded to one decimal. PayloadKind tags the result as a product bundle,
            // the same value CommitModule and ApplyModule test for. With several products, the
            // suggested name is built from the first product's name plus the count.
            return new ModuleCapture
            {
                Payload = JsonSerializer.Serialize(bundle),
                PayloadKind = StringTable.GetCachedString89(),
                Width = Math.Round(width, 1),
                Depth = Math.Round(depth, 1),
                Height = Math.Round(height, 1),
                SuggestedName = products.Count == 1
                    ? products[0].Name
                    : $"{products[0].Name}{StringTable.GetCachedString90()}{products.Count}{StringTable.GetCachedString91()}",
                Description = string.Join(StringTable.GetCachedString92(),
                    products.Select(product => product.Name))
            };
        }
    }

    /// <summary>
    /// Returns the span from the lowest board Min to the highest board Max on one axis, over all
    /// products together, or 0 when no product has boards. For example, boards covering X 0–600 and
    /// 600–1500 give 1500.
    /// </summary>
    private static double Extent(IReadOnlyList<Product> products, Axis axis)
    {
        var boards = products.SelectMany(product => product.Boards).ToList();
        return boards.Count == 0
            ? 0
            : boards.Max(board => board.Max[axis]) - boards.Min(board => board.Min[axis]);
    }

    /// <summary>Places a published module's product(s) at a chosen cursor
    /// point with fresh ids.</summary>
    public static CommitResult CommitModule(Window owner, ModuleItem module, string versionPayload)
    {
        // An empty PayloadKind is accepted as a bundle. Any other kind except the bundle kind is
        // refused, with that kind appended to the message.
        if (module.PayloadKind.Length > 0 && module.PayloadKind != StringTable.GetCachedString89())
            return new CommitResult(false, StringTable.GetCachedString93() + module.PayloadKind);

        ProductBundle bundle;
        try
        {
            // Malformed JSON or a null payload throws inside this try and becomes a failed result.
            // The JSON literal null deserializes to null and is caught by the check below.
            bundle = JsonSerializer.Deserialize<ProductBundle>(versionPayload);
        }
        catch (Exception exception)
        {
            return new CommitResult(false, StringTable.GetCachedString94() + exception.Message);
        }

        if (bundle is null || bundle.Products.Count == 0)
            return new CommitResult(false, StringTable.GetCachedString95());

        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return new CommitResult(false, StringTable.GetCachedString5());

        Editor editor = document.Editor;
        Database db = document.Database;
        using (owner != null ? editor.StartUserInteraction(owner) : null)
        {
            PromptPointResult point = editor.GetPoint(
                StringTable.GetCachedString96() + module.Name + StringTable.GetCachedString97());
            // Here a cancelled point prompt returns a failed result, not the null that
            // CaptureModule returns.
            if (point.Status != PromptStatus.OK)
                return new CommitResult(false, StringTable.GetCachedString7());

            // The target is converted to world coordinates to match the world-relative offsets
            // stored at capture time.
            Point3d target = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            int placed = 0;
            try
            {
                // The database is written from a window context rather than from a command, so the
                // document is locked around the transaction.
                using (document.LockDocument())
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    // All products of the bundle share one transaction. A failed rebuild returns
                    // before Commit, and an exception skips Commit, so in both cases no product
                    // from the bundle is kept.
                    foreach (string entry in bundle.Products)
                    {
                        Product product = ProductJson.Read(entry);
                        // A new GUID for each product keeps repeated placements of the same module
                        // from colliding with products already in the drawing. Revision starts
                        // again at 0.
                        product.Id = Guid.NewGuid().ToString(StringTable.GetCachedString98());
                        product.Revision = 0;
                        // The stored relative origin plus the target gives the new position. A
                        // stored (500, 300) placed at (4000, 2000) becomes (4500, 2300).
                        foreach (ViewPlacement placement in product.Views)
                        {
                            placement.OriginX += target.X;
                            placement.OriginY += target.Y;
                        }

                        // Only products that have a cabinet spec are rebuilt. Products without one
                        // are written and drawn as read.
                        if (product.Cabinet is not null &&
                            !CabinetProducts.TryRebuild(product, out string message))
                        {
                            return new CommitResult(false, product.Name + StringTable.GetCachedString99() + message);
                        }

                        ProductStore.WriteProduct(db, transaction, product);
                        ProductDrawer.DrawProduct(db, transaction, product, false, false, null);
                        placed++;
                    }

                    transaction.Commit();
                }
            }
            catch (Exception exception)
            {
                // The full exception goes to the trace output, while the user gets only its
                // message.
                Trace.WriteLine(exception);
                return new CommitResult(false, StringTable.GetCachedString100() + exception.Message);
            }

            editor.WriteMessage(
                $"{StringTable.GetCachedString101()}{module.Name}{StringTable.GetCachedString102()}{placed}{StringTable.GetCachedString103()}");
            return new CommitResult(true,
                $"{StringTable.GetCachedString104()}{module.Name}{StringTable.GetCachedString105()}{placed}{StringTable.GetCachedString106()}");
        }
    }

    /// <summary>Applies a library module's construction-style payload
    /// (side gaps, bevel, inner fittings, …) to selected products. Product
    /// bundles are placed as with <see cref="CommitModule"/>.</summary>
    public static CommitResult ApplyModule(Window owner, ModuleItem module, string payload)
    {
        // Only an exact match with the bundle kind is forwarded. An empty kind, which CommitModule
        // would accept, goes on to be parsed as a style payload.
        if (module.PayloadKind == StringTable.GetCachedString89())
            return CommitModule(owner, module, payload);

        ModuleStylePayload style;
        try
        {
            style = JsonSerializer.Deserialize<ModuleStylePayload>(payload);
        }
        catch (Exception exception)
        {
            return new CommitResult(false, string.Concat(StringTable.GetCachedString107(), exception.Message));
        }

        if (style is null)
            return new CommitResult(false, StringTable.GetCachedString108());

        // The handleless path is chosen before the document check because it also saves settings
        // when no document is open. Either the module kind or the payload kind can select it, and
        // it is tested before the internal kind.
        if (module.Kind == ModuleKind.Handleless || style.Kind == ModuleKind.Handleless)
            return ApplyHandlelessStyle(owner, module, style);

        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return new CommitResult(false, StringTable.GetCachedString5());

        Editor editor = document.Editor;
        Database db = document.Database;
        using (owner != null ? editor.StartUserInteraction(owner) : null)
        {
            // The internal and door helpers run their prompts inside this interaction scope. The
            // handleless helper opens its own.
            if (module.Kind == ModuleKind.Internal || style.Kind == ModuleKind.Internal)
                return ApplyInternalModule(document, module, style);

            return ApplyDoorStyle(document, module, style);
        }
    }

    // 손잡이 없는 이음 값은 설정에도 저장하고, 선택한 제품의 이음에도 반영한다.
    private static CommitResult ApplyHandlelessStyle(Window owner, ModuleItem module, ModuleStylePayload style)
    {
        // Bevel and reveal change only when the payload value is positive, while flat changes when
        // it is zero or more. For example, bevel 0, reveal 3 and flat -1 change only the reveal,
        // to 3.
        AdminSettings settings = AdminSettings.Load(null);
        settings.QuickDraw.Handleless.Bevel = style.HandlelessBevel > 0 ? style.HandlelessBevel : settings.QuickDraw.Handleless.Bevel;
        settings.QuickDraw.Handleless.Reveal = style.HandlelessReveal > 0 ? style.HandlelessReveal : settings.QuickDraw.Handleless.Reveal;
        settings.QuickDraw.Handleless.Flat = style.HandlelessFlat >= 0 ? style.HandlelessFlat : settings.QuickDraw.Handleless.Flat;
        // Settings are saved before the document and selection checks. A missing document or a
        // cancelled selection therefore still reports success, because the stored defaults have
        // already changed.
        settings.Save(null);

        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return new CommitResult(true, string.Concat(StringTable.GetCachedString109(), module.Name, StringTable.GetCachedString110()));

        Editor editor = document.Editor;
        Database db = document.Database;
        using (owner != null ? editor.StartUserInteraction(owner) : null)
        {
            PromptSelectionResult selected = editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = string.Concat(StringTable.GetCachedString111(), module.Name, StringTable.GetCachedString112())
            });
            if (selected.Status != PromptStatus.OK)
                return new CommitResult(true, string.Concat(StringTable.GetCachedString109(), module.Name, StringTable.GetCachedString110()));

            int updated = 0;
            using (document.LockDocument())
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                foreach (string id in CollectProductIds(transaction, selected.Value))
                {
                    Product product = ProductStore.ReadProduct(db, transaction, id);
                    // Products without a cabinet, or whose cabinet has no MlsJoints, are skipped
                    // and not counted.
                    if (product?.Cabinet is null || product.Cabinet.MlsJoints.Count == 0)
                        continue;

                    CabinetSpec spec = product.Cabinet.Clone();
                    // Each joint takes the same threshold rules as the settings above, so a zero
                    // bevel or reveal in the payload leaves the joint's own value.
                    foreach (MlsJoint joint in spec.MlsJoints)
                    {
                        if (style.HandlelessBevel > 0)
                            joint.Bevel = style.HandlelessBevel;
                        if (style.HandlelessReveal > 0)
                            joint.Reveal = style.HandlelessReveal;
                        if (style.HandlelessFlat >= 0)
                            joint.Flat = style.HandlelessFlat;
                    }

                    EditOutcome outcome = CabinetEditor.Replace(product, spec);
                    // A failed Replace skips only this product and the rest continue.
                    // ApplyDoorStyle instead stops the whole run.
                    if (!outcome.Ok)
                        continue;

                    ProductStore.WriteProduct(db, transaction, outcome.Result);
                    ProductDrawer.DrawProduct(db, transaction, outcome.Result, false, false, null);
                    // Elevation sync receives both the product before the change and the replaced
                    // result.
                    ElevationSynchronizer.SyncProductElevation(db, transaction, editor, product, outcome.Result);
                    updated++;
                }

                transaction.Commit();
            }

            // Both outcomes count as success, since the settings were saved either way. Only the
            // message tells whether any product changed.
            string message = updated <= 0
                ? string.Concat(StringTable.GetCachedString109(), module.Name, StringTable.GetCachedString113())
                : $"{StringTable.GetCachedString114()}{updated}{StringTable.GetCachedString115()}";
            return new CommitResult(true, message);
        }
    }

    // 내부 구성(서랍·봉·선반 묶음)을 고른 제품의 고른 칸에 추가한다.
    private static CommitResult ApplyInternalModule(Document document, ModuleItem module, ModuleStylePayload style)
    {
        Editor editor = document.Editor;
        Database db = document.Database;

        // One entity identifies the product, and a separate point then chooses the cell inside it.
        PromptEntityResult picked = editor.GetEntity(new PromptEntityOptions(
            string.Concat(StringTable.GetCachedString116(), module.Name, StringTable.GetCachedString117())));
        if (picked.Status != PromptStatus.OK)
            return new CommitResult(false, StringTable.GetCachedString118());

        PromptPointResult point = editor.GetPoint(StringTable.GetCachedString119());
        if (point.Status != PromptStatus.OK)
            return new CommitResult(false, StringTable.GetCachedString120());

        // The world point is made local to a view origin. For example, a front view at (2000, 0)
        // and a pick at (2300, 450) give local (300, 450) for CellEditor.
        Point3d location = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
        using (document.LockDocument())
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            Entity entity = transaction.GetObject(picked.ObjectId, OpenMode.ForRead) as Entity;
            ProductReference reference = entity is null ? null : BoardEntityReader.ResolveProductRef(entity);
            if (reference is null)
                return new CommitResult(false, StringTable.GetCachedString121());

            Product product = ProductStore.ReadProduct(db, transaction, reference.ProductId);
            if (product?.Cabinet is null)
                return new CommitResult(false, StringTable.GetCachedString122());

            // The front view is preferred, and the first view is used when there is no front view.
            // A product with no views fails.
            ViewPlacement view = product.Views.FirstOrDefault(placement => placement.Kind == ViewKind.Front)
                ?? product.Views.FirstOrDefault();
            if (view is null)
                return new CommitResult(false, StringTable.GetCachedString123());

            double localX = location.X - view.OriginX;
            double localY = location.Y - view.OriginY;
            // The overrides below are applied to the loaded settings object only; no save is
            // called here.
            QuickDrawSettings settings = QuickDrawConverter.LoadSettings();
            // A positive Count sets both the shelf count and the drawer count, whichever kind is
            // added.
            if (style.Count > 0)
            {
                settings.ShelfCount = style.Count;
                settings.Drawer.Count = style.Count;
            }

            // A UnitHeight of 30 or less leaves automatic drawer height on. A larger value turns
            // it off and fixes the face height.
            if (style.UnitHeight > 30)
            {
                settings.Drawer.AutoHeight = false;
                settings.Drawer.FaceHeight = style.UnitHeight;
            }

            // RailDepth replaces the setting only when it is above 100.
            if (style.RailDepth > 100)
                settings.Drawer.RailDepth = style.RailDepth;

            // A count of zero or less is passed to CellEditor as null.
            int? count = style.Count > 0 ? style.Count : null;
            string internalKind = style.InternalKind;
            EditOutcome outcome;
            // Two kind strings add drawers and one adds a rod. Any other value, including null,
            // adds a group using the default AddedKind and GroupMode.
            if (internalKind == StringTable.GetCachedString124() || internalKind == StringTable.GetCachedString125())
                outcome = CellEditor.AddDrawer(product, localX, localY, settings, count);
            else if (internalKind == StringTable.GetCachedString126())
                outcome = CellEditor.AddRod(product, localX, localY, settings);
            else
                outcome = CellEditor.AddGroup(product, default(AddedKind), localX, localY, settings,
                    default(GroupMode), false, 0, count);

            // Returning here disposes the transaction without a Commit, so nothing is written.
            if (!outcome.Ok)
                return new CommitResult(false, outcome.Message);

            ProductStore.WriteProduct(db, transaction, outcome.Result);
            ProductDrawer.DrawProduct(db, transaction, outcome.Result, false, false, null);
            ElevationSynchronizer.SyncProductElevation(db, transaction, editor, product, outcome.Result);
            transaction.Commit();
            editor.WriteMessage(string.Concat(StringTable.GetCachedString127(), outcome.Message));
            return new CommitResult(true, outcome.Message);
        }
    }

    // 문짝 겹침·두께·틈·손잡이·재질·측판 값을 선택한 제품에 적용한다.
    private static CommitResult ApplyDoorStyle(Document document, ModuleItem module, ModuleStylePayload style)
    {
        Editor editor = document.Editor;
        Database db = document.Database;

        PromptSelectionResult selected = editor.GetSelection(new PromptSelectionOptions
        {
            MessageForAdding = string.Concat(StringTable.GetCachedString128(), module.Name, StringTable.GetCachedString129())
        });
        if (selected.Status != PromptStatus.OK)
            return new CommitResult(false, StringTable.GetCachedString130());

        int updated = 0;
        using (document.LockDocument())
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            foreach (string id in CollectProductIds(transaction, selected.Value))
            {
                Product product = ProductStore.ReadProduct(db, transaction, id);
                if (product?.Cabinet is null)
                    continue;

                CabinetSpec spec = product.Cabinet.Clone();
                string overlay = style.Overlay;
                // Two strings map to Half and Inset, and any other value, including null or empty,
                // becomes Full. Every apply therefore overwrites the overlay.
                spec.Overlay = overlay == StringTable.GetCachedString58()
                    ? DoorOverlay.Half
                    : overlay == StringTable.GetCachedString59()
                        ? DoorOverlay.Inset
                        : DoorOverlay.Full;
                // A thickness below 6, including a missing 0, keeps the current thickness. At 6 or
                // more, both DoorThickness and the per-part thickness under the table key are set.
                if (style.DoorThickness >= 6)
                {
                    spec.DoorThickness = style.DoorThickness;
                    spec.SetThickness(StringTable.GetCachedString34(), style.DoorThickness);
                }

                // Reveals are overwritten with no threshold, so zeros in the payload become zero
                // reveals.
                spec.DoorRevealLeft = style.DoorSideGap;
                spec.DoorRevealRight = style.DoorSideGap;
                spec.DoorRevealTop = style.DoorTopBottomGap;
                spec.DoorRevealBottom = style.DoorTopBottomGap;
                // The mid gap is halved with a floor of 0.5. A mid gap of 3 gives 1.5, while 0.8
                // or 0 give 0.5.
                spec.DoorGap = Math.Max(0.5, style.DoorMidGap / 2);
                spec.Handle.Enabled = style.HandleEnabled;
                // The door material is replaced only when a non-blank name is given, and
                // surrounding spaces are trimmed.
                if (!string.IsNullOrWhiteSpace(style.MaterialName))
                    spec.Materials.Door = style.MaterialName.Trim();
                foreach (EndPanel panel in spec.EndPanels)
                    panel.Haitang = style.Haitang;

                EditOutcome outcome = CabinetEditor.Replace(product, spec);
                // One failing product ends the whole run before Commit, which also discards
                // products already updated in this transaction.
                if (!outcome.Ok)
                    return new CommitResult(false, string.Concat(product.Name, StringTable.GetCachedString99(), outcome.Message));

                ProductStore.WriteProduct(db, transaction, outcome.Result);
                ProductDrawer.DrawProduct(db, transaction, outcome.Result, false, false, null);
                ElevationSynchronizer.SyncProductElevation(db, transaction, editor, product, outcome.Result);
                updated++;
            }

            transaction.Commit();
        }

        // Unlike the handleless path, updating nothing counts as a failure here, for example when
        // the selection holds no cabinet products.
        if (updated == 0)
            return new CommitResult(false, StringTable.GetCachedString131());

        editor.WriteMessage(
            $"{StringTable.GetCachedString132()}{module.Name}{StringTable.GetCachedString133()}{updated}{StringTable.GetCachedString134()}");
        return new CommitResult(true, $"{StringTable.GetCachedString135()}{updated}{StringTable.GetCachedString136()}");
    }

    /// <summary>
    /// Turns a selection into distinct product ids, since many board entities can point to one
    /// product. Objects that are not entities, or have no product reference, add nothing.
    /// </summary>
    private static HashSet<string> CollectProductIds(Transaction transaction, SelectionSet selection)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (SelectedObject selectedObject in selection)
        {
            if (selectedObject is null)
                continue;
            if (transaction.GetObject(selectedObject.ObjectId, OpenMode.ForRead) is not Entity entity)
                continue;
            ProductReference reference = BoardEntityReader.ResolveProductRef(entity);
            if (reference is not null)
                ids.Add(reference.ProductId);
        }

        return ids;
    }

    /// <summary>
    /// The bundle is a JSON object whose Products list holds each product as its own JSON string
    /// from ProductJson.Write. CommitModule reads each entry with ProductJson.Read. Format stays 1
    /// unless the JSON sets it.
    /// </summary>
    private sealed class ProductBundle
    {
        public int Format { get; set; } = 1;

        public List<string> Products { get; set; } = new List<string>();
    }
}
