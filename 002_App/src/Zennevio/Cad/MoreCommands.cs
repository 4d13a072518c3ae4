/*
 * Registers AutoCAD commands that edit or inspect cabinet products stored in the drawing. Most of
 * them pick one board entity, resolve its whole product through ProductStore, change a cloned
 * copy, and write the product record and its board entities back in one transaction while
 * EditTracker.Suspended is set. ApplyEdit carries that shared pick → edit → write →
 * palette-refresh path, and the private edit delegates return an EditOutcome, or null when the
 * user cancelled. Trim, DrawLine, DimMerge, Check, Bend, View3D, Wall and ExplodeTo2D run their
 * own flows. Every public command first calls LicenseHost.Ensure and stops when it returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.Capture;
using App.Strings;
using Zennevio.Core;
using Zennevio.Workbench;

namespace Zennevio.Cad;

/// <summary>扩展命令包：图纸库、复制、后板、调宽、开门线/空腔线、安装孔、标注、铰链/拉手/层板钉、检查、三维查看、墙体、炸开。
/// 编辑类命令统一走"选一件橱柜产品 → 改 CabinetSpec 副本 → 定制重编排 → 原样写回"。</summary>
public sealed class MoreCommands
{
    /// <summary>选一件已转橱柜产品（公用）：返回完整产品（命令里按需改它，不回写则被丢弃）。</summary>
    /// <remarks>统一从板件的 ProductId 反查产品。</remarks>
    private static Product? Pick(Editor ed, Database db, Transaction tr, string prompt, out ProductLink? tag)
    {
        // The out parameter must be assigned before any early return, so every cancel or failure
        // path leaves tag as null.
        tag = null;
        // Any status other than OK, such as a cancel or an empty pick, returns null at once
        // without printing a message.
        var per = PromptHud.GetEntityWithHudText(ed, prompt, null);
        if (per.Status != PromptStatus.OK) { return null; }
        // The link is read from whichever entity was picked. A null link means the entity is not a
        // converted board, so the user is told and nothing is returned.
        tag = BoardConverter.ReadLink(tr.GetObject(per.ObjectId, OpenMode.ForRead));
        if (tag == null) { ed.WriteMessage(StringTable.StringAt1052()); return null; }
        // The product is found through the link's ProductId rather than the picked object, so
        // clicking any board of a product returns the same whole product.
        var p = ProductStore.Read(db, tr, tag.ProductId);
        if (p == null) { ed.WriteMessage(StringTable.StringAt715()); }
        // The result can be null while tag is still set, because the product lookup failed after
        // the link was read. Callers therefore test the product before they use the tag.
        return p;
    }

    /// <summary>选中产品→编辑→重生成→写回→刷新图纸（暂停反应器）的标准串。</summary>
    /// <param name="edit">invoke(编辑器, 产品, 标签) → 结果或 null=取消（编辑器已自行提示）。</param>
    /// <param name="needCabinet">产品必须是一件橱柜。</param>
    private static void ApplyEdit(string prompt,
        Func<Editor, Product, ProductLink, EditOutcome?> edit, bool needCabinet = true)
    {
        // ApplyEdit returns silently when no document is active. In that case nothing is picked,
        // written or refreshed.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        try
        {
            Product? p;
            ProductLink? tag;
            // The pick runs in a short open-close transaction that is disposed before the edit
            // delegate runs. Dialogs and prompts inside the delegate therefore work only on the
            // in-memory Product p, never on open database objects.
            using (var read = db.TransactionManager.StartOpenCloseTransaction())
            {
                p = Pick(ed, db, read, prompt, out tag);
            }
            if (p == null || tag == null) { return; }
            // Callers that change CabinetSpec fields pass needCabinet = true: back panel, hinge,
            // handle and shelf pins. The hole, dimension and 3D reference edits pass false, so
            // they also work on products without a Cabinet.
            if (needCabinet && p.Cabinet == null) { ed.WriteMessage(StringTable.StringAt1053()); return; }
            // The delegate's result has three cases. Null means it cancelled and has already
            // spoken to the user. Ok == false means it failed, and its Message is wrapped in two
            // table strings. Anything else is a result that will be written.
            var outcome = edit(ed, p, tag);
            if (outcome == null) { return; }                      // 编辑器已自行提示
            if (!outcome.Ok) { ed.WriteMessage(StringTable.StringAt118() + outcome.Message + StringTable.StringAt1054()); return; }

            // A fresh write transaction re-reads the stored product. ElevationSync then receives
            // the state as stored in this transaction (target) alongside the new state
            // (outcome.Result).
            using var tr = db.TransactionManager.StartTransaction();
            var target = ProductStore.Read(db, tr, p.Id);            // 取事务内最新
            if (target == null) { ed.WriteMessage(StringTable.StringAt1055()); return; }
            // Suspended is reset in the finally block, so the tracker is switched back on even
            // when one of the three writes throws.
            EditTracker.Suspended = true;
            try
            {
                // The product record is written first, then its board entities, then the elevation
                // sync. The sync is given both the old product (target) and the new one.
                ProductStore.Write(db, tr, outcome.Result);
                BoardWriter.Write(db, tr, outcome.Result, false, false, null);
                ElevationSync.UpdateCabinetProduct(db, tr, ed, target, outcome.Result);
            }
            finally { EditTracker.Suspended = false; }
            // The commit is reached only if every write returned normally. On an exception the
            // using disposes the transaction uncommitted, and AutoCAD discards its changes.
            tr.Commit();
            ed.WriteMessage(StringTable.StringAt118() + outcome.Message);
            // Warnings attached to the new product are printed one by one after the success
            // message.
            foreach (var w in outcome.Result.Warnings) { ed.WriteMessage(StringTable.StringAt488() + w); }
        }
        catch (System.Exception ex)
        {
            // The exception is traced in full. The user sees only its message, after two
            // table-string substitutions.
            System.Diagnostics.Trace.WriteLine(ex);
            ed.WriteMessage(StringTable.StringAt1056() + ex.Message.Replace(StringTable.StringAt725(), StringTable.StringAt726()).Replace(StringTable.StringAt727(), StringTable.StringAt728()));
        }
        // The palette refresh runs after a successful write and after a caught exception. The
        // early returns above, such as a cancel, a failed edit or a missing product, skip it.
        PaletteHost.ScheduleRefresh();
    }

    /// <summary>定制一件：克隆 Cabinet 规格 → apply 改动 → CabinetEditor.Replace。</summary>
    private static EditOutcome Tailor(Product p, Action<CabinetSpec> apply, string label)
    {
        // Tailor clones the Cabinet spec and lets apply mutate only that clone.
        // CabinetEditor.Replace then rebuilds the product from it. Callers must guarantee that
        // p.Cabinet is not null.
        var spec = p.Cabinet!.Clone();
        apply(spec);
        var r = CabinetEditor.Replace(p, spec);
        // A failed outcome is returned unchanged, so its own message reaches the user instead of
        // label.
        if (!r.Ok) { return r; }
        // The outcome is a record, so `with` copies it and replaces only Message with the caller's
        // label.
        return r with { Message = label };
    }

    /// <summary>在选中的视图上切换一个开关：有一个已开则全部关，否则全部开。</summary>
    private static EditOutcome ToggleViews(Product p, Func<ViewPlacement, bool> select, Func<ViewPlacement, bool> isOn, string label)
    {
        // ToggleViews works on a clone of the product. select picks the views to change, and isOn
        // reads the flag being toggled.
        var comp = p.Clone();
        var targets = comp.Views.Where(select).ToList();
        // When no view matches, the outcome is a failure that carries the original product, so
        // ApplyEdit prints the message and writes nothing.
        if (targets.Count == 0) { return new EditOutcome(false, p, StringTable.StringAt1057() + label + StringTable.StringAt1058()); }
        // For example, with three matching views of which one is already on, turningOn is false
        // and all three are switched off. With none on, all three are switched on.
        var turningOn = !targets.Any(isOn);                // 有一个已开则全部关，否则全部开
        // SetFlag chooses which flag to set from the label, so the label passed here decides which
        // view property changes.
        foreach (var v in targets) { SetFlag(v, label, turningOn); }
        // Revision rises by exactly one per toggle, however many views changed.
        comp.Revision++;
        // Switching on reports the label and the number of views. Switching off reports the label
        // only.
        return new EditOutcome(true, comp, turningOn ? string.Format(StringTable.StringAt1060(), label, targets.Count) : StringTable.StringAt1059() + label);
    }

    /// <summary>按标签切换视图开关：开门线/空腔线开启时清掉对应的隐藏标记，其余切安装孔。</summary>
    private static void SetFlag(ViewPlacement v, string name, bool val)
    {
        // The flag is chosen by exact string comparison of name with two table strings, and any
        // other name toggles ShowHoles. Switching open lines or cavity on also removes every
        // HiddenMarks entry starting with the matching prefix. Switching them off leaves
        // HiddenMarks untouched.
        if (name == StringTable.StringAt1061()) { v.ShowOpenLines = val; if (val) { v.HiddenMarks.RemoveAll(m => m.StartsWith(StringTable.StringAt1172(), System.StringComparison.Ordinal)); } }
        else if (name == StringTable.StringAt1062()) { v.ShowCavity = val; if (val) { v.HiddenMarks.RemoveAll(m => m.StartsWith(StringTable.StringAt1171(), System.StringComparison.Ordinal)); } }
        else { v.ShowHoles = val; }
    }

    /// <summary>通用：弹关键字选项，返回是否选定及所选关键字。</summary>
    private static bool Ask(Editor ed, string msg, out string show, params (string kw, string label, string next)[] items)
    {
        // Each tuple's three strings go to Keywords.Add in order, as global name, local name and
        // display name.
        var pko = new PromptKeywordOptions(msg);
        foreach (var (kw, g, l) in items) { pko.Keywords.Add(kw, g, l); }
        var r = PromptHud.GetKeywordWithHud(ed, pko, null);
        // show is assigned even when the prompt fails, falling back to a table string if
        // StringResult is null. Callers must check the returned status before they compare it.
        show = r.StringResult ?? StringTable.StringAt5();
        return r.Status == PromptStatus.OK;
    }

    [CommandMethod("SJ2_LIBRARY")]
    public void Library() { if (LicenseHost.Ensure(StringTable.StringAt1063())) { AdminCommands.OpenAdminWindow(3, true); } }

    /// <summary>
    /// CopyProduct duplicates every view of a picked product at a user-given offset and writes the
    /// copy as a product.
    /// </summary>
    [CommandMethod("SJ2_COPYPRODUCT")]
    public void CopyProduct()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1064())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        Product? p;
        using (var read = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Only the product is needed here, so the link tag is discarded.
            p = Pick(ed, db, read, StringTable.StringAt1065(), out _);
        }
        if (p == null) { return; }
        var o = PromptHud.GetPointWithHudText(ed, StringTable.StringAt1066(), null);
        if (o.Status != PromptStatus.OK) { return; }
        // The second point rubber-bands from the first one, because BasePoint is set and
        // UseBasePoint is true.
        var o2 = PromptHud.GetPointWithHud(ed, new PromptPointOptions(StringTable.StringAt1067()) { BasePoint = o.Value, UseBasePoint = true }, null);
        if (o2.Status != PromptStatus.OK) { return; }
        // Both points are taken from UCS to WCS before they are subtracted, so the offset is a
        // world vector. For example, base (0,0) and second point (500,200) in an unrotated UCS
        // give X 500, Y 200. Z is ignored.
        var wcs = ed.CurrentUserCoordinateSystem;
        var ov = o2.Value.TransformBy(wcs) - o.Value.TransformBy(wcs);
        // The keys of all views are passed, so the copy contains every view of the source product.
        var sheets = p.Views.Select(v => v.Key).ToList();
        // A null from CopyViews ends the command silently, before any transaction is opened.
        var copy = ViewOps.CopyViews(p, sheets, ov.X, ov.Y);
        if (copy == null) { return; }
        // Unlike ApplyEdit, this path writes only the product and its boards. It does not call
        // ElevationSync or schedule a palette refresh.
        using var tr = db.TransactionManager.StartTransaction();
        EditTracker.Suspended = true;
        try
        {
            ProductStore.Write(db, tr, copy);
            BoardWriter.Write(db, tr, copy, false, false, null);
        }
        finally { EditTracker.Suspended = false; }
        tr.Commit();
        ed.WriteMessage(StringTable.StringAt1068() + p.Name + StringTable.StringAt1069());
    }

    [CommandMethod("SJ2_QD_BACK")]
    public void Back()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1070())) { return; }
        // Back panel edits need a Cabinet, so needCabinet is true.
        ApplyEdit(StringTable.StringAt1071(), ApplyBackStyle, true);
    }

    /// <summary>后板：切换后板方式、改厚度、去掉或恢复后板。</summary>
    private static EditOutcome? ApplyBackStyle(Editor ed, Product p, ProductLink tag)
    {
        // The null-forgiving operator is backed by ApplyEdit's needCabinet check.
        var c = p.Cabinet!;
        // Open and Closed map to their own labels. Every other style falls to the third label.
        var backDirection = c.BackStyle switch { BackStyle.Open => StringTable.StringAt62(), BackStyle.Closed => StringTable.StringAt63(), _ => StringTable.StringAt64() };
        // The prompt shows the current style and a value from the spec, then offers six keywords.
        // A cancel returns null, which ApplyEdit treats as a silent stop.
        if (!Ask(ed, string.Format(StringTable.StringAt1611(), backDirection, c.T(StringTable.StringAt188())), out var mode,
            (StringTable.StringAt461(), StringTable.StringAt481(), StringTable.StringAt1612()), (StringTable.StringAt462(), StringTable.StringAt243(), StringTable.StringAt1613()), (StringTable.StringAt463(), StringTable.StringAt528(), StringTable.StringAt1614()), (StringTable.StringAt1615(), StringTable.StringAt169(), StringTable.StringAt1616()), (StringTable.StringAt1617(), StringTable.StringAt94(), StringTable.StringAt1618()), (StringTable.StringAt1619(), StringTable.StringAt653(), StringTable.StringAt1620())))
        { return null; }
        // These two keywords skip Tailor and return CabinetEditor's outcome unchanged, so
        // ApplyEdit shows that outcome's own message.
        if (mode == StringTable.StringAt1617()) { return CabinetEditor.RemoveBoards(p, new[] { StringTable.StringAt175() }); }
        if (mode == StringTable.StringAt1619()) { return CabinetEditor.RestoreFollow(p, StringTable.StringAt560()); }
        if (mode == StringTable.StringAt1615())
        {
            // Zero and negative thicknesses are refused by the prompt itself. A cancelled prompt
            // gives null.
            var thickness = ed.GetDouble(new PromptDoubleOptions(string.Format(StringTable.StringAt1621(), c.T(StringTable.StringAt188()))) { AllowNegative = false, AllowZero = false });
            // The lambda captures thickness.Value and sets it on the cloned spec under the same
            // key that the prompt displayed.
            return thickness.Status == PromptStatus.OK ? Tailor(p, cs => { cs.SetThickness(StringTable.StringAt188(), thickness.Value); }, string.Format(StringTable.StringAt1622(), thickness.Value)) : null;
        }
        // Two keywords map to Open and Closed. Any remaining keyword, including the first one
        // offered, becomes Auto.
        var nextStyle = mode == StringTable.StringAt462() ? BackStyle.Open : mode == StringTable.StringAt463() ? BackStyle.Closed : BackStyle.Auto;
        // The success message uses the same style-to-label mapping as the prompt above.
        return Tailor(p, cs => { cs.BackStyle = nextStyle; }, StringTable.StringAt1623() + (nextStyle == BackStyle.Open ? StringTable.StringAt62() : nextStyle == BackStyle.Closed ? StringTable.StringAt63() : StringTable.StringAt64()) + StringTable.StringAt1624());
    }

    [CommandMethod("SJ2_QD_TRIM")]
    public void Trim()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1072())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        try
        {
            Product? p;
            ProductLink? tag;
            ElevationGroup? g0;
            // The product and its elevation group are read in the same short transaction. The
            // group stays null when nothing was picked.
            using (var read = db.TransactionManager.StartOpenCloseTransaction())
            {
                p = Pick(ed, db, read, StringTable.StringAt1073(), out tag);
                g0 = p != null ? ElevationStore.FindGroup(db, read, p.Id) : null;
            }
            // Nothing picked, a non-cabinet product, or a missing tag all end the command
            // silently.
            if (p?.Cabinet == null || tag == null) { return; }
            // Only the view that holds the picked board (tag.ViewId) counts, and it must be a
            // normal, uncut view.
            var v0 = p.Views.FirstOrDefault(v => v.Key == tag.ViewId && v.Kind == ViewKind.Normal && v.CutAt == null);
            if (v0 == null) { ed.WriteMessage(StringTable.StringAt1074()); return; }
            var press = PromptHud.GetPointWithHudText(ed, StringTable.StringAt1075(), null);
            if (press.Status != PromptStatus.OK) { return; }
            // The picked point is converted to world coordinates so it can be compared with view
            // origins, which are world values.
            var p0 = press.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var c = p.Cabinet;
            // The cabinet spans OriginX to OriginX + Width in that view.
            var left = v0.OriginX; var right = v0.OriginX + c.Width;
            // The side nearer to the click wins. On an exact tie the right side is used.
            var atLeft = Math.Abs(p0.X - left) < Math.Abs(p0.X - right);
            // For example, with OriginX 1000 and Width 600, a click at X 950 gives atLeft and trim
            // 50. A click at 1650 gives trim 50 on the right. A click at 1020 gives trim -20.
            var trim = atLeft ? left - p0.X : p0.X - right;          // >0 外扩 / <0 收进
            // Any trim of 1 or less, which includes every click inside the cabinet, stops with a
            // message and changes nothing.
            if (trim <= 1) { ed.WriteMessage(StringTable.StringAt1076()); return; }
            // A trim above 300 only prints a warning. The command still goes ahead.
            if (trim > 300) { ed.WriteMessage(string.Format(StringTable.StringAt1077(), trim)); }
            using var tr = db.TransactionManager.StartTransaction();
            // For a product in an elevation group, the group is widened instead of the cabinet.
            // For example, OriginX 0, WallLength 3000 and a left trim of 50 give OriginX -50,
            // WallLength 3050 and LeftTrim +50, so the right end stays put.
            if (g0 != null)
            {
                var g = g0.Clone();
                g.WallLength += trim;
                if (atLeft) { g.LeftTrim += trim; g.OriginX -= trim; } else { g.RightTrim += trim; }
                // The group path always returns here. It commits only when ApplyElevation reports
                // success, and the filler path below is never reached.
                if (ElevationSync.ApplyElevation(db, tr, ed, g, false)) { tr.Commit(); }
                return;
            }
            var c1 = c.Clone();
            // An absent filler on the chosen side starts as a new FillerSpec, and a None style is
            // promoted to Notch so the filler exists.
            var fl = (atLeft ? c1.LeftFiller : c1.RightFiller) ?? new FillerSpec();
            if (fl.Style == FillerStyle.None) { fl.Style = FillerStyle.Notch; }
            // The trim minus both gaps must reach the filler width, with 0.001 of tolerance. For
            // example, trim 50 with gaps 3 and 2 leaves 45: a width of 40 passes, but a width of
            // 50 is refused.
            if (trim - fl.CabinetGap - fl.WallGap < fl.Width - 0.001)
            { ed.WriteMessage(string.Format(StringTable.StringAt1078(), trim, fl.Width)); return; }
            // The filler is assigned back to the clone, because fl may be a new object that the
            // spec does not yet reference.
            if (atLeft) { c1.LeftFiller = fl; } else { c1.RightFiller = fl; }
            var o = CabinetEditor.Replace(p, c1);
            if (!o.Ok) { ed.WriteMessage(StringTable.StringAt1079() + o.Message); return; }
            EditTracker.Suspended = true;
            try
            {
                // No ElevationSync here, because this path runs only when the product has no
                // elevation group.
                ProductStore.Write(db, tr, o.Result);
                BoardWriter.Write(db, tr, o.Result, false, false, null);
            }
            finally { EditTracker.Suspended = false; }
            tr.Commit();
            // The reported remainder is trim minus filler width minus cabinet gap. For example, 50
            // − 40 − 3 = 7.
            ed.WriteMessage(string.Format(StringTable.StringAt1080(), fl.Width, fl.Depth, (trim - fl.Width - fl.CabinetGap)));
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            ed.WriteMessage(StringTable.StringAt1081() + ex.Message.Replace(StringTable.StringAt725(), StringTable.StringAt726()).Replace(StringTable.StringAt727(), StringTable.StringAt728()));
        }
    }

    [CommandMethod("SJ2_QD_CORNER")]
    public void Corner()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1082())) { return; }
        new QuickDraw2D().RunCornerCommand();
    }

    [CommandMethod("SJ2_QD_HANDLELESS")]
    public void Handleless()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1083())) { return; }
        new QuickDraw2D().RunMlsCommand();
    }

    [CommandMethod("SJ2_QD_CAVITY")]
    public void Cavity()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1084())) { return; }
        // The cavity and open-line commands share one routine, and the boolean selects which of
        // the two it draws.
        DrawLine(false);
    }

    [CommandMethod("SJ2_QD_OPENLINE")]
    public void OpenLine()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1085())) { return; }
        DrawLine(true);
    }

    /// <summary>
    /// DrawLine runs a pick loop until Enter or cancel. A click inside a cached view toggles that
    /// product's open-line or cavity flag. A click in a grid cell of drawn lines adds a permanent
    /// polyline. A PointMonitor preview shows which of the two will happen.
    /// </summary>
    private static void DrawLine(bool door)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        // mark equals the strings SetFlag compares against, so passing it to ToggleViews toggles
        // the matching flag.
        var mark = door ? StringTable.StringAt1061() : StringTable.StringAt1062();
        // This cache holds each qualifying view with its projected bounding box. Hit reads it, and
        // Refresh rebuilds it.
        var views = new List<(Product P, ViewPlacement V, double Left, double Bottom, double Right, double Top)>();
        var edges = new List<(Point3d A, Point3d B)>();   // 识别格子用的图线
        void Refresh()
        {
            // Refresh rereads every product. Only cabinet products count, and only normal, uncut
            // views whose ShowDoors matches the mode.
            views.Clear();
            using (var read = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in ProductStore.ListIds(db, read).ToList())
                {
                    var p = ProductStore.Read(db, read, id);
                    if (p?.Cabinet == null) { continue; }
                    foreach (var v in p.Views)
                    {
                        if (v.Kind != ViewKind.Normal || v.CutAt != null) { continue; }
                        if (door != v.ShowDoors) { continue; }            // 开门线只对开门视图，空腔线只对不开门视图
                        var segs = Zennevio.Geometry2.ViewProjection.Project(p, v);
                        // The box comes from the minimum and maximum coordinates of all projected
                        // segments. A view that projects no segments is left out and can never be
                        // hit.
                        if (segs.Count > 0) { views.Add((p, v, segs.Min(s => Math.Min(s.A.X, s.B.X)), segs.Min(s => Math.Min(s.A.Y, s.B.Y)), segs.Max(s => Math.Max(s.A.X, s.B.X)), segs.Max(s => Math.Max(s.A.Y, s.B.Y)))); }
                    }
                }
            }
            // The segment list used for cell detection is gathered again on every Refresh, so it
            // follows changes to the drawing.
            edges = CabinetDrawing.CollectSegments(db);
        }
        (Product P, ViewPlacement V, double Left, double Bottom, double Right, double Top)? Hit(Point3d pt)
        {
            foreach (var r in views)
            {
                if (pt.X >= r.Left && pt.X <= r.Right && pt.Y >= r.Bottom && pt.Y <= r.Top) { return r; }
            }
            return null;
        }
        // Clear erases and disposes every preview entity. A failed erase is only traced, so
        // disposal and the clearing of the list still happen.
        void Clear()
        {
            if (transients.Count == 0) { return; }
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            foreach (var e in transients)
            {
                try { tm.EraseTransient(e, new IntegerCollection()); } catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
                e.Dispose();
            }
            transients.Clear();
        }
        void OnMove(object sender, PointMonitorEventArgs e)
        {
            try
            {
                // OnMove runs on every cursor move while it is attached. It clears the previous
                // preview first, so only one set of preview entities is ever on screen.
                var pt = e.Context.ComputedPoint;
                Clear();
                var tmOp = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
                var hit = Hit(pt);
                // Over a view, the view's box is highlighted and the status text says whether the
                // flag is already on for it.
                if (hit.HasValue)
                {
                    var h = hit.Value;
                    var pl = BuildRectangle(h.Left, h.Bottom, h.Right, h.Top);
                    tmOp.AddTransient(pl, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                    transients.Add(pl);
                    var enabled = door ? h.V.ShowOpenLines : h.V.ShowCavity;
                    stat?.SetText(StringTable.StringAt1705() + h.P.Name + StringTable.StringAt1706() + (enabled ? StringTable.StringAt1708() : StringTable.StringAt1707()) + mark + StringTable.StringAt1709());
                    return;
                }
                // 不在视图内：按光标下的格子预览
                var cell = CabinetDrawing.FindCellAt(edges, pt, out _);
                if (!cell.HasValue)
                {
                    stat?.SetText(str);
                    return;
                }
                var box = cell.Value;
                // The preview uses the same BuildOutline call as a click, so the yellow outline
                // matches what a click would draw.
                var pts = BuildOutline(door, box, pt);
                var frame = BuildRectangle(box.X0, box.Y0, box.X1, box.Y1);
                var outline = new Polyline(3) { ColorIndex = 2 };
                for (int i = 0; i < pts.Length; i++) { outline.AddVertexAt(i, pts[i], 0, 0, 0); }
                tmOp.AddTransient(frame, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                tmOp.AddTransient(outline, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                transients.Add(frame);
                transients.Add(outline);
                stat?.SetText(string.Format(StringTable.StringAt1710(), (box.X1 - box.X0), (box.Y1 - box.Y0), mark));
            }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }
        }

        // transients, str and stat are captured by the local functions but declared afterwards.
        // They are all assigned here, before OnMove is first attached, as C# requires for captured
        // locals.
        Refresh();
        var transients = new List<Entity>();
        string str = StringTable.StringAt1086() + mark + StringTable.StringAt1087();
        PromptHud.IHudMessage? stat = null;

        // The delegate is stored once so that the same instance can be added and removed on every
        // pass of the loop.
        PointMonitorEventHandler mv = OnMove;
        int drawn = 0;
        try
        {
            // stat is the live status display and is disposed when the loop ends. OnMove reaches
            // it through ?. so a null value does no harm.
            using (stat = PromptHud.ShowHud(ed, str, 2))
            {
                while (true)
                {
                    // The monitor is attached only for the duration of GetPoint. No preview is
                    // drawn while the click is being processed and written.
                    ed.PointMonitor += mv;
                    // AllowNone lets Enter return status None. Like a cancel, that ends the loop
                    // at the check below.
                    var o = ed.GetPoint(new PromptPointOptions(StringTable.StringAt1088() + mark + StringTable.StringAt1089()) { AllowNone = true });
                    ed.PointMonitor -= mv;
                    Clear();
                    if (o.Status != PromptStatus.OK) { break; }
                    var q = o.Value.TransformBy(ed.CurrentUserCoordinateSystem);

                    // 1) 在视图内：切换该视图的开门线/空腔线
                    var hit = Hit(q);
                    // A click inside a view toggles the flag and draws nothing. The write happens
                    // under a document lock.
                    if (hit.HasValue)
                    {
                        using (doc.LockDocument())
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // The product is re-read inside the transaction instead of reusing the
                            // cached hit, so the toggle starts from its stored state.
                            var p0 = ProductStore.Read(db, tr, hit.Value.P.Id);
                            // continue leaves both usings, so the lock is released and the
                            // transaction is disposed uncommitted before the next pick.
                            if (p0 == null) { ed.WriteMessage(StringTable.StringAt1090()); continue; }
                            // The filter repeats Refresh's view criteria. Every matching view of
                            // the product is toggled together, not only the view that was clicked.
                            var o2 = ToggleViews(p0,
                                v => v.Kind == ViewKind.Normal && v.CutAt == null && (door ? v.ShowDoors : !v.ShowDoors),
                                v => door ? v.ShowOpenLines : v.ShowCavity,
                                mark);
                            if (!o2.Ok) { ed.WriteMessage(StringTable.StringAt118() + o2.Message); continue; }
                            EditTracker.Suspended = true;
                            try
                            {
                                ProductStore.Write(db, tr, o2.Result);
                                BoardWriter.Write(db, tr, o2.Result, false, false, null);
                                ElevationSync.UpdateCabinetProduct(db, tr, ed, p0, o2.Result);
                            }
                            finally { EditTracker.Suspended = false; }
                            tr.Commit();
                            ed.WriteMessage(StringTable.StringAt118() + o2.Message);
                        }
                        // The palette refresh runs only after a commit. Failed or missing-product
                        // toggles skip it through continue.
                        PaletteHost.ScheduleRefresh();
                        Refresh();   // 视图标记变了，缓存须重扫描
                        continue;
                    }

                    // 2) 不在视图内：按格子画开门线/空腔线
                    var hr = CabinetDrawing.FindCellAt(edges, q, out var reason);
                    if (!hr.HasValue)
                    {
                        ed.WriteMessage(StringTable.StringAt118() + reason);
                        continue;
                    }
                    // The clicked point is passed on so that the door's opening side follows the
                    // nearest cell edge.
                    var pts = BuildOutline(door, hr.Value, q);
                    using (doc.LockDocument())
                    using (var tr2 = db.TransactionManager.StartTransaction())
                    {
                        BoardWriter.EnsureLayer(db, tr2, StringTable.StringAt1091(), LineWeight.ByLineWeightDefault);
                        var current = (BlockTableRecord)tr2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        var dl = new Polyline(3);
                        for (int i = 0; i < pts.Length; i++) { dl.AddVertexAt(i, pts[i], 0, 0, 0); }
                        // Database defaults are applied first, so the explicit layer, colour and
                        // linetype set next override them.
                        dl.SetDatabaseDefaults(db);
                        dl.Layer = StringTable.StringAt1091();
                        dl.ColorIndex = 251;
                        var linetype = door ? StringTable.StringAt694() : StringTable.StringAt693();
                        // The linetype is set only when EnsureLinetype reports it is available.
                        // Otherwise the default from SetDatabaseDefaults stays.
                        if (DrawingSync.EnsureLinetype(db, tr2, linetype)) { dl.Linetype = linetype; }
                        // The line always goes into model space, whatever space is current.
                        current.AppendEntity(dl);
                        tr2.AddNewlyCreatedDBObject(dl, true);
                        tr2.Commit();
                    }
                    // Only polylines drawn in cells are counted. View toggles are not counted.
                    drawn++;
                    ed.WriteMessage(string.Format(StringTable.StringAt1092(), drawn, mark));
                }
            }
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            ed.WriteMessage(StringTable.StringAt1056() + ex.Message.Replace(StringTable.StringAt725(), StringTable.StringAt726()).Replace(StringTable.StringAt727(), StringTable.StringAt728()));
        }
        finally { ed.PointMonitor -= mv; Clear(); }
        // The closing summary is printed only if at least one line was drawn.
        if (drawn > 0) { ed.WriteMessage(string.Format(StringTable.StringAt1093(), mark, drawn, mark)); }
    }

    // ---- 安装孔 / 标注 ----

    [CommandMethod("SJ2_SHOWHOLES")]
    public void ShowHoles()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1094())) { return; }
        // Hole display does not need a Cabinet, so any linked product qualifies.
        ApplyEdit(StringTable.StringAt1095(), ApplyHoleDisplay, false);
    }

    /// <summary>
    /// Every view is selected, cut and non-normal ones included. The label sent to SetFlag is
    /// compared with the open-line and cavity strings, and if it matches neither, ShowHoles is
    /// toggled.
    /// </summary>
    private static EditOutcome? ApplyHoleDisplay(Editor ed, Product p, ProductLink tag)
        => ToggleViews(p, v => true, v => v.ShowHoles, StringTable.StringAt1487());

    [CommandMethod("SJ2_DIM_HOLES")]
    public void DimHoles()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1096())) { return; }
        ApplyEdit(StringTable.StringAt1097(), ApplyDimHoles, false);
    }

    private static EditOutcome? ApplyDimHoles(Editor ed, Product p, ProductLink tag)
    {
        var comp = p.Clone();
        // Dimension settings are cloned, or created when absent. Enabled is forced to true on both
        // the on and the off path.
        var dims = comp.Dims?.Clone() ?? new DimSettings();
        dims.Enabled = true;
        // Only normal, uncut views with doors shown get hole dimensions.
        var targets = comp.Views.Where(v => v.Kind == ViewKind.Normal && v.ShowDoors && v.CutAt == null).ToList();
        if (targets.Count == 0) { return new EditOutcome(false, p, StringTable.StringAt1625()); }
        // Only the Holes category decides the direction. For example, with two views of which one
        // already lists Holes, turningOn is true and both views end up with it.
        var turningOn = !targets.All(v => dims.Views.TryGetValue(v.Key, out var cs) && cs.Contains(DimCategory.Holes));
        foreach (var v in targets)
        {
            // A view with no stored list starts from Dimensioner's default categories, so
            // switching it off still leaves it with an explicit list.
            IReadOnlyList<DimCategory> source = dims.Views.TryGetValue(v.Key, out var existing) ? existing : Zennevio.Geometry2.Dimensioner.DefaultCategories(v);
            var cats = source.ToList();
            // Both hole categories are removed before any are added. Turning on twice therefore
            // never creates duplicate entries.
            cats.RemoveAll(c => c is DimCategory.HoleCenters or DimCategory.Holes);
            if (turningOn) { cats.Add(DimCategory.HoleCenters); cats.Add(DimCategory.Holes); }
            dims.Views[v.Key] = cats;
            // The hole flag follows the same direction as the dimension categories, so the holes
            // and their dimensions are shown or hidden together.
            v.ShowHoles = turningOn;
        }
        comp.Dims = dims;
        comp.Revision++;
        return new EditOutcome(true, comp, turningOn ? StringTable.StringAt1627() : StringTable.StringAt1626());
    }

    [CommandMethod("SJ2_DIM_CLEAR")]
    public void DimClear()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1098())) { return; }
        ApplyEdit(StringTable.StringAt1099(), DisableDimensions, false);
    }

    private static EditOutcome? DisableDimensions(Editor ed, Product p, ProductLink tag)
    {
        var comp = p.Clone();
        // With no dimension settings, or with settings already disabled, the outcome is a failure
        // carrying the original product, so nothing is written.
        if (comp.Dims == null || !comp.Dims.Enabled) { return new EditOutcome(false, p, StringTable.StringAt1628()); }
        comp.Dims = comp.Dims.Clone();
        // Only Enabled is cleared. The per-view category lists stay in the settings.
        comp.Dims.Enabled = false;
        return new EditOutcome(true, comp, StringTable.StringAt1629());
    }

    [CommandMethod("SJ2_DIM_MERGE")]
    public void DimMerge()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1100())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        // The selection is filtered by a DXF entity type given as a table string.
        var psr = PromptHud.GetSelectionWithHud(ed, new PromptSelectionOptions { MessageForAdding = StringTable.StringAt1101() }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.StringAt1102()) }), null);
        if (psr.Status != PromptStatus.OK) { return; }
        using var tr = db.TransactionManager.StartTransaction();
        var dims = new List<RotatedDimension>();
        foreach (SelectedObject so in psr.Value)
        {
            // Only RotatedDimension objects are kept. Anything else in the selection is ignored
            // without a message.
            if (tr.GetObject(so.ObjectId, OpenMode.ForRead) is RotatedDimension rd) { dims.Add(rd); }
        }
        int merged = 0, keptH = 0;
        // Rotation modulo π, rounded to 6 decimals, puts opposite directions in one group. For
        // example, rotations 0 and π both give 0.
        foreach (var pdg in dims.GroupBy(d => Math.Round(d.Rotation % Math.PI, 6)))
        {
            var group = pdg.ToList();
            // Each group's direction comes from its first dimension, and perp is that direction
            // turned 90 degrees.
            var along = new Vector3d(Math.Cos(group[0].Rotation), Math.Sin(group[0].Rotation), 0);
            var perp = new Vector3d(-along.Y, along.X, 0);
            // 按标注线偏移分组
            foreach (var sub in group.GroupBy(d => Math.Round((d.DimLinePoint - Point3d.Origin).DotProduct(perp), 1)))
            {
                var cl = sub.ToList();
                // A lone dimension in its offset group is left alone and counted in keptH.
                if (cl.Count < 2) { keptH += cl.Count; continue; }
                // All extension-line points are projected onto the direction, and the two extremes
                // become the merged endpoints. For example, 0–300 and 300–700 along X merge into
                // 0–700.
                var pts = cl.SelectMany(d => new[] { d.XLine1Point, d.XLine2Point }).ToList();
                double proj(Point3d px) => (px - Point3d.Origin).DotProduct(along);
                var p1 = pts.OrderBy(proj).First();
                var p2 = pts.OrderBy(proj).Last();
                // 沿用组内第一个的尺寸样式与图层
                var inSeq = cl[0];
                // The merged dimension takes its rotation, dimension line point and style from the
                // group's first member. Its text is a table string, and it is added to that
                // member's owner block.
                var merge = new RotatedDimension(inSeq.Rotation, p1, p2, inSeq.DimLinePoint, StringTable.StringAt5(), inSeq.DimensionStyle);
                merge.SetDatabaseDefaults(db);
                merge.Layer = inSeq.Layer;
                ((BlockTableRecord)tr.GetObject(inSeq.OwnerId, OpenMode.ForWrite)).AppendEntity(merge);
                tr.AddNewlyCreatedDBObject(merge, true);
                // The originals are erased only after the merged dimension has been added to the
                // transaction.
                foreach (var pda in cl)
                {
                    pda.UpgradeOpen();
                    pda.Erase();
                }
                // merged counts merged groups, not the dimensions erased.
                merged++;
            }
        }
        // All merges commit together in one transaction.
        tr.Commit();
        ed.WriteMessage(merged > 0
            ? string.Format(StringTable.StringAt1104(), merged) + (keptH > 0 ? string.Format(StringTable.StringAt1105(), keptH) : StringTable.StringAt5())
            : StringTable.StringAt1103());
    }

    // ---- 铰链 / 拉手 ----

    [CommandMethod("SJ2_HINGE")]
    public void Hinge()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1106())) { return; }
        ApplyEdit(StringTable.StringAt1107(), EditHinge, true);
    }

    [CommandMethod("SJ2_HANDLE")]
    public void Handle()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1108())) { return; }
        ApplyEdit(StringTable.StringAt1109(), EditHandle, true);
    }

    private static EditOutcome? EditHinge(Editor ed, Product p, ProductLink tag)
    {
        // The hinge object is read from the cloned spec and changed in place once the dialog has
        // been confirmed.
        var c = p.Cabinet!.Clone();
        var h = c.Hinge;
        // The hinge is serialised before editing so the code can tell later whether anything
        // changed.
        var oldJson = System.Text.Json.JsonSerializer.Serialize(h);
        // Each field is keyed by a table string, prefilled from the hinge, and limited by its Min
        // and Max.
        var dims = new QuickSettingsWindow(StringTable.StringAt1480(), StringTable.StringAt734() + p.Name + StringTable.StringAt1668(), new[]
        {
            new QuickSection { Title = StringTable.StringAt1630(), Fields = new[]
            {
                new QuickField { Key = StringTable.StringAt839(), Label = StringTable.StringAt1631(), Kind = QuickFieldKind.Choice, Value = h.Layout == HingeLayoutMode.Fixed ? StringTable.StringAt1633() : StringTable.StringAt1632(), Choices = new[] { StringTable.StringAt1632(), StringTable.StringAt1633() }, Hint = StringTable.StringAt1634() },
                new QuickField { Key = StringTable.StringAt199(), Label = StringTable.StringAt1635(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.BottomDistance), Min = 20, Max = 500, AllowZero = false, Hint = StringTable.StringAt1636() },
                new QuickField { Key = StringTable.StringAt196(), Label = StringTable.StringAt1637(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.TopDistance), Min = 20, Max = 500, AllowZero = false, Hint = StringTable.StringAt1638() },
                new QuickField { Key = StringTable.StringAt1639(), Label = StringTable.StringAt640(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.Spacing), Min = 100, Max = 1200, AllowZero = false, Hint = StringTable.StringAt1640() },
                new QuickField { Key = StringTable.StringAt1641(), Label = StringTable.StringAt1642(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.MinGapToTop), Min = 0, Max = 600, Hint = StringTable.StringAt1643() },
            }},
            new QuickSection { Title = StringTable.StringAt1644(), Fields = new[]
            {
                new QuickField { Key = StringTable.StringAt1340(), Label = StringTable.StringAt1645(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.ShelfClearance), Min = 0, Max = 200 },
                new QuickField { Key = StringTable.StringAt1646(), Label = StringTable.StringAt1647(), Kind = QuickFieldKind.Choice, Value = HingeSpec.AvoidName(h.Avoid), Choices = new[] { StringTable.StringAt449(), StringTable.StringAt451(), StringTable.StringAt453() }, Hint = StringTable.StringAt1648() },
                new QuickField { Key = StringTable.StringAt1649(), Label = StringTable.StringAt1650(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.MinEndDistance), Min = 10, Max = 300, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1651(), Label = StringTable.StringAt1652(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.MinHingeSpacing), Min = 50, Max = 500, AllowZero = false },
            }},
            new QuickSection { Title = StringTable.StringAt1653(), Fields = new[]
            {
                new QuickField { Key = StringTable.StringAt1654(), Label = StringTable.StringAt1655(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.CupDiameter), Min = 10, Max = 60, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1656(), Label = StringTable.StringAt1657(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.CupDepth), Min = 3, Max = 30, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1658(), Label = StringTable.StringAt1659(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.CupEdgeDistance), Min = 1, Max = 20, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1660(), Label = StringTable.StringAt1661(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.CupPilotSpacing), Min = 10, Max = 100, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1662(), Label = StringTable.StringAt1663(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.CupPilotOffset), Min = 0, Max = 40 },
                new QuickField { Key = StringTable.StringAt1664(), Label = StringTable.StringAt1665(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.PlateSetback), Min = 10, Max = 100, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1666(), Label = StringTable.StringAt1667(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.PlatePilotSpacing), Min = 10, Max = 100, AllowZero = false },
            }},
        }, StringTable.StringAt736(), 520, 630, null);
        // ShowModalWindow returns a nullable bool. Anything but true means cancel, and the null
        // result lets ApplyEdit stop silently.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dims) != true) { return null; }
        // Only one choice string means Fixed. Any other value becomes Auto.
        h.Layout = dims.GetString(StringTable.StringAt839()) == StringTable.StringAt1633() ? HingeLayoutMode.Fixed : HingeLayoutMode.Auto;
        // GetDouble takes the current value as its fallback, so the field's existing setting is
        // kept when no new number comes back.
        h.BottomDistance = dims.GetDouble(StringTable.StringAt199(), h.BottomDistance);
        h.TopDistance = dims.GetDouble(StringTable.StringAt196(), h.TopDistance);
        h.Spacing = dims.GetDouble(StringTable.StringAt1639(), h.Spacing);
        h.MinGapToTop = dims.GetDouble(StringTable.StringAt1641(), h.MinGapToTop);
        h.ShelfClearance = dims.GetDouble(StringTable.StringAt1340(), h.ShelfClearance);
        var avoid = dims.GetString(StringTable.StringAt1646());
        // Two choice strings map to Merge and Stagger, and any other value becomes Auto.
        h.Avoid = avoid == StringTable.StringAt451() ? HingeAvoid.Merge : avoid == StringTable.StringAt453() ? HingeAvoid.Stagger : HingeAvoid.Auto;
        h.MinEndDistance = dims.GetDouble(StringTable.StringAt1649(), h.MinEndDistance);
        h.MinHingeSpacing = dims.GetDouble(StringTable.StringAt1651(), h.MinHingeSpacing);
        h.CupDiameter = dims.GetDouble(StringTable.StringAt1654(), h.CupDiameter);
        h.CupDepth = dims.GetDouble(StringTable.StringAt1656(), h.CupDepth);
        h.CupEdgeDistance = dims.GetDouble(StringTable.StringAt1658(), h.CupEdgeDistance);
        h.CupPilotSpacing = dims.GetDouble(StringTable.StringAt1660(), h.CupPilotSpacing);
        h.CupPilotOffset = dims.GetDouble(StringTable.StringAt1662(), h.CupPilotOffset);
        h.PlateSetback = dims.GetDouble(StringTable.StringAt1664(), h.PlateSetback);
        h.PlatePilotSpacing = dims.GetDouble(StringTable.StringAt1666(), h.PlatePilotSpacing);
        // The comparison covers the whole serialised hinge. Changing any field, even cup depth,
        // clears HingeZ, while confirming without changes keeps it.
        if (System.Text.Json.JsonSerializer.Serialize(h) != oldJson) { c.HingeZ.Clear(); }   // 参数变 → 旧手工高度作废（重追默认）
        var o = CabinetEditor.Replace(p, c);
        // A success gets its message replaced, and a failure is passed on as it is.
        return o.Ok ? (o with { Message = StringTable.StringAt1669() }) : o;
    }

    private static EditOutcome? EditHandle(Editor ed, Product p, ProductLink tag)
    {
        // The same dialog-then-Replace pattern applies to the handle settings of the cloned spec.
        var c = p.Cabinet!.Clone();
        var h = c.Handle;
        var s = new QuickSettingsWindow(StringTable.StringAt1683(), StringTable.StringAt734() + p.Name + StringTable.StringAt1684(), new[]
        {
            new QuickSection { Title = StringTable.StringAt1670(), Fields = new[]
            {
                new QuickField { Key = StringTable.StringAt740(), Label = StringTable.StringAt1671(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(h.Enabled), Hint = StringTable.StringAt1672() },
                new QuickField { Key = StringTable.StringAt352(), Label = StringTable.StringAt1673(), Kind = QuickFieldKind.Choice, Value = h.Position == HandlePosition.Middle ? StringTable.StringAt445() : h.Position == HandlePosition.Bottom ? StringTable.StringAt469() : StringTable.StringAt468(), Choices = new[] { StringTable.StringAt468(), StringTable.StringAt445(), StringTable.StringAt469() }, Hint = StringTable.StringAt1674() },
                new QuickField { Key = StringTable.StringAt1675(), Label = StringTable.StringAt1676(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.HoleSpacing), Min = 0, Max = 1200, Hint = StringTable.StringAt1677() },
                new QuickField { Key = StringTable.StringAt1678(), Label = StringTable.StringAt1679(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.Diameter), Min = 1, Max = 30, AllowZero = false },
                new QuickField { Key = StringTable.StringAt844(), Label = StringTable.StringAt1680(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.EdgeDistance), Min = 5, Max = 200, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1681(), Label = StringTable.StringAt1682(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(h.EndDistance), Min = 5, Max = 400, AllowZero = false },
            }},
        }, StringTable.StringAt736(), 520, 420, null);
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(s) != true) { return null; }
        // The boolean is read without a fallback, unlike the number fields.
        h.Enabled = s.GetBool(StringTable.StringAt740());
        var position = s.GetString(StringTable.StringAt352());
        // Two choice strings map to Middle and Bottom, and any other value becomes Top.
        h.Position = position == StringTable.StringAt445() ? HandlePosition.Middle : position == StringTable.StringAt469() ? HandlePosition.Bottom : HandlePosition.Top;
        h.HoleSpacing = s.GetDouble(StringTable.StringAt1675(), h.HoleSpacing);
        h.Diameter = s.GetDouble(StringTable.StringAt1678(), h.Diameter);
        h.EdgeDistance = s.GetDouble(StringTable.StringAt844(), h.EdgeDistance);
        h.EndDistance = s.GetDouble(StringTable.StringAt1681(), h.EndDistance);
        var o = CabinetEditor.Replace(p, c);
        return o.Ok ? (o with { Message = StringTable.StringAt1685() }) : o;
    }

    // ---- 层板钉孔（产品属性，重生成） ----

    [CommandMethod("SJ2_PINS")]
    public void Pins()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1110())) { return; }
        // Shelf pin edits change the Cabinet spec, so a Cabinet is required.
        ApplyEdit(StringTable.StringAt1111(), EditShelfPin, true);
    }

    [CommandMethod("SJ2_CHECK")]
    public void Check()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1112())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        // The prompt accepts an entity or a keyword. AllowNone lets Enter through as well.
        var pso = new PromptEntityOptions(StringTable.StringAt5());
        pso.SetMessageAndKeywords(StringTable.StringAt1113(), StringTable.StringAt556());
        pso.AllowNone = true;
        var psr = PromptHud.GetEntityWithHud(ed, pso, StringTable.StringAt1114());
        // Only cancel and error stop the command. Enter, a keyword, or any other non-OK status
        // goes to the branch that checks all products.
        if (psr.Status is PromptStatus.Cancel or PromptStatus.Error) { return; }
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var products = new List<Product>();
        if (psr.Status == PromptStatus.OK)
        {
            // A picked entity without a link, or with an unreadable product, leaves the list
            // empty. The summary then reports zero products.
            var tag = BoardConverter.ReadLink(tr.GetObject(psr.ObjectId, OpenMode.ForRead));
            if (tag != null)
            {
                var pg = ProductStore.Read(db, tr, tag.ProductId);
                if (pg != null) { products.Add(pg); }
            }
        }
        else
        {
            foreach (var id in ProductStore.ListIds(db, tr).ToList())
            {
                var pg = ProductStore.Read(db, tr, id);
                if (pg != null) { products.Add(pg); }
            }
        }
        int total = 0;
        var allIssues = new List<(string Pid, string? Bid, string Text)>();
        foreach (var p in products)
        {
            var issues = DrawingCheck.Run(p);
            // The total leaves out issues whose Level equals one table string, but every issue is
            // still printed and passed to the palette.
            total += issues.Count(i => i.Level != StringTable.StringAt1491());
            if (issues.Count == 0) { continue; }
            ed.WriteMessage(StringTable.StringAt1115() + p.Name + StringTable.StringAt1116());
            foreach (var issue in issues)
            {
                ed.WriteMessage(StringTable.StringAt1117() + issue.Level + StringTable.StringAt95() + issue.Text);
                // Each issue is tied to the first board in p.Boards whose name appears in the
                // issue text, or to null when none does.
                var boardId = p.Boards.FirstOrDefault(b => issue.Text.Contains(b.Name))?.Id;
                allIssues.Add((p.Id, boardId, issue.Level + StringTable.StringAt95() + issue.Text));
            }
        }
        ed.WriteMessage(total == 0 ? string.Format(StringTable.StringAt1119(), products.Count) : string.Format(StringTable.StringAt1118(), products.Count, total));
        // The palette receives a product id only when exactly one product was checked.
        PaletteHost.ShowIssues(products.Count == 1 ? products[0].Id : null, allIssues, total == 0 ? StringTable.StringAt1121() : string.Format(StringTable.StringAt1120(), total));
    }

    [CommandMethod("SJ2_BENDTEST")]
    public void Bend()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1122())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor;
        // One read transaction covers the pick and the test. Nothing is written to the drawing.
        using var read = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var p = Pick(ed, doc.Database, read, StringTable.StringAt1123(), out _);
        if (p?.Cabinet == null) { return; }
        // The test runs on a temporary template wrapping a clone of the cabinet spec, so the
        // product itself is not touched.
        var report = TemplateBendTest.Run(new CabinetTemplate { Id = StringTable.StringAt1124(), Name = p.Name, Prototype = p.Cabinet.Clone() });
        ed.WriteMessage(report.Ok ? string.Format(StringTable.StringAt1126(), report.Cases) : string.Format(StringTable.StringAt1125(), report.Cases, report.Failures.Count));
        // Output is capped at 20 failures and 10 warnings. The summary still uses the full failure
        // count.
        foreach (var f in report.Failures.Take(20)) { ed.WriteMessage(StringTable.StringAt1127() + f); }
        foreach (var w in report.Warnings.Take(10)) { ed.WriteMessage(StringTable.StringAt488() + w); }
    }

    [CommandMethod("SJ2_3D")]
    public void Solid()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1128())) { return; }
        // The 3D reference point belongs to the product, so a Cabinet is not required.
        ApplyEdit(StringTable.StringAt1129(), EditSolid3D, false);
    }

    [CommandMethod("SJ2_3DVIEW")]
    public void View3D()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1130())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor;
        Product? p;
        ElevationGroup? group = null;
        var members = new Dictionary<string, Product>(StringComparer.Ordinal);
        var generated = new List<Product>();
        using (var read = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            p = Pick(ed, doc.Database, read, StringTable.StringAt1131(), out _);
            if (p != null)
            {
                // The group is looked up from the picked product's id. Without a group, only the
                // picked product is shown.
                group = ElevationStore.FindGroupByNameOrProduct(doc.Database, read, p.Id);
                if (group != null)
                {
                    foreach (var m in group.Members)
                    {
                        var mp = ProductStore.Read(doc.Database, read, m.ProductId);
                        // Members are keyed by product id, and a later read of the same id
                        // replaces an earlier one.
                        if (mp != null) { members[mp.Id] = mp; }
                    }
                    foreach (var id in group.GeneratedProductIds)
                    {
                        var gp = ProductStore.Read(doc.Database, read, id);
                        if (gp != null) { generated.Add(gp); }
                    }
                }
            }
        }
        if (p == null) { return; }
        // With a group and at least one readable member, the composite replaces p. productId and
        // the watched object id below are then taken from it.
        if (group != null && members.Count > 0) { p = ElevationEngine.BuildComposite(group, members, generated, false); }
        var viewer = new Viewer3DWindow(p.Name, ToBoxes(p));
        var db = doc.Database;
        var productId = p.Id;
        ObjectId productObjectId;
        using (var read = db.TransactionManager.StartOpenCloseTransaction())
        {
            // The database object id of the stored product is resolved once. The event handlers
            // compare against it.
            productObjectId = ProductStore.FindObjectId(db, read, productId);
        }
        // The database events only set this flag. The rebuild waits for Idle, so several
        // modifications made before the next idle produce one refresh.
        var changedPending = false;

        void OnObjectModified(object sender, ObjectEventArgs e)
        {
            if (e.DBObject.ObjectId == productObjectId) { changedPending = true; }
        }
        void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (e.DBObject.ObjectId == productObjectId) { changedPending = true; }
        }
        void OnIdle(object? sender, EventArgs e)
        {
            // Nothing happens while another document is active or the editor is busy. The flag
            // stays set, so a later idle retries.
            if (!changedPending || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != doc || !ed.IsQuiescent) { return; }
            // The flag is cleared before the rebuild, so a failing rebuild is not attempted again
            // on every idle.
            changedPending = false;
            try
            {
                Product? current;
                using (var read = db.TransactionManager.StartOpenCloseTransaction())
                {
                    current = ProductStore.Read(db, read, productId);
                }
                // A product that can no longer be read closes the viewer.
                if (current == null) { viewer.Close(); return; }
                viewer.View.RefreshModel(ToBoxes(current));
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                ed.WriteMessage(StringTable.StringAt1711() + ex.Message);
                // Any rebuild failure is reported and the viewer is closed.
                viewer.Close();
            }
        }
        void OnDocumentDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document == doc) { viewer.Close(); }
        }
        // Closing the viewer detaches all four handlers. Every exit path leaves them unsubscribed,
        // because each one ends by closing the viewer: a user close, a removed product, a failure,
        // or the document being destroyed.
        void OnViewerClosed(object? sender, EventArgs e)
        {
            db.ObjectModified -= OnObjectModified;
            db.ObjectErased -= OnObjectErased;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentDestroyed;
        }

        // The handlers are attached before the modeless window opens. The command returns at once
        // while the viewer stays live.
        db.ObjectModified += OnObjectModified;
        db.ObjectErased += OnObjectErased;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentDestroyed;
        viewer.Closed += OnViewerClosed;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(viewer);
    }

    [CommandMethod("SJ2_WALL")]
    public void Wall()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1132())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        Product? p;
        ElevationGroup? group;
        using (var read = db.TransactionManager.StartOpenCloseTransaction())
        {
            p = Pick(ed, db, read, StringTable.StringAt1133(), out _);
            // With a group, the wall settings belong to the group. Without one, they belong to the
            // cabinet spec.
            group = p != null ? ElevationStore.FindGroupByNameOrProduct(db, read, p.Id) : null;
        }
        if (p == null) { return; }
        // The choice list is compared with WallPreset names through Enum.TryParse below. The
        // dialog starts from the enum's current name.
        var wallChoices = new[] { StringTable.StringAt150(), StringTable.StringAt151(), StringTable.StringAt152(), StringTable.StringAt153(), StringTable.StringAt154() };
        if (group != null)
        {
            // The group is cloned, so a cancelled dialog or a failed apply leaves the stored group
            // unchanged.
            var g = group.Clone();
            var dlg = new QuickSettingsWindow(StringTable.StringAt1141(), StringTable.StringAt1142() + g.Name + StringTable.StringAt1143(), new[]
            {
                new QuickSection { Title = StringTable.StringAt1134(), Fields = new[]
                {
                    new QuickField { Key = StringTable.StringAt1135(), Label = StringTable.StringAt1136(), Kind = QuickFieldKind.Choice, Value = g.Wall.ToString(), Choices = wallChoices, Hint = StringTable.StringAt1137() },
                    new QuickField { Key = StringTable.StringAt1138(), Label = StringTable.StringAt1139(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(g.WallGap), Min = 0, Max = 300, Hint = StringTable.StringAt1140() },
                }},
            }, StringTable.StringAt736(), 520, 310, null);
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) != true) { return; }
            // If the choice does not parse as a WallPreset, the existing wall preset is kept.
            if (Enum.TryParse<WallPreset>(dlg.GetString(StringTable.StringAt1135()), out var preset)) { g.Wall = preset; }
            g.WallGap = dlg.GetDouble(StringTable.StringAt1138(), g.WallGap);
            // SyncAppearance is set before ApplyElevation runs, for every wall change made through
            // this path.
            g.SyncAppearance = true;
            using var tr = db.TransactionManager.StartTransaction();
            // A failed ApplyElevation returns without committing, so the transaction is discarded.
            if (!ElevationSync.ApplyElevation(db, tr, ed, g, false)) { return; }
            tr.Commit();
            ed.UpdateScreen();
            PaletteHost.ScheduleRefresh();
        }
        else
        {
            // Without a group, the product must be a cabinet, because the wall values live on its
            // spec.
            if (p.Cabinet == null) { ed.WriteMessage(StringTable.StringAt1144()); return; }
            var spec = p.Cabinet.Clone();
            var dlg = new QuickSettingsWindow(StringTable.StringAt1150(), StringTable.StringAt734() + p.Name + StringTable.StringAt1151(), new[]
            {
                new QuickSection { Title = StringTable.StringAt1145(), Fields = new[]
                {
                    new QuickField { Key = StringTable.StringAt1135(), Label = StringTable.StringAt1136(), Kind = QuickFieldKind.Choice, Value = spec.Wall.ToString(), Choices = wallChoices, Hint = StringTable.StringAt1146() },
                    new QuickField { Key = StringTable.StringAt1147(), Label = StringTable.StringAt1148(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(spec.WallThickness), Min = 40, Max = 500, AllowZero = false },
                    new QuickField { Key = StringTable.StringAt1138(), Label = StringTable.StringAt1139(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(spec.WallGap), Min = 0, Max = 300, Hint = StringTable.StringAt1149() },
                }},
            }, StringTable.StringAt736(), 520, 340, null);
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) != true) { return; }
            if (Enum.TryParse<WallPreset>(dlg.GetString(StringTable.StringAt1135()), out var preset)) { spec.Wall = preset; }
            spec.WallThickness = dlg.GetDouble(StringTable.StringAt1147(), spec.WallThickness);
            spec.WallGap = dlg.GetDouble(StringTable.StringAt1138(), spec.WallGap);
            // Replace rebuilds the product from the edited spec. A failure is shown and nothing is
            // written.
            var o = CabinetEditor.Replace(p, spec);
            if (!o.Ok) { ed.WriteMessage(StringTable.StringAt118() + o.Message); return; }
            using var tr = db.TransactionManager.StartTransaction();
            // These writes are made with tracking suspended, like the other edit paths.
            EditTracker.Suspended = true;
            try
            {
                ProductStore.Write(db, tr, o.Result);
                BoardWriter.Write(db, tr, o.Result, false, false, null);
            }
            finally { EditTracker.Suspended = false; }
            tr.Commit();
            ed.UpdateScreen();
            // The message reports the preset and thickness now held by the spec.
            ed.WriteMessage(string.Format(StringTable.StringAt1152(), spec.Wall, spec.WallThickness));
            PaletteHost.ScheduleRefresh();
        }
    }

    [CommandMethod("SJ2_EXPLODE")]
    public void ExplodeTo2D()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt1153())) { return; }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { return; }
        var ed = doc.Editor; var db = doc.Database;
        // Suspended is set before the transaction and reset in the finally block, which also
        // covers the early return when nothing is picked.
        EditTracker.Suspended = true;
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Here Pick runs directly inside the write transaction, unlike the other commands.
            var p = Pick(ed, db, tr, StringTable.StringAt1154(), out _);
            if (p == null) { return; }
            // The product's board handles are read first, because the product record is detached
            // further down.
            var handles = ProductStore.BoardHandles(db, tr, p.Id);
            int cleared = 0;
            foreach (var handle in handles.Values)
            {
                // Handles that no longer resolve to objects are skipped. cleared counts only the
                // boards actually reached.
                if (BoardWriter.TryGetObjectId(db, handle, out var id))
                {
                    // Assigning a buffer that holds only a registered application name, with no
                    // data, clears that application's extended data on the entity. The board
                    // entity itself stays in the drawing.
                    tr.GetObject(id, OpenMode.ForWrite).XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.StringAt438()));
                    cleared++;
                }
            }
            // The product record is detached in the same transaction that clears the boards' data,
            // so both changes commit together.
            ProductStore.Detach(db, tr, p.Id);
            tr.Commit();
            ed.WriteMessage(string.Format(StringTable.StringAt1155(), p.Name, cleared));
        }
        finally { EditTracker.Suspended = false; }
    }

    private static EditOutcome? EditShelfPin(Editor ed, Product p, ProductLink tag)
    {
        // The shelf pin settings of the cloned spec are edited in place after the dialog is
        // confirmed.
        var c = p.Cabinet!.Clone();
        var sp = c.ShelfPin;
        var dims = new QuickSettingsWindow(StringTable.StringAt1694(), StringTable.StringAt734() + p.Name + StringTable.StringAt1695(), new[]
        {
            new QuickSection { Title = StringTable.StringAt1686(), Fields = new[]
            {
                new QuickField { Key = StringTable.StringAt740(), Label = StringTable.StringAt1687(), Kind = QuickFieldKind.Bool, Value = QuickField.OnOff(sp.Enabled), Hint = StringTable.StringAt1688() },
                new QuickField { Key = StringTable.StringAt1678(), Label = StringTable.StringAt1679(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(sp.Diameter), Min = 1, Max = 20, AllowZero = false },
                new QuickField { Key = StringTable.StringAt541(), Label = StringTable.StringAt1689(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(sp.Depth), Min = 1, Max = 30, AllowZero = false },
                new QuickField { Key = StringTable.StringAt501(), Label = StringTable.StringAt1690(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(sp.FrontDistance), Min = 5, Max = 300, AllowZero = false },
                new QuickField { Key = StringTable.StringAt175(), Label = StringTable.StringAt1691(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(sp.BackDistance), Min = 5, Max = 300, AllowZero = false },
                new QuickField { Key = StringTable.StringAt1692(), Label = StringTable.StringAt1693(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(sp.BelowShelf), Min = 0, Max = 30 },
            }},
        }, StringTable.StringAt736(), 520, 420, null);
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dims) != true) { return null; }
        // The boolean is read without a fallback, while each number keeps its old value as the
        // fallback.
        sp.Enabled = dims.GetBool(StringTable.StringAt740());
        sp.Diameter = dims.GetDouble(StringTable.StringAt1678(), sp.Diameter);
        sp.Depth = dims.GetDouble(StringTable.StringAt541(), sp.Depth);
        sp.FrontDistance = dims.GetDouble(StringTable.StringAt501(), sp.FrontDistance);
        sp.BackDistance = dims.GetDouble(StringTable.StringAt175(), sp.BackDistance);
        sp.BelowShelf = dims.GetDouble(StringTable.StringAt1692(), sp.BelowShelf);
        var o = CabinetEditor.Replace(p, c);
        return o.Ok ? (o with { Message = StringTable.StringAt1696() }) : o;
    }

    // ============== 辅助 ==============

    /// <summary>三维参照点：已设 → 可清除；否则拾点设置。</summary>
    private static EditOutcome? EditSolid3D(Editor ed, Product p, ProductLink tag)
    {
        // The clone carries the change. When a reference point already exists, the user first
        // chooses between keeping it and clearing it.
        var c = p.Clone();
        if (p.Solid3D != null)
        {
            if (!Ask(ed, StringTable.StringAt1697(), out var k, (StringTable.StringAt1698(), StringTable.StringAt531(), StringTable.StringAt1699()), (StringTable.StringAt1700(), StringTable.StringAt135(), StringTable.StringAt1701()))) { return null; }
            // Clearing returns at once. The other keyword falls through to picking a new point.
            if (k == StringTable.StringAt1700()) { c.Solid3D = null; return new EditOutcome(true, c, StringTable.StringAt1702()); }
        }
        // A cancelled pick returns null, so ApplyEdit stops silently.
        var r = ed.GetPoint(StringTable.StringAt1703());
        if (r.Status != PromptStatus.OK) { return null; }
        var w = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        // The point is stored in world coordinates, including Z.
        c.Solid3D = new Vec3(w.X, w.Y, w.Z);
        return new EditOutcome(true, c, StringTable.StringAt1704());
    }

    /// <summary>格子内的开门线（按点中的边定开向）或空腔线的顶点。</summary>
    internal static Point2d[] BuildOutline(bool door, CabinetDrawing.CellBounds cell, Point3d at)
    {
        // The cavity line is a three-point polyline from the bottom-left corner, through a point
        // at one third of the width and three quarters of the height, to the top-right corner. For
        // example, cell 0..600 by 0..900 gives (0,0), (200,675), (600,900).
        if (!door)
        {
            var dx = cell.X1 - cell.X0; var dy = cell.Y1 - cell.Y0;
            return new[] { new Point2d(cell.X0, cell.Y0), new Point2d(cell.X0 + dx / 3, cell.Y0 + dy * 0.75), new Point2d(cell.X1, cell.Y1) };
        }
        // The door line has its apex at the middle of the edge that Fitting.EdgeOf picks from the
        // click, with its ends at the two far corners. For example, Left on 0..600 by 0..900 gives
        // (600,900), (0,450), (600,0).
        var midX = (cell.X0 + cell.X1) / 2;
        var midY = (cell.Y0 + cell.Y1) / 2;
        switch (Fitting.EdgeOf(cell.X0, cell.Y0, cell.X1, cell.Y1, at.X, at.Y))
        {
            case CellEdge.Left:
                return new[] { new Point2d(cell.X1, cell.Y1), new Point2d(cell.X0, midY), new Point2d(cell.X1, cell.Y0) };
            case CellEdge.Right:
                return new[] { new Point2d(cell.X0, cell.Y1), new Point2d(cell.X1, midY), new Point2d(cell.X0, cell.Y0) };
            case CellEdge.Bottom:
                return new[] { new Point2d(cell.X0, cell.Y1), new Point2d(midX, cell.Y0), new Point2d(cell.X1, cell.Y1) };
            // Top, and any edge value not listed above, puts the apex at the middle of the top
            // edge.
            default:
                return new[] { new Point2d(cell.X0, cell.Y0), new Point2d(midX, cell.Y1), new Point2d(cell.X1, cell.Y0) };
        }
    }

    internal static Polyline BuildRectangle(double x0, double y0, double x1, double y1)
    {
        // The rectangle is a closed four-vertex polyline built counter-clockwise from (x0,y0). It
        // is not added to any database, so the caller must dispose it, as DrawLine's Clear does
        // for its previews.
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
    /// Each board becomes one box, in the same order as p.Boards.
    /// </summary>
    internal static List<Box3D> ToBoxes(Product p) => p.Boards.Select(ToBox3D).ToList();

    private static Box3D ToBox3D(Board b)
    {
        // Plinth fronts, back panels and the four front-facing roles get their own kinds. Every
        // other role becomes Generic.
        var kind = b.Role switch
        {
            BoardRole.LowerPlinthFront or BoardRole.UpperPlinthFront => Box3DKind.Plinth,
            BoardRole.Back => Box3DKind.Back,
            BoardRole.Door or BoardRole.DrawerFront or BoardRole.FlapDoor or BoardRole.FalseFront => Box3DKind.Front,
            _ => Box3DKind.Generic,
        };
        // The extrude axis is the first character of the axis enum's name, or 'Z' when the board
        // has no profile. The profile's U,V points are passed as WPF points, or null without a
        // profile.
        return new Box3D(
            b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z, b.Name,
            kind,
            b.Profile is { } pr ? pr.ExtrudeAxis.ToString()[0] : 'Z',
            b.Profile?.Points.Select(v => new System.Windows.Point(v.U, v.V)).ToArray(),
            null, null, false, b.MaterialId);
    }
}
