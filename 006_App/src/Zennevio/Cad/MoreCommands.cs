/*
 * Command handlers for working with cabinet products inside AutoCAD: editing cabinet parameters,
 * toggling view marks, trimming, dimension merging, drawing checks, a 3D preview window and
 * stripping product data from drawn entities. Most editing commands first pass a license check,
 * then pick a tagged entity with PickProduct and produce a changed copy of the product or its
 * cabinet spec. EditPicked runs the shared pipeline for callbacks that return an EditOutcome: null
 * means cancelled, a failed outcome prints its message, and a successful one is written, redrawn
 * and elevation-synced in one transaction. Each writer in the file sets EditCache.Suspended for
 * the duration of its write and draw calls and resets it in a finally block. RunLineTool is a
 * point loop with a live hover preview, and View3D keeps a modeless window in step with database
 * events until it closes.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text.Json;

using App.Cabinet.Ui;

using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.AutoCAD.EditorInput;

using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Runtime;

using Localization;

using Zennevio.Core;

using Zennevio.Geometry2;

using Zennevio.Workbench;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using Exception = System.Exception;



namespace Zennevio.Cad;



/// <summary>柜体编辑、视图标记、检查、三维预览和炸开等命令。</summary>

public sealed class MoreCommands

{

    // 选一个柜体图元，读出它所属的产品

    private static Product PickProduct(Editor ed, Database db, Transaction tr, string message, out ProductReference tag)

    {

        // The out value must be assigned before the early returns below; callers test it for null
        // separately from the returned product.
        tag = null;

        // Any status other than OK, whether cancelled or empty input, ends the pick silently with
        // a null product.
        var pick = HudOverlay.GetEntityWithHud(ed, message, null);

        if (pick.Status != PromptStatus.OK) return null;

        // A null result means the picked entity carries no product reference, so it is not part of
        // a drawn product.
        tag = BoardEntityReader.Read(tr.GetObject(pick.ObjectId, OpenMode.ForRead));

        if (tag == null)

        {

            ed.WriteMessage(StringTable.GetCachedString1103());

            return null;

        }

        // When the tag resolves but no stored product is found, the tag is still handed back while
        // the product is null; EditPicked therefore checks both values.
        var p = ProductStore.ReadProduct(db, tr, tag.ProductId);

        if (p == null) ed.WriteMessage(StringTable.GetCachedString763());

        return p;

    }



    // 共用的编辑流程：选柜体 → 交给 edit 产出新产品 → 写回、重画、同步立面

    private static void EditPicked(string prompt, Func<Editor, Product, ProductReference, EditOutcome> edit,

                                   bool requireCabinet = true)

    {

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        try

        {

            Product p;

            ProductReference tag;

            // The pick runs in a short open-close transaction that is disposed before the edit
            // callback runs, so the callback's prompts and dialogs work on the snapshot p and do
            // not run inside that transaction.
            using (var tr0 = db.TransactionManager.StartOpenCloseTransaction())

                p = PickProduct(ed, db, tr0, prompt, out tag);

            if (p == null || tag == null) return;

            // Callers pass false for the hole, dimension and 3D-point toggles, which edit views or
            // product fields rather than the Cabinet spec.
            if (requireCabinet && p.Cabinet == null)

            {

                ed.WriteMessage(StringTable.GetCachedString1104());

                return;

            }



            // The callback contract is as follows: null means the user backed out and nothing is
            // printed; Ok false is reported with its message; Ok true carries the new product in
            // r.Result.
            var r = edit(ed, p, tag);

            if (r == null) return;

            if (!r.Ok)

            {

                ed.WriteMessage(StringTable.GetCachedString127() + r.Message + StringTable.GetCachedString1105());

                return;

            }



            // This is a writable transaction; because it is declared with using var, it is
            // disposed at the end of the try block and aborts on any path that misses the Commit
            // below.
            using var tr = db.TransactionManager.StartTransaction();

            // The product is read again rather than reusing p, so the elevation sync compares
            // against what is stored now. If the product vanished while the callback ran, nothing
            // is written.
            var before = ProductStore.ReadProduct(db, tr, p.Id);

            if (before == null)

            {

                ed.WriteMessage(StringTable.GetCachedString1106());

                return;

            }

            EditCache.Suspended = true;

            try

            {

                // The order matters: stored data first, then entities redrawn from the same
                // result, then the elevation sync, which receives both the old and the new
                // product.
                ProductStore.WriteProduct(db, tr, r.Result);

                ProductDrawer.DrawProduct(db, tr, r.Result, false, false, null);

                ElevationSynchronizer.SyncProductElevation(db, tr, ed, before, r.Result);

            }

            finally

            {

                EditCache.Suspended = false;

            }

            // The commit comes after the flag is reset in finally; messages and the result's
            // warnings are printed only once the commit has succeeded.
            tr.Commit();

            ed.WriteMessage(StringTable.GetCachedString127() + r.Message);

            foreach (var w in r.Result.Warnings) ed.WriteMessage(StringTable.GetCachedString511() + w);

        }

        catch (Exception ex)

        {

            // An exception skips the commit, so the using transaction rolls back; the message is
            // shown after two fixed text substitutions.
            System.Diagnostics.Trace.WriteLine(ex);

            ed.WriteMessage(StringTable.GetCachedString1107() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774())

                                   .Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));

        }

        // The early returns inside the try block leave the method before this line, so the idle
        // refresh is requested only after a successful commit or a caught exception.
        WorkbenchHost.RequestIdleRefresh();

    }



    // 在柜体参数副本上改动后整体替换，成功时换上给定的提示

    private static EditOutcome ApplyToSpec(Product p, Action<CabinetSpec> change, string message)

    {

        // The change runs on a clone, so the product's own Cabinet is never mutated;
        // CabinetEditor.Replace builds the new product from the edited copy.
        var spec = p.Cabinet.Clone();

        change(spec);

        var r = CabinetEditor.Replace(p, spec);

        // On failure the editor's own message is kept; only a successful outcome gets the caller's
        // message.
        if (!r.Ok) return r;

        // The with expression copies the outcome record and keeps Ok and Result, replacing only
        // Message.
        return r with { Message = message };

    }



    // 对符合条件的视图一起开关某个标记：只要有一个已打开就全关，否则全开

    private static EditOutcome ToggleViews(Product p, Func<ViewPlacement, bool> filter,

                                           Func<ViewPlacement, bool> isOn, string label)

    {

        // The flags are set on views taken from this clone, so the product passed in stays
        // unchanged and can be returned as-is on failure.
        var copy = p.Clone();

        var views = copy.Views.Where(filter).ToList();

        // When no view passes the filter, the failure outcome carries the untouched original
        // product.
        if (views.Count == 0)

            return new EditOutcome(false, p, StringTable.GetCachedString1108() + label + StringTable.GetCachedString1109());

        // One shared state for the whole group: if any view has the flag on, all are turned off;
        // only when all are off are they turned on. For example, flags on, off, off give turnOn
        // false, and all three end up off.
        bool turnOn = !views.Any(isOn);

        foreach (var v in views) SetViewFlag(v, label, turnOn);

        // The revision is bumped on the copy so the written product differs from the stored one.
        copy.Revision++;

        // Only the turn-on message reports how many views changed.
        string message = turnOn

            ? StringTable.GetCachedString1111() + label + StringTable.GetCachedString694() + views.Count + StringTable.GetCachedString1112()

            : StringTable.GetCachedString1110() + label;

        return new EditOutcome(true, copy, message);

    }



    /// <summary>
    /// The label decides which flag is set. The two labels compared here are the mode labels that
    /// RunLineTool passes, and any other label, such as the one from ToggleHoles, sets ShowHoles.
    /// Turning a line flag on also removes HiddenMarks entries that start with a fixed prefix;
    /// turning it off leaves HiddenMarks as they are.
    /// </summary>
    private static void SetViewFlag(ViewPlacement v, string label, bool on)

    {

        if (label == StringTable.GetCachedString1113())

        {

            v.ShowOpenLines = on;

            if (on) v.HiddenMarks.RemoveAll(m => m.StartsWith(StringTable.GetCachedString1242(), StringComparison.Ordinal));

        }

        else if (label == StringTable.GetCachedString1114())

        {

            v.ShowCavity = on;

            if (on) v.HiddenMarks.RemoveAll(m => m.StartsWith(StringTable.GetCachedString1241(), StringComparison.Ordinal));

        }

        else v.ShowHoles = on;

    }



    private static bool PromptKeywords(Editor ed, string message, out string keyword,

                                       params (string Key, string Name, string Hint)[] items)

    {

        // Each tuple is passed in order to Keywords.Add as its three strings, so the tuple order
        // is also the order in which the keywords are listed.
        var opts = new PromptKeywordOptions(message);

        foreach (var (key, name, hint) in items) opts.Keywords.Add(key, name, hint);

        var r = HudOverlay.GetKeywordsWithHud(ed, opts, null);

        // The keyword falls back to a fixed string when the prompt returns none; callers still
        // check the returned status before using it.
        keyword = r.StringResult ?? StringTable.GetCachedString2();

        // Only an OK status counts as a choice; a cancel makes the callers return null, which
        // EditPicked treats as a silent cancel.
        return r.Status == PromptStatus.OK;

    }



    /// <summary>
    /// This command only opens the admin window at page index 3 after the license check.
    /// </summary>
    [CommandMethod("SJ2_LIBRARY", CommandFlags.Modal)]

    public void Library()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1115())) return;

        AdminCommands.ShowAdminWindow(3, true);

    }



    [CommandMethod("SJ2_COPYPRODUCT", CommandFlags.Modal)]

    public void CopyProduct()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1116())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        Product source;

        // The tag is discarded because copying needs only the product itself.
        using (var tr0 = db.TransactionManager.StartOpenCloseTransaction())

            source = PickProduct(ed, db, tr0, StringTable.GetCachedString1117(), out _);

        if (source == null) return;



        // The two points define the copy displacement; the second prompt rubber-bands from the
        // first.
        var pt1 = HudOverlay.GetPointWithHud(ed, StringTable.GetCachedString1118(), null);

        if (pt1.Status != PromptStatus.OK) return;

        var opts = new PromptPointOptions(StringTable.GetCachedString1119())

        { BasePoint = pt1.Value, UseBasePoint = true };

        var pt2 = HudOverlay.GetPointWithHud(ed, opts, null);

        if (pt2.Status != PromptStatus.OK) return;

        // Both points are transformed by the current UCS matrix before subtracting, so the offset
        // is measured in world X and Y and Z is ignored. For example, in an identity UCS, picks at
        // (100,0) and (700,50) give dx 600 and dy 50.
        var ucs = ed.CurrentUserCoordinateSystem;

        double dx = pt2.Value.TransformBy(ucs).X - pt1.Value.TransformBy(ucs).X;

        double dy = pt2.Value.TransformBy(ucs).Y - pt1.Value.TransformBy(ucs).Y;



        // All of the source's views are copied by key; a null result ends the command without a
        // message.
        var created = ViewOps.CopyViews(source, source.Views.Select(v => v.Key).ToList(),

                                        dx, dy);

        if (created == null) return;

        // The new product is written and drawn like an edit, but no elevation sync or idle refresh
        // follows.
        using var tr = db.TransactionManager.StartTransaction();

        EditCache.Suspended = true;

        try

        {

            ProductStore.WriteProduct(db, tr, created);

            ProductDrawer.DrawProduct(db, tr, created, false, false, null);

        }

        finally

        {

            EditCache.Suspended = false;

        }



        tr.Commit();

        ed.WriteMessage(StringTable.GetCachedString1120() + source.Name + StringTable.GetCachedString1121());

    }



    [CommandMethod("SJ2_QD_BACK", CommandFlags.Modal)]

    public void Back()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1122())) return;

        // The shared pick-edit-write pipeline is used with the back-panel callback, and the
        // product must have a Cabinet.
        EditPicked(StringTable.GetCachedString1123(), EditBack, requireCabinet: true);

    }



    // 点到柜体左右边外侧：立面组加收口并加长墙，单柜在点的那一边补填充条

    [CommandMethod("SJ2_QD_TRIM", CommandFlags.Modal)]

    public void Trim()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1124())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        try

        {

            Product p;

            ElevationGroup group;

            ProductReference hit;

            using (var tr0 = db.TransactionManager.StartOpenCloseTransaction())

            {

                // The product and its elevation group are read in the same read transaction; the
                // group lookup is skipped when no product was picked.
                p = PickProduct(ed, db, tr0, StringTable.GetCachedString1125(), out hit);

                group = p == null ? null : ElevationRepository.FindByName(db, tr0, p.Id);

            }

            // Both the cabinet spec and the hit tag are needed: the tag's ViewId selects the view,
            // and the spec's Width sets the right edge.
            if (p?.Cabinet == null || hit == null) return;



            // 只认点中的那张未剖切立面视图

            var v = p.Views.FirstOrDefault(x => x.Key == hit.ViewId && x.Kind == ViewKind.Elevation && !x.CutAt.HasValue);

            // The message covers picks on cut views, non-elevation views, or a view key that is
            // not on the product.
            if (v == null) { ed.WriteMessage(StringTable.GetCachedString1126()); return; }



            var at = HudOverlay.GetPointWithHud(ed, StringTable.GetCachedString1127(), null);

            if (at.Status != PromptStatus.OK) return;

            // The click is taken to world coordinates so it can be compared with the view's
            // OriginX.
            var p3 = at.Value.TransformBy(ed.CurrentUserCoordinateSystem);

            var c = p.Cabinet;

            // The cabinet spans OriginX to OriginX plus Width in this view.
            double left = v.OriginX, right = v.OriginX + c.Width;

            // The nearer edge chooses the side, and an exact tie goes to the right. For example,
            // with OriginX 1000 and Width 600, a click at 920 is 80 from the left and 680 from the
            // right, so fromLeft is true.
            bool fromLeft = Math.Abs(p3.X - left) < Math.Abs(p3.X - right);

            // The trim is the distance outside the chosen edge: 1000 minus 920 gives 80 in the
            // example. A click inside the cabinet gives a negative value.
            double trim = fromLeft ? left - p3.X : p3.X - right;

            // Clicks inside the cabinet or within 1 unit outside an edge are rejected.
            if (trim <= 1) { ed.WriteMessage(StringTable.GetCachedString1128()); return; }



            // Trims over 300 only produce a warning; the command still goes ahead.
            if (trim > 300)

                ed.WriteMessage(StringTable.GetCachedString1129() + trim.ToString(StringTable.GetCachedString1051()) + StringTable.GetCachedString1130());



            using var tr = db.TransactionManager.StartTransaction();

            if (group != null)

            {

                // For a cabinet in an elevation group, the trim goes to the group: the wall grows
                // by trim and the chosen side's trim grows by the same amount.
                var g = group.Clone();

                g.WallLength += trim;

                // On the left side, OriginX also moves left by trim, so a trim of 80 turns OriginX
                // 1000 into 920.
                if (fromLeft) { g.LeftTrim += trim; g.OriginX -= trim; }   // 整柜右移补偿

                else g.RightTrim += trim;

                // The transaction commits only when ApplyElevation reports success; either way the
                // method returns here and never reaches the single-cabinet branch.
                if (ElevationSynchronizer.ApplyElevation(db, tr, ed, g, false))

                    tr.Commit();

                return;

            }

            // From here on, the work is on a clone of the spec, and f is that clone's filler or a
            // new one.
            var spec = c.Clone();

            // 单柜：哪边点的就补哪边的填充条

            var f = fromLeft ? spec.LeftFiller : spec.RightFiller;

            // A side with no filler gets a new FillerSpec, whose starting values come from its own
            // defaults.
            f ??= new FillerSpec();

            // A filler whose style is None is switched to SidePanel so the added width is actually
            // built.
            if (f.Style == FillerStyle.None) f.Style = FillerStyle.SidePanel;

            // The space left after both gaps must hold the filler width, with a 0.001 tolerance.
            // For example, trim 80, CabinetGap 2 and WallGap 3 leave 75: a width of 50 passes,
            // while a width of 80 is refused.
            if (trim - f.CabinetGap - f.WallGap < f.Width - 0.001)

            {

                ed.WriteMessage(StringTable.GetCachedString1131() + trim.ToString(StringTable.GetCachedString22()) +

                                StringTable.GetCachedString1132() + f.Width.ToString(StringTable.GetCachedString22()) +

                                StringTable.GetCachedString1133());

                return;

            }

            // Assigning back is needed when f was newly created; for an existing filler this
            // assigns the same object again.
            if (fromLeft) spec.LeftFiller = f; else spec.RightFiller = f;

            var r = CabinetEditor.Replace(p, spec);

            // A failed Replace prints its message, and the transaction is disposed without a
            // commit.
            if (!r.Ok) { ed.WriteMessage(StringTable.GetCachedString697() + r.Message); return; }

            // Unlike the group branch, this path writes and redraws the single product without an
            // elevation sync.
            EditCache.Suspended = true;

            try

            {

                ProductStore.WriteProduct(db, tr, r.Result);

                ProductDrawer.DrawProduct(db, tr, r.Result, false, false, null);

            }

            finally

            {

                EditCache.Suspended = false;

            }

            tr.Commit();

            // The last number reported is the trim minus the filler width and the cabinet gap: 80
            // − 50 − 2 gives 28.
            ed.WriteMessage(StringTable.GetCachedString1134() + f.Width.ToString(StringTable.GetCachedString22()) +

                            StringTable.GetCachedString1135() + f.Depth.ToString(StringTable.GetCachedString22()) +

                            StringTable.GetCachedString1136() + (trim - f.Width - f.CabinetGap).ToString(StringTable.GetCachedString22()) +

                            StringTable.GetCachedString1137());

        }

        catch (Exception ex)

        {

            // An exception here ends the command with the transaction uncommitted.
            System.Diagnostics.Trace.WriteLine(ex);

            ed.WriteMessage(StringTable.GetCachedString1138() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774())

                                   .Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));

        }

    }



    [CommandMethod("SJ2_QD_CORNER", CommandFlags.Modal)]

    public void Corner()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1139())) return;

        // A new QuickDraw2D instance is created for each run, and the whole command runs inside
        // it.
        new QuickDraw2D().RunCornerCommand();

    }



    [CommandMethod("SJ2_QD_HANDLELESS", CommandFlags.Modal)]

    public void Handleless()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1140())) return;

        // As with the corner command, a fresh QuickDraw2D runs its own command method.
        new QuickDraw2D().RunMlsCommand();

    }



    // 凹槽示意：点空格画示意线，点无门立面切换该视图的凹槽显示

    [CommandMethod("SJ2_QD_CAVITY", CommandFlags.Modal)]

    public void Cavity()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1141())) return;

        // False selects the cavity mode of the shared line tool.
        RunLineTool(false);

    }



    // 开门线：点空格画开门线，点带门立面切换该视图的开门线显示

    [CommandMethod("SJ2_QD_OPENLINE", CommandFlags.Modal)]

    public void OpenLine()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1142())) return;

        // True selects the open-line mode of the shared line tool.
        RunLineTool(true);

    }



    // 连续点选：鼠标悬停时高亮柜体视图或空格，点下时切换视图标记或画一条示意线

    private static void RunLineTool(bool openLines)

    {

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        // The mode label appears in prompts and is also the label ToggleViews passes to
        // SetViewFlag, which compares it against these same two strings.
        string mode = openLines ? StringTable.GetCachedString1113() : StringTable.GetCachedString1114();

        // The cached hit boxes are one bounding rectangle per matching view, built by Rebuild and
        // searched by HitTest.
        var candidates = new List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)>();

        // These are the drawing segments that MeasureGap searches for an enclosed space; Rebuild
        // replaces the whole list.
        List<(Point3d, Point3d)> segments = new List<(Point3d, Point3d)>();



        // A matching view is an uncut elevation; open-line mode wants views with doors shown,
        // while cavity mode wants views without them. The same predicate chooses both the hover
        // candidates and the views ToggleViews changes.
        bool MatchesMode(ViewPlacement v) =>

            v.Kind == ViewKind.Elevation && !v.CutAt.HasValue && (openLines ? v.ShowDoors : !v.ShowDoors);



        // This reports the current state of the flag for the active mode, which ToggleViews uses
        // to decide on or off.
        bool HasActiveFlag(ViewPlacement v) => openLines ? v.ShowOpenLines : v.ShowCavity;



        // Rebuild re-reads every stored product. It runs once before the loop and again after each
        // toggle, so hit boxes and flag states reflect what was just written.
        void Rebuild()

        {

            candidates.Clear();

            using (var tr = db.TransactionManager.StartOpenCloseTransaction())

            {

                // The keys are copied to a list before the products are read.
                foreach (var key in ProductStore.EnumerateProductKeys(db, tr).ToList())

                {

                    var p = ProductStore.ReadProduct(db, tr, key);

                    if (p?.Cabinet == null) continue;

                    foreach (var v in p.Views)

                    {

                        if (!MatchesMode(v)) continue;

                        // Views whose projection has no edges are skipped, because Min and Max on
                        // an empty sequence throw.
                        var edges = ViewProjection.Project(p, v);

                        if (edges.Count == 0) continue;

                        // The box spans the extremes of both endpoints of every projected edge of
                        // the view.
                        candidates.Add((p, v,

                            edges.Min(s => Math.Min(s.A.X, s.B.X)),

                            edges.Min(s => Math.Min(s.A.Y, s.B.Y)),

                            edges.Max(s => Math.Max(s.A.X, s.B.X)),

                            edges.Max(s => Math.Max(s.A.Y, s.B.Y))));

                    }

                }

            }

            segments = QuickDrawLayout.GetEntitySegments(db);

        }



        (Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)? HitTest(Point3d pt)

        {

            // The first candidate whose box contains the point wins, with edges inclusive; where
            // boxes overlap, the order of the products and views decides.
            foreach (var c in candidates)

                if (pt.X >= c.MinX && pt.X <= c.MaxX && pt.Y >= c.MinY && pt.Y <= c.MaxY) return c;

            return null;

        }



        Rebuild();

        // This tool owns its preview entities: each one is added to the transient manager and
        // later erased and disposed by ClearTransients.
        var transients = new List<Entity>();

        string prompt = StringTable.GetCachedString1143() + mode + StringTable.GetCachedString1144();

        // The HUD is assigned inside the try block below; the hover handler uses null-conditional
        // calls so it also works before that.
        HudOverlay.IHud hud = null;



        void ClearTransients()

        {

            if (transients.Count == 0) return;

            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;

            foreach (var ent in transients)

            {

                // An erase failure is only traced; the entity is still disposed and the list is
                // cleared.
                try { tm.EraseTransient(ent, new IntegerCollection()); }

                catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }

                ent.Dispose();

            }

            transients.Clear();

        }



        // This runs on every cursor move while subscribed. It first clears the previous preview,
        // then shows either a view highlight or a gap preview, never both.
        void OnPointMonitor(object sender, PointMonitorEventArgs e)

        {

            try

            {

                var pt = e.Context.ComputedPoint;

                ClearTransients();

                var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;

                var hit = HitTest(pt);

                if (hit.HasValue)

                {

                    var h = hit.Value;

                    var box = MakeRect(h.MinX, h.MinY, h.MaxX, h.MaxY);

                    // The hit view's box is drawn on top of everything through the transient
                    // manager, and the HUD tells whether the mode's flag is currently on for that
                    // view.
                    tm.AddTransient(box, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());

                    transients.Add(box);

                    bool on = openLines ? h.View.ShowOpenLines : h.View.ShowCavity;

                    hud?.UpdateText(StringTable.GetCachedString1794() + h.Product.Name + StringTable.GetCachedString1795() +

                                    (on ? StringTable.GetCachedString1797() : StringTable.GetCachedString1796()) + mode +

                                    StringTable.GetCachedString1798());

                    return;

                }

                // When no view is under the cursor, the gap search over the drawing's segments
                // decides whether a mark can be previewed here.
                var gap = QuickDrawLayout.MeasureGap(segments, pt, out _);

                if (!gap.HasValue)

                {

                    hud?.UpdateText(prompt);

                    return;

                }

                var rect = gap.Value;

                // The preview uses the same MarkPoints call as the committed line, so the hover
                // shape matches what a click draws.
                var pts = MarkPoints(openLines, rect, pt);

                var outline = MakeRect(rect.X0, rect.Y0, rect.X1, rect.Y1);

                var mark = new Polyline(3) { ColorIndex = 2 };

                for (int i = 0; i < pts.Length; i++) mark.AddVertexAt(i, pts[i], 0, 0, 0);

                tm.AddTransient(outline, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());

                tm.AddTransient(mark, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());

                transients.Add(outline);

                transients.Add(mark);

                // The HUD shows the gap's width and height, formatted with the same format string.
                hud?.UpdateText(StringTable.GetCachedString1473() + (rect.X1 - rect.X0).ToString(StringTable.GetCachedString1051()) +

                                StringTable.GetCachedString1370() + (rect.Y1 - rect.Y0).ToString(StringTable.GetCachedString1051()) +

                                StringTable.GetCachedString1799() + mode + StringTable.GetCachedString1798());

            }

            catch (Exception ex)

            {

                // Exceptions are only traced, so a failing preview does not break the running
                // point prompt.
                System.Diagnostics.Trace.WriteLine(ex);

            }

        }



        // The handler is kept in one variable so the same delegate instance is both added and
        // removed.
        PointMonitorEventHandler monitor = OnPointMonitor;

        int drawn = 0;

        try

        {

            // The same HUD object is stored in both variables: the handler uses it, and the
            // finally block disposes it.
            var shown = hud = HudOverlay.ShowHud(ed, prompt, HudOverlay.DefaultColorIndex);

            try

            {

                while (true)

                {

                    // The preview handler is attached only while waiting for a point. It is
                    // removed and the preview cleared before any database work in the iteration.
                    ed.PointMonitor += monitor;

                    // AllowNone lets Enter return a non-OK status, which ends the loop just like a
                    // cancel.
                    var res = ed.GetPoint(new PromptPointOptions(StringTable.GetCachedString1145() + mode + StringTable.GetCachedString1146())

                    { AllowNone = true });

                    ed.PointMonitor -= monitor;

                    ClearTransients();

                    if (res.Status != PromptStatus.OK) break;



                    // The click is taken to world coordinates before hit-testing and gap
                    // measurement.
                    var pt = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);

                    var hit = HitTest(pt);

                    if (hit.HasValue)

                    {

                        // The document is locked and a writable transaction opened for the toggle;
                        // a continue inside disposes both without committing.
                        using (doc.LockDocument())

                        using (var tr = db.TransactionManager.StartTransaction())

                        {

                            // The product is read fresh by id rather than reusing the cached
                            // candidate, so the toggle starts from the stored state.
                            var before = ProductStore.ReadProduct(db, tr, hit.Value.Product.Id);

                            if (before == null)

                            {

                                ed.WriteMessage(StringTable.GetCachedString1147());

                                continue;

                            }

                            // All matching views of the product change together, not only the
                            // clicked one. For example, two doored elevations with open lines on
                            // one of them both end up with open lines off.
                            var r = ToggleViews(before, MatchesMode, HasActiveFlag, mode);

                            if (!r.Ok)

                            {

                                ed.WriteMessage(StringTable.GetCachedString127() + r.Message);

                                continue;

                            }

                            // This follows the same write, redraw and elevation-sync sequence as
                            // EditPicked.
                            EditCache.Suspended = true;

                            try

                            {

                                ProductStore.WriteProduct(db, tr, r.Result);

                                ProductDrawer.DrawProduct(db, tr, r.Result, false, false, null);

                                ElevationSynchronizer.SyncProductElevation(db, tr, ed, before, r.Result);

                            }

                            finally

                            {

                                EditCache.Suspended = false;

                            }

                            tr.Commit();

                            ed.WriteMessage(StringTable.GetCachedString127() + r.Message);

                        }

                        // The candidate boxes are rebuilt after each toggle so the next hover
                        // shows the new flag state.
                        WorkbenchHost.RequestIdleRefresh();

                        Rebuild();

                        continue;

                    }



                    // When no enclosed gap is found, the reason text from MeasureGap is printed
                    // and the loop waits for the next click.
                    var gap = QuickDrawLayout.MeasureGap(segments, pt, out var why);

                    if (!gap.HasValue)

                    {

                        ed.WriteMessage(StringTable.GetCachedString127() + why);

                        continue;

                    }

                    // The click point is passed along so an open line's tip points toward the edge
                    // nearest the click.
                    var pts = MarkPoints(openLines, gap.Value, pt);

                    using (doc.LockDocument())

                    using (var tr = db.TransactionManager.StartTransaction())

                    {

                        // The layer is created if needed before the polyline is put on it.
                        ProductDrawer.EnsureLayer(db, tr, StringTable.GetCachedString1148(), LineWeight.ByLineWeightDefault);

                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        var line = new Polyline(3);

                        for (int i = 0; i < pts.Length; i++) line.AddVertexAt(i, pts[i], 0, 0, 0);

                        // Database defaults are applied first; the layer, color 251 and linetype
                        // set after it override them.
                        line.SetDatabaseDefaults(db);

                        line.Layer = StringTable.GetCachedString1148();

                        line.ColorIndex = 251;

                        string linetype = openLines ? StringTable.GetCachedString744() : StringTable.GetCachedString743();

                        // The mode's linetype is set only when EnsureLinetype confirms it is
                        // available; otherwise the default linetype stays.
                        if (EntitySync.EnsureLinetype(db, tr, linetype)) line.Linetype = linetype;

                        ms.AppendEntity(line);

                        tr.AddNewlyCreatedDBObject(line, true);

                        tr.Commit();

                    }

                    // Only drawn lines are counted; toggles do not add to the count.
                    drawn++;

                    ed.WriteMessage(StringTable.GetCachedString1149() + drawn + StringTable.GetCachedString1150() + mode +

                                    StringTable.GetCachedString1151());

                }

            }

            finally

            {

                // Disposing the HUD here happens even if the loop ends with an exception.
                shown?.Dispose();

            }

        }

        catch (Exception ex)

        {

            System.Diagnostics.Trace.WriteLine(ex);

            ed.WriteMessage(StringTable.GetCachedString1107() + ex.Message.Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774())

                                   .Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));

        }

        finally

        {

            // Both are done again on every exit, so an exception thrown between subscribing and
            // unsubscribing cannot leave the preview handler attached or preview entities on
            // screen.
            ed.PointMonitor -= monitor;

            ClearTransients();

        }

        // The summary is printed only when at least one line was drawn.
        if (drawn > 0)

            ed.WriteMessage(StringTable.GetCachedString127() + mode + StringTable.GetCachedString1152() + drawn +

                            StringTable.GetCachedString1150() + mode + StringTable.GetCachedString1153());

    }



    // ============================ 孔位显示与孔位标注

    [CommandMethod("SJ2_SHOWHOLES", CommandFlags.Modal)]

    public void ShowHoles()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1154())) return;

        // The product needs no cabinet spec for this, since the callback only changes view flags.
        EditPicked(StringTable.GetCachedString1155(), ToggleHoles, requireCabinet: false);

    }



    [CommandMethod("SJ2_DIM_HOLES", CommandFlags.Modal)]

    public void DimHoles()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1156())) return;

        // The hole dimension toggle works on view settings, so a cabinet spec is not required.
        EditPicked(StringTable.GetCachedString1157(), ToggleDims, requireCabinet: false);

    }



    [CommandMethod("SJ2_DIM_CLEAR", CommandFlags.Modal)]

    public void DimClear()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1158())) return;

        // Clearing dimensions only disables the product's dimension settings, so a cabinet spec is
        // not required.
        EditPicked(StringTable.GetCachedString1159(), ClearDims, requireCabinet: false);

    }



    // 同方向、同一标注线上的多段线性标注合成一段总尺寸

    [CommandMethod("SJ2_DIM_MERGE", CommandFlags.Modal)]

    public void DimMerge()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1160())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;



        // The selection is filtered by the entity type code; the loop below then keeps only
        // rotated dimensions.
        var sel = HudOverlay.GetSelectionWithHud(ed, new PromptSelectionOptions { MessageForAdding = StringTable.GetCachedString1161() },

            new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.GetCachedString1162()) }), null);

        if (sel.Status != PromptStatus.OK) return;



        using var tr = db.TransactionManager.StartTransaction();

        var dims = new List<RotatedDimension>();

        // Objects that are not RotatedDimension after opening are dropped silently.
        foreach (SelectedObject so in sel.Value)

            if (tr.GetObject(so.ObjectId, OpenMode.ForRead) is RotatedDimension d) dims.Add(d);



        int merged = 0, removed = 0;

        // Grouping uses the rotation modulo π, rounded to six decimals, so dimensions pointing in
        // opposite directions along the same axis fall into one group.
        foreach (var group in dims.GroupBy(x => Math.Round(x.Rotation % Math.PI, 6)))

        {

            var arr = group.ToList();

            // The direction of the first dimension gives the measuring axis, and the axis turned
            // 90° gives the offset axis used to tell the dimension lines apart.
            var u = new Vector3d(Math.Cos(arr[0].Rotation), Math.Sin(arr[0].Rotation), 0);

            var v = new Vector3d(-u.Y, u.X, 0);

            // Dimensions whose dimension-line points have the same offset along the perpendicular
            // axis, rounded to 0.1, count as one line. For example, offsets of −50.02 and −49.98
            // both round to −50.0.
            foreach (var line in arr.GroupBy(x => Math.Round((x.DimLinePoint - Point3d.Origin).DotProduct(v), 1)))

            {

                var part = line.ToList();

                // A lone dimension on its line is left in place and counted in removed, which only
                // feeds the summary message.
                if (part.Count < 2) { removed += part.Count; continue; }   // 只有一段就不用合并

                // The merged span runs from the lowest to the highest extension point along the
                // measuring axis. For example, parts of 0–300 and 300–800 give a single dimension
                // from 0 to 800.
                var pts = part.SelectMany(x => new Point3d[] { x.XLine1Point, x.XLine2Point }).ToList();

                var p0 = pts.OrderBy(x => (x - Point3d.Origin).DotProduct(u)).First();

                var p1 = pts.OrderBy(x => (x - Point3d.Origin).DotProduct(u)).Last();

                var src = part[0];

                // The new dimension takes the first part's rotation, dimension-line point and
                // style, is placed on its layer, and is appended to that part's owner block.
                var whole = new RotatedDimension(src.Rotation, p0, p1, src.DimLinePoint,

                    StringTable.GetCachedString2(), src.DimensionStyle);

                whole.SetDatabaseDefaults(db);

                whole.Layer = src.Layer;

                ((BlockTableRecord)tr.GetObject(src.OwnerId, OpenMode.ForWrite)).AppendEntity(whole);

                tr.AddNewlyCreatedDBObject(whole, true);

                // The parts were opened for read, so each one is upgraded to write before it is
                // erased.
                foreach (var dd in part) { dd.UpgradeOpen(); dd.Erase(); }

                merged++;

            }

        }

        tr.Commit();

        // The message reports how many lines were merged and, when any were skipped, how many.
        ed.WriteMessage(merged <= 0 ? StringTable.GetCachedString1163() :

            StringTable.GetCachedString1164() + merged + StringTable.GetCachedString1165() +

            (removed <= 0 ? StringTable.GetCachedString2() : StringTable.GetCachedString694() + removed + StringTable.GetCachedString1166()));

    }



    // ============================ 五金参数

    [CommandMethod("SJ2_HINGE", CommandFlags.Modal)]

    public void Hinge()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1167())) return;

        // The shared pipeline is used with the hinge dialog callback, and a cabinet spec is
        // required.
        EditPicked(StringTable.GetCachedString1168(), HingeParams, requireCabinet: true);

    }



    [CommandMethod("SJ2_HANDLE", CommandFlags.Modal)]

    public void Handle()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1169())) return;

        // The shared pipeline is used with the handle dialog callback, and a cabinet spec is
        // required.
        EditPicked(StringTable.GetCachedString1170(), HandleParams, requireCabinet: true);

    }



    [CommandMethod("SJ2_PINS", CommandFlags.Modal)]

    public void Pins()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1171())) return;

        // The shared pipeline is used with the shelf-pin dialog callback, and a cabinet spec is
        // required.
        EditPicked(StringTable.GetCachedString1172(), PinParams, requireCabinet: true);

    }



    // 只检查、不改图。先选一个柜体只看那一个，回车或关键字看当前图所有

    [CommandMethod("SJ2_CHECK", CommandFlags.Modal)]

    public void Check()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1173())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        var opts = new PromptEntityOptions(StringTable.GetCachedString2());

        opts.SetMessageAndKeywords(StringTable.GetCachedString1174(), StringTable.GetCachedString582());

        // AllowNone together with a keyword lets the user skip the pick, which makes the check
        // cover every product in the drawing.
        opts.AllowNone = true;

        var pick = HudOverlay.GetEntityWithHud(ed, opts, StringTable.GetCachedString1175());

        // Only a cancel or an error stops here; a none or keyword result falls through to the
        // whole-drawing branch.
        if (pick.Status == PromptStatus.Cancel || pick.Status == PromptStatus.Error) return;



        // The transaction is read-only and never committed, since checking writes nothing.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();

        var list = new List<Product>();

        if (pick.Status == PromptStatus.OK)

        {

            var mark = BoardEntityReader.Read(tr.GetObject(pick.ObjectId, OpenMode.ForRead));

            // An untagged pick or a missing product leaves the list empty, so the summary reports
            // zero products.
            var p = mark == null ? null : ProductStore.ReadProduct(db, tr, mark.ProductId);

            if (p != null) list.Add(p);

        }

        else foreach (var id in ProductStore.EnumerateProductKeys(db, tr).ToList())

            {

                var p = ProductStore.ReadProduct(db, tr, id);

                if (p != null) list.Add(p);

            }



        int total = 0;

        // 记下每条问题所属的柜体和板，交给结果窗口定位

        var jump = new List<(string Id, string BoardId, string Msg)>();

        foreach (var p in list)

        {

            var found = DrawingCheck.Run(p);

            // Findings at one particular level are shown but not counted in the total.
            total += found.Count(x => x.Level != StringTable.GetCachedString1578());

            if (found.Count == 0) continue;

            ed.WriteMessage(StringTable.GetCachedString1176() + p.Name + StringTable.GetCachedString1177());

            foreach (var finding in found)

            {

                ed.WriteMessage(StringTable.GetCachedString596() + finding.Level + StringTable.GetCachedString99() + finding.Text);

                // 文本里带板名的先找到那块板

                var b = p.Boards.FirstOrDefault(x => finding.Text.Contains(x.Name));

                jump.Add((p.Id, b?.Id, finding.Level + StringTable.GetCachedString99() + finding.Text));

            }

        }

        ed.WriteMessage(total != 0

            ? StringTable.GetCachedString1178() + list.Count + StringTable.GetCachedString1179() + total + StringTable.GetCachedString1180()

            : StringTable.GetCachedString1178() + list.Count + StringTable.GetCachedString1181());

        // Only when exactly one product was checked does the results window get its id.
        string onlyId = list.Count == 1 ? list[0].Id : null;

        WorkbenchHost.ShowProductSelection(onlyId, jump,

            total != 0 ? StringTable.GetCachedString1182() + total + StringTable.GetCachedString1183() : StringTable.GetCachedString1184());

    }



    [CommandMethod("SJ2_BENDTEST", CommandFlags.Modal)]

    public void Bend()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1185())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        // The read transaction stays open until the method returns, covering the pick and the
        // reads of the product.
        using var tr0 = doc.Database.TransactionManager.StartOpenCloseTransaction();

        var p = PickProduct(ed, doc.Database, tr0, StringTable.GetCachedString1186(), out _);

        if (p?.Cabinet == null) return;

        // The picked cabinet spec is cloned into a temporary template with a fixed id and run
        // through the bend test, leaving the product untouched.
        var report = TemplateBendTest.Run(new CabinetTemplate { Id = StringTable.GetCachedString1187(), Name = p.Name,

                                                                  Prototype = p.Cabinet.Clone() });

        ed.WriteMessage(!report.Ok

            ? StringTable.GetCachedString127() + report.Cases + StringTable.GetCachedString1188() + report.Failures.Count + StringTable.GetCachedString1189()

            : StringTable.GetCachedString127() + report.Cases + StringTable.GetCachedString1190());

        // At most 20 failures and 10 warnings are printed, while the summary counts all of them.
        foreach (var f in report.Failures.Take(20)) ed.WriteMessage(StringTable.GetCachedString1191() + f);

        foreach (var w in report.Warnings.Take(10)) ed.WriteMessage(StringTable.GetCachedString511() + w);

    }



    // 给柜子设或清除三维实体的放置点

    [CommandMethod("SJ2_3D", CommandFlags.Modal)]

    public void Solid()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1192())) return;

        // The callback sets or clears the product's 3D placement point, so no cabinet spec is
        // required.
        EditPicked(StringTable.GetCachedString1193(), ToggleSolid, requireCabinet: false);

    }



    // ============================ 三维预览：产品改动后空闲时刷新，产品被删或文档关闭时关窗

    [CommandMethod("SJ2_3DVIEW", CommandFlags.Modal)]

    public void View3D()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1194())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        Product p;

        ElevationGroup rec = null;

        Dictionary<string, Product> byId = new(StringComparer.Ordinal);

        List<Product> generated = new();

        using (var tr0 = doc.Database.TransactionManager.StartOpenCloseTransaction())

        {

            p = PickProduct(ed, doc.Database, tr0, StringTable.GetCachedString1195(), out _);

            if (p != null)

            {

                // When the product belongs to an elevation group, its members and the products
                // generated for the group are loaded; ids that no longer resolve are skipped.
                rec = ElevationRepository.FindByKey(doc.Database, tr0, p.Id);

                if (rec != null)

                {

                    foreach (var m in rec.Members)

                    {

                        var child = ProductStore.ReadProduct(doc.Database, tr0, m.ProductId);

                        if (child != null) byId[child.Id] = child;

                    }

                    foreach (var id in rec.GeneratedProductIds)

                    {

                        var aux = ProductStore.ReadProduct(doc.Database, tr0, id);

                        if (aux != null) generated.Add(aux);

                    }

                }

            }

        }

        if (p == null) return;

        // A composite product is shown only when the group exists and at least one member loaded;
        // otherwise the picked product alone is displayed.
        if (rec != null && byId.Count > 0) p = ElevationEngine.BuildComposite(rec, byId, generated, false);



        // The window gets one box per board of the product chosen above.
        var win = new Viewer3DWindow(p.Name, ToBoxes(p));

        var dbx = doc.Database;

        // Both the watched entry and every later refresh use this id.
        var productId = p.Id;

        ObjectId watched;

        // The ObjectId of the product's stored entry is what the database event handlers compare
        // against.
        using (var tr = dbx.TransactionManager.StartOpenCloseTransaction())

            watched = ProductStore.FindEntryId(dbx, tr, productId);

        bool dirty = false;

        // Modifications to other objects are ignored; a change to the watched entry only marks the
        // view stale.
        ObjectEventHandler markDirty = (_, e) =>

        { if (e.DBObject.ObjectId == watched) dirty = true; };

        // An erase also just marks the view stale; the idle handler then finds the product missing
        // and closes the window.
        ObjectErasedEventHandler markGone = (_, e) =>

        { if (e.DBObject.ObjectId == watched) dirty = true; };

        // The refresh is deferred to idle time and happens only when the view is stale, this
        // document is active and the editor is quiescent. The stale flag is cleared before
        // reading, so a failing refresh is not retried.
        EventHandler idle = (_, _) =>

        {

            if (!dirty) return;

            if (Application.DocumentManager.MdiActiveDocument != doc || !ed.IsQuiescent) return;

            dirty = false;

            try

            {

                Product now;

                using (var tr = dbx.TransactionManager.StartOpenCloseTransaction())

                    now = ProductStore.ReadProduct(dbx, tr, productId);

                // When the product can no longer be read, the window closes and its Closed handler
                // detaches all events.
                if (now == null) { win.Close(); return; }

                // The model is rebuilt from the boards of the product just read by id.
                win.View.RefreshModel(ToBoxes(now));

            }

            catch (Exception ex)

            {

                System.Diagnostics.Trace.WriteLine(ex);

                ed.WriteMessage(StringTable.GetCachedString1800() + ex.Message);

                // After any refresh error the message is shown and the window is closed rather
                // than left stale.
                win.Close();

            }

        };

        // Closing the window when its document is destroyed keeps the handlers from referring to a
        // database that is gone.
        DocumentCollectionEventHandler docGone = (_, a) =>

        { if (a.Document == doc) win.Close(); };



        dbx.ObjectModified += markDirty;

        dbx.ObjectErased += markGone;

        Application.Idle += idle;

        Application.DocumentManager.DocumentToBeDestroyed += docGone;

        // Every way the window closes ends here, so all four subscriptions are removed together.
        win.Closed += (_, _) =>

        {

            dbx.ObjectModified -= markDirty;

            dbx.ObjectErased -= markGone;

            Application.Idle -= idle;

            Application.DocumentManager.DocumentToBeDestroyed -= docGone;

        };

        // The window is modeless, so the command returns at once and the handlers keep running
        // while it is open.
        Application.ShowModelessWindow(win);

    }



    // ============================ 靠墙：墙体类型、墙厚与离墙间隙

    [CommandMethod("SJ2_WALL", CommandFlags.Modal)]

    public void Wall()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1196())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        Product p;

        ElevationGroup group;

        using (var tr0 = db.TransactionManager.StartOpenCloseTransaction())

        {

            p = PickProduct(ed, db, tr0, StringTable.GetCachedString1197(), out _);

            // The group lookup decides between editing the whole elevation group and editing the
            // single cabinet.
            group = p == null ? null : ElevationRepository.FindByKey(db, tr0, p.Id);

        }

        if (p == null) return;

        if (group != null)

        {

            // For a group, only the wall preset and the wall gap are edited, on a clone of the
            // group.
            var g = group.Clone();

            var menu = new QuickSection { Title = StringTable.GetCachedString1198(), Fields = new QuickField[]

            {

                new() { Key = StringTable.GetCachedString1199(), Label = StringTable.GetCachedString1200(), Kind = QuickFieldKind.Pick,

                        Value = g.Wall.ToString(),

                        Choices = new[] { StringTable.GetCachedString162(), StringTable.GetCachedString163(), StringTable.GetCachedString164(),

                                          StringTable.GetCachedString165(), StringTable.GetCachedString166() },

                        Hint = StringTable.GetCachedString1201() },

                new() { Key = StringTable.GetCachedString1202(), Label = StringTable.GetCachedString1203(), Unit = StringTable.GetCachedString152(),

                        Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(g.WallGap), Min = 0, Max = 300, Hint = StringTable.GetCachedString1204() },

            }};

            var w = new QuickSettingsWindow(StringTable.GetCachedString1205(), StringTable.GetCachedString1206() + g.Name + StringTable.GetCachedString1207(),

                new[] { menu }, StringTable.GetCachedString784(), 520, 310, null);

            if (!Application.ShowModalWindow(w).GetValueOrDefault()) return;

            // The picked text is parsed as a WallPreset; if parsing fails, the previous preset is
            // kept.
            if (Enum.TryParse<WallPreset>(w.GetString(StringTable.GetCachedString1199()), out var wp)) g.Wall = wp;

            // GetDouble takes the current value as its fallback, so an unreadable field leaves the
            // gap unchanged.
            g.WallGap = w.GetDouble(StringTable.GetCachedString1202(), g.WallGap);

            // The group is flagged to sync appearance before ApplyElevation rebuilds it.
            g.SyncAppearance = true;

            var t = db.TransactionManager.StartTransaction();

            try

            {

                // A false result returns before the commit, and the finally block disposes the
                // transaction, discarding the change.
                if (!ElevationSynchronizer.ApplyElevation(db, t, ed, g, false)) return;

                t.Commit();

                ed.UpdateScreen();

                WorkbenchHost.RequestIdleRefresh();

            }

            finally { t.Dispose(); }

            return;

        }

        // A product outside any group must have a cabinet spec to edit.
        if (p.Cabinet == null) { ed.WriteMessage(StringTable.GetCachedString1208()); return; }

        // The single-cabinet path edits the preset, wall thickness and gap on a clone of the spec.
        var spec = p.Cabinet.Clone();

        var items = new QuickSection { Title = StringTable.GetCachedString1209(), Fields = new QuickField[]

        {

            new() { Key = StringTable.GetCachedString1199(), Label = StringTable.GetCachedString1200(), Kind = QuickFieldKind.Pick,

                    Value = spec.Wall.ToString(),

                    Choices = new[] { StringTable.GetCachedString162(), StringTable.GetCachedString163(), StringTable.GetCachedString164(),

                                      StringTable.GetCachedString165(), StringTable.GetCachedString166() },

                    Hint = StringTable.GetCachedString1210() },

            new() { Key = StringTable.GetCachedString1211(), Label = StringTable.GetCachedString1212(), Unit = StringTable.GetCachedString152(),

                    Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(spec.WallThickness), Min = 40, Max = 500, AllowZero = false },

            new() { Key = StringTable.GetCachedString1202(), Label = StringTable.GetCachedString1203(), Unit = StringTable.GetCachedString152(),

                    Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(spec.WallGap), Min = 0, Max = 300, Hint = StringTable.GetCachedString1213() },

        }};

        var win = new QuickSettingsWindow(StringTable.GetCachedString1214(), StringTable.GetCachedString782() + p.Name + StringTable.GetCachedString1215(),

            new[] { items }, StringTable.GetCachedString784(), 520, 340, null);

        if (!Application.ShowModalWindow(win).GetValueOrDefault()) return;

        if (Enum.TryParse<WallPreset>(win.GetString(StringTable.GetCachedString1199()), out var wp2)) spec.Wall = wp2;

        spec.WallThickness = win.GetDouble(StringTable.GetCachedString1211(), spec.WallThickness);

        spec.WallGap = win.GetDouble(StringTable.GetCachedString1202(), spec.WallGap);

        // Replace validates and rebuilds; a failure prints its message before any transaction is
        // opened.
        var r = CabinetEditor.Replace(p, spec);

        if (!r.Ok) { ed.WriteMessage(StringTable.GetCachedString127() + r.Message); return; }



        // This is the same write-and-draw sequence as in Trim's single-cabinet branch, with no
        // elevation sync.
        using var tr = db.TransactionManager.StartTransaction();

        EditCache.Suspended = true;

        try

        {

            ProductStore.WriteProduct(db, tr, r.Result);

            ProductDrawer.DrawProduct(db, tr, r.Result, false, false, null);

        }

        finally

        {

            EditCache.Suspended = false;

        }

        tr.Commit();

        ed.UpdateScreen();

        ed.WriteMessage(StringTable.GetCachedString1216() + spec.Wall + StringTable.GetCachedString1217() +

                        spec.WallThickness.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString1218());

        WorkbenchHost.RequestIdleRefresh();

    }

    // ============================ 炸开：清掉图元上的产品标记并删除产品数据，只留普通图形

    [CommandMethod("SJ2_EXPLODE", CommandFlags.Modal)]

    public void ExplodeTo2D()

    {

        if (!LicenseHost.Ensure(StringTable.GetCachedString1219())) return;

        var doc = Application.DocumentManager.MdiActiveDocument;

        if (doc == null) return;

        var ed = doc.Editor;

        var db = doc.Database;

        // The flag is set before the transaction and reset in the outer finally block, so it
        // covers the pick and the early return as well.
        EditCache.Suspended = true;

        try

        {

            using var tr = db.TransactionManager.StartTransaction();

            // The pick runs inside the writable transaction, so the product read and the changes
            // share one transaction.
            var p = PickProduct(ed, db, tr, StringTable.GetCachedString1220(), out _);

            if (p == null) return;

            // The page map's values are entity handles; handles that no longer resolve are skipped
            // and not counted.
            var prev = ProductStore.ReadPageMap(db, tr, p.Id);

            int changed = 0;

            foreach (var handle in prev.Values)

                if (ProductDrawer.TryGetEntityId(db, handle, out var ent))

                {

                    // Assigning a buffer that holds only an application-name group (1001) removes
                    // that application's extended data from the entity; the geometry stays as it
                    // was.
                    tr.GetObject(ent, OpenMode.ForWrite).XData = new ResultBuffer(new TypedValue[] { new(1001, StringTable.GetCachedString458()) });

                    changed++;

                }

            // Once the stored product data is deleted, the entities remain as ordinary drawing
            // objects.
            ProductStore.DeleteProductData(db, tr, p.Id);

            tr.Commit();

            ed.WriteMessage(StringTable.GetCachedString1221() + p.Name + StringTable.GetCachedString1222() + changed + StringTable.GetCachedString1223());

        }

        finally

        {

            EditCache.Suspended = false;

        }

    }



    // 示意线的三个点：凹槽是一条斜折线，开门线的尖角指向点击靠近的那条边

    internal static Point2d[] MarkPoints(bool openLines, QuickDrawLayout.SpaceRect r, Point3d at)

    {

        // In cavity mode the mark is a bent line from one corner to the opposite corner. With
        // X0=0, Y0=0, X1=600 and Y1=400 it runs (0,0), (200,300), (600,400).
        if (!openLines)

        {

            double w = r.X1 - r.X0, h = r.Y1 - r.Y0;

            return new[] { new Point2d(r.X0, r.Y0), new Point2d(r.X0 + w / 3, r.Y0 + h * 0.75), new Point2d(r.X1, r.Y1) };

        }

        // In open-line mode the middle vertex sits at the midpoint of the edge EdgeOf returns for
        // the click, and the two ends sit at the corners of the opposite edge.
        double cx = (r.X0 + r.X1) / 2, cy = (r.Y0 + r.Y1) / 2;

        switch (Fitting.EdgeOf(r.X0, r.Y0, r.X1, r.Y1, at.X, at.Y))

        {

            case CellEdge.Left:

                // With the same rectangle, the Left case gives (600,400), (0,200), (600,0).
                return new[] { new Point2d(r.X1, r.Y1), new Point2d(r.X0, cy), new Point2d(r.X1, r.Y0) };

            case CellEdge.Right:

                return new[] { new Point2d(r.X0, r.Y1), new Point2d(r.X1, cy), new Point2d(r.X0, r.Y0) };

            case CellEdge.Bottom:

                return new[] { new Point2d(r.X0, r.Y1), new Point2d(cx, r.Y0), new Point2d(r.X1, r.Y1) };

            // The default covers every edge value not listed above, with the tip at (cx, Y1):
            // (0,0), (300,400), (600,0) for the sample rectangle.
            default:

                return new[] { new Point2d(r.X0, r.Y0), new Point2d(cx, r.Y1), new Point2d(r.X1, r.Y0) };

        }

    }



    /// <summary>
    /// The rectangle is built but not added to any database; the caller owns it, and RunLineTool
    /// shows it as a transient and disposes it.
    /// </summary>
    internal static Polyline MakeRect(double x0, double y0, double x1, double y1)

    {

        var pl = new Polyline(4);

        pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);

        pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);

        pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);

        pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);

        pl.Closed = true;

        pl.ColorIndex = 4;

        return pl;

    }



    /// <summary>
    /// One box is made per board, in board order.
    /// </summary>
    internal static List<Box3D> ToBoxes(Product p) => p.Boards.Select(ToBox).ToList();



    private static Box3D ToBox(Board b)

    {

        // Fronts, backs and trim pieces get their own kinds; any other role is drawn as carcass.
        Box3DKind kind = b.Role switch

        {

            BoardRole.Door or BoardRole.DrawerFront => Box3DKind.Front,

            BoardRole.Back => Box3DKind.Back,

            BoardRole.Plinth or BoardRole.Crown or BoardRole.Filler or BoardRole.EndPanel => Box3DKind.Trim,

            _ => Box3DKind.Carcass,

        };

        // The axis is the first character of the profile's extrusion-axis name, and 'Z' is used
        // when the board has no profile.
        char axis = b.Profile == null ? 'Z' : b.Profile.ExtrudeAxis.ToString()[0];

        // The outline is null without a profile, and each profile point is mapped to a WPF point
        // from its U and V values.
        var outline = b.Profile?.Points.Select(v => new System.Windows.Point(v.U, v.V)).ToArray();

        return new Box3D(b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z, b.Name, kind, axis,

                         outline, null, null, false, b.MaterialId);

    }



    // ============================ 各命令的编辑回调



    private static EditOutcome EditBack(Editor ed, Product p, ProductReference tag)

    {

        // The spec is read here only to show the current state; every change goes through
        // ApplyToSpec or CabinetEditor, which work on copies.
        var spec = p.Cabinet;

        string current = spec.BackStyle switch

        {

            BackStyle.Inset => StringTable.GetCachedString61(),

            BackStyle.Cavity => StringTable.GetCachedString62(),

            _ => StringTable.GetCachedString63(),

        };

        string message = StringTable.GetCachedString1698() + current + StringTable.GetCachedString1699() +

                         spec.T(StringTable.GetCachedString202()).ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString416();

        // Six keywords are offered; a cancel returns null, so EditPicked ends without a message.
        if (!PromptKeywords(ed, message, out var key,

                (StringTable.GetCachedString481(), StringTable.GetCachedString501(), StringTable.GetCachedString1700()),

                (StringTable.GetCachedString482(), StringTable.GetCachedString257(), StringTable.GetCachedString1701()),

                (StringTable.GetCachedString483(), StringTable.GetCachedString554(), StringTable.GetCachedString1702()),

                (StringTable.GetCachedString1703(), StringTable.GetCachedString183(), StringTable.GetCachedString1704()),

                (StringTable.GetCachedString1705(), StringTable.GetCachedString98(), StringTable.GetCachedString1706()),

                (StringTable.GetCachedString1707(), StringTable.GetCachedString699(), StringTable.GetCachedString1708())))

            return null;



        // This choice removes the boards named by the given key and does not touch the spec's back
        // style.
        if (key == StringTable.GetCachedString1705())

            return CabinetEditor.RemoveBoards(p, new[] { StringTable.GetCachedString189() });

        // This choice hands the product to CabinetEditor.RestoreFollow with a fixed key string.
        if (key == StringTable.GetCachedString1707())

            return CabinetEditor.RestoreFollow(p, StringTable.GetCachedString586());

        if (key == StringTable.GetCachedString1703())

        {

            // The thickness prompt rejects zero and negative values and shows the current value in
            // its text.
            var thickness = ed.GetDouble(new PromptDoubleOptions(StringTable.GetCachedString1709() +

                spec.T(StringTable.GetCachedString202()).ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString621())

            { AllowNegative = false, AllowZero = false });

            if (thickness.Status != PromptStatus.OK) return null;

            // The new thickness is set on the cloned spec that ApplyToSpec creates.
            return ApplyToSpec(p, s => s.SetThickness(StringTable.GetCachedString202(), thickness.Value),

                StringTable.GetCachedString1710() + thickness.Value.ToString(StringTable.GetCachedString22()) + StringTable.GetCachedString1711());

        }



        // Any keyword not matched above, including the first one offered, maps to Standard.
        var style = key == StringTable.GetCachedString482() ? BackStyle.Inset

                  : key == StringTable.GetCachedString483() ? BackStyle.Cavity

                  : BackStyle.Standard;

        string name = style == BackStyle.Inset ? StringTable.GetCachedString61()

                    : style == BackStyle.Cavity ? StringTable.GetCachedString62()

                    : StringTable.GetCachedString63();

        return ApplyToSpec(p, s => s.BackStyle = style,

            StringTable.GetCachedString1712() + name + StringTable.GetCachedString1713());

    }



    /// <summary>
    /// The filter accepts every view and the label is passed through to SetViewFlag, whose final
    /// branch sets ShowHoles.
    /// </summary>
    private static EditOutcome ToggleHoles(Editor ed, Product p, ProductReference tag) =>

        ToggleViews(p, v => true, v => v.ShowHoles, StringTable.GetCachedString1574());



    private static EditOutcome ToggleDims(Editor ed, Product p, ProductReference tag)

    {

        var copy = p.Clone();

        // The settings are copied or created, and Enabled is forced on even when hole dimensions
        // are being turned off.
        var dims = copy.Dims?.Clone() ?? new DimSettings();

        dims.Enabled = true;

        // Only uncut elevations with doors shown are affected.
        var views = copy.Views.Where(v => v.Kind == ViewKind.Elevation && v.ShowDoors && !v.CutAt.HasValue).ToList();

        if (views.Count == 0) return new EditOutcome(false, p, StringTable.GetCachedString1714());



        // The dimensions are turned on unless every one of those views already has a saved list
        // containing HoleSizes. For example, one view saved with HoleSizes and one with no saved
        // entry give turnOn true.
        bool turnOn = !views.All(v => dims.Views.TryGetValue(v.Key, out var set) && set.Contains(DimCategory.HoleSizes));

        foreach (var v in views)

        {

            // A view with no saved list starts from the dimensioner's default categories for that
            // view.
            IReadOnlyList<DimCategory> current = dims.Views.TryGetValue(v.Key, out var saved)

                ? saved

                : Dimensioner.DefaultCategories(v);

            var cats = current.ToList();

            // Both hole categories are removed first, so turning them on never adds duplicates and
            // turning them off strips them.
            cats.RemoveAll(c => c == DimCategory.HolePositions || c == DimCategory.HoleSizes);

            if (turnOn)

            {

                cats.Add(DimCategory.HolePositions);

                cats.Add(DimCategory.HoleSizes);

            }

            dims.Views[v.Key] = cats;

            // The view's hole display follows the dimension state, so the holes shown match the
            // holes dimensioned.
            v.ShowHoles = turnOn;

        }

        copy.Dims = dims;

        copy.Revision++;

        return new EditOutcome(true, copy, turnOn ? StringTable.GetCachedString1716() : StringTable.GetCachedString1715());

    }



    private static EditOutcome ClearDims(Editor ed, Product p, ProductReference tag)

    {

        var copy = p.Clone();

        // When dimensions are absent or already disabled, this returns a failure with the original
        // product, which EditPicked reports.
        if (copy.Dims == null || !copy.Dims.Enabled) return new EditOutcome(false, p, StringTable.GetCachedString1717());

        // The settings are cloned before they are disabled, so the per-view category lists survive
        // for a later enable.
        copy.Dims = copy.Dims.Clone();

        copy.Dims.Enabled = false;

        return new EditOutcome(true, copy, StringTable.GetCachedString1718());

    }



    private static EditOutcome HingeParams(Editor ed, Product p, ProductReference tag)

    {

        // All dialog values are written into the hinge settings of this cloned spec.
        var spec = p.Cabinet.Clone();

        var h = spec.Hinge;

        // The JSON snapshot taken before the dialog is compared with one taken after. Any changed
        // value, for example spacing going from 400 to 450, clears the stored hinge positions;
        // pressing OK with no edits keeps them.
        string before = JsonSerializer.Serialize(h);

        string unit = StringTable.GetCachedString152();

        var sections = new[]

        {

            new QuickSection { Title = StringTable.GetCachedString1719(), Fields = new QuickField[]

            {

                new() { Key = StringTable.GetCachedString889(), Label = StringTable.GetCachedString1720(), Kind = QuickFieldKind.Pick,

                        Value = h.Layout == HingeLayoutMode.Fixed ? StringTable.GetCachedString1722() : StringTable.GetCachedString1721(),

                        Choices = new[] { StringTable.GetCachedString1721(), StringTable.GetCachedString1722() },

                        Hint = StringTable.GetCachedString1723() },

                new() { Key = StringTable.GetCachedString213(), Label = StringTable.GetCachedString1724(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.BottomDistance), Min = 20, Max = 500, AllowZero = false, Hint = StringTable.GetCachedString1725() },

                new() { Key = StringTable.GetCachedString210(), Label = StringTable.GetCachedString1726(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.TopDistance), Min = 20, Max = 500, AllowZero = false, Hint = StringTable.GetCachedString1727() },

                new() { Key = StringTable.GetCachedString1728(), Label = StringTable.GetCachedString684(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.Spacing), Min = 100, Max = 1200, AllowZero = false, Hint = StringTable.GetCachedString1729() },

                new() { Key = StringTable.GetCachedString1730(), Label = StringTable.GetCachedString1731(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.MinGapToTop), Min = 0, Max = 600, Hint = StringTable.GetCachedString1732() },

            }},

            new QuickSection { Title = StringTable.GetCachedString1733(), Fields = new QuickField[]

            {

                new() { Key = StringTable.GetCachedString1424(), Label = StringTable.GetCachedString1734(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.ShelfClearance), Min = 0, Max = 200 },

                new() { Key = StringTable.GetCachedString1735(), Label = StringTable.GetCachedString1736(), Kind = QuickFieldKind.Pick,

                        Value = HingeSpec.AvoidName(h.Avoid),

                        Choices = new[] { StringTable.GetCachedString469(), StringTable.GetCachedString471(), StringTable.GetCachedString473() },

                        Hint = StringTable.GetCachedString1737() },

                new() { Key = StringTable.GetCachedString1738(), Label = StringTable.GetCachedString1739(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.MinEndDistance), Min = 10, Max = 300, AllowZero = false },

                new() { Key = StringTable.GetCachedString1740(), Label = StringTable.GetCachedString1741(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.MinHingeSpacing), Min = 50, Max = 500, AllowZero = false },

            }},

            new QuickSection { Title = StringTable.GetCachedString1742(), Fields = new QuickField[]

            {

                new() { Key = StringTable.GetCachedString1743(), Label = StringTable.GetCachedString1744(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.CupDiameter), Min = 10, Max = 60, AllowZero = false },

                new() { Key = StringTable.GetCachedString1745(), Label = StringTable.GetCachedString1746(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.CupDepth), Min = 3, Max = 30, AllowZero = false },

                new() { Key = StringTable.GetCachedString1747(), Label = StringTable.GetCachedString1748(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.CupEdgeDistance), Min = 1, Max = 20, AllowZero = false },

                new() { Key = StringTable.GetCachedString1749(), Label = StringTable.GetCachedString1750(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.CupPilotSpacing), Min = 10, Max = 100, AllowZero = false },

                new() { Key = StringTable.GetCachedString1751(), Label = StringTable.GetCachedString1752(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.CupPilotOffset), Min = 0, Max = 40 },

                new() { Key = StringTable.GetCachedString1753(), Label = StringTable.GetCachedString1754(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.PlateSetback), Min = 10, Max = 100, AllowZero = false },

                new() { Key = StringTable.GetCachedString1755(), Label = StringTable.GetCachedString1756(), Unit = unit, Kind = QuickFieldKind.Number,

                        Value = QuickField.Num(h.PlatePilotSpacing), Min = 10, Max = 100, AllowZero = false },

            }},

        };

        var win = new QuickSettingsWindow(StringTable.GetCachedString1567(), StringTable.GetCachedString782() + p.Name + StringTable.GetCachedString1757(),

            sections, StringTable.GetCachedString784(), 520, 630, null);

        // Cancelling the dialog returns null, which EditPicked treats as a silent cancel.
        if (!Application.ShowModalWindow(win).GetValueOrDefault()) return null;



        // Only the fixed label selects Fixed layout; any other picked text means Auto.
        h.Layout = win.GetString(StringTable.GetCachedString889()) == StringTable.GetCachedString1722() ? HingeLayoutMode.Fixed : HingeLayoutMode.Auto;

        h.BottomDistance = win.GetDouble(StringTable.GetCachedString213(), h.BottomDistance);

        h.TopDistance = win.GetDouble(StringTable.GetCachedString210(), h.TopDistance);

        h.Spacing = win.GetDouble(StringTable.GetCachedString1728(), h.Spacing);

        h.MinGapToTop = win.GetDouble(StringTable.GetCachedString1730(), h.MinGapToTop);

        h.ShelfClearance = win.GetDouble(StringTable.GetCachedString1424(), h.ShelfClearance);

        string avoid = win.GetString(StringTable.GetCachedString1735());

        // Unknown text maps to None, so only the two listed labels select a specific avoidance
        // mode.
        h.Avoid = avoid == StringTable.GetCachedString471() ? HingeAvoid.Shelf

                : avoid == StringTable.GetCachedString473() ? HingeAvoid.Divider

                : HingeAvoid.None;

        h.MinEndDistance = win.GetDouble(StringTable.GetCachedString1738(), h.MinEndDistance);

        h.MinHingeSpacing = win.GetDouble(StringTable.GetCachedString1740(), h.MinHingeSpacing);

        h.CupDiameter = win.GetDouble(StringTable.GetCachedString1743(), h.CupDiameter);

        h.CupDepth = win.GetDouble(StringTable.GetCachedString1745(), h.CupDepth);

        h.CupEdgeDistance = win.GetDouble(StringTable.GetCachedString1747(), h.CupEdgeDistance);

        h.CupPilotSpacing = win.GetDouble(StringTable.GetCachedString1749(), h.CupPilotSpacing);

        h.CupPilotOffset = win.GetDouble(StringTable.GetCachedString1751(), h.CupPilotOffset);

        h.PlateSetback = win.GetDouble(StringTable.GetCachedString1753(), h.PlateSetback);

        h.PlatePilotSpacing = win.GetDouble(StringTable.GetCachedString1755(), h.PlatePilotSpacing);

        // 参数有变化时，手动调过的铰链位置作废

        if (JsonSerializer.Serialize(h) != before) spec.HingeZ.Clear();

        // Replace validates and rebuilds the product from the edited spec; on success only the
        // message is replaced.
        var r = CabinetEditor.Replace(p, spec);

        if (!r.Ok) return r;

        return r with { Message = StringTable.GetCachedString1758() };

    }



    private static EditOutcome HandleParams(Editor ed, Product p, ProductReference tag)

    {

        var spec = p.Cabinet.Clone();

        var h = spec.Handle;

        string unit = StringTable.GetCachedString152();

        // Any position other than Top or Bottom is shown as the centre choice.
        string position = h.Position switch

        {

            HandlePosition.Top => StringTable.GetCachedString465(),

            HandlePosition.Bottom => StringTable.GetCachedString489(),

            _ => StringTable.GetCachedString488(),

        };

        var section = new QuickSection { Title = StringTable.GetCachedString1759(), Fields = new QuickField[]

        {

            new() { Key = StringTable.GetCachedString788(), Label = StringTable.GetCachedString1760(), Kind = QuickFieldKind.Toggle,

                    Value = QuickField.OnOff(h.Enabled), Hint = StringTable.GetCachedString1761() },

            new() { Key = StringTable.GetCachedString368(), Label = StringTable.GetCachedString1762(), Kind = QuickFieldKind.Pick,

                    Value = position,

                    Choices = new[] { StringTable.GetCachedString488(), StringTable.GetCachedString465(), StringTable.GetCachedString489() },

                    Hint = StringTable.GetCachedString1763() },

            new() { Key = StringTable.GetCachedString1764(), Label = StringTable.GetCachedString1765(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(h.HoleSpacing), Min = 0, Max = 1200, Hint = StringTable.GetCachedString1766() },

            new() { Key = StringTable.GetCachedString1767(), Label = StringTable.GetCachedString1768(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(h.Diameter), Min = 1, Max = 30, AllowZero = false },

            new() { Key = StringTable.GetCachedString894(), Label = StringTable.GetCachedString1769(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(h.EdgeDistance), Min = 5, Max = 200, AllowZero = false },

            new() { Key = StringTable.GetCachedString1770(), Label = StringTable.GetCachedString1771(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(h.EndDistance), Min = 5, Max = 400, AllowZero = false },

        }};

        var win = new QuickSettingsWindow(StringTable.GetCachedString1772(), StringTable.GetCachedString782() + p.Name + StringTable.GetCachedString1773(),

            new[] { section }, StringTable.GetCachedString784(), 520, 420, null);

        if (!Application.ShowModalWindow(win).GetValueOrDefault()) return null;



        // The toggle value is read without a fallback, unlike the numeric fields that keep their
        // current value as the default.
        h.Enabled = win.GetBool(StringTable.GetCachedString788());

        string picked = win.GetString(StringTable.GetCachedString368());

        // Picked text other than the top or bottom label maps to Center.
        h.Position = picked == StringTable.GetCachedString465() ? HandlePosition.Top

                   : picked == StringTable.GetCachedString489() ? HandlePosition.Bottom

                   : HandlePosition.Center;

        h.HoleSpacing = win.GetDouble(StringTable.GetCachedString1764(), h.HoleSpacing);

        h.Diameter = win.GetDouble(StringTable.GetCachedString1767(), h.Diameter);

        h.EdgeDistance = win.GetDouble(StringTable.GetCachedString894(), h.EdgeDistance);

        h.EndDistance = win.GetDouble(StringTable.GetCachedString1770(), h.EndDistance);

        var r = CabinetEditor.Replace(p, spec);

        if (!r.Ok) return r;

        return r with { Message = StringTable.GetCachedString1774() };

    }



    private static EditOutcome PinParams(Editor ed, Product p, ProductReference tag)

    {

        // The shelf-pin values from the dialog are written into this cloned spec.
        var spec = p.Cabinet.Clone();

        var pin = spec.ShelfPin;

        string unit = StringTable.GetCachedString152();

        var section = new QuickSection { Title = StringTable.GetCachedString1775(), Fields = new QuickField[]

        {

            new() { Key = StringTable.GetCachedString788(), Label = StringTable.GetCachedString1776(), Kind = QuickFieldKind.Toggle,

                    Value = QuickField.OnOff(pin.Enabled), Hint = StringTable.GetCachedString1777() },

            new() { Key = StringTable.GetCachedString1767(), Label = StringTable.GetCachedString1768(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(pin.Diameter), Min = 1, Max = 20, AllowZero = false },

            new() { Key = StringTable.GetCachedString567(), Label = StringTable.GetCachedString1778(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(pin.Depth), Min = 1, Max = 30, AllowZero = false },

            new() { Key = StringTable.GetCachedString524(), Label = StringTable.GetCachedString1779(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(pin.FrontDistance), Min = 5, Max = 300, AllowZero = false },

            new() { Key = StringTable.GetCachedString189(), Label = StringTable.GetCachedString1780(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(pin.BackDistance), Min = 5, Max = 300, AllowZero = false },

            new() { Key = StringTable.GetCachedString1781(), Label = StringTable.GetCachedString1782(), Unit = unit, Kind = QuickFieldKind.Number,

                    Value = QuickField.Num(pin.BelowShelf), Min = 0, Max = 30 },

        }};

        var win = new QuickSettingsWindow(StringTable.GetCachedString1783(), StringTable.GetCachedString782() + p.Name + StringTable.GetCachedString1784(),

            new[] { section }, StringTable.GetCachedString784(), 520, 420, null);

        // Cancelling the dialog returns null, leaving the product as it was.
        if (!Application.ShowModalWindow(win).GetValueOrDefault()) return null;



        pin.Enabled = win.GetBool(StringTable.GetCachedString788());

        pin.Diameter = win.GetDouble(StringTable.GetCachedString1767(), pin.Diameter);

        pin.Depth = win.GetDouble(StringTable.GetCachedString567(), pin.Depth);

        pin.FrontDistance = win.GetDouble(StringTable.GetCachedString524(), pin.FrontDistance);

        pin.BackDistance = win.GetDouble(StringTable.GetCachedString189(), pin.BackDistance);

        pin.BelowShelf = win.GetDouble(StringTable.GetCachedString1781(), pin.BelowShelf);

        // Replace validates and rebuilds the product from the edited spec; on success only the
        // message is replaced.
        var r = CabinetEditor.Replace(p, spec);

        if (!r.Ok) return r;

        return r with { Message = StringTable.GetCachedString1785() };

    }



    private static EditOutcome ToggleSolid(Editor ed, Product p, ProductReference tag)

    {

        var copy = p.Clone();

        // A product with an existing point first offers a choice: one keyword clears it, and the
        // other falls through to picking a new point.
        if (p.Solid3D.HasValue)

        {

            if (!PromptKeywords(ed, StringTable.GetCachedString1786(), out var key,

                    (StringTable.GetCachedString1787(), StringTable.GetCachedString557(), StringTable.GetCachedString1788()),

                    (StringTable.GetCachedString1789(), StringTable.GetCachedString147(), StringTable.GetCachedString1790())))

                return null;

            if (key == StringTable.GetCachedString1789())

            {

                // Clearing sets the point to null on the copy; EditPicked writes the copy and
                // redraws.
                copy.Solid3D = null;

                return new EditOutcome(true, copy, StringTable.GetCachedString1791());

            }

        }

        // This point prompt is reached when there was no point yet or when the user chose to
        // replace it.
        var at = ed.GetPoint(StringTable.GetCachedString1792());

        if (at.Status != PromptStatus.OK) return null;

        // The point is stored in world coordinates, Z included.
        var w = at.Value.TransformBy(ed.CurrentUserCoordinateSystem);

        copy.Solid3D = new Vec3(w.X, w.Y, w.Z);

        return new EditOutcome(true, copy, StringTable.GetCachedString1793());

    }

}
