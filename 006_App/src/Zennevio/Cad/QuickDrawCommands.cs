/*
 * Runs one interactive AutoCAD loop for each of six cabinet part types. Each command passes a
 * licence check and then enters the shared loop. The loop collects the front views of stored
 * products and follows the cursor through a point monitor, drawing transient previews of the edit
 * a click would make. It handles key presses through a key interceptor and prompt keywords. On a
 * pick it either rewrites the stored product inside a transaction and redraws it, or lays panels
 * into a gap between plain drawing outlines. All per-run state lives in one DrawState, and views
 * are collected again after each committed edit so later hits see the new geometry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;

namespace Zennevio.Cad;

/// <summary>
/// Holds no instance state. Every command forwards to the static Adjustable loop, so two runs never
/// share data except through the settings that QuickDrawConverter loads and saves.
/// </summary>
public sealed class QuickDrawCommands
{
    // -- 棚板 ----------------------------------------------------------

    [CommandMethod("SJ2_QD_SHELF")]
    public void Shelf()
    {
        // A false licence result ends the command before any document is touched. Otherwise the
        // shared loop runs with the Step that matches this command.
        if (!LicenseHost.Ensure(StringTable.GetCachedString1313())) return;
        // Shelf is the only kind for which Adjustable turns on AutoFit, so this command can also
        // place uprights when the cursor is near a side edge of a cell.
        Adjustable(Step.Shelf);
    }

    // -- 縦仕切板 ------------------------------------------------------

    [CommandMethod("SJ2_QD_UPRIGHT")]
    public void Upright()
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString1314())) return;
        // Uprights use the same Even/Fixed group logic as shelves, but AutoFit stays off, so every
        // pick places an upright.
        Adjustable(Step.Upright);
    }

    // -- 引出し --------------------------------------------------------

    [CommandMethod("SJ2_QD_DRAWER")]
    public void Drawer()
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString1315())) return;
        // The drawer loop adds extra mount and detail keys to the prompt, and its starting count
        // comes from the saved drawer settings.
        Adjustable(Step.Drawer);
    }

    // -- 扉 -----------------------------------------------------------

    [CommandMethod("SJ2_QD_DOOR")]
    public void Door()
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString1316())) return;
        // Only the door command offers the whole-doors key, and it caps the count at 12 instead of
        // 20.
        Adjustable(Step.Door);
    }

    // -- 照明板 --------------------------------------------------------

    [CommandMethod("SJ2_QD_LIGHT")]
    public void Light()
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString1317())) return;
        // Light and Rod have no count of their own, so the count switch in Adjustable gives them
        // the door count. Their prompt shows just the single settings key.
        Adjustable(Step.Light);
    }

    // -- 見せる棒 ------------------------------------------------------

    [CommandMethod("SJ2_QD_ROD")]
    public void Rod()
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString1318())) return;
        // In a gap outside any product view, a Rod pick goes through QuickDrawLayout.PlaceFitting
        // instead of DrawPanels.
        Adjustable(Step.Rod);
    }

    /// <summary>
    /// Offered as the choice list for all four door edge-cover fields. ParseCover turns the
    /// selected text back into a DoorEdgeCover with Enum.TryParse, so a choice takes effect only
    /// when its text parses as that enum. Otherwise the cover keeps its previous value.
    /// </summary>
    private static readonly string[] CoverChoices =
    {
        StringTable.GetCachedString868(), StringTable.GetCachedString60(), StringTable.GetCachedString58(),
        StringTable.GetCachedString59()
    };

    /// <summary>
    /// Mutable state shared for one command run by the prompt loop, the point-monitor lambda, the
    /// keyword handler, Preview, PlaceAt and EditSettings. Nothing outside a single Adjustable call
    /// keeps a reference to it.
    /// </summary>
    private sealed class DrawState
    {
        /// <summary>
        /// Set only for the shelf command. While it is set and no manual size is active,
        /// ResolveStep picks Shelf or Upright from the cell edge the cursor is near.
        /// </summary>
        public bool AutoFit;
        /// <summary>
        /// The command's own part type. It never changes during a run, though ResolveStep may place
        /// a different Step when AutoFit applies.
        /// </summary>
        public Step Kind;
        /// <summary>
        /// Number of parts per group. It is seeded from settings and changed by the A and Z keys
        /// within 1..20 (1..12 for doors). It is reset from the saved settings after the settings
        /// window closes with OK.
        /// </summary>
        public int Count;
        /// <summary>
        /// Set by PromptManualSize. It switches shelf and upright groups from Even to Fixed mode
        /// and suspends AutoFit. A successful placement or the A and Z keys clear it.
        /// </summary>
        public bool HasManualSize;
        /// <summary>
        /// Chooses which reference side Offset is measured from. ReferenceLabel turns it into the
        /// label shown in the prompt.
        /// </summary>
        public bool UseFront;
        /// <summary>
        /// Distance entered in PromptManualSize. It cannot be negative and may be zero. It only
        /// matters while HasManualSize is true.
        /// </summary>
        public double Offset;
        /// <summary>
        /// Non-null only while a GetPoint prompt is open. Every writer uses ?., so HUD updates that
        /// arrive after the prompt closes are dropped.
        /// </summary>
        public HudOverlay.IHud? Session;
        /// <summary>
        /// The initializer is only a default. Adjustable replaces it at once with the settings
        /// loaded from QuickDrawConverter.
        /// </summary>
        public QuickDrawSettings Settings = new();
        /// <summary>
        /// Holds one of four strings chosen with keys 1 to 4. It is passed unchanged to the gap
        /// layout code, and MountLabel maps it to display text.
        /// </summary>
        public string Mount = StringTable.GetCachedString524();
        /// <summary>
        /// Toggled by the Q key. It goes into the gap preview key and the gap panel drawing, so a
        /// toggle forces a fresh preview.
        /// </summary>
        public bool ShowDetails = true;

        /// <summary>
        /// One entry for each usable front view of each product, with the drawing-space bounding
        /// box of its projected edges. FindView scans the entries in order and returns the first
        /// box that contains the point, so where boxes overlap the earlier entry wins.
        /// </summary>
        public readonly List<(Product Product, ViewPlacement View, double MinX, double MinY, double MaxX, double MaxY)> ViewBounds = new();

        /// <summary>
        /// Line segments taken from drawing entities. MeasureGap uses them to find the empty
        /// rectangle under the cursor when no product view is hit. CollectViews refreshes them
        /// together with ViewBounds.
        /// </summary>
        public List<(Point3d Start, Point3d End)> Outlines = new();

        /// <summary>
        /// Cache key of the preview now on screen. Preview returns early when the new key matches
        /// it. Code that must force a redraw, such as after a keyword or a placement, sets it back
        /// to its initial value.
        /// </summary>
        public string LastPrompt = StringTable.GetCachedString2();
        /// <summary>
        /// Latest outcome text from a preview. Preview shows it in the HUD above the prompt text.
        /// </summary>
        public string LastResult = StringTable.GetCachedString2();
        /// <summary>
        /// Status text plus the key labels, used as the base text of the HUD. HandleKeyword
        /// rebuilds it when a key changes the state.
        /// </summary>
        public string PromptText = StringTable.GetCachedString2();

        /// <summary>
        /// Every entity handed to the TransientManager through AddTransient. ClearTransients erases
        /// and disposes them, so the list owns these entities until then.
        /// </summary>
        public readonly List<Entity> Transients = new();
    }

    /// <summary>
    /// Runs the whole command. It builds a point prompt with keywords on each pass, previews under
    /// the cursor while the prompt is open, and then acts on a keyword or a picked point. The loop
    /// ends only when GetPoint returns a status other than OK with no keyword, such as Cancel or
    /// None from Enter. Any exception also ends it, after a message is written.
    /// </summary>
    private static void Adjustable(Step kind)
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an active document there is nothing to draw into, so the command ends silently.
        if (doc is null) return;
        Editor ed = doc.Editor;
        // Settings are loaded once per run. Later edits change this object and save it back, so
        // the keyword handler and the settings window see the same values.
        DrawState state = new()
        {
            Kind = kind,
            AutoFit = kind == Step.Shelf,
            Settings = QuickDrawConverter.LoadSettings()
        };
        // Light and Rod fall to the default arm and start with the door count. That count is shown
        // in the prompt only for the kinds that use it.
        state.Count = kind switch
        {
            Step.Shelf => state.Settings.ShelfCount,
            Step.Upright => state.Settings.UprightCount,
            Step.Drawer => state.Settings.Drawer.Count,
            _ => state.Settings.Door.Count
        };
        // Must run before the first prompt, because Preview and PlaceAt find products only through
        // ViewBounds.
        CollectViews(doc, state);
        string kindLabel = LabelOf(kind);
        // Captured by both the monitor and HandleKeyword. A key press can then redraw the preview
        // where the cursor last was, and the whole-doors action knows which product it targets. It
        // stays null until the cursor first moves.
        Point3d? lastPoint = null;
        // Fires on every cursor move while attached. It records the computed point and rebuilds
        // the preview for it. It is attached only for the span of one GetPoint call.
        PointMonitorEventHandler monitor = (_, e) =>
        {
            lastPoint = e.Context.ComputedPoint;
            Preview(state, lastPoint.Value, e);
        };
        // A failure anywhere in the loop is traced and reported in one editor message. The finally
        // block still removes previews and asks the workbench to refresh.
        try
        {
            for (;;)
            {
                PromptPointOptions options = new(StringTable.GetCachedString2());
                // In manual mode the prompt shows the reference side and the offset. Otherwise it
                // shows the count, for example the count prefix followed by 3.
                string sizeText = state.HasManualSize
                    ? $"{StringTable.GetCachedString1320()}{ReferenceLabel(kind, state.UseFront)}{StringTable.GetCachedString1321()}{state.Offset.ToString(StringTable.GetCachedString22())}"
                    : $"{StringTable.GetCachedString1319()}{state.Count}";

                // This one list of key/label pairs feeds the prompt keywords, the prompt message,
                // the KeyInterceptor key set and the HUD text, so these four always agree. Light
                // and Rod get only the settings key. Other kinds get two count keys plus settings
                // and their own extras.
                List<(string Key, string Label)> labels = new();
                if (kind is Step.Light or Step.Rod)
                {
                    labels.Add((StringTable.GetCachedString554(), StringTable.GetCachedString1322()));
                }
                else
                {
                    labels.Add((StringTable.GetCachedString583(), StringTable.GetCachedString1323()));
                    labels.Add((StringTable.GetCachedString1324(), StringTable.GetCachedString1325()));
                    labels.Add((StringTable.GetCachedString554(), StringTable.GetCachedString1322()));
                    // Shelf and Upright get the key that opens PromptManualSize. Door gets the key
                    // that runs ApplyWholeDoors.
                    if (kind is Step.Shelf or Step.Upright)
                        labels.Add((StringTable.GetCachedString147(), StringTable.GetCachedString1326()));
                    if (kind == Step.Door)
                        labels.Add((StringTable.GetCachedString146(), StringTable.GetCachedString1327()));
                    // Drawer gets extra keys, and the first label reflects the current drawer
                    // mount setting. Because the list is rebuilt on every pass, the label changes
                    // as soon as the mount is toggled.
                    if (kind == Step.Drawer)
                    {
                        labels.Add((StringTable.GetCachedString557(),
                            state.Settings.Drawer.Mount == DrawerMount.Inset
                                ? StringTable.GetCachedString1329()
                                : StringTable.GetCachedString1328()));
                        labels.Add((StringTable.GetCachedString1094(), StringTable.GetCachedString1330()));
                        labels.Add((StringTable.GetCachedString1277(), StringTable.GetCachedString1331()));
                        labels.Add((StringTable.GetCachedString1278(), StringTable.GetCachedString1332()));
                        labels.Add((StringTable.GetCachedString1333(), StringTable.GetCachedString1334()));
                        labels.Add((StringTable.GetCachedString1279(), StringTable.GetCachedString1335()));
                    }
                }

                // Per-kind status text. Light shows its rear/front setting, its distance from the
                // front and its groove size. Rod shows its indent. Drawer shows the size text and
                // the mount label. Shelf, Upright and Door show the kind label and the size text.
                string status = kind switch
                {
                    Step.Light =>
                        $"{StringTable.GetCachedString1336()}{(state.Settings.LightFromRear ? StringTable.GetCachedString1338() : StringTable.GetCachedString1337())}{StringTable.GetCachedString413()}{state.Settings.LightFromFront.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString1339()}{state.Settings.LightGrooveWidth.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString23()}{state.Settings.LightGrooveDepth.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString1340()}",
                    Step.Rod =>
                        $"{StringTable.GetCachedString1341()}{state.Settings.RodIndent.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString1342()}",
                    Step.Drawer =>
                        $"{StringTable.GetCachedString1343()}{sizeText}{StringTable.GetCachedString649()}{MountLabel(state.Mount)}{StringTable.GetCachedString1348()}",
                    _ =>
                        $"{StringTable.GetCachedString1143()}{kindLabel}{StringTable.GetCachedString694()}{sizeText}{StringTable.GetCachedString1348()}"
                };

                options.Message =
                    $"{StringTable.GetCachedString697()}{status}{StringTable.GetCachedString1349()}{string.Join(StringTable.GetCachedString1350(), labels.Select(k => k.Label))}{StringTable.GetCachedString1351()}";

                // Each key is both the global and the local keyword name, so a typed keyword comes
                // back as the key itself and can be compared with the same strings.
                foreach ((string key, string label) in labels)
                {
                    options.Keywords.Add(key, key, label);
                }

                // Keywords are already listed in the message, so AutoCAD must not append them
                // again. AllowNone lets Enter return None, which ends the loop at the status check
                // below.
                options.AppendKeywordsToMessage = false;
                options.AllowNone = true;
                // Same content as the message, joined with different separators for the HUD
                // window.
                state.PromptText = status + StringTable.GetCachedString1263() +
                    string.Join(StringTable.GetCachedString43(), labels.Select(k => k.Label)) + StringTable.GetCachedString1352();

                // Local function used both as the KeyInterceptor callback during the prompt and
                // directly afterwards for typed keywords. Keys outside its switch return true at
                // once and change nothing. Handled keys update the state, HUD, editor message and
                // preview, then return false.
                bool HandleKeyword(string pressed)
                {
                    switch (pressed)
                    {
                        case "A":
                            // Counts up by one and caps at 12 for doors and 20 for every other
                            // kind. For example, a shelf count of 20 stays 20. A count key also
                            // leaves manual mode, so groups go back to Even spacing.
                            state.Count = System.Math.Min(kind == Step.Door ? 12 : 20, state.Count + 1);
                            state.HasManualSize = false;
                            break;
                        case "Z":
                            // Never goes below 1. For example, a count of 1 stays 1.
                            state.Count = System.Math.Max(1, state.Count - 1);
                            state.HasManualSize = false;
                            break;
                        case "1":
                            state.Mount = StringTable.GetCachedString524();
                            break;
                        case "2":
                            state.Mount = StringTable.GetCachedString632();
                            break;
                        case "3":
                            state.Mount = StringTable.GetCachedString210();
                            break;
                        case "4":
                            state.Mount = StringTable.GetCachedString525();
                            break;
                        case "Q":
                            state.ShowDetails = !state.ShowDetails;
                            break;
                        // Flips between Inset and Overlay and saves the settings straight away, so
                        // the choice lasts beyond this run as well.
                        case "M":
                            state.Settings.Drawer.Mount = state.Settings.Drawer.Mount == DrawerMount.Inset
                                ? DrawerMount.Overlay
                                : DrawerMount.Inset;
                            QuickDrawConverter.SaveSettings(state.Settings);
                            break;
                        default:
                            return true;
                    }

                    // Rebuilt here because the prompt's own size and status strings were fixed
                    // when this pass began, before the key changed the count or mode.
                    string countText = state.HasManualSize
                        ? $"{StringTable.GetCachedString1320()}{ReferenceLabel(kind, state.UseFront)}{StringTable.GetCachedString1321()}{state.Offset.ToString(StringTable.GetCachedString22())}"
                        : $"{StringTable.GetCachedString1319()}{state.Count}";
                    // Unlike the prompt status, the Drawer text here also states whether details
                    // are shown. Every arm ends with the same closing string.
                    string statusText = kind switch
                    {
                        Step.Light =>
                            $"{StringTable.GetCachedString1336()}{(state.Settings.LightFromRear ? StringTable.GetCachedString1338() : StringTable.GetCachedString1337())}{StringTable.GetCachedString413()}{state.Settings.LightFromFront.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString1339()}{state.Settings.LightGrooveWidth.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString23()}{state.Settings.LightGrooveDepth.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString416()}",
                        Step.Rod =>
                            $"{StringTable.GetCachedString1341()}{state.Settings.RodIndent.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString416()}",
                        Step.Drawer =>
                            $"{StringTable.GetCachedString1343()}{countText}{StringTable.GetCachedString649()}{MountLabel(state.Mount)}{StringTable.GetCachedString649()}{(state.ShowDetails ? StringTable.GetCachedString1854() : StringTable.GetCachedString1853())}{StringTable.GetCachedString416()}",
                        _ =>
                            $"{StringTable.GetCachedString1143()}{kindLabel}{StringTable.GetCachedString694()}{countText}{StringTable.GetCachedString416()}"
                    };
                    state.PromptText = statusText + StringTable.GetCachedString1263() +
                        string.Join(StringTable.GetCachedString43(), labels.Select(k => k.Label)) + StringTable.GetCachedString1352();
                    // The HUD may already be gone when this runs after the prompt, in which case
                    // only PromptText is kept for the next pass.
                    state.Session?.UpdateText(state.PromptText);

                    // The echoed detail is chosen by the key. The two count keys give the new
                    // count, the drawer mount key gives the mount text, the details key gives its
                    // on/off text, and any other key gives one fixed string.
                    string detail;
                    if (pressed == StringTable.GetCachedString583() || pressed == StringTable.GetCachedString1324())
                        detail = $"{StringTable.GetCachedString1319()}{state.Count}";
                    else
                        detail = pressed == StringTable.GetCachedString557()
                            ? state.Settings.Drawer.Mount == DrawerMount.Inset
                                ? StringTable.GetCachedString485()
                                : StringTable.GetCachedString864()
                            : pressed == StringTable.GetCachedString1279()
                                ? state.ShowDetails ? StringTable.GetCachedString1854() : StringTable.GetCachedString1853()
                                : StringTable.GetCachedString1855();
                    ed.WriteMessage(StringTable.GetCachedString596() + detail);
                    // Resetting the cache key makes the following Preview call rebuild instead of
                    // matching the old key. UpdateScreen then shows the new transients without
                    // waiting for the cursor to move.
                    state.LastPrompt = StringTable.GetCachedString2();
                    if (lastPoint.HasValue)
                    {
                        Preview(state, lastPoint.Value, null);
                        ed.UpdateScreen();
                    }

                    return false;
                }

                string? keyword = null;
                // The monitor is added just before GetPoint and removed in the inner finally, so
                // previews run only while the prompt is open.
                ed.PointMonitor += monitor;
                PromptPointResult point;
                // The HUD and the key interceptor are scoped to one GetPoint call. The interceptor
                // receives every key string joined together and calls HandleKeyword for keys
                // pressed during the prompt.
                using (HudOverlay.IHud hud = HudOverlay.ShowHud(ed, state.PromptText, HudOverlay.DefaultColorIndex))
                using (KeyInterceptor keys = new(doc, string.Concat(labels.Select(k => k.Key)), HandleKeyword))
                {
                    // Publishing the HUD here lets Preview and HandleKeyword update its text while
                    // the prompt is open.
                    state.Session = hud;
                    try
                    {
                        point = ed.GetPoint(options);
                    }
                    finally
                    {
                        // Runs even if GetPoint throws. It drops the HUD reference, detaches the
                        // monitor and removes preview entities, so no preview stays on screen once
                        // the prompt has closed.
                        state.Session = null;
                        ed.PointMonitor -= monitor;
                        ClearTransients(state);
                    }

                    // Read before the interceptor is disposed. A keyword captured by the
                    // interceptor takes precedence over one returned by the prompt.
                    keyword = keys.Pending;
                }

                if (keyword is null && point.Status == PromptStatus.Keyword)
                    keyword = point.StringResult;
                if (keyword is not null)
                {
                    // The settings, manual-size and whole-doors keys open dialogs or edit the
                    // drawing. Every other keyword goes through HandleKeyword.
                    if (keyword == StringTable.GetCachedString554())
                    {
                        EditSettings(state);
                    }
                    else if (keyword == StringTable.GetCachedString147())
                    {
                        PromptManualSize(ed, state);
                    }
                    else if (keyword == StringTable.GetCachedString146())
                    {
                        ApplyWholeDoors(doc, state, lastPoint);
                    }
                    else
                    {
                        HandleKeyword(keyword);
                    }

                    // Forces the next cursor move to rebuild the preview, since settings, size or
                    // product may have changed.
                    state.LastPrompt = StringTable.GetCachedString2();
                }
                else
                {
                    // Any non-OK status here, such as Cancel, None from Enter or an error, ends
                    // the command.
                    if (point.Status != PromptStatus.OK) break;
                    // GetPoint returns UCS coordinates. View bounds, outlines and transients are
                    // in world coordinates, so the pick is transformed first.
                    Point3d picked = point.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    PlaceAt(doc, state, picked);
                    // Manual size applies to one placement only. Clearing it also lets AutoFit
                    // work again for shelves.
                    state.HasManualSize = false;
                    // The placed edit changes product geometry and revision, so bounds and
                    // outlines are collected again before the next pick.
                    CollectViews(doc, state);
                    state.LastPrompt = StringTable.GetCachedString2();
                }
            }
        }
        catch (System.Exception ex)
        {
            // The full exception goes to the trace. The user sees its message after two string
            // replacements.
            Trace.WriteLine(ex);
            ed.WriteMessage(StringTable.GetCachedString1353() + ex.Message
                .Replace(StringTable.GetCachedString773(), StringTable.GetCachedString774())
                .Replace(StringTable.GetCachedString775(), StringTable.GetCachedString776()));
        }
        finally
        {
            // Repeating the clear here is harmless, since ClearTransients does nothing when the
            // list is empty. The refresh request runs however the loop ended.
            ClearTransients(state);
            WorkbenchHost.RequestIdleRefresh();
        }
    }

    /// <summary>
    /// Replaces doors on the product under the last cursor point, using the current count. It needs
    /// a point that lies inside a collected front view, otherwise it writes a message and returns.
    /// The product is read again inside a write transaction instead of using the cached copy in
    /// ViewBounds.
    /// </summary>
    private static void ApplyWholeDoors(Document doc, DrawState state, Point3d? hit)
    {
        Editor ed = doc.Editor;
        (Product Product, ViewPlacement View)? hitting = hit is { } p ? FindView(state, p) : null;
        if (hitting is not { } pos)
        {
            ed.WriteMessage(StringTable.GetCachedString1354());
            return;
        }

        Database db = doc.Database;
        // Locks the document for the write. Every early return inside the using block disposes the
        // transaction without committing it, which discards any change.
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            Product? product = ProductStore.ReadProduct(db, tr, pos.Product.Id);
            if (product is null) return;
            // CellEditor.WholeDoors returns a new outcome. Nothing is written unless Ok is true.
            EditOutcome outcome = CellEditor.WholeDoors(product, state.Count);
            if (!outcome.Ok)
            {
                ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
                return;
            }

            // EditCache is suspended only around the write and the redraw. The finally block sets
            // it back even when either call throws.
            EditCache.Suspended = true;
            try
            {
                ProductStore.WriteProduct(db, tr, outcome.Result!);
                ProductDrawer.DrawProduct(db, tr, outcome.Result!, false, false, null);
            }
            finally
            {
                EditCache.Suspended = false;
            }

            // The commit comes after the write and the redraw, so both become visible together.
            // The outcome message is echoed after the commit.
            tr.Commit();
            ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message);
        }

        // Runs only after a committed edit, so the next FindView sees the new product geometry.
        // The early returns skip it.
        CollectViews(doc, state);
    }

    /// <summary>
    /// Door is not matched by name. It and any other unlisted Step take the default label.
    /// </summary>
    private static string LabelOf(Step kind) => kind switch
    {
        Step.Shelf => StringTable.GetCachedString35(),
        Step.Upright => StringTable.GetCachedString1355(),
        Step.Drawer => StringTable.GetCachedString125(),
        Step.Light => StringTable.GetCachedString1356(),
        Step.Rod => StringTable.GetCachedString926(),
        _ => StringTable.GetCachedString1357()
    };

    /// <summary>
    /// Shelf uses one pair of reference labels and every other kind uses another. fromFront selects
    /// the second label of each pair.
    /// </summary>
    private static string ReferenceLabel(Step kind, bool fromFront)
    {
        if (kind != Step.Shelf)
            return !fromFront ? StringTable.GetCachedString288() : StringTable.GetCachedString290();
        return !fromFront ? StringTable.GetCachedString286() : StringTable.GetCachedString284();
    }

    /// <summary>
    /// Any mount string not matching the three listed values gets the last label. That includes the
    /// initial Mount value that DrawState starts with.
    /// </summary>
    private static string MountLabel(string mount) =>
        mount == StringTable.GetCachedString632() ? StringTable.GetCachedString1344()
        : mount == StringTable.GetCachedString210() ? StringTable.GetCachedString1345()
        : mount == StringTable.GetCachedString525() ? StringTable.GetCachedString1346()
        : StringTable.GetCachedString1347();

    /// <summary>
    /// Two-step prompt: first a reference side keyword, then a distance. Cancelling either step
    /// returns before any state is changed, so manual mode is set only when both answers arrive.
    /// </summary>
    private static void PromptManualSize(Editor ed, DrawState state)
    {
        PromptKeywordOptions options = new(StringTable.GetCachedString1358());
        // Shelf and the other kinds offer different keyword pairs, and each pair maps to a
        // different reference label.
        if (state.Kind == Step.Shelf)
        {
            options.Keywords.Add(StringTable.GetCachedString462(), StringTable.GetCachedString554(), StringTable.GetCachedString1359());
            options.Keywords.Add(StringTable.GetCachedString463(), StringTable.GetCachedString669(), StringTable.GetCachedString1360());
        }
        else
        {
            options.Keywords.Add(StringTable.GetCachedString466(), StringTable.GetCachedString1324(), StringTable.GetCachedString1361());
            options.Keywords.Add(StringTable.GetCachedString467(), StringTable.GetCachedString699(), StringTable.GetCachedString1362());
        }

        PromptResult choice = HudOverlay.GetKeywordsWithHud(ed, options, null);
        if (choice.Status != PromptStatus.OK) return;
        // The distance cannot be negative but may be zero.
        PromptDoubleOptions distance = new(StringTable.GetCachedString1363() + StringTable.GetCachedString1364() +
                                           StringTable.GetCachedString1365())
        {
            AllowNegative = false,
            AllowZero = true
        };
        PromptDoubleResult value = HudOverlay.GetDoubleWithHud(ed, distance, null);
        if (value.Status != PromptStatus.OK) return;
        state.HasManualSize = true;
        // UseFront is true for the first shelf keyword or the second keyword of the other kinds.
        // For example, choosing the first non-shelf option leaves UseFront false.
        state.UseFront = choice.StringResult == StringTable.GetCachedString462() ||
                         choice.StringResult == StringTable.GetCachedString467();
        state.Offset = value.Value;
    }

    /// <summary>
    /// Rebuilds ViewBounds from scratch and refreshes Outlines. It reads through an open-close
    /// transaction that is never committed, so nothing is written. The product keys are copied to a
    /// list before any product is read.
    /// </summary>
    private static void CollectViews(Document doc, DrawState state)
    {
        state.ViewBounds.Clear();
        Database db = doc.Database;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (string key in ProductStore.EnumerateProductKeys(db, tr).ToList())
            {
                Product? product = ProductStore.ReadProduct(db, tr, key);
                // Products without a cabinet yield no cells, so they are skipped entirely.
                if (product?.Cabinet is null) continue;
                // For non-door commands, a product that has a front view without doors drops its
                // door-showing front views, so picks land on the plain view. The door command
                // keeps every front view.
                bool hasPlain = state.Kind != Step.Door &&
                                product.Views.Any(v => v.Kind == ViewKind.Front && !v.ShowDoors);
                foreach (ViewPlacement view in product.Views)
                {
                    if (view.Kind != ViewKind.Front) continue;
                    if (hasPlain && view.ShowDoors) continue;
                    // Views whose projection yields no edges are skipped, because no bounding box
                    // can be taken from them.
                    IReadOnlyList<EdgeSeg> edges = ViewProjection.Project(product, view);
                    if (edges.Count == 0) continue;
                    // The box spans both endpoints of every segment. For example, segments
                    // (0,0)-(600,0) and (600,0)-(600,900) give minimum (0,0) and maximum
                    // (600,900).
                    state.ViewBounds.Add((product, view,
                        edges.Min(s => System.Math.Min(s.A.X, s.B.X)),
                        edges.Min(s => System.Math.Min(s.A.Y, s.B.Y)),
                        edges.Max(s => System.Math.Max(s.A.X, s.B.X)),
                        edges.Max(s => System.Math.Max(s.A.Y, s.B.Y))));
                }
            }

            state.Outlines = QuickDrawLayout.GetEntitySegments(db);
        }
    }

    /// <summary>
    /// Bounds are inclusive on all sides. A point on a border shared by two views goes to the
    /// earlier entry. Null means the point lies outside every view.
    /// </summary>
    private static (Product Product, ViewPlacement View)? FindView(DrawState state, Point3d p)
    {
        foreach ((Product product, ViewPlacement view, double minX, double minY, double maxX, double maxY) in state.ViewBounds)
        {
            if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY)
                return (product, view);
        }

        return null;
    }

    /// <summary>
    /// Maps a drawing point in a front view to model coordinates. Drawing X becomes model X and
    /// drawing Y becomes model height Z.
    /// </summary>
    private static (double X, double Z) ToModel(ViewPlacement view, Point3d p) =>
        (ViewProjection.ToModel(view, true, p.X), ViewProjection.ToModel(view, false, p.Y));

    /// <summary>
    /// Keeps the command's kind unless AutoFit is on and no manual size is set. In that case a
    /// cursor near a top or bottom edge places a shelf, and any other edge Fitting.EdgeOf reports
    /// places an upright.
    /// </summary>
    private static Step ResolveStep(DrawState state, double minX, double minY, double maxX, double maxY, double x,
        double y)
    {
        if (!state.AutoFit || state.HasManualSize) return state.Kind;
        CellEdge edge = Fitting.EdgeOf(minX, minY, maxX, maxY, x, y);
        return edge is CellEdge.Top or CellEdge.Bottom ? Step.Shelf : Step.Upright;
    }

    /// <summary>
    /// Makes the edit the current state describes and returns it as an EditOutcome. Preview uses it
    /// to show the change without writing, and PlaceAt uses it before writing. Shelf and Upright
    /// switch to Fixed mode with the manual reference and offset, otherwise they space Count parts
    /// evenly.
    /// </summary>
    private static EditOutcome Apply(DrawState state, Step step, Product product, ViewPlacement view, Point3d p)
    {
        (double x, double z) = ToModel(view, p);
        QuickDrawSettings settings = state.Settings;
        return step switch
        {
            Step.Shelf => CellEditor.AddGroup(product, AddedKind.Shelf, x, z, settings,
                state.HasManualSize ? GroupMode.Fixed : GroupMode.Even, state.UseFront, state.Offset, state.Count),
            Step.Upright => CellEditor.AddGroup(product, AddedKind.Upright, x, z, settings,
                state.HasManualSize ? GroupMode.Fixed : GroupMode.Even, state.UseFront, state.Offset, state.Count),
            Step.Drawer => CellEditor.AddDrawer(product, x, z, settings, state.Count),
            Step.Light => CellEditor.AddLight(product, x, z, settings, null),
            Step.Rod => CellEditor.AddRod(product, x, z, settings),
            _ => CellEditor.AddCellDoor(product, x, z, settings, state.Count)
        };
    }

    /// <summary>
    /// Draws the preview for the cursor point. Outside any product view it previews panels in the
    /// gap between outlines, and inside a view it previews the cell edit. Every exception is traced
    /// and swallowed, so a failing preview never interrupts the prompt.
    /// </summary>
    private static void Preview(DrawState state, Point3d p, PointMonitorEventArgs? e)
    {
        try
        {
            (Product Product, ViewPlacement View)? hit = FindView(state, p);
            if (!hit.HasValue)
            {
                // Only the cached outlines are searched here. The database search used by PlaceAt
                // is not repeated on every cursor move.
                QuickDrawLayout.SpaceRect? space = QuickDrawLayout.MeasureGap(state.Outlines, p, out _);
                if (!space.HasValue)
                {
                    // The old preview is cleared and the HUD restored only when a key is stored,
                    // so moving through empty space does not redraw on every event.
                    if (state.LastPrompt.Length > 0)
                    {
                        ClearTransients(state);
                        state.LastPrompt = StringTable.GetCachedString2();
                        state.Session?.UpdateText(state.PromptText);
                    }

                    return;
                }

                QuickDrawLayout.SpaceRect rect = space.Value;
                Step gapStep = ResolveStep(state, rect.X0, rect.Y0, rect.X1, rect.Y1, p.X, p.Y);
                // The edge takes part only for Light, so for other kinds moving along the gap does
                // not change the key.
                CellEdge? gapEdge = gapStep != Step.Light
                    ? null
                    : Fitting.EdgeOf(rect.X0, rect.Y0, rect.X1, rect.Y1, p.X, p.Y);
                // The key holds the gap rectangle, step, edge and every setting that alters the
                // geometry. An identical key means the preview on screen is still correct.
                string gapKey =
                    $"{StringTable.GetCachedString1366()}{rect.X0.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString748()}{rect.Y0.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString748()}{rect.X1.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString748()}{rect.Y1.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString448()}{gapStep}{StringTable.GetCachedString448()}{gapEdge}{StringTable.GetCachedString448()}{state.Count}{StringTable.GetCachedString448()}{state.HasManualSize}{StringTable.GetCachedString448()}{state.UseFront}{StringTable.GetCachedString448()}{state.Offset.ToString(StringTable.GetCachedString22())}{StringTable.GetCachedString448()}{state.Mount}{StringTable.GetCachedString448()}{state.ShowDetails}";
                if (gapKey == state.LastPrompt) return;
                // Returns the shapes to draw and a result text. An empty shape list marks the gap
                // as unusable, which the frame colour shows.
                List<(Point2d[] Points, bool Closed, short Color)> shapes = QuickDrawLayout.BuildFittingGeometry(gapStep,
                    rect, p, state.Settings, state.Count, state.HasManualSize, state.UseFront, state.Offset,
                    state.Mount, state.ShowDetails, out string gapResult);
                state.LastResult = gapResult;
                state.Session?.UpdateText(gapResult + StringTable.GetCachedString697() + state.PromptText);
                state.LastPrompt = gapKey;
                ClearTransients(state);
                TransientManager gapManager = TransientManager.CurrentTransientManager;
                // Outlines the gap in colour index 4 when shapes were built, and in 1 when none
                // were.
                Polyline gapFrame = new();
                gapFrame.AddVertexAt(0, new Point2d(rect.X0, rect.Y0), 0d, 0d, 0d);
                gapFrame.AddVertexAt(1, new Point2d(rect.X1, rect.Y0), 0d, 0d, 0d);
                gapFrame.AddVertexAt(2, new Point2d(rect.X1, rect.Y1), 0d, 0d, 0d);
                gapFrame.AddVertexAt(3, new Point2d(rect.X0, rect.Y1), 0d, 0d, 0d);
                gapFrame.Closed = true;
                gapFrame.ColorIndex = shapes.Count > 0 ? 4 : 1;
                AddTransient(state, gapManager, gapFrame);
                foreach ((Point2d[] points, bool closed, short color) in shapes)
                {
                    // A two-point open shape becomes a Line. Other shapes with at least two points
                    // become a Polyline with the returned closed flag. Shapes with fewer points
                    // are not drawn.
                    if (points.Length == 2 && !closed)
                    {
                        Line ln = new(new Point3d(points[0].X, points[0].Y, 0d), new Point3d(points[1].X, points[1].Y, 0d));
                        ln.ColorIndex = color;
                        AddTransient(state, gapManager, ln);
                    }
                    else if (points.Length >= 2)
                    {
                        Polyline pl = new();
                        for (int i = 0; i < points.Length; i++)
                        {
                            pl.AddVertexAt(i, points[i], 0d, 0d, 0d);
                        }

                        pl.Closed = closed;
                        pl.ColorIndex = color;
                        AddTransient(state, gapManager, pl);
                    }
                }
            }
            else
            {
                // Uses the product cached by CollectViews. Nothing is read from the database while
                // the cursor moves.
                Product product = hit.Value.Product;
                ViewPlacement view = hit.Value.View;
                (double x, double z) = ToModel(view, p);
                // && binds tighter than ||. Boards are all kept when the command is not Door and
                // the view shows doors, otherwise door boards are dropped. For example, the door
                // command always ignores existing doors when finding the cell.
                List<Board> boards = product.Boards
                    .Where(b => state.Kind != Step.Door && view.ShowDoors || b.Role != BoardRole.Door)
                    .ToList();
                // A view without a cut position passes the double default. When no cell is found,
                // reason explains why.
                Cell? cell = CellFinder.ResolveFront(boards, x, z, view.CutAt.GetValueOrDefault(), out string reason);
                Step step = cell == null
                    ? state.Kind
                    : ResolveStep(state, cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z);
                CellEdge? edge = cell == null || step != Step.Light
                    ? null
                    : Fitting.EdgeOf(cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z);
                // Product Id and Revision are part of the key, so a committed edit invalidates the
                // cached preview even when the cursor has not moved. Without a cell, the key is
                // built from the product and the reason.
                string key = cell != null
                    ? $"{product.Id}{StringTable.GetCachedString448()}{product.Revision}{StringTable.GetCachedString448()}{view.Key}{StringTable.GetCachedString448()}{cell.Min}{StringTable.GetCachedString448()}{cell.Max}{StringTable.GetCachedString448()}{step}{StringTable.GetCachedString448()}{edge}{StringTable.GetCachedString448()}{state.Count}{StringTable.GetCachedString448()}{state.HasManualSize}{StringTable.GetCachedString448()}{state.UseFront}{StringTable.GetCachedString448()}{state.Offset}"
                    : product.Id + StringTable.GetCachedString1367() + reason;
                // Without a cell, the HUD shows the reason on every move, but the old preview is
                // cleared only when the key changes.
                if (cell == null)
                {
                    state.Session?.UpdateText(StringTable.GetCachedString1368() + reason);
                    if (key != state.LastPrompt)
                    {
                        ClearTransients(state);
                        state.LastPrompt = key;
                    }

                    return;
                }

                if (key == state.LastPrompt) return;
                // A trial edit on the cached product. Its result is only drawn as transients and
                // never stored.
                EditOutcome outcome = Apply(state, step, product, view, p);
                // Shows the cell size along X, Z and Y, followed by the outcome message.
                state.LastResult =
                    $"{StringTable.GetCachedString1369()}{cell.Size(Axis.X).ToString(StringTable.GetCachedString1051())}{StringTable.GetCachedString1370()}{cell.Size(Axis.Z).ToString(StringTable.GetCachedString1051())}{StringTable.GetCachedString1370()}{cell.Size(Axis.Y).ToString(StringTable.GetCachedString1051())}{StringTable.GetCachedString1371()}{outcome.Message}";
                state.Session?.UpdateText(state.LastResult + StringTable.GetCachedString697() + state.PromptText);
                state.LastPrompt = key;
                ClearTransients(state);
                TransientManager manager = TransientManager.CurrentTransientManager;
                // Cell bounds become drawing coordinates by adding the view origin. Model X maps
                // to drawing X and model Z to drawing Y. For example, OriginX 1000 and a cell
                // Min.X of 18 give 1018.
                double minX = view.OriginX + cell.Min.X;
                double maxX = view.OriginX + cell.Max.X;
                double minY = view.OriginY + cell.Min.Z;
                double maxY = view.OriginY + cell.Max.Z;
                Polyline frame = new();
                frame.AddVertexAt(0, new Point2d(minX, minY), 0d, 0d, 0d);
                frame.AddVertexAt(1, new Point2d(maxX, minY), 0d, 0d, 0d);
                frame.AddVertexAt(2, new Point2d(maxX, maxY), 0d, 0d, 0d);
                frame.AddVertexAt(3, new Point2d(minX, maxY), 0d, 0d, 0d);
                frame.Closed = true;
                // Colour 4 frames a cell where the edit succeeds and colour 1 one where it fails.
                // On failure only the frame is shown.
                frame.ColorIndex = outcome.Ok ? 4 : 1;
                AddTransient(state, manager, frame);
                if (!outcome.Ok) return;
                // Ids present before the edit, so the preview can draw only the fittings and
                // boards that the edit adds.
                HashSet<string> oldBoards = new(product.Boards.Select(b => b.Id));
                HashSet<string> oldFittings = new(product.Fittings.Select(f => f.Id));
                // Each new fitting is drawn in every front view of the result that shows no doors
                // and has no cut position. Place gives a start point, a length and an angle. The
                // end is start plus (cos, sin) times length, so angle 0 and length 500 from
                // (100,200) end at (600,200).
                foreach (Fitting fitting in outcome.Result!.Fittings.Where(f => !oldFittings.Contains(f.Id)))
                {
                    foreach (ViewPlacement placement in outcome.Result.Views.Where(v =>
                                 v.Kind == ViewKind.Front && !v.ShowDoors && !v.CutAt.HasValue))
                    {
                        (double px, double py, double length, double angle, _) = fitting.Place(
                            placement.OriginX + fitting.CellMin.X, placement.OriginY + fitting.CellMin.Z,
                            placement.OriginX + fitting.CellMax.X, placement.OriginY + fitting.CellMax.Z);
                        Point3d start = new(px, py, 0d);
                        Point3d end = start + new Vector3d(System.Math.Cos(angle), System.Math.Sin(angle), 0d) * length;
                        Line ln = new(start, end);
                        ln.ColorIndex = 4;
                        AddTransient(state, manager, ln);
                    }
                }

                // New boards are projected in every view of the result. Segments of boards that
                // existed before are skipped, so only the added parts appear.
                foreach (ViewPlacement placement in outcome.Result.Views)
                {
                    foreach (EdgeSeg seg in ViewProjection.Project(outcome.Result, placement))
                    {
                        if (oldBoards.Contains(seg.BoardId)) continue;
                        Line ln = new(new Point3d(seg.A.X, seg.A.Y, 0d), new Point3d(seg.B.X, seg.B.Y, 0d));
                        ln.ColorIndex = 4;
                        AddTransient(state, manager, ln);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Shows the entity above the drawing and records it, so ClearTransients can later erase and
    /// dispose it. Every preview entity must go through here, or it would stay on screen.
    /// </summary>
    private static void AddTransient(DrawState state, TransientManager manager, Entity entity)
    {
        manager.AddTransient(entity, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
        state.Transients.Add(entity);
    }

    /// <summary>
    /// Does nothing when the list is empty. A failing erase is traced, and the entity is still
    /// disposed and the loop continues. The list is emptied at the end so no entity is erased
    /// twice.
    /// </summary>
    private static void ClearTransients(DrawState state)
    {
        if (state.Transients.Count == 0) return;
        TransientManager manager = TransientManager.CurrentTransientManager;
        foreach (Entity entity in state.Transients)
        {
            try
            {
                manager.EraseTransient(entity, new IntegerCollection());
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            entity.Dispose();
        }

        state.Transients.Clear();
    }

    /// <summary>
    /// Commits one placement at a picked world point. A point inside a product view edits the
    /// stored product. Any other point lays panels or a fitting into the gap found around it.
    /// </summary>
    private static void PlaceAt(Document doc, DrawState state, Point3d p)
    {
        Editor ed = doc.Editor;
        Database db = doc.Database;
        (Product Product, ViewPlacement View)? hit = FindView(state, p);
        if (hit.HasValue)
        {
            // Times only the product path. The duration is recorded only after a successful
            // commit.
            Stopwatch watch = Stopwatch.StartNew();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Reads a fresh copy inside the write transaction. A missing product ends the call
                // with a message, and the uncommitted transaction is discarded when disposed.
                Product? product = ProductStore.ReadProduct(db, tr, hit.Value.Product.Id);
                if (product is null)
                {
                    ed.WriteMessage(StringTable.GetCachedString1147());
                    return;
                }

                // The view is found by key in the fresh product. First throws when no view has
                // that key, and the exception reaches the loop's catch in Adjustable.
                ViewPlacement view = product.Views.First(v => v.Key == hit.Value.View.Key);
                Step step = state.Kind;
                // Matches Preview's choice of step. The cell is looked up only when AutoFit
                // applies, and a missing cell ends the placement with its reason. Without AutoFit,
                // Apply alone decides whether the point is valid.
                if (state.AutoFit && !state.HasManualSize)
                {
                    (double x, double z) = ToModel(view, p);
                    List<Board> boards = product.Boards
                        .Where(b => state.Kind != Step.Door && view.ShowDoors || b.Role != BoardRole.Door)
                        .ToList();
                    Cell? cell = CellFinder.ResolveFront(boards, x, z, view.CutAt.GetValueOrDefault(), out string reason);
                    if (cell == null)
                    {
                        ed.WriteMessage(StringTable.GetCachedString127() + reason);
                        return;
                    }

                    step = ResolveStep(state, cell.Min.X, cell.Min.Z, cell.Max.X, cell.Max.Z, x, z);
                }

                // The same edit the preview showed, now made on the freshly read product before it
                // is written.
                EditOutcome outcome = Apply(state, step, product, view, p);
                if (!outcome.Ok)
                {
                    ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString1372());
                    return;
                }

                // EditCache is suspended only around the write and the redraw, and reset in
                // finally even if either throws.
                EditCache.Suspended = true;
                try
                {
                    ProductStore.WriteProduct(db, tr, outcome.Result!);
                    ProductDrawer.DrawProduct(db, tr, outcome.Result!, false, false, null);
                }
                finally
                {
                    EditCache.Suspended = false;
                }

                // After the commit, the duration is recorded, the outcome message is written, and
                // each warning of the result is echoed on its own line.
                tr.Commit();
                WorkbenchHost.RecordEditDuration(watch.Elapsed.TotalMilliseconds);
                ed.WriteMessage(StringTable.GetCachedString127() + outcome.Message + StringTable.GetCachedString1373());
                foreach (string warning in outcome.Result!.Warnings)
                {
                    ed.WriteMessage(StringTable.GetCachedString511() + warning);
                }

                // Leaves here so the gap code below runs only when no product view was hit.
                return;
            }
        }

        string message;
        // Cached outlines are used when any exist. Otherwise FindGapAt searches the database
        // directly, and either call explains a failure through message.
        QuickDrawLayout.SpaceRect? space = state.Outlines.Count > 0
            ? QuickDrawLayout.MeasureGap(state.Outlines, p, out message)
            : QuickDrawLayout.FindGapAt(db, p, out message);
        if (!space.HasValue)
        {
            ed.WriteMessage(StringTable.GetCachedString127() + message);
            return;
        }

        // Light and Rod become one fitting in the gap. Panel drawing and ResolveStep are skipped.
        if (state.Kind is Step.Light or Step.Rod)
        {
            ed.WriteMessage(StringTable.GetCachedString127() +
                            QuickDrawLayout.PlaceFitting(db, state.Kind == Step.Rod ? FittingKind.Rod : FittingKind.Light,
                                space.Value, p, state.Settings) + StringTable.GetCachedString1374());
            return;
        }

        // In a gap, AutoFit chooses by the rectangle's edges, as it does for cells. A drawn count
        // above zero adds the success suffix to the message.
        Step gapStep = ResolveStep(state, space.Value.X0, space.Value.Y0, space.Value.X1, space.Value.Y1, p.X, p.Y);
        int drawn = QuickDrawLayout.DrawPanels(db, gapStep, space.Value, state.Settings, state.Count,
            state.HasManualSize, state.UseFront, state.Offset, out string result, state.Mount, state.ShowDetails);
        ed.WriteMessage(drawn > 0
            ? StringTable.GetCachedString127() + result + StringTable.GetCachedString1375()
            : StringTable.GetCachedString127() + result);
    }

    /// <summary>
    /// Builds the settings form for the current kind and shows it modally. After OK it reads every
    /// field back, saves the settings and resets Count from them. Cancel returns before anything is
    /// written or saved.
    /// </summary>
    private static void EditSettings(DrawState state)
    {
        QuickDrawSettings settings = state.Settings;
        DrawerUnit drawer = settings.Drawer;
        CellDoor door = settings.Door;
        QuickSection[] sections;
        switch (state.Kind)
        {
            case Step.Shelf:
                // The shelf thickness field shows zero when no thickness is set. The 2D thickness
                // must be between 1 and 100, and the front inset and rear gap are limited to
                // 0..300.
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1376(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString1377(),
                                Unit = StringTable.GetCachedString170(), Kind = QuickFieldKind.Integer,
                                Value = QuickField.Num(settings.ShelfCount), Min = 1d, Max = 20d,
                                Hint = StringTable.GetCachedString1378()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString1379(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.ShelfThickness.GetValueOrDefault()), Min = 0d,
                                Max = 100d, Hint = StringTable.GetCachedString1380()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1381(), Label = StringTable.GetCachedString1382(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.ShelfThickness2D), Min = 1d, Max = 100d,
                                AllowZero = false, Hint = StringTable.GetCachedString1383()
                            }
                        }
                    },
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1384(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString524(), Label = StringTable.GetCachedString903(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.ShelfFrontInset), Min = 0d, Max = 300d,
                                Hint = StringTable.GetCachedString1385()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString904(), Label = StringTable.GetCachedString1386(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.ShelfRearGap), Min = 0d, Max = 300d,
                                Hint = StringTable.GetCachedString1387()
                            }
                        }
                    }
                };
                break;
            case Step.Upright:
                // Uprights share the shelf form's first section, with their own count and
                // thickness values, and have no depth section.
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1376(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString1377(),
                                Unit = StringTable.GetCachedString170(), Kind = QuickFieldKind.Integer,
                                Value = QuickField.Num(settings.UprightCount), Min = 1d, Max = 20d,
                                Hint = StringTable.GetCachedString1388()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString369(), Label = StringTable.GetCachedString1379(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.UprightThickness.GetValueOrDefault()), Min = 0d,
                                Max = 100d, Hint = StringTable.GetCachedString1389()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1381(), Label = StringTable.GetCachedString1382(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.UprightThickness2D), Min = 1d, Max = 100d,
                                AllowZero = false, Hint = StringTable.GetCachedString1390()
                            }
                        }
                    }
                };
                break;
            case Step.Drawer:
                // Four drawer sections: count and face, mount and rails, gaps, and box. Face
                // height, rail depth, box board and bottom thickness and box depth do not allow
                // zero.
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1391(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString801(),
                                Unit = StringTable.GetCachedString802(), Kind = QuickFieldKind.Integer,
                                Value = QuickField.Num(drawer.Count), Min = 1d, Max = 20d,
                                Hint = StringTable.GetCachedString1392()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString803(), Label = StringTable.GetCachedString804(),
                                Kind = QuickFieldKind.Choice,
                                Value = drawer.AutoHeight ? StringTable.GetCachedString806() : StringTable.GetCachedString805(),
                                Choices = new[] { StringTable.GetCachedString806(), StringTable.GetCachedString805() },
                                Hint = StringTable.GetCachedString1393()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1394(), Label = StringTable.GetCachedString808(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.FaceHeight), Min = 30d, Max = 600d, AllowZero = false,
                                Hint = StringTable.GetCachedString1395()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString825(), Label = StringTable.GetCachedString1396(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.FaceThickness.GetValueOrDefault()), Min = 0d, Max = 60d,
                                Hint = StringTable.GetCachedString1397()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString833(), Label = StringTable.GetCachedString834(),
                                Kind = QuickFieldKind.Toggle, Value = QuickField.OnOff(drawer.HasInnerFront),
                                Hint = StringTable.GetCachedString1398()
                            }
                        }
                    },
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1399(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString812(), Label = StringTable.GetCachedString813(),
                                Kind = QuickFieldKind.Choice,
                                Value = drawer.Mount == DrawerMount.Overlay
                                    ? StringTable.GetCachedString815()
                                    : StringTable.GetCachedString814(),
                                Choices = new[] { StringTable.GetCachedString814(), StringTable.GetCachedString815() },
                                Hint = StringTable.GetCachedString1400()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1401(), Label = StringTable.GetCachedString1402(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.UpperShelfThickness), Min = 0d, Max = 60d,
                                Hint = StringTable.GetCachedString1403()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString827(), Label = StringTable.GetCachedString1404(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.SideWidth), Min = 0d, Max = 100d,
                                Hint = StringTable.GetCachedString1405()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString831(), Label = StringTable.GetCachedString903(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.FrontRecess), Min = 0d, Max = 200d,
                                Hint = StringTable.GetCachedString1406()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString837(), Label = StringTable.GetCachedString1407(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.RailFrontInset), Min = 0d, Max = 200d,
                                Hint = StringTable.GetCachedString1408()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString839(), Label = StringTable.GetCachedString1409(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.RailDepth), Min = 20d, Max = 250d, AllowZero = false,
                                Hint = StringTable.GetCachedString1410()
                            }
                        }
                    },
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1411(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString816(), Label = StringTable.GetCachedString817(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.TopGap), Min = 0d, Max = 100d,
                                Hint = StringTable.GetCachedString1412()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString818(), Label = StringTable.GetCachedString819(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.MidGap), Min = 0d, Max = 100d,
                                Hint = StringTable.GetCachedString1413()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString820(), Label = StringTable.GetCachedString821(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BottomGap), Min = 0d, Max = 100d,
                                Hint = StringTable.GetCachedString1414()
                            }
                        }
                    },
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1415(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString842(), Label = StringTable.GetCachedString1416(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BoxBoardThickness), Min = 6d, Max = 40d,
                                AllowZero = false, Hint = StringTable.GetCachedString1417()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString844(), Label = StringTable.GetCachedString845(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BottomThickness), Min = 3d, Max = 30d,
                                AllowZero = false, Hint = StringTable.GetCachedString1418()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString846(), Label = StringTable.GetCachedString1419(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BottomDrop), Min = 0d, Max = 50d,
                                Hint = StringTable.GetCachedString1420()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1421(), Label = StringTable.GetCachedString849(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BottomGrooveInsert), Min = 0d, Max = 20d,
                                Hint = StringTable.GetCachedString1422()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString850(), Label = StringTable.GetCachedString851(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BottomGrooveDepth), Min = 0d, Max = 20d,
                                Hint = StringTable.GetCachedString1423()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1424(), Label = StringTable.GetCachedString1425(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BoxSideClearance), Min = 0d, Max = 30d,
                                Hint = StringTable.GetCachedString1426()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString854(), Label = StringTable.GetCachedString855(),
                                Kind = QuickFieldKind.Toggle, Value = QuickField.OnOff(drawer.AutoDepth),
                                Hint = StringTable.GetCachedString1427()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString856(), Label = StringTable.GetCachedString1428(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(drawer.BoxDepth), Min = 150d, Max = 700d, AllowZero = false,
                                Hint = StringTable.GetCachedString1429()
                            }
                        }
                    }
                };
                break;
            case Step.Light:
                // Light fields cover which side the distance is measured from, the distance
                // (0..600) and the groove width (1..60) and depth (1..40).
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1430(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1431(), Label = StringTable.GetCachedString1432(),
                                Kind = QuickFieldKind.Choice,
                                Value = settings.LightFromRear ? StringTable.GetCachedString1434() : StringTable.GetCachedString1433(),
                                Choices = new[] { StringTable.GetCachedString1433(), StringTable.GetCachedString1434() },
                                Hint = StringTable.GetCachedString1435()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1436(), Label = StringTable.GetCachedString1437(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.LightFromFront), Min = 0d, Max = 600d,
                                Hint = StringTable.GetCachedString1438()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString359(), Label = StringTable.GetCachedString920(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.LightGrooveWidth), Min = 1d, Max = 60d,
                                AllowZero = false, Hint = StringTable.GetCachedString1439()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString360(), Label = StringTable.GetCachedString922(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.LightGrooveDepth), Min = 1d, Max = 40d,
                                AllowZero = false, Hint = StringTable.GetCachedString1440()
                            }
                        }
                    }
                };
                break;
            case Step.Rod:
                // The rod form has a single indent field, limited to 0..200.
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1441(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1442(), Label = StringTable.GetCachedString1443(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(settings.RodIndent), Min = 0d, Max = 200d,
                                Hint = StringTable.GetCachedString1444()
                            }
                        }
                    }
                };
                break;
            default:
                // Door and any unlisted kind use this form. The count is limited to 1..12,
                // matching the cap of the count-up key. Each cover field shows the current
                // DoorEdgeCover as text, and reveals and the middle gap are limited to 0..30.
                sections = new[]
                {
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1445(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString800(), Label = StringTable.GetCachedString172(),
                                Unit = StringTable.GetCachedString871(), Kind = QuickFieldKind.Integer,
                                Value = QuickField.Num(door.Count), Min = 1d, Max = 12d,
                                Hint = StringTable.GetCachedString1446()
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1447(), Label = StringTable.GetCachedString1448(),
                                Kind = QuickFieldKind.Choice, Value = door.LeftCover.ToString(), Choices = CoverChoices
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1449(), Label = StringTable.GetCachedString1450(),
                                Kind = QuickFieldKind.Choice, Value = door.RightCover.ToString(), Choices = CoverChoices
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1451(), Label = StringTable.GetCachedString1452(),
                                Kind = QuickFieldKind.Choice, Value = door.TopCover.ToString(), Choices = CoverChoices
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString1453(), Label = StringTable.GetCachedString1454(),
                                Kind = QuickFieldKind.Choice, Value = door.BottomCover.ToString(), Choices = CoverChoices
                            }
                        }
                    },
                    new QuickSection
                    {
                        Title = StringTable.GetCachedString1455(),
                        Fields = new[]
                        {
                            new QuickField
                            {
                                Key = StringTable.GetCachedString255(), Label = StringTable.GetCachedString1456(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(door.RevealLeft), Min = 0d, Max = 30d
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString257(), Label = StringTable.GetCachedString1457(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(door.RevealRight), Min = 0d, Max = 30d
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString183(), Label = StringTable.GetCachedString1458(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(door.RevealTop), Min = 0d, Max = 30d
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString260(), Label = StringTable.GetCachedString1459(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(door.RevealBottom), Min = 0d, Max = 30d
                            },
                            new QuickField
                            {
                                Key = StringTable.GetCachedString557(), Label = StringTable.GetCachedString1460(),
                                Unit = StringTable.GetCachedString152(), Kind = QuickFieldKind.Number,
                                Value = QuickField.Num(door.MidGap), Min = 0d, Max = 30d
                            }
                        }
                    }
                };
                break;
        }

        // The window is 520 wide. Its height is 640 for Drawer, 580 for Door, 300 for Rod and 440
        // for Shelf, Upright and Light.
        QuickSettingsWindow window = new(string.Concat(LabelOf(state.Kind), StringTable.GetCachedString1461()),
            StringTable.GetCachedString1462(), sections, StringTable.GetCachedString784(), 520d,
            state.Kind == Step.Drawer ? 640 : state.Kind == Step.Door ? 580 : state.Kind == Step.Rod ? 300 : 440,
            null);
        // A null or false dialog result means the user did not confirm, so nothing is read back or
        // saved.
        if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window).GetValueOrDefault()) return;

        switch (state.Kind)
        {
            case Step.Shelf:
                // Each read falls back to the current value. Thickness falls back to 0, and a
                // result of 0 or less stores null, so a zero entry clears the thickness override.
                settings.ShelfCount = window.GetInt(StringTable.GetCachedString800(), settings.ShelfCount);
                double shelfThickness = window.GetDouble(StringTable.GetCachedString369(), 0d);
                settings.ShelfThickness = shelfThickness > 0d ? shelfThickness : null;
                settings.ShelfThickness2D = window.GetDouble(StringTable.GetCachedString1381(), settings.ShelfThickness2D);
                settings.ShelfFrontInset = window.GetDouble(StringTable.GetCachedString524(), settings.ShelfFrontInset);
                settings.ShelfRearGap = window.GetDouble(StringTable.GetCachedString904(), settings.ShelfRearGap);
                break;
            case Step.Upright:
                settings.UprightCount = window.GetInt(StringTable.GetCachedString800(), settings.UprightCount);
                double uprightThickness = window.GetDouble(StringTable.GetCachedString369(), 0d);
                settings.UprightThickness = uprightThickness > 0d ? uprightThickness : null;
                settings.UprightThickness2D = window.GetDouble(StringTable.GetCachedString1381(), settings.UprightThickness2D);
                break;
            case Step.Drawer:
                // The count is clamped to 1..20 again. Auto height is on only when the exact first
                // choice string comes back.
                drawer.Count = Utility.ClampInt(window.GetInt(StringTable.GetCachedString800(), drawer.Count), 1, 20);
                drawer.AutoHeight = window.GetString(StringTable.GetCachedString803()) == StringTable.GetCachedString806();
                drawer.FaceHeight = window.GetDouble(StringTable.GetCachedString1394(), drawer.FaceHeight);
                double faceThickness = window.GetDouble(StringTable.GetCachedString825(), 0d);
                // As with the shelf, a face thickness of 0 or less is stored as null.
                drawer.FaceThickness = faceThickness > 0d ? faceThickness : null;
                drawer.HasInnerFront = window.GetBool(StringTable.GetCachedString833());
                // The mount becomes Overlay when the chosen text starts with the overlay prefix
                // string, and Inset for any other text.
                drawer.Mount = window.GetString(StringTable.GetCachedString812()).StartsWith(StringTable.GetCachedString864())
                    ? DrawerMount.Overlay
                    : DrawerMount.Inset;
                drawer.UpperShelfThickness = window.GetDouble(StringTable.GetCachedString1401(), drawer.UpperShelfThickness);
                drawer.RailDepth = window.GetDouble(StringTable.GetCachedString839(), drawer.RailDepth);
                drawer.BottomGrooveDepth = window.GetDouble(StringTable.GetCachedString850(), drawer.BottomGrooveDepth);
                drawer.SideWidth = window.GetDouble(StringTable.GetCachedString827(), drawer.SideWidth);
                drawer.FrontRecess = window.GetDouble(StringTable.GetCachedString831(), drawer.FrontRecess);
                drawer.RailFrontInset = window.GetDouble(StringTable.GetCachedString837(), drawer.RailFrontInset);
                drawer.TopGap = window.GetDouble(StringTable.GetCachedString816(), drawer.TopGap);
                drawer.MidGap = window.GetDouble(StringTable.GetCachedString818(), drawer.MidGap);
                drawer.BottomGap = window.GetDouble(StringTable.GetCachedString820(), drawer.BottomGap);
                drawer.BoxBoardThickness = window.GetDouble(StringTable.GetCachedString842(), drawer.BoxBoardThickness);
                drawer.BottomThickness = window.GetDouble(StringTable.GetCachedString844(), drawer.BottomThickness);
                drawer.BottomDrop = window.GetDouble(StringTable.GetCachedString846(), drawer.BottomDrop);
                drawer.BottomGrooveInsert = window.GetDouble(StringTable.GetCachedString1421(), drawer.BottomGrooveInsert);
                drawer.BoxSideClearance = window.GetDouble(StringTable.GetCachedString1424(), drawer.BoxSideClearance);
                drawer.AutoDepth = window.GetBool(StringTable.GetCachedString854());
                drawer.BoxDepth = window.GetDouble(StringTable.GetCachedString856(), drawer.BoxDepth);
                break;
            case Step.Light:
                // LightFromRear is true only when the second choice string comes back. Any other
                // answer selects the front.
                settings.LightFromRear = window.GetString(StringTable.GetCachedString1431()) == StringTable.GetCachedString1434();
                settings.LightFromFront = window.GetDouble(StringTable.GetCachedString1436(), settings.LightFromFront);
                settings.LightGrooveWidth = window.GetDouble(StringTable.GetCachedString359(), settings.LightGrooveWidth);
                settings.LightGrooveDepth = window.GetDouble(StringTable.GetCachedString360(), settings.LightGrooveDepth);
                break;
            case Step.Rod:
                settings.RodIndent = window.GetDouble(StringTable.GetCachedString1442(), settings.RodIndent);
                break;
            default:
                // The door count is clamped to 1..12. Each cover text that fails to parse leaves
                // that cover unchanged.
                door.Count = Utility.ClampInt(window.GetInt(StringTable.GetCachedString800(), door.Count), 1, 12);
                door.LeftCover = ParseCover(window.GetString(StringTable.GetCachedString1447()), door.LeftCover);
                door.RightCover = ParseCover(window.GetString(StringTable.GetCachedString1449()), door.RightCover);
                door.TopCover = ParseCover(window.GetString(StringTable.GetCachedString1451()), door.TopCover);
                door.BottomCover = ParseCover(window.GetString(StringTable.GetCachedString1453()), door.BottomCover);
                door.RevealLeft = window.GetDouble(StringTable.GetCachedString255(), door.RevealLeft);
                door.RevealRight = window.GetDouble(StringTable.GetCachedString257(), door.RevealRight);
                door.RevealTop = window.GetDouble(StringTable.GetCachedString183(), door.RevealTop);
                door.RevealBottom = window.GetDouble(StringTable.GetCachedString260(), door.RevealBottom);
                door.MidGap = window.GetDouble(StringTable.GetCachedString557(), door.MidGap);
                break;
        }

        // Saving first makes the edits outlast the run. Count is then reset from the saved
        // settings, discarding any A or Z adjustment. Light and Rod again take the door count.
        QuickDrawConverter.SaveSettings(state.Settings);
        state.Count = state.Kind switch
        {
            Step.Shelf => state.Settings.ShelfCount,
            Step.Upright => state.Settings.UprightCount,
            Step.Drawer => state.Settings.Drawer.Count,
            _ => state.Settings.Door.Count
        };
    }

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric text. Any other string returns
    /// the fallback unchanged.
    /// </summary>
    internal static DoorEdgeCover ParseCover(string value, DoorEdgeCover fallback) =>
        Enum.TryParse(value, out DoorEdgeCover cover) ? cover : fallback;
}
