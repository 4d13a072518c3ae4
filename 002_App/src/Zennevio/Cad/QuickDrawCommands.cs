/*
 * Interactive commands that insert shelves, uprights, drawers, doors, lights or rods into the
 * cells of cabinet drawings. Each command checks the license and hands its kind to Run. Run
 * collects the front-view extents of the stored products and the board segments of the drawing
 * into a per-command DrawState, then loops on a point prompt. While the prompt waits, a point
 * monitor finds the cell under the cursor and draws a transient preview of the edit; keywords
 * change the count, layout, guides or mount and redraw that preview. A picked point goes to
 * PlaceByEnter, which commits the edit, and the extents are collected again so the next pick sees
 * the new boards.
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
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Cell = Zennevio.Core.Cell;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;

namespace Zennevio.Cad
{
    /// <summary>
    /// 가구 도면의 칸에 선반·칸막이·서랍·문·조명·봉을 빠르게 그려 넣는 명령 묶음이다.
    /// 칸 위에 마우스를 얹으면 들어갈 모양이 미리 보이고, 클릭하면 그 칸을 채운다.
    /// </summary>
    public sealed class QuickDrawCommands
    {
        /// <summary>
        /// Each entry point passes its own license string to LicenseHost.Ensure and ends quietly
        /// when that returns false. Otherwise Run does all the work for that kind, so the six
        /// commands differ only in the DrawKind they pass.
        /// </summary>
        [CommandMethod("SJ2_QD_SHELF")] public void Shelf() { if (!LicenseHost.Ensure(StringTable.StringAt1232())) return; Run(DrawKind.Shelf); }
        [CommandMethod("SJ2_QD_UPRIGHT")] public void Upright() { if (!LicenseHost.Ensure(StringTable.StringAt1233())) return; Run(DrawKind.Upright); }
        [CommandMethod("SJ2_QD_DRAWER")] public void Drawer() { if (!LicenseHost.Ensure(StringTable.StringAt1234())) return; Run(DrawKind.Drawer); }
        [CommandMethod("SJ2_QD_DOOR")] public void Door() { if (!LicenseHost.Ensure(StringTable.StringAt1235())) return; Run(DrawKind.Door); }
        [CommandMethod("SJ2_QD_LIGHT")] public void Light() { if (!LicenseHost.Ensure(StringTable.StringAt1236())) return; Run(DrawKind.Light); }
        [CommandMethod("SJ2_QD_ROD")] public void Rod() { if (!LicenseHost.Ensure(StringTable.StringAt1237())) return; Run(DrawKind.Rod); }

        /// <summary>종류마다 점을 되풀이해 묻는 공통 명령이다.</summary>
        private static void Run(DrawKind kind)
        {
            // With no active drawing there is nothing to pick in, so the command ends before any
            // state, handler or HUD is created.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // Only the shelf command snaps to edges. That lets ResolveKind turn a shelf pick into
            // an upright when the cursor is not near the top or bottom of a cell. The settings
            // read here are the object that ShowSettings and the M key edit and store back.
            var st = new DrawState { Kind = kind, SnapToEdges = kind == DrawKind.Shelf, Settings = SettingsStore.Current() };
            // The starting count comes from stored settings: shelf, upright and drawer each have
            // their own count. Every other kind, Light and Rod included, takes the door count
            // through the last branch.
            st.Count = kind == DrawKind.Shelf ? st.Settings.ShelfCount
                : kind == DrawKind.Upright ? st.Settings.UprightCount
                : kind == DrawKind.Drawer ? st.Settings.Drawer.Count
                : st.Settings.Door.Count;
            // Collecting before the first prompt gives the monitor's first hit test some extents
            // to work with. With an empty list, every cursor position would fall through to the
            // board-span path.
            DrawCandidates(doc, st);                    // 채울 수 있는 칸의 범위를 먼저 모은다
            string hint = HintOf(kind);
            // Latest cursor position seen by the monitor. The keyword handler reuses it to redraw
            // the preview without a mouse move, and the door-split keyword uses it as its target.
            // It stays null until the cursor has moved over the drawing.
            Point3d? last = null;
            // One handler is built per command and attached only for the span of each GetPoint
            // call. The lambda captures `last` and the state, so both stay current across prompts.
            PointMonitorEventHandler monitor = (sender, args) =>
            {
                last = args.Context.ComputedPoint;
                // OnMonitor never reads its args parameter, which is why the keyword path can call
                // it with null.
                OnMonitor(st, last.Value, args);
            };
            try
            {
                // Each pass rebuilds the prompt text and keywords because count, layout and mount
                // change the labels. The loop ends only through the break on a non-keyword, non-OK
                // result, or through an exception.
                while (true)
                {
                    var opts = new PromptPointOptions(StringTable.StringAt5());
                    // In manual mode the prompt shows the unit and the entered value; in count
                    // mode it shows the count.
                    string status = st.UseManualCount
                        ? string.Format(StringTable.StringAt1239(), Unit(kind, st.UseRatio), st.ManualValue)
                        : string.Format(StringTable.StringAt1238(), st.Count);
                    // This one list supplies the labels shown in the prompt, the keywords
                    // registered on the options, and the letters handed to KeyRouter, so all three
                    // stay in step.
                    var keys = new List<(string Keyword, string Label)>();
                    // Light and Rod offer only the settings keyword. Their edits in BuildEdit take
                    // no count, so count, manual and layout keys would have nothing to change.
                    if (kind == DrawKind.Light || kind == DrawKind.Rod)
                    {
                        keys.Add((StringTable.StringAt528(), StringTable.StringAt1240()));
                    }
                    else
                    {
                        keys.Add((StringTable.StringAt557(), StringTable.StringAt1241()));
                        keys.Add((StringTable.StringAt1242(), StringTable.StringAt1243()));
                        keys.Add((StringTable.StringAt528(), StringTable.StringAt1240()));
                        // The manual-value keyword is offered only for shelf and upright.
                        // GroupMode.Manual reaches only the AddGroup calls in BuildEdit. The door
                        // command instead gets the keyword that splits whole doors.
                        if (kind == DrawKind.Shelf || kind == DrawKind.Upright) keys.Add((StringTable.StringAt135(), StringTable.StringAt1244()));
                        if (kind == DrawKind.Door) keys.Add((StringTable.StringAt134(), StringTable.StringAt1245()));
                        if (kind == DrawKind.Drawer)
                        {
                            // The mount keyword label reflects the current mount, so it changes
                            // after the M key or a settings save on the next pass of the loop.
                            keys.Add((StringTable.StringAt531(), st.Settings.Drawer.Mount == DrawerMount.Carcase ? StringTable.StringAt1247() : StringTable.StringAt1246()));
                            keys.Add((StringTable.StringAt1043(), StringTable.StringAt1248()));
                            keys.Add((StringTable.StringAt1206(), StringTable.StringAt1249()));
                            keys.Add((StringTable.StringAt1207(), StringTable.StringAt1250()));
                            keys.Add((StringTable.StringAt1251(), StringTable.StringAt1252()));
                            keys.Add((StringTable.StringAt1208(), StringTable.StringAt1253()));
                        }
                    }
                    string message;
                    switch (kind)
                    {
                        case DrawKind.Light:
                            message = string.Format(StringTable.StringAt1254(), st.Settings.LightFromRear ? StringTable.StringAt1256() : StringTable.StringAt1255(), st.Settings.LightFromFront, st.Settings.LightGrooveWidth, st.Settings.LightGrooveDepth);
                            break;
                        case DrawKind.Rod:
                            message = string.Format(StringTable.StringAt1257(), st.Settings.RodIndent);
                            break;
                        case DrawKind.Drawer:
                            // The layout is matched against three table strings; any other value,
                            // including the initial one, falls back to the last label.
                            string layout = st.DrawerLayout == StringTable.StringAt596() ? StringTable.StringAt1258()
                                : st.DrawerLayout == StringTable.StringAt196() ? StringTable.StringAt1259()
                                : st.DrawerLayout == StringTable.StringAt502() ? StringTable.StringAt1260()
                                : StringTable.StringAt1261();
                            message = StringTable.StringAt1262() + status + StringTable.StringAt1263() + layout + StringTable.StringAt1264();
                            break;
                        default:
                            message = StringTable.StringAt1086() + hint + StringTable.StringAt1265() + status + StringTable.StringAt1264();
                            break;
                    }
                    // Labels are written into the message by hand, so AppendKeywordsToMessage is
                    // switched off just below to avoid listing them twice.
                    opts.Message = StringTable.StringAt1079() + message + StringTable.StringAt1266() + string.Join(StringTable.StringAt1267(), keys.Select(k => k.Label)) + StringTable.StringAt1268();
                    // Each keyword is registered with the same text as its global and local name,
                    // and its label as the display name.
                    foreach (var (keyword, label) in keys) opts.Keywords.Add(keyword, keyword, label);
                    // AllowNone lets a bare Enter return PromptStatus.None. That status is neither
                    // OK nor Keyword, so it ends the command through the break further down.
                    opts.AppendKeywordsToMessage = false; opts.AllowNone = true;
                    // PromptText is the HUD version of the message. OnMonitor prefixes it with the
                    // cell summary, and clearing the preview puts it back alone.
                    st.PromptText = message + StringTable.StringAt1191() + string.Join(StringTable.StringAt1192(), keys.Select(k => k.Label)) + StringTable.StringAt1269();

                    // 단축키 한 글자로 개수·배치·보기를 바꾸고, 알리는 글과 미리보기를 새로 그린다
                    Func<string, bool> handleKeyword = pressed =>
                    {
                        switch (pressed)
                        {
                            case "A":
                                // A raises the count with a cap of 12 for doors and 20 otherwise,
                                // the same limits as the count fields in the settings window. For
                                // example, a shelf count of 20 stays 20. It also leaves manual
                                // mode so the next preview uses the count.
                                st.Count = Math.Min(kind == DrawKind.Door ? 12 : 20, st.Count + 1);
                                st.UseManualCount = false;
                                break;
                            case "Z":
                                // Z lowers the count but never below 1; a count of 1 stays 1. Like
                                // A, it switches back from a manually entered spacing or ratio.
                                st.Count = Math.Max(1, st.Count - 1);
                                st.UseManualCount = false;
                                break;
                            // The digit keys set the drawer layout. The layout is also part of the
                            // span preview key and is passed to span drawing, so it matters
                            // outside products too.
                            case "1":
                                st.DrawerLayout = StringTable.StringAt501();
                                break;
                            case "2":
                                st.DrawerLayout = StringTable.StringAt596();
                                break;
                            case "3":
                                st.DrawerLayout = StringTable.StringAt196();
                                break;
                            case "4":
                                st.DrawerLayout = StringTable.StringAt502();
                                break;
                            // Q toggles guides. The value goes to the span preview and span
                            // drawing, and the drawer status text shows it.
                            case "Q":
                                st.ShowGuides = !st.ShowGuides;
                                break;
                            // M flips the drawer mount between carcase and in-box and stores the
                            // settings at once. The other keys change only this command's state.
                            case "M":
                                st.Settings.Drawer.Mount = st.Settings.Drawer.Mount == DrawerMount.Carcase ? DrawerMount.InBox : DrawerMount.Carcase;
                                SettingsStore.Store(st.Settings);
                                break;
                            default:
                                return true;
                        }
                        // The status text is rebuilt in the same shape as at the top of the loop.
                        // The drawer branch adds the guides state so the HUD reflects the key just
                        // pressed.
                        string countText = st.UseManualCount
                            ? string.Format(StringTable.StringAt1239(), Unit(kind, st.UseRatio), st.ManualValue)
                            : string.Format(StringTable.StringAt1238(), st.Count);
                        string text;
                        switch (kind)
                        {
                            case DrawKind.Light:
                                text = string.Format(StringTable.StringAt1764(), st.Settings.LightFromRear ? StringTable.StringAt1256() : StringTable.StringAt1255(), st.Settings.LightFromFront, st.Settings.LightGrooveWidth, st.Settings.LightGrooveDepth);
                                break;
                            case DrawKind.Rod:
                                text = string.Format(StringTable.StringAt1765(), st.Settings.RodIndent);
                                break;
                            case DrawKind.Drawer:
                                string drawerLayout = st.DrawerLayout == StringTable.StringAt596() ? StringTable.StringAt1258()
                                    : st.DrawerLayout == StringTable.StringAt196() ? StringTable.StringAt1259()
                                    : st.DrawerLayout == StringTable.StringAt502() ? StringTable.StringAt1260()
                                    : StringTable.StringAt1261();
                                text = StringTable.StringAt1262() + countText + StringTable.StringAt1263() + drawerLayout + StringTable.StringAt1263() + (st.ShowGuides ? StringTable.StringAt1767() : StringTable.StringAt1766()) + StringTable.StringAt475();
                                break;
                            default:
                                text = StringTable.StringAt1086() + hint + StringTable.StringAt1265() + countText + StringTable.StringAt475();
                                break;
                        }
                        // Updating PromptText and the live HUD here shows the change while the
                        // same GetPoint is still waiting, without waiting for the next prompt.
                        st.PromptText = text + StringTable.StringAt1191() + string.Join(StringTable.StringAt1192(), keys.Select(k => k.Label)) + StringTable.StringAt1269();
                        st.Progress?.SetText(st.PromptText);
                        // countKey chooses which confirmation goes to the command line: the count,
                        // the mount, the guides state, or a generic message.
                        bool countKey = pressed == StringTable.StringAt557() || pressed == StringTable.StringAt1242();
                        ed.WriteMessage(StringTable.StringAt1117() + (countKey ? string.Format(StringTable.StringAt1238(), st.Count)
                            : pressed == StringTable.StringAt531() ? (st.Settings.Drawer.Mount == DrawerMount.Carcase ? StringTable.StringAt465() : StringTable.StringAt816())
                            : pressed == StringTable.StringAt1208() ? (st.ShowGuides ? StringTable.StringAt1767() : StringTable.StringAt1766())
                            : StringTable.StringAt1768()));
                        // The product-cell signature does not include drawer layout or guides.
                        // Resetting the cached key makes the next comparison miss, so OnMonitor
                        // rebuilds the preview instead of returning early.
                        st.LastMessage = StringTable.StringAt5();
                        // The preview is redrawn only once the monitor has seen a cursor position.
                        // UpdateScreen shows the new transients while the prompt keeps waiting.
                        if (last.HasValue)
                        {
                            OnMonitor(st, last.Value, null);
                            ed.UpdateScreen();
                        }
                        return false;
                    };

                    // A key caught by the router during GetPoint takes precedence; the keyword
                    // from GetPoint is used only when the router holds none.
                    string key = null;
                    PromptPointResult result;
                    // The monitor is attached only while GetPoint runs and is detached in the
                    // finally. No preview is drawn while settings windows, transactions or keyword
                    // handling run between prompts.
                    ed.PointMonitor += monitor;
                    // HUD and router are created and disposed on every pass. The router receives
                    // all keyword letters joined together and the handler delegate.
                    using (IHudMessage hud = PromptHud.ShowHud(ed, st.PromptText, 2))
                    using (var router = new KeyRouter(doc, string.Concat(keys.Select(k => k.Keyword)), handleKeyword))
                    {
                        // Storing the HUD in the state lets OnMonitor and the keyword handler
                        // update its text. Setting it back to null before disposal makes their
                        // `?.` calls do nothing afterwards.
                        st.Progress = hud;
                        try
                        {
                            result = ed.GetPoint(opts);
                        }
                        finally
                        {
                            st.Progress = null;
                            ed.PointMonitor -= monitor;
                            // Previews are cleared as soon as the prompt returns, so none linger
                            // over a settings window or over freshly committed geometry.
                            ClearTransients(st);
                        }
                        // Pending is read after GetPoint returns but before the router is disposed
                        // at the end of the using block.
                        key = router.Pending;
                    }
                    if (key == null && result.Status == PromptStatus.Keyword) key = result.StringResult;
                    if (key != null)
                    {
                        // Settings, manual value and door split open their own prompts or windows;
                        // every other keyword goes through the same handler the router uses.
                        if (key == StringTable.StringAt528()) ShowSettings(st);
                        else if (key == StringTable.StringAt135()) PromptManualValue(ed, st);
                        else if (key == StringTable.StringAt134()) SplitWholeDoors(doc, st, last);
                        else handleKeyword(key);
                        // Clearing the cached key after a keyword makes the first monitor event of
                        // the next prompt draw a fresh preview.
                        st.LastMessage = StringTable.StringAt5();
                    }
                    else
                    {
                        // Any non-OK result without a keyword leaves the loop: cancel, and Enter
                        // on an empty input, which AllowNone turns into None.
                        if (result.Status != PromptStatus.OK) break;
                        // GetPoint returns UCS coordinates. Transforming by the current UCS matrix
                        // gives world coordinates for the hit test against the collected extents
                        // and board segments.
                        var p = result.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        PlaceByEnter(doc, st, p);
                        // Manual spacing or ratio applies to one pick only; the next cell goes
                        // back to count mode.
                        st.UseManualCount = false;
                        // This also refreshes BoardRects, so the span path sees boards drawn
                        // outside products as well.
                        DrawCandidates(doc, st);          // 채운 칸을 반영해 다음 칸을 고를 수 있게 한다
                        st.LastMessage = StringTable.StringAt5();
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop. It is traced, and its message is written to the
                // command line after two string replacements.
                Trace.WriteLine(ex);
                ed.WriteMessage(StringTable.StringAt1270() + ex.Message.Replace(StringTable.StringAt725(), StringTable.StringAt726()).Replace(StringTable.StringAt727(), StringTable.StringAt728()));
            }
            finally
            {
                // Runs on normal end, cancel and error alike, so no preview survives the command
                // and the palette is asked to refresh.
                ClearTransients(st);
                PaletteHost.ScheduleRefresh();
            }
        }

        /// <summary>커서 아래 제품의 문을 통문으로 나눈다.</summary>
        private static void SplitWholeDoors(Document doc, DrawState st, Point3d? point)
        {
            // The target is the last monitored cursor position, not a picked point. With no
            // position yet, or a position outside every product's front-view extents, a message is
            // written and nothing changes.
            Editor ed = doc.Editor;
            (Product Product, ViewPlacement View)? hit = point.HasValue ? HitTest(st, point.Value) : null;
            if (!hit.HasValue)
            {
                ed.WriteMessage(StringTable.StringAt1271());
                return;
            }
            Database db = doc.Database;
            // The product is reloaded by Id inside a write transaction. The copy cached in
            // ViewEdges comes from an earlier read and is used only for its Id.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Product product = ProductStore.Load(db, tr, hit.Value.Product.Id);
                // Returning here disposes the transaction without Commit, so nothing is written.
                if (product == null) return;
                // The current count is used as the number of doors for the split.
                EditOutcome outcome = CellEditor.WholeDoors(product, st.Count);
                // A failed outcome reports its message and leaves the transaction uncommitted.
                if (!outcome.Ok)
                {
                    ed.WriteMessage(StringTable.StringAt118() + outcome.Message);
                    return;
                }
                // The tracker is suspended only while the product is saved and its boards are
                // synced. The finally turns it back on even if either call throws.
                EditTracker.Suspended = true;
                try
                {
                    ProductStore.Save(db, tr, outcome.Result);
                    BoardWriter.Sync(db, tr, outcome.Result, false, false, null);
                }
                finally { EditTracker.Suspended = false; }
                // Commit follows both Save and Sync, so product data and board entities are
                // written together or not at all.
                tr.Commit();
                ed.WriteMessage(StringTable.StringAt118() + outcome.Message);
            }
            // Extents are collected again after the commit so later hit tests and previews use the
            // split doors.
            DrawCandidates(doc, st);
        }

        /// <summary>
        /// Per-kind noun used in the prompt text and the settings window title; Door falls into the
        /// default branch.
        /// </summary>
        private static string HintOf(DrawKind kind)
        {
            switch (kind)
            {
                case DrawKind.Shelf: return StringTable.StringAt38();
                case DrawKind.Upright: return StringTable.StringAt1272();
                case DrawKind.Drawer: return StringTable.StringAt116();
                case DrawKind.Light: return StringTable.StringAt1273();
                case DrawKind.Rod: return StringTable.StringAt876();
                default: return StringTable.StringAt1274();
            }
        }

        /// <summary>
        /// Picks one of four unit labels for the manual-value status: shelf against every other
        /// kind, each with or without ratio.
        /// </summary>
        private static string Unit(DrawKind kind, bool ratio)
        {
            if (kind != DrawKind.Shelf) return ratio ? StringTable.StringAt275() : StringTable.StringAt273();
            return ratio ? StringTable.StringAt269() : StringTable.StringAt271();
        }

        /// <summary>개수 대신 간격이나 비율을 직접 받는다.</summary>
        private static void PromptManualValue(Editor ed, DrawState st)
        {
            // Asks in two steps: first spacing or ratio through a keyword, then a non-negative
            // number. The keyword sets differ between shelf and the other kinds.
            var options = new PromptKeywordOptions(StringTable.StringAt1275());
            if (st.Kind == DrawKind.Shelf)
            {
                options.Keywords.Add(StringTable.StringAt442(), StringTable.StringAt528(), StringTable.StringAt1276());
                options.Keywords.Add(StringTable.StringAt443(), StringTable.StringAt625(), StringTable.StringAt1277());
            }
            else
            {
                options.Keywords.Add(StringTable.StringAt446(), StringTable.StringAt1242(), StringTable.StringAt1278());
                options.Keywords.Add(StringTable.StringAt447(), StringTable.StringAt653(), StringTable.StringAt1279());
            }
            // Cancelling the keyword prompt leaves manual mode and the stored value as they were.
            PromptResult choice = PromptHud.GetKeywordWithHud(ed, options, null);
            if (choice.Status != PromptStatus.OK) return;
            // Ratio is chosen when the answer is the shelf set's first keyword or the other set's
            // second; any other accepted keyword means spacing.
            bool ratio = choice.StringResult == StringTable.StringAt442() || choice.StringResult == StringTable.StringAt447();
            var valueOptions = new PromptDoubleOptions(StringTable.StringAt1280() + StringTable.StringAt1281() + StringTable.StringAt1282());
            valueOptions.AllowNegative = false;
            // Zero is accepted as a value and negative numbers are refused by the prompt itself.
            valueOptions.AllowZero = true;
            PromptDoubleResult value = PromptHud.GetDoubleWithHud(ed, valueOptions, null);
            if (value.Status != PromptStatus.OK) return;
            // Manual mode is switched on only after both prompts succeed. It stays on until A, Z
            // or a placed pick turns it off.
            st.UseManualCount = true;
            st.UseRatio = ratio;
            st.ManualValue = value.Value;
        }

        /// <summary>도면의 제품마다 정면 보기의 범위를 모으고, 판 선분도 함께 모은다.</summary>
        private static void DrawCandidates(Document doc, DrawState st)
        {
            // ViewEdges is emptied and rebuilt from scratch each time, so removed products and
            // views drop out of hit testing.
            st.ViewEdges.Clear();
            Database db = doc.Database;
            // An open-close transaction is used only for reading and is never committed.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // ToList takes a snapshot of the Ids before loading any product in the loop.
                foreach (string id in ProductStore.ListIds(db, tr).ToList())
                {
                    Product product = ProductStore.Load(db, tr, id);
                    // Products that fail to load or have no cabinet contribute no extents.
                    if (product?.Cabinet == null) continue;
                    // 문을 뺀 정면 보기가 있으면 문을 그린 보기는 건너뛴다
                    bool hasOpenView = st.Kind != DrawKind.Door && product.Views.Any(v => v.Kind == ViewKind.Front && !v.ShowDoors);
                    foreach (ViewPlacement view in product.Views)
                    {
                        if (view.Kind != ViewKind.Front) continue;
                        if (hasOpenView && view.ShowDoors) continue;
                        IReadOnlyList<EdgeSeg> edges = ViewProjection.Project(product, view);
                        // Views with no projected edges are skipped. Min and Max would throw on an
                        // empty sequence, and such a view has no box to hit anyway.
                        if (edges.Count == 0) continue;
                        // Stores the bounding box of all projected segments. For example, segments
                        // (0,0)-(600,0) and (600,0)-(600,720) give MinX 0, MinY 0, MaxX 600, MaxY
                        // 720.
                        st.ViewEdges.Add((product, view,
                            edges.Min(s => Math.Min(s.A.X, s.B.X)),
                            edges.Min(s => Math.Min(s.A.Y, s.B.Y)),
                            edges.Max(s => Math.Max(s.A.X, s.B.X)),
                            edges.Max(s => Math.Max(s.A.Y, s.B.Y))));
                    }
                }
                // Board segments of the whole drawing are kept for the span path used when the
                // cursor is outside every product box.
                st.BoardRects = CabinetDrawing.CollectSegments(db);
            }
        }

        /// <summary>
        /// Bounds are inclusive and the first matching box wins. Overlapping boxes therefore
        /// resolve in list order: product Id order, then view order within a product.
        /// </summary>
        private static (Product Product, ViewPlacement View)? HitTest(DrawState st, Point3d point)
        {
            foreach (var entry in st.ViewEdges)
            {
                if (point.X >= entry.MinX && point.X <= entry.MaxX && point.Y >= entry.MinY && point.Y <= entry.MaxY)
                    return (entry.Product, entry.View);
            }
            return null;
        }

        /// <summary>
        /// The X flag maps drawing X to model X and the other maps drawing Y to model Z, giving the
        /// cell's width and height axes in model space.
        /// </summary>
        private static (double X, double Z) ToModel(ViewPlacement view, Point3d point)
        {
            return (ViewProjection.ToModel(view, true, point.X), ViewProjection.ToModel(view, false, point.Y));
        }

        /// <summary>선반 모드에서 커서가 위아래 가장자리에 가까우면 선반, 아니면 칸막이로 본다.</summary>
        private static DrawKind ResolveKind(DrawState st, double x0, double y0, double x1, double y1, double px, double py)
        {
            // Snapping applies only in count mode of the shelf command; every other case keeps the
            // command's own kind.
            if (!st.SnapToEdges || st.UseManualCount) return st.Kind;
            CellEdge edge = Fitting.EdgeOf(x0, y0, x1, y1, px, py);
            // A cell edge of Top or Bottom gives a shelf, and any other edge from EdgeOf gives an
            // upright. The same rule serves product cells and board spans.
            return edge == CellEdge.Top || edge == CellEdge.Bottom ? DrawKind.Shelf : DrawKind.Upright;
        }

        /// <summary>
        /// The kind passed in may differ from st.Kind after edge snapping. The point is converted
        /// to model coordinates, and the call that builds the edit is chosen by kind.
        /// </summary>
        private static EditOutcome BuildEdit(DrawState st, DrawKind kind, Product product, ViewPlacement view, Point3d point)
        {
            var (x, z) = ToModel(view, point);
            QuickDrawSettings settings = st.Settings;
            switch (kind)
            {
                case DrawKind.Shelf:
                    // Shelf and upright share AddGroup: manual mode passes the ratio flag and
                    // value, count mode passes the count.
                    return CellEditor.AddGroup(product, AddedKind.Shelf, x, z, settings, st.UseManualCount ? GroupMode.Manual : GroupMode.Auto, st.UseRatio, st.ManualValue, st.Count);
                case DrawKind.Upright:
                    return CellEditor.AddGroup(product, AddedKind.Upright, x, z, settings, st.UseManualCount ? GroupMode.Manual : GroupMode.Auto, st.UseRatio, st.ManualValue, st.Count);
                case DrawKind.Drawer:
                    return CellEditor.AddDrawer(product, x, z, settings, st.Count);
                case DrawKind.Light:
                    // A light is added with null as its last argument, and a rod takes no count at
                    // all.
                    return CellEditor.AddLight(product, x, z, settings, null);
                case DrawKind.Rod:
                    return CellEditor.AddRod(product, x, z, settings);
                default:
                    // The default branch covers Door, filling the cell with the current number of
                    // doors.
                    return CellEditor.AddCellDoor(product, x, z, settings, st.Count);
            }
        }

        /// <summary>커서 아래 칸을 찾아 들어갈 모양을 임시 도형으로 보여 준다.</summary>
        private static void OnMonitor(DrawState st, Point3d point, PointMonitorEventArgs args)
        {
            // Two paths. A point inside a product box previews a CellEditor edit on that product.
            // A point elsewhere previews an outline in the span between board segments. Both keep
            // a key in LastMessage and return early when it is unchanged, so identical cursor
            // moves do not rebuild transients.
            string reason = null;
            try
            {
                var hit = HitTest(st, point);
                if (!hit.HasValue)
                {
                    // Outside every product box, the span under the cursor is searched among the
                    // collected board segments.
                    CellBounds? span = CabinetDrawing.FindSpanAt(st.BoardRects, point, out string spanReason);
                    if (!span.HasValue)
                    {
                        // Only when something is cached does it clear the preview and restore the
                        // plain prompt text, so empty areas do not reset the HUD on every move.
                        if (st.LastMessage.Length > 0)
                        {
                            ClearTransients(st);
                            st.LastMessage = StringTable.StringAt5();
                            st.Progress?.SetText(st.PromptText);
                        }
                        return;
                    }
                    CellBounds bounds = span.Value;
                    DrawKind spanKind = ResolveKind(st, bounds.X0, bounds.Y0, bounds.X1, bounds.Y1, point.X, point.Y);
                    // For lights the edge under the cursor joins the key, so moving to another
                    // edge of the same span redraws the preview.
                    CellEdge? spanEdge = spanKind == DrawKind.Light
                        ? Fitting.EdgeOf(bounds.X0, bounds.Y0, bounds.X1, bounds.Y1, point.X, point.Y)
                        : (CellEdge?)null;
                    // The key combines span bounds, resolved kind, edge and every count, layout
                    // and guides setting. Moving within the same span with unchanged settings
                    // skips the redraw.
                    string spanKey = string.Format(StringTable.StringAt1283(), bounds.X0, bounds.Y0, bounds.X1, bounds.Y1, spanKind, spanEdge, st.Count, st.UseManualCount, st.UseRatio, st.ManualValue, st.DrawerLayout, st.ShowGuides);
                    if (spanKey == st.LastMessage) return;
                    var outlines = CabinetDrawing.BuildFittingOutline(spanKind, bounds, point, st.Settings, st.Count, st.UseManualCount, st.UseRatio, st.ManualValue, st.DrawerLayout, st.ShowGuides, out string spanSummary);
                    st.Summary = spanSummary;
                    st.Progress?.SetText(spanSummary + StringTable.StringAt1079() + st.PromptText);
                    st.LastMessage = spanKey;
                    ClearTransients(st);
                    TransientManager manager = TransientManager.CurrentTransientManager;
                    var spanFrame = new Polyline();
                    spanFrame.AddVertexAt(0, new Point2d(bounds.X0, bounds.Y0), 0, 0, 0);
                    spanFrame.AddVertexAt(1, new Point2d(bounds.X1, bounds.Y0), 0, 0, 0);
                    spanFrame.AddVertexAt(2, new Point2d(bounds.X1, bounds.Y1), 0, 0, 0);
                    spanFrame.AddVertexAt(3, new Point2d(bounds.X0, bounds.Y1), 0, 0, 0);
                    spanFrame.Closed = true;
                    // ACI 4 (cyan) marks a span that produced outlines, and ACI 1 (red) marks one
                    // that produced none.
                    spanFrame.ColorIndex = outlines.Count > 0 ? 4 : 1;
                    AddTransient(st, manager, spanFrame);
                    foreach (var (points, closed, color) in outlines)
                    {
                        // An open two-point outline becomes a Line, and anything longer or closed
                        // becomes a Polyline. Outlines with fewer than two points are skipped.
                        if (points.Length == 2 && !closed)
                        {
                            var segment = new Line(new Point3d(points[0].X, points[0].Y, 0), new Point3d(points[1].X, points[1].Y, 0));
                            segment.ColorIndex = color;
                            AddTransient(st, manager, segment);
                        }
                        else if (points.Length >= 2)
                        {
                            var outline = new Polyline();
                            for (int i = 0; i < points.Length; i++) outline.AddVertexAt(i, points[i], 0, 0, 0);
                            outline.Closed = closed;
                            outline.ColorIndex = color;
                            AddTransient(st, manager, outline);
                        }
                    }
                    return;
                }

                Product product = hit.Value.Product;
                ViewPlacement view = hit.Value.View;
                var (x, z) = ToModel(view, point);
                // Door boards are left out of the cell search except when the view shows doors and
                // the command is not the door command. The cut position defaults when the view has
                // none.
                Cell cell = CellFinder.ResolveFront(product.Boards.Where(board => st.Kind != DrawKind.Door && view.ShowDoors || board.Role != BoardRole.Door).ToList(), x, z, view.CutAt.GetValueOrDefault(), ref reason);
                // Without a cell the command's own kind is kept; the result is then only used in
                // the signature.
                DrawKind kind = cell != null ? ResolveKind(st, cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z) : st.Kind;
                CellEdge? edge = cell != null && kind == DrawKind.Light
                    ? Fitting.EdgeOf(cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z)
                    : (CellEdge?)null;
                // Without a cell the signature is product Id plus the reason, so the HUD and
                // preview change only when the reason changes. With a cell it includes the product
                // revision, so a committed edit redraws even at the same cursor position.
                string signature = cell == null
                    ? product.Id + StringTable.StringAt1285() + reason
                    : string.Format(StringTable.StringAt1284(), product.Id, product.Revision, view.Key, cell.Min, cell.Max, kind, edge, st.Count, st.UseManualCount, st.UseRatio, st.ManualValue);
                // A cell that cannot be resolved shows its reason in the HUD on every move, but
                // clears transients only once per distinct signature.
                if (cell == null)
                {
                    st.Progress?.SetText(StringTable.StringAt1286() + reason);
                    if (signature != st.LastMessage)
                    {
                        ClearTransients(st);
                        st.LastMessage = signature;
                    }
                    return;
                }
                if (signature == st.LastMessage) return;
                // The edit is built on the loaded product for preview only; nothing is saved here.
                EditOutcome outcome = BuildEdit(st, kind, product, view, point);
                // The summary lists the cell's sizes along X, Z and Y with the outcome message,
                // and it heads the HUD text.
                st.Summary = string.Format(StringTable.StringAt1287(), cell.Size(Axis.X), cell.Size(Axis.Z), cell.Size(Axis.Y), outcome.Message);
                st.Progress?.SetText(st.Summary + StringTable.StringAt1079() + st.PromptText);
                st.LastMessage = signature;
                ClearTransients(st);
                TransientManager tm = TransientManager.CurrentTransientManager;
                // The frame converts model cell bounds back to drawing coordinates by adding the
                // view origin. For example, origin X 1000 and cell X from 18 to 582 give left 1018
                // and right 1582.
                double left = view.OriginX + cell.Min.X;
                double right = view.OriginX + cell.Max.X;
                double bottom = view.OriginY + cell.Min.Z;
                double top = view.OriginY + cell.Max.Z;
                var frame = new Polyline();
                frame.AddVertexAt(0, new Point2d(left, bottom), 0, 0, 0);
                frame.AddVertexAt(1, new Point2d(right, bottom), 0, 0, 0);
                frame.AddVertexAt(2, new Point2d(right, top), 0, 0, 0);
                frame.AddVertexAt(3, new Point2d(left, top), 0, 0, 0);
                frame.Closed = true;
                frame.ColorIndex = outcome.Ok ? 4 : 1;
                AddTransient(st, tm, frame);
                // A failed edit leaves only the red frame, with no part previews.
                if (!outcome.Ok) return;

                // 새로 생길 부속과 판만 미리보기로 그린다
                var boardIds = new HashSet<string>(product.Boards.Select(board => board.Id));
                var fittingIds = new HashSet<string>(product.Fittings.Select(fitting => fitting.Id));
                foreach (Fitting fitting in outcome.Result.Fittings.Where(f => !fittingIds.Contains(f.Id)))
                {
                    // New fittings are drawn only in front views without doors and without a cut,
                    // once per such view of the result.
                    foreach (ViewPlacement placement in outcome.Result.Views.Where(v => v.Kind == ViewKind.Front && !v.ShowDoors && !v.CutAt.HasValue))
                    {
                        var place = fitting.Place(placement.OriginX + fitting.CellMin.X, placement.OriginY + fitting.CellMin.Z, placement.OriginX + fitting.CellMax.X, placement.OriginY + fitting.CellMax.Z);
                        var start = new Point3d(place.Item1, place.Item2, 0);
                        // Place yields a start point, a length and an angle in radians. For
                        // example, start (1018,400), length 500 and angle 0 give a horizontal line
                        // ending at (1518,400).
                        var end = start + new Vector3d(Math.Cos(place.Item4), Math.Sin(place.Item4), 0) * place.Item3;
                        var line = new Line(start, end);
                        line.ColorIndex = 4;
                        AddTransient(st, tm, line);
                    }
                }
                // New boards are projected into every view of the result; segments of boards that
                // existed before are skipped.
                foreach (ViewPlacement placement in outcome.Result.Views)
                {
                    foreach (EdgeSeg seg in ViewProjection.Project(outcome.Result, placement))
                    {
                        if (boardIds.Contains(seg.BoardId)) continue;
                        var line = new Line(new Point3d(seg.A.X, seg.A.Y, 0), new Point3d(seg.B.X, seg.B.Y, 0));
                        line.ColorIndex = 4;
                        AddTransient(st, tm, line);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are traced and swallowed, so a failing preview never breaks the point
                // prompt.
                Trace.WriteLine(ex);
            }
        }

        private static void AddTransient(DrawState st, TransientManager tm, Entity entity)
        {
            // Each preview entity is drawn topmost with subdrawing mode 128 and an empty viewport
            // collection.
            tm.AddTransient(entity, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            // Recording the entity gives ClearTransients the list to erase and dispose.
            st.TransientEntities.Add(entity);
        }

        private static void ClearTransients(DrawState st)
        {
            // With no transients the method returns before fetching the manager.
            if (st.TransientEntities.Count == 0) return;
            TransientManager tm = TransientManager.CurrentTransientManager;
            foreach (Entity entity in st.TransientEntities)
            {
                try
                {
                    // A failed erase is traced and the loop goes on, so one bad entity does not
                    // keep the rest on screen.
                    tm.EraseTransient(entity, new IntegerCollection());
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                // Each entity is disposed whether or not its erase succeeded, and the list is
                // emptied afterwards so nothing is erased twice.
                entity.Dispose();
            }
            st.TransientEntities.Clear();
        }

        /// <summary>클릭한 점의 칸을 채운다. 제품 밖이면 판 선분 사이의 칸에 그린다.</summary>
        private static void PlaceByEnter(Document doc, DrawState st, Point3d point)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            (Product Product, ViewPlacement View)? hit = HitTest(st, point);
            if (hit.HasValue)
            {
                // The timing covers load, edit, save, sync and commit, and it is reported only
                // after a successful commit.
                Stopwatch watch = Stopwatch.StartNew();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Product product = ProductStore.Load(db, tr, hit.Value.Product.Id);
                    // A product that no longer loads gets a message, and the uncommitted
                    // transaction is dropped.
                    if (product == null)
                    {
                        ed.WriteMessage(StringTable.StringAt1090());
                        return;
                    }
                    // The view is found again by Key on the reloaded product. First throws when
                    // the key is missing, and Run's handler catches that and ends the command.
                    ViewPlacement view = product.Views.First(v => v.Key == hit.Value.View.Key);
                    DrawKind kind = st.Kind;
                    // Only the shelf command in count mode resolves the cell again. It uses the
                    // same board filter and edge rule as the preview, so the click inserts the
                    // kind the preview showed.
                    if (st.SnapToEdges && !st.UseManualCount)
                    {
                        var (x, z) = ToModel(view, point);
                        List<Board> boards = product.Boards.Where(board => st.Kind != DrawKind.Door && view.ShowDoors || board.Role != BoardRole.Door).ToList();
                        string reason = null;
                        Cell cell = CellFinder.ResolveFront(boards, x, z, view.CutAt.GetValueOrDefault(), ref reason);
                        // A point with no resolvable cell writes the reason and leaves the drawing
                        // unchanged.
                        if (cell == null)
                        {
                            ed.WriteMessage(StringTable.StringAt118() + reason);
                            return;
                        }
                        kind = ResolveKind(st, cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z);
                    }
                    EditOutcome outcome = BuildEdit(st, kind, product, view, point);
                    // A failed edit writes its message and returns before any save, so the
                    // transaction is never committed.
                    if (!outcome.Ok)
                    {
                        ed.WriteMessage(StringTable.StringAt118() + outcome.Message + StringTable.StringAt1288());
                        return;
                    }
                    // The tracker is off during save and sync and is restored by the finally even
                    // when one of them throws.
                    EditTracker.Suspended = true;
                    try
                    {
                        ProductStore.Save(db, tr, outcome.Result);
                        BoardWriter.Sync(db, tr, outcome.Result, false, false, null);
                    }
                    finally { EditTracker.Suspended = false; }
                    tr.Commit();
                    PaletteHost.RecordElapsed(watch.Elapsed.TotalMilliseconds);
                    ed.WriteMessage(StringTable.StringAt118() + outcome.Message + StringTable.StringAt1289());
                    // Each warning on the committed result goes to the command line after the
                    // success message.
                    foreach (string warning in outcome.Result.Warnings) ed.WriteMessage(StringTable.StringAt488() + warning);
                    return;
                }
            }

            // Outside products the collected board segments are used when there are any; otherwise
            // the span is searched in the database directly.
            string spanReason;
            CellBounds? span = st.BoardRects.Count > 0
                ? CabinetDrawing.FindSpanAt(st.BoardRects, point, out spanReason)
                : CabinetDrawing.FindSpanAt(db, point, out spanReason);
            if (!span.HasValue)
            {
                ed.WriteMessage(StringTable.StringAt118() + spanReason);
                return;
            }
            // Lights and rods in a span are placed as fittings, and the message returned by
            // PlaceFitting is reported as is.
            if (st.Kind == DrawKind.Light || st.Kind == DrawKind.Rod)
            {
                ed.WriteMessage(StringTable.StringAt118() + CabinetDrawing.PlaceFitting(db, st.Kind == DrawKind.Rod ? FittingKind.Rod : FittingKind.Light, span.Value, point, st.Settings) + StringTable.StringAt1290());
                return;
            }
            // Shelf snapping applies here too. The returned count decides whether the success
            // suffix is added to the message.
            DrawKind spanKind = ResolveKind(st, span.Value.X0, span.Value.Y0, span.Value.X1, span.Value.Y1, point.X, point.Y);
            int drawn = CabinetDrawing.DrawCabinetLayer(db, spanKind, span.Value, st.Settings, st.Count, st.UseManualCount, st.UseRatio, st.ManualValue, out string drawMessage, st.DrawerLayout, st.ShowGuides);
            ed.WriteMessage(drawn > 0 ? StringTable.StringAt118() + drawMessage + StringTable.StringAt1291() : StringTable.StringAt118() + drawMessage);
        }

        /// <summary>종류별 설정 창을 띄우고, 확인하면 값을 저장한다.</summary>
        private static void ShowSettings(DrawState st)
        {
            // Fields are built from the current settings. The same Key strings are used afterwards
            // to read values back, so a key changed in one place and not the other loses that
            // value.
            QuickDrawSettings s = st.Settings;
            DrawerUnit drawer = s.Drawer;
            CellDoor door = s.Door;
            QuickSection[] sections;
            switch (st.Kind)
            {
                case DrawKind.Shelf:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1292(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt752(), Label = StringTable.StringAt1293(), Unit = StringTable.StringAt158(), Kind = QuickFieldKind.Integer, Value = QuickField.Num(s.ShelfCount), Min = 1, Max = 20, Hint = StringTable.StringAt1294() },
                                new QuickField { Key = StringTable.StringAt353(), Label = StringTable.StringAt1295(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.ShelfThickness.GetValueOrDefault()), Min = 0, Max = 100, Hint = StringTable.StringAt1296() },
                                new QuickField { Key = StringTable.StringAt1297(), Label = StringTable.StringAt1298(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.ShelfThickness2D), Min = 1, Max = 100, AllowZero = false, Hint = StringTable.StringAt1299() },
                            }
                        },
                        new QuickSection
                        {
                            Title = StringTable.StringAt1300(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt501(), Label = StringTable.StringAt853(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.ShelfFrontInset), Min = 0, Max = 300, Hint = StringTable.StringAt1301() },
                                new QuickField { Key = StringTable.StringAt854(), Label = StringTable.StringAt1302(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.ShelfRearGap), Min = 0, Max = 300, Hint = StringTable.StringAt1303() },
                            }
                        },
                    };
                    break;
                case DrawKind.Upright:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1292(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt752(), Label = StringTable.StringAt1293(), Unit = StringTable.StringAt158(), Kind = QuickFieldKind.Integer, Value = QuickField.Num(s.UprightCount), Min = 1, Max = 20, Hint = StringTable.StringAt1304() },
                                new QuickField { Key = StringTable.StringAt353(), Label = StringTable.StringAt1295(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.UprightThickness.GetValueOrDefault()), Min = 0, Max = 100, Hint = StringTable.StringAt1305() },
                                new QuickField { Key = StringTable.StringAt1297(), Label = StringTable.StringAt1298(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.UprightThickness2D), Min = 1, Max = 100, AllowZero = false, Hint = StringTable.StringAt1306() },
                            }
                        },
                    };
                    break;
                case DrawKind.Drawer:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1307(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt752(), Label = StringTable.StringAt753(), Unit = StringTable.StringAt754(), Kind = QuickFieldKind.Integer, Value = QuickField.Num(drawer.Count), Min = 1, Max = 20, Hint = StringTable.StringAt1308() },
                                new QuickField { Key = StringTable.StringAt755(), Label = StringTable.StringAt756(), Kind = QuickFieldKind.Choice, Value = drawer.AutoHeight ? StringTable.StringAt758() : StringTable.StringAt757(), Choices = new[] { StringTable.StringAt758(), StringTable.StringAt757() }, Hint = StringTable.StringAt1309() },
                                new QuickField { Key = StringTable.StringAt1310(), Label = StringTable.StringAt760(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.FaceHeight), Min = 30, Max = 600, AllowZero = false, Hint = StringTable.StringAt1311() },
                                new QuickField { Key = StringTable.StringAt777(), Label = StringTable.StringAt1312(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.FaceThickness.GetValueOrDefault()), Min = 0, Max = 60, Hint = StringTable.StringAt1313() },
                                new QuickField { Key = StringTable.StringAt785(), Label = StringTable.StringAt786(), Kind = QuickFieldKind.Toggle, Value = QuickField.OnOff(drawer.HasInnerFront), Hint = StringTable.StringAt1314() },
                            }
                        },
                        new QuickSection
                        {
                            Title = StringTable.StringAt1315(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt764(), Label = StringTable.StringAt765(), Kind = QuickFieldKind.Choice, Value = drawer.Mount == DrawerMount.InBox ? StringTable.StringAt767() : StringTable.StringAt766(), Choices = new[] { StringTable.StringAt766(), StringTable.StringAt767() }, Hint = StringTable.StringAt1316() },
                                new QuickField { Key = StringTable.StringAt1317(), Label = StringTable.StringAt1318(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.UpperShelfThickness), Min = 0, Max = 60, Hint = StringTable.StringAt1319() },
                                new QuickField { Key = StringTable.StringAt779(), Label = StringTable.StringAt1320(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.SideWidth), Min = 0, Max = 100, Hint = StringTable.StringAt1321() },
                                new QuickField { Key = StringTable.StringAt783(), Label = StringTable.StringAt853(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.FrontRecess), Min = 0, Max = 200, Hint = StringTable.StringAt1322() },
                                new QuickField { Key = StringTable.StringAt789(), Label = StringTable.StringAt1323(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.RailFrontInset), Min = 0, Max = 200, Hint = StringTable.StringAt1324() },
                                new QuickField { Key = StringTable.StringAt791(), Label = StringTable.StringAt1325(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.RailDepth), Min = 20, Max = 250, AllowZero = false, Hint = StringTable.StringAt1326() },
                            }
                        },
                        new QuickSection
                        {
                            Title = StringTable.StringAt1327(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt768(), Label = StringTable.StringAt769(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.TopGap), Min = 0, Max = 100, Hint = StringTable.StringAt1328() },
                                new QuickField { Key = StringTable.StringAt770(), Label = StringTable.StringAt771(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.MidGap), Min = 0, Max = 100, Hint = StringTable.StringAt1329() },
                                new QuickField { Key = StringTable.StringAt772(), Label = StringTable.StringAt773(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BottomGap), Min = 0, Max = 100, Hint = StringTable.StringAt1330() },
                            }
                        },
                        new QuickSection
                        {
                            Title = StringTable.StringAt1331(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt794(), Label = StringTable.StringAt1332(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BoxBoardThickness), Min = 6, Max = 40, AllowZero = false, Hint = StringTable.StringAt1333() },
                                new QuickField { Key = StringTable.StringAt796(), Label = StringTable.StringAt797(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BottomThickness), Min = 3, Max = 30, AllowZero = false, Hint = StringTable.StringAt1334() },
                                new QuickField { Key = StringTable.StringAt798(), Label = StringTable.StringAt1335(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BottomDrop), Min = 0, Max = 50, Hint = StringTable.StringAt1336() },
                                new QuickField { Key = StringTable.StringAt1337(), Label = StringTable.StringAt801(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BottomGrooveInsert), Min = 0, Max = 20, Hint = StringTable.StringAt1338() },
                                new QuickField { Key = StringTable.StringAt802(), Label = StringTable.StringAt803(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BottomGrooveDepth), Min = 0, Max = 20, Hint = StringTable.StringAt1339() },
                                new QuickField { Key = StringTable.StringAt1340(), Label = StringTable.StringAt1341(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BoxSideClearance), Min = 0, Max = 30, Hint = StringTable.StringAt1342() },
                                new QuickField { Key = StringTable.StringAt806(), Label = StringTable.StringAt807(), Kind = QuickFieldKind.Toggle, Value = QuickField.OnOff(drawer.AutoDepth), Hint = StringTable.StringAt1343() },
                                new QuickField { Key = StringTable.StringAt808(), Label = StringTable.StringAt1344(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(drawer.BoxDepth), Min = 150, Max = 700, AllowZero = false, Hint = StringTable.StringAt1345() },
                            }
                        },
                    };
                    break;
                case DrawKind.Light:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1346(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt1347(), Label = StringTable.StringAt1348(), Kind = QuickFieldKind.Choice, Value = s.LightFromRear ? StringTable.StringAt1350() : StringTable.StringAt1349(), Choices = new[] { StringTable.StringAt1349(), StringTable.StringAt1350() }, Hint = StringTable.StringAt1351() },
                                new QuickField { Key = StringTable.StringAt1352(), Label = StringTable.StringAt1353(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.LightFromFront), Min = 0, Max = 600, Hint = StringTable.StringAt1354() },
                                new QuickField { Key = StringTable.StringAt343(), Label = StringTable.StringAt870(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.LightGrooveWidth), Min = 1, Max = 60, AllowZero = false, Hint = StringTable.StringAt1355() },
                                new QuickField { Key = StringTable.StringAt344(), Label = StringTable.StringAt872(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.LightGrooveDepth), Min = 1, Max = 40, AllowZero = false, Hint = StringTable.StringAt1356() },
                            }
                        },
                    };
                    break;
                case DrawKind.Rod:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1357(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt1358(), Label = StringTable.StringAt1359(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(s.RodIndent), Min = 0, Max = 200, Hint = StringTable.StringAt1360() },
                            }
                        },
                    };
                    break;
                default:
                    sections = new[]
                    {
                        new QuickSection
                        {
                            Title = StringTable.StringAt1361(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt752(), Label = StringTable.StringAt160(), Unit = StringTable.StringAt822(), Kind = QuickFieldKind.Integer, Value = QuickField.Num(door.Count), Min = 1, Max = 12, Hint = StringTable.StringAt1362() },
                                new QuickField { Key = StringTable.StringAt1363(), Label = StringTable.StringAt1364(), Kind = QuickFieldKind.Choice, Value = door.LeftCover.ToString(), Choices = CoverChoices },
                                new QuickField { Key = StringTable.StringAt1365(), Label = StringTable.StringAt1366(), Kind = QuickFieldKind.Choice, Value = door.RightCover.ToString(), Choices = CoverChoices },
                                new QuickField { Key = StringTable.StringAt1367(), Label = StringTable.StringAt1368(), Kind = QuickFieldKind.Choice, Value = door.TopCover.ToString(), Choices = CoverChoices },
                                new QuickField { Key = StringTable.StringAt1369(), Label = StringTable.StringAt1370(), Kind = QuickFieldKind.Choice, Value = door.BottomCover.ToString(), Choices = CoverChoices },
                            }
                        },
                        new QuickSection
                        {
                            Title = StringTable.StringAt1371(),
                            Fields = new[]
                            {
                                new QuickField { Key = StringTable.StringAt241(), Label = StringTable.StringAt1372(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(door.RevealLeft), Min = 0, Max = 30 },
                                new QuickField { Key = StringTable.StringAt243(), Label = StringTable.StringAt1373(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(door.RevealRight), Min = 0, Max = 30 },
                                new QuickField { Key = StringTable.StringAt169(), Label = StringTable.StringAt1374(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(door.RevealTop), Min = 0, Max = 30 },
                                new QuickField { Key = StringTable.StringAt246(), Label = StringTable.StringAt1375(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(door.RevealBottom), Min = 0, Max = 30 },
                                new QuickField { Key = StringTable.StringAt531(), Label = StringTable.StringAt1376(), Unit = StringTable.StringAt140(), Kind = QuickFieldKind.Number, Value = QuickField.Num(door.MidGap), Min = 0, Max = 30 },
                            }
                        },
                    };
                    break;
            }

            // The numeric arguments differ only in the second, which grows with the number of
            // fields: 640 for drawers, 580 for doors, 300 for rods and 440 for the rest.
            var window = new QuickSettingsWindow(HintOf(st.Kind) + StringTable.StringAt1377(), StringTable.StringAt1378(), sections, StringTable.StringAt736(), 520,
                st.Kind == DrawKind.Drawer ? 640 : st.Kind == DrawKind.Door ? 580 : st.Kind == DrawKind.Rod ? 300 : 440, null);
            // Cancel, or a closed window with no result, leaves every setting and the count
            // untouched.
            if (!AcadApp.ShowModalWindow(window).GetValueOrDefault()) return;

            switch (st.Kind)
            {
                case DrawKind.Shelf:
                    s.ShelfCount = window.GetInt(StringTable.StringAt752(), s.ShelfCount);
                    double shelfThickness = window.GetDouble(StringTable.StringAt353(), 0);
                    s.ShelfThickness = shelfThickness > 0 ? shelfThickness : (double?)null;
                    s.ShelfThickness2D = window.GetDouble(StringTable.StringAt1297(), s.ShelfThickness2D);
                    s.ShelfFrontInset = window.GetDouble(StringTable.StringAt501(), s.ShelfFrontInset);
                    s.ShelfRearGap = window.GetDouble(StringTable.StringAt854(), s.ShelfRearGap);
                    break;
                case DrawKind.Upright:
                    s.UprightCount = window.GetInt(StringTable.StringAt752(), s.UprightCount);
                    double uprightThickness = window.GetDouble(StringTable.StringAt353(), 0);
                    s.UprightThickness = uprightThickness > 0 ? uprightThickness : (double?)null;
                    s.UprightThickness2D = window.GetDouble(StringTable.StringAt1297(), s.UprightThickness2D);
                    break;
                case DrawKind.Drawer:
                    // The drawer count read back goes through IsFiniteInRange with the bounds 1
                    // and 20 before it is stored.
                    drawer.Count = MathUtil.IsFiniteInRange(window.GetInt(StringTable.StringAt752(), drawer.Count), 1, 20);
                    // Auto height is on only when the chosen text equals the first choice string.
                    drawer.AutoHeight = window.GetString(StringTable.StringAt755()) == StringTable.StringAt758();
                    drawer.FaceHeight = window.GetDouble(StringTable.StringAt1310(), drawer.FaceHeight);
                    double faceThickness = window.GetDouble(StringTable.StringAt777(), 0);
                    drawer.FaceThickness = faceThickness > 0 ? faceThickness : (double?)null;
                    drawer.HasInnerFront = window.GetBool(StringTable.StringAt785());
                    // The mount becomes in-box when the chosen text starts with the in-box prefix
                    // string, and carcase otherwise.
                    drawer.Mount = window.GetString(StringTable.StringAt764()).StartsWith(StringTable.StringAt816()) ? DrawerMount.InBox : DrawerMount.Carcase;
                    drawer.UpperShelfThickness = window.GetDouble(StringTable.StringAt1317(), drawer.UpperShelfThickness);
                    drawer.RailDepth = window.GetDouble(StringTable.StringAt791(), drawer.RailDepth);
                    drawer.BottomGrooveDepth = window.GetDouble(StringTable.StringAt802(), drawer.BottomGrooveDepth);
                    drawer.SideWidth = window.GetDouble(StringTable.StringAt779(), drawer.SideWidth);
                    drawer.FrontRecess = window.GetDouble(StringTable.StringAt783(), drawer.FrontRecess);
                    drawer.RailFrontInset = window.GetDouble(StringTable.StringAt789(), drawer.RailFrontInset);
                    drawer.TopGap = window.GetDouble(StringTable.StringAt768(), drawer.TopGap);
                    drawer.MidGap = window.GetDouble(StringTable.StringAt770(), drawer.MidGap);
                    drawer.BottomGap = window.GetDouble(StringTable.StringAt772(), drawer.BottomGap);
                    drawer.BoxBoardThickness = window.GetDouble(StringTable.StringAt794(), drawer.BoxBoardThickness);
                    drawer.BottomThickness = window.GetDouble(StringTable.StringAt796(), drawer.BottomThickness);
                    drawer.BottomDrop = window.GetDouble(StringTable.StringAt798(), drawer.BottomDrop);
                    drawer.BottomGrooveInsert = window.GetDouble(StringTable.StringAt1337(), drawer.BottomGrooveInsert);
                    drawer.BoxSideClearance = window.GetDouble(StringTable.StringAt1340(), drawer.BoxSideClearance);
                    drawer.AutoDepth = window.GetBool(StringTable.StringAt806());
                    drawer.BoxDepth = window.GetDouble(StringTable.StringAt808(), drawer.BoxDepth);
                    break;
                case DrawKind.Light:
                    s.LightFromRear = window.GetString(StringTable.StringAt1347()) == StringTable.StringAt1350();
                    s.LightFromFront = window.GetDouble(StringTable.StringAt1352(), s.LightFromFront);
                    s.LightGrooveWidth = window.GetDouble(StringTable.StringAt343(), s.LightGrooveWidth);
                    s.LightGrooveDepth = window.GetDouble(StringTable.StringAt344(), s.LightGrooveDepth);
                    break;
                case DrawKind.Rod:
                    s.RodIndent = window.GetDouble(StringTable.StringAt1358(), s.RodIndent);
                    break;
                default:
                    // The door count goes through IsFiniteInRange with the bounds 1 and 12, the
                    // same cap the A key uses for doors.
                    door.Count = MathUtil.IsFiniteInRange(window.GetInt(StringTable.StringAt752(), door.Count), 1, 12);
                    // Cover choices are parsed back into the enum, and the current value is kept
                    // when the text does not parse.
                    door.LeftCover = ParseCover(window.GetString(StringTable.StringAt1363()), door.LeftCover);
                    door.RightCover = ParseCover(window.GetString(StringTable.StringAt1365()), door.RightCover);
                    door.TopCover = ParseCover(window.GetString(StringTable.StringAt1367()), door.TopCover);
                    door.BottomCover = ParseCover(window.GetString(StringTable.StringAt1369()), door.BottomCover);
                    door.RevealLeft = window.GetDouble(StringTable.StringAt241(), door.RevealLeft);
                    door.RevealRight = window.GetDouble(StringTable.StringAt243(), door.RevealRight);
                    door.RevealTop = window.GetDouble(StringTable.StringAt169(), door.RevealTop);
                    door.RevealBottom = window.GetDouble(StringTable.StringAt246(), door.RevealBottom);
                    door.MidGap = window.GetDouble(StringTable.StringAt531(), door.MidGap);
                    break;
            }
            // Settings are stored once for every kind, so closing with OK saves even fields the
            // user did not touch.
            SettingsStore.Store(st.Settings);
            // The count is taken again from the saved settings, replacing any A or Z changes made
            // during this command; manual mode is left as it was.
            st.Count = st.Kind == DrawKind.Shelf ? st.Settings.ShelfCount
                : st.Kind == DrawKind.Upright ? st.Settings.UprightCount
                : st.Kind == DrawKind.Drawer ? st.Settings.Drawer.Count
                : st.Settings.Door.Count;
        }

        /// <summary>
        /// Choice strings for the four door-edge cover fields. Each field's current value is the
        /// enum's ToString, and ParseCover turns the chosen text back.
        /// </summary>
        private static readonly string[] CoverChoices = { StringTable.StringAt819(), StringTable.StringAt61(), StringTable.StringAt59(), StringTable.StringAt60() };

        internal static DoorEdgeCover ParseCover(string text, DoorEdgeCover fallback)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings; anything it
            // rejects yields the fallback.
            return Enum.TryParse(text, out DoorEdgeCover cover) ? cover : fallback;
        }

        /// <summary>한 번의 명령 동안 이어지는 상태다.</summary>
        private sealed class DrawState
        {
            /// <summary>
            /// True only for the shelf command; lets ResolveKind switch between shelf and upright.
            /// </summary>
            public bool SnapToEdges;
            public DrawKind Kind;
            /// <summary>
            /// Number of parts per cell in count mode, kept within 1 and 20 (or 12 for doors) by
            /// the A and Z keys.
            /// </summary>
            public int Count;
            /// <summary>
            /// Set by PromptManualValue and cleared by A, Z and each successful pick loop pass.
            /// </summary>
            public bool UseManualCount;
            public bool UseRatio;
            /// <summary>
            /// Spacing or ratio entered by hand; non-negative, zero allowed.
            /// </summary>
            public double ManualValue;
            /// <summary>
            /// Live HUD during GetPoint and null otherwise, so every `?.SetText` call outside a
            /// prompt does nothing.
            /// </summary>
            public IHudMessage Progress;
            public QuickDrawSettings Settings = new QuickDrawSettings();
            /// <summary>
            /// Starts on the same value the "1" key sets.
            /// </summary>
            public string DrawerLayout = StringTable.StringAt501();
            public bool ShowGuides = true;
            /// <summary>
            /// Drawing-space bounding box of each hit-testable front view, rebuilt by
            /// DrawCandidates after each change.
            /// </summary>
            public readonly List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)> ViewEdges = new List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)>();
            /// <summary>
            /// Board segments as point pairs, used to find spans outside product boxes.
            /// </summary>
            public List<(Point3d, Point3d)> BoardRects = new List<(Point3d, Point3d)>();
            /// <summary>
            /// Key of the preview on screen; OnMonitor skips redrawing while the new key equals it.
            /// </summary>
            public string LastMessage = StringTable.StringAt5();
            public string Summary = StringTable.StringAt5();
            /// <summary>
            /// Prompt text as shown in the HUD, without the cell summary.
            /// </summary>
            public string PromptText = StringTable.StringAt5();
            /// <summary>
            /// Preview entities owned by this state until ClearTransients erases and disposes them.
            /// </summary>
            public readonly List<Entity> TransientEntities = new List<Entity>();
        }
    }
}
