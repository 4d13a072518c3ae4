/*
 * Runs the plugin's two AutoCAD palette sets. The left set holds the quick-draw rail and the
 * product browser, and the right set holds the inspector and the status strip; all four views are
 * bound to the one WorkbenchVm kept in s_workbench. Document events and view-model callbacks only
 * change the shared focus state (s_lastSyncId, s_lastBoardKey, s_scanPicks) and call
 * ScheduleRefresh, which defers a single reloadNav to the next Idle event. reloadNav reads the
 * stored products of the active drawing and rebuilds the browser tree, the status counts and the
 * inspector tabs. Edits made in the inspector or the browser are written back by commitValue,
 * restoreHoleDist and commitIdentity, and each of them requests another refresh.
 * InitializeWorkbench must run before anything else, because it loads the names, wires the
 * callbacks and hooks the documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Zennevio.Core;
using Zennevio.Workbench;

namespace App.Capture
{
    /// <summary>插件的工作台调板：左侧快捷栏与产品树，右侧检视面板与状态栏，随图中选中同步。</summary>
    internal static class PaletteHost
    {
        /// <summary>
        /// Palette sets are created lazily by ShowPalettes and kept for the rest of the session.
        /// They are null until then, which TogglePalettes and SetAutoHideForPalettes both check
        /// for.
        /// </summary>
        private static PaletteSet s_palL;
        private static PaletteSet s_palR;
        /// <summary>
        /// Hosts whose Content is swapped when the theme changes, so the palette sets themselves
        /// are never rebuilt.
        /// </summary>
        private static ContentControl s_hostL;
        private static ContentControl s_hostR;
        /// <summary>
        /// True from the moment ScheduleRefresh subscribes OnSyncIdle until that handler runs. This
        /// keeps at most one Idle subscription alive at a time.
        /// </summary>
        private static bool s_syncScheduled;
        /// <summary>
        /// Id of the product focused in the browser and inspector. It is set by selection sync,
        /// browser selection, board rows and snapshots, and it is cleared when a document is
        /// activated or destroyed.
        /// </summary>
        private static string s_lastSyncId;
        /// <summary>
        /// A board id, or a hole id carrying the prefix that boardHit checks for, inside the
        /// focused product. Null means the inspector shows no board or hole section.
        /// </summary>
        private static string s_lastBoardKey;
        /// <summary>
        /// s_recognizeCount counts every RecordElapsed call, while s_recognizeMs keeps only the
        /// duration of the latest call rather than a total.
        /// </summary>
        private static int s_recognizeCount;
        private static double s_recognizeMs;

        /// <summary>
        /// A single view-model tree shared by both palettes. Views rebuilt after a theme change
        /// bind to the same instances, so their state carries over.
        /// </summary>
        private static readonly WorkbenchVm s_workbench = new WorkbenchVm();
        /// <summary>
        /// Documents whose events are already hooked. The set stops HookDoc from subscribing twice
        /// and lets the destroy handler unsubscribe only what was hooked.
        /// </summary>
        private static readonly HashSet<Document> s_subscribedDocs = new HashSet<Document>();
        /// <summary>
        /// Scan results as (product id, optional board key, display value). loadSnapshot replaces
        /// the whole list, and loadInspector shows only the entries for the product it is loading.
        /// </summary>
        private static readonly List<(string Id, string BoardKey, string Value)> s_scanPicks = new List<(string Id, string BoardKey, string Value)>();

        /// <summary>
        /// Replaced by ReloadNames and ApplyAliases. It starts with a default instance so that
        /// readers running before initialization never see null.
        /// </summary>
        public static AliasSettings Aliases { get; private set; } = new AliasSettings();

        /// <summary>
        /// Name table built by ReloadNames from the PGP file plus the fallback table. It starts as
        /// the fallback table alone.
        /// </summary>
        public static IReadOnlyDictionary<string, string> AutoCad { get; private set; } = Zennevio.Workbench.AutoCadNames.Fallback;

        /// <summary>
        /// Internal command names that RunFeature is allowed to send. Any other feature is reported
        /// instead of run, and the comparer makes the check ignore case.
        /// </summary>
        public static readonly HashSet<string> knownCommands =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.StringAt473(), StringTable.StringAt489(), StringTable.StringAt505(), StringTable.StringAt518(),
                StringTable.StringAt547(), StringTable.StringAt561(), StringTable.StringAt571(), StringTable.StringAt579(),
                StringTable.StringAt1536(), StringTable.StringAt1537(), StringTable.StringAt1538(), StringTable.StringAt510(),
                StringTable.StringAt1232(), StringTable.StringAt1233(), StringTable.StringAt1234(), StringTable.StringAt1235(),
                StringTable.StringAt1236(), StringTable.StringAt1237(), StringTable.StringAt6(), StringTable.StringAt1063(),
                StringTable.StringAt1064(), StringTable.StringAt1070(), StringTable.StringAt1072(), StringTable.StringAt1082(),
                StringTable.StringAt1083(), StringTable.StringAt1084(), StringTable.StringAt1085(), StringTable.StringAt1096(),
                StringTable.StringAt1100(), StringTable.StringAt1098(), StringTable.StringAt1106(), StringTable.StringAt1108(),
                StringTable.StringAt1110(), StringTable.StringAt1094(), StringTable.StringAt1112(), StringTable.StringAt1122(),
                StringTable.StringAt1128(), StringTable.StringAt1130(), StringTable.StringAt976(), StringTable.StringAt1221(),
                StringTable.StringAt711(), StringTable.StringAt1132(), StringTable.StringAt1539(), StringTable.StringAt1540(),
                StringTable.StringAt1541(), StringTable.StringAt1542()
            };

        /// <summary>
        /// Reads the admin auto-hide setting and applies it to the palette. If the settings cannot
        /// be loaded, the exception is traced and auto-hide stays true.
        /// </summary>
        private static void ensurePanel(PaletteSet c)
        {
            bool autoHide = true;
            try
            {
                autoHide = Zennevio.Workbench.Admin.AdminSettings.Load(null).General.PanelAutoHide;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            ensurePanel(c, autoHide);
        }
        /// <summary>
        /// Sets the auto-hide state through reflection, because the property name differs between
        /// platform builds. The three candidate names are tried in order, and only the first one
        /// that exists, is writable and is a bool gets set. AutoRollUp is set to the same value in
        /// every case. Any failure is traced and the palette is left as it was.
        /// </summary>
        private static void ensurePanel(PaletteSet c, bool e)
        {
            try
            {
                Type type = c.GetType();
                string[] props = new[] { StringTable.StringAt1436(), StringTable.StringAt1437(), StringTable.StringAt1438() };
                foreach (string propertyName in props)
                {
                    PropertyInfo property = type.GetProperty(propertyName);
                    if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                    {
                        property.SetValue(c, e);
                        // Stops after the first matching property, so later candidate names are
                        // never touched.
                        break;
                    }
                }
                c.AutoRollUp = e;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }
        /// <summary>
        /// Affects only palette sets that already exist and skips the null ones. Before
        /// ShowPalettes has run this does nothing, and palettes created later read the admin
        /// setting inside ShowPalettes instead.
        /// </summary>
        public static void SetAutoHideForPalettes(bool c)
        {
            foreach (PaletteSet pal in new[] { s_palL, s_palR })
            {
                if (pal == null)
                {
                    continue;
                }
                ensurePanel(pal, c);
            }
        }
        /// <summary>
        /// Pushes the current FeatureFlags.AutoAdd value into the status strip toggle so the two
        /// stay in step.
        /// </summary>
        public static void ApplyAutoRecognize()
        {
            s_workbench.Status.SetAutoRecognize(FeatureFlags.AutoAdd, false);
        }
        /// <summary>
        /// The order of steps matters here. The theme is chosen first and the names are loaded
        /// before the rail reads Aliases. The callbacks are wired, the documents are hooked and the
        /// events attached, and only then are the palettes shown and filled by the first refresh.
        /// An exception at any step skips all later steps and is logged to the command line.
        /// </summary>
        public static void InitializeWorkbench()
        {
            try
            {
                // A system variable value of 1 selects the light theme. Any other value, including
                // the 0 that themeIndex returns on failure, selects the dark theme.
                Zennevio.Workbench.Theme.Current = (themeIndex() == 1) ? Zennevio.Workbench.Theme.Light : Zennevio.Workbench.Theme.Dark;
                // Must run before Rail.LoadFrom, which reads the Aliases instance that ReloadNames
                // replaces.
                ReloadNames();
                s_workbench.Rail.LoadFrom(Aliases);
                // Browser rename, inspector commit and inspector restore all end in database
                // writes further down in this class. Rail runs and browser selection only send
                // commands or change the focus.
                s_workbench.Rail.Run = RunFeature;
                s_workbench.Browser.Select = selectProduct;
                s_workbench.Browser.Rename = commitIdentity;
                s_workbench.Inspector.Commit = commitValue;
                s_workbench.Inspector.Restore = restoreHoleDist;
                // The admin setting overrides whatever FeatureFlags.AutoAdd held before, and the
                // next line shows the result on the status strip.
                FeatureFlags.AutoAdd = Zennevio.Workbench.Admin.AdminSettings.Load(null).General.AutoRecognize;
                s_workbench.Status.SetAutoRecognize(FeatureFlags.AutoAdd, false);
                // Flipping the toggle on the status strip writes the new value back to the flag
                // and logs one of two messages.
                s_workbench.Status.AutoRecognizeChanged = (bool on) =>
                {
                    FeatureFlags.AutoAdd = on;
                    LogMessage(on ? StringTable.StringAt1783() : StringTable.StringAt1782());
                };
                // Hooks documents that are already open. Documents opened later are hooked by the
                // DocumentCreated handler, and HookDoc's set check stops double subscription if
                // both paths see the same document.
                foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    HookDoc(doc);
                }
                // The handler is an anonymous lambda, so it cannot be detached and stays
                // subscribed for the session.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += (object sender, DocumentCollectionEventArgs e) => HookDoc(e.Document);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                // Switching drawings drops the focused product, the board key and the scan picks,
                // because they refer to the previous drawing. The refresh then reloads from the
                // newly active document.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += (object sender, DocumentCollectionEventArgs e) =>
                {
                    s_lastSyncId = null;
                    s_lastBoardKey = null;
                    s_scanPicks.Clear();
                    ScheduleRefresh();
                };
                Zennevio.Workbench.Theme.Changed += OnThemeChanged;
                ShowPalettes(true);
                ScheduleRefresh();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                LogMessage(StringTable.StringAt1439() + ex.Message);
            }
        }
        /// <summary>
        /// The visibility of the left palette decides for both. A palette that does not exist yet,
        /// or is hidden, leads to both being shown, otherwise both are hidden.
        /// </summary>
        public static void TogglePalettes()
        {
            ShowPalettes(s_palL == null || !s_palL.Visible);
        }
        /// <summary>
        /// Builds a two-column grid where the rail takes its natural width and the browser fills
        /// the rest.
        /// </summary>
        private static System.Windows.UIElement buildWindow()
        {
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = System.Windows.GridLength.Auto },
                    new ColumnDefinition { Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) }
                },
                Children = { new QuickDrawRail(s_workbench.Rail, null) }
            };
            ProductBrowser browser = new ProductBrowser(s_workbench.Browser, null);
            Grid.SetColumn(browser, 1);
            grid.Children.Add(browser);
            return grid;
        }
        /// <summary>
        /// The status strip is docked to the bottom and added first, because LastChildFill gives
        /// all remaining space to the last child added, which is the inspector.
        /// </summary>
        private static System.Windows.UIElement buildRightPanel()
        {
            DockPanel panel = new DockPanel { LastChildFill = true };
            StatusStrip strip = new StatusStrip(s_workbench.Status, null);
            DockPanel.SetDock(strip, Dock.Bottom);
            panel.Children.Add(strip);
            panel.Children.Add(new InspectorPanel(s_workbench.Inspector, null));
            return panel;
        }
        // 两块内容都随主题重建。
        private static void OnThemeChanged(Zennevio.Workbench.Theme theme)
        {
            // The hosts are null until ShowPalettes has run. A theme change before that point only
            // rebuilds the ribbon tab.
            if (s_hostL != null)
            {
                s_hostL.Content = buildWindow();
            }
            if (s_hostR != null)
            {
                s_hostR.Content = buildRightPanel();
            }
            RibbonTabBootstrapper.BuildRibbonTab();
        }
        /// <summary>
        /// Each palette set is created once, on the first call. Every call, including the first,
        /// then sets both palettes to the same visibility.
        /// </summary>
        public static void ShowPalettes(bool show)
        {
            if (s_palL == null)
            {
                // The fixed Guid is what AutoCAD uses to recognise this palette set and restore
                // its layout between sessions, so it has to stay the same.
                s_palL = new PaletteSet(StringTable.StringAt1440(), new Guid(StringTable.StringAt1441()));
                s_palL.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.Snappable;
                s_palL.MinimumSize = new System.Drawing.Size(240, 300);

                s_hostL = new ContentControl
                {
                    Content = buildWindow()
                };
                // The visual is added through the host control rather than directly, so
                // OnThemeChanged can replace its Content later.
                s_palL.AddVisual(StringTable.StringAt1442(), s_hostL);
                s_palL.Dock = DockSides.Left;
                s_palL.Size = new System.Drawing.Size(266, 600);
                // Applies the admin auto-hide setting to the new palette. Later changes go through
                // SetAutoHideForPalettes.
                ensurePanel(s_palL);
            }
            if (s_palR == null)
            {
                s_palR = new PaletteSet(StringTable.StringAt1443(), new Guid(StringTable.StringAt1444()));
                s_palR.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.Snappable;
                s_palR.MinimumSize = new System.Drawing.Size(300, 300);

                s_hostR = new ContentControl
                {
                    Content = buildRightPanel()
                };
                s_palR.AddVisual(StringTable.StringAt1445(), s_hostR);
                s_palR.Dock = DockSides.Right;
                s_palR.Size = new System.Drawing.Size(330, 600);
                ensurePanel(s_palR);
            }
            s_palL.Visible = show;
            s_palR.Visible = show;
        }
        /// <summary>
        /// Events are removed only for documents that HookDoc subscribed, since Remove returns
        /// false for any other. The focus state is cleared and a refresh is scheduled in every
        /// case.
        /// </summary>
        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null && s_subscribedDocs.Remove(e.Document))
            {
                e.Document.ImpliedSelectionChanged -= OnImpliedDocChanged;
                e.Document.CommandEnded -= OnCommandDone;
                e.Document.CommandCancelled -= OnCommandDone;
            }
            s_lastSyncId = null;
            s_lastBoardKey = null;
            s_scanPicks.Clear();
            ScheduleRefresh();
        }
        /// <summary>
        /// Only a Document sender is handled; any other sender is ignored.
        /// </summary>
        private static void OnImpliedDocChanged(object sender, EventArgs e)
        {
            if (sender is Document doc)
            {
                SyncFromImplied(doc);
            }
        }
        /// <summary>
        /// Every finished or cancelled command schedules a refresh. ScheduleRefresh merges these,
        /// so a burst of commands costs a single reload.
        /// </summary>
        private static void OnCommandDone(object sender, CommandEventArgs e)
        {
            ScheduleRefresh();
        }
        /// <summary>
        /// The set's Add returns false for a document that is already hooked, which keeps the
        /// handlers from running twice per event.
        /// </summary>
        private static void HookDoc(Document doc)
        {
            if (s_subscribedDocs.Add(doc))
            {
                doc.ImpliedSelectionChanged += OnImpliedDocChanged;
                doc.CommandEnded += OnCommandDone;
                doc.CommandCancelled += OnCommandDone;
            }
        }
        /// <summary>
        /// AutoCad has to be rebuilt before EffectiveMap uses it. The aliases parsed from the PGP
        /// file are passed ahead of the fallback table. A load error is only logged: the returned
        /// settings object still replaces Aliases and is still registered.
        /// </summary>
        public static void ReloadNames()
        {
            AutoCad = AutoCadNames.Merge(new IReadOnlyDictionary<string, string>[] { loadPgpAliases(), AutoCadNames.Fallback });
            Aliases = AliasSettings.Load(AliasSettings.DefaultPath);
            if (Aliases.LoadError.Length > 0)
            {
                LogMessage(Aliases.LoadError);
            }
            CommandRegistry.RegisterCommands(Aliases.EffectiveMap(AutoCad));
        }
        /// <summary>
        /// Reuses the current AutoCad table and does not reread the PGP file. It re-registers
        /// commands, reloads the rail and rebuilds the ribbon. Passing false for runPostLoad skips
        /// PostLoadActions.
        /// </summary>
        public static void ApplyAliases(AliasSettings settings, bool runPostLoad = true)
        {
            Aliases = settings;
            CommandRegistry.RegisterCommands(settings.EffectiveMap(AutoCad));
            s_workbench.Rail.LoadFrom(settings);
            RibbonTabBootstrapper.BuildRibbonTab();
            LogMessage(StringTable.StringAt1446());
            if (runPostLoad)
            {
                PostLoadActions.Run();
            }
        }
        /// <summary>
        /// Looks up the PGP file through the working database's search path. An empty path, a
        /// missing file or any exception yields an empty dictionary, so the merge in ReloadNames
        /// still gets the fallback table.
        /// </summary>
        private static Dictionary<string, string> loadPgpAliases()
        {
            try
            {
                Database db = HostApplicationServices.WorkingDatabase;
                string path = HostApplicationServices.Current.FindFile(StringTable.StringAt1447(), db, FindFileHint.Default);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return AutoCadNames.ParsePgp(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return new Dictionary<string, string>();
        }
        /// <summary>
        /// Does nothing when the catalog has no feature for cmd or no drawing is active.
        /// </summary>
        public static void RunFeature(string cmd)
        {
            Feature feature = FeatureCatalog.Find(cmd);
            Document doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (feature == null || doc2 == null)
            {
                return;
            }
            // Features whose internal name is not in knownCommands are announced with their stage
            // text instead of being run. An empty stage is replaced by a fixed table string.
            if (!knownCommands.Contains(feature.Internal))
            {
                LogMessage(StringTable.StringAt1448() + feature.Name + StringTable.StringAt1449() + ((feature.Stage.Length > 0) ? feature.Stage : StringTable.StringAt1450()) + StringTable.StringAt1451());
                return;
            }
            // The internal name is framed by two table strings before it is sent. The flags ask
            // the platform to activate the document, not to wrap up an inactive one, and to echo
            // the command.
            doc2.SendStringToExecute(StringTable.StringAt1452() + feature.Internal + StringTable.StringAt1453(), true, false, true);
        }
        /// <summary>
        /// Keeps the focus in step with what the user picked in the drawing.
        /// </summary>
        private static void SyncFromImplied(Document doc)
        {
            try
            {
                // Covers an empty or failed selection. Only the board key is dropped and a refresh
                // is scheduled, while the focused product is kept.
                PromptSelectionResult psr = doc.Editor.SelectImplied();
                if (psr.Status != PromptStatus.OK || psr.Value == null)
                {
                    if (s_lastBoardKey != null)
                    {
                        s_lastBoardKey = null;
                        ScheduleRefresh();
                    }
                    return;
                }
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Walks the selected ids in order. The first object that reads as a product
                    // link decides the focus, and objects that do not read as one are skipped.
                    foreach (ObjectId imp in psr.Value.GetObjectIds())
                    {
                        ProductLink b = BoardConverter.Read(tr.GetObject(imp, OpenMode.ForRead));
                        if (b != null)
                        {
                            // A board key is kept when one object is selected, or when every
                            // selected object belongs to the same board of the same product. Otherwise
                            // the inspector shows the product without a board section.
                            string boardKeyUnderCursor = ((psr.Value.Count == 1 || psr.Value.GetObjectIds().All((ObjectId o) =>
                                BoardConverter.Read(tr.GetObject(o, OpenMode.ForRead)) is ProductLink other &&
                                other.ProductId == b.ProductId && other.BoardId == b.BoardId)) ? b.BoardId : null);
                            // A refresh is scheduled only when the product or the board key
                            // actually changed. For example, reselecting the same single board of
                            // the focused product changes nothing and triggers no reload.
                            if (b.ProductId != s_lastSyncId || s_lastBoardKey != boardKeyUnderCursor)
                            {
                                s_lastSyncId = b.ProductId;
                                s_lastBoardKey = boardKeyUnderCursor;
                                ScheduleRefresh();
                            }
                            // Returns right after the first product link, so the rest of the
                            // selection is not examined again.
                            return;
                        }
                    }
                    // None of the selected objects belongs to a product. The board key is cleared,
                    // but s_lastSyncId stays, so the inspector keeps showing the last product.
                    if (s_lastBoardKey != null)
                    {
                        s_lastBoardKey = null;
                        ScheduleRefresh();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        /// <summary>
        /// Increments the count and replaces the stored duration. Two calls taking 40 ms and 25 ms
        /// leave a count of 2 and a time of 25 ms.
        /// </summary>
        public static void RecordElapsed(double ms)
        {
            s_recognizeCount++;
            s_recognizeMs = ms;
        }

        /// <summary>
        /// 刷新请求合并为单飞：同一帧内的多次请求只在 Idle 时刷新一次。
        /// </summary>
        public static void ScheduleRefresh()
        {
            if (s_syncScheduled)
            {
                return;
            }
            // The flag is set before subscribing, and it stays set until OnSyncIdle clears it.
            // Further calls in between return at once.
            s_syncScheduled = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnSyncIdle;
        }
        /// <summary>
        /// The handler unsubscribes and clears the flag before calling reloadNav. A refresh
        /// requested during the reload therefore schedules a fresh pass instead of being lost.
        /// Exceptions are traced only, and because the flag is already reset, later requests still
        /// work.
        /// </summary>
        private static void OnSyncIdle(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnSyncIdle;
            s_syncScheduled = false;
            try
            {
                reloadNav();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        /// <summary>
        /// Rebuilds all three views from the active drawing. Products are read in one read-only
        /// open-close transaction, and the views are loaded after that transaction has closed.
        /// </summary>
        private static void reloadNav()
        {
            Document doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the inspector is cleared and the browser gets an empty tree
            // with a count of 0.
            if (doc2 == null)
            {
                s_workbench.Inspector.Clear();
                s_workbench.Browser.Load(Array.Empty<ProductNode>(), 0);
                return;
            }
            Database db2 = doc2.Database;
            List<Product> products = new List<Product>();
            ElevationGroup group = null;
            double price = 0.0;
            double targetY = 0.0;
            using (OpenCloseTransaction tr = db2.TransactionManager.StartOpenCloseTransaction())
            {
                // The id list is materialised before any reading starts. Ids that start with the
                // StringAt129 prefix are skipped, as are ids for which BoardWriter.Exists reports
                // nothing. Ids whose product reads as null are dropped silently.
                foreach (string id in ProductStore.ListIds(db2, tr).ToList())
                {
                    if (!id.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal) && BoardWriter.Exists(db2, tr, id))
                    {
                        Product prod2 = ProductStore.Read(db2, tr, id);
                        if (prod2 != null)
                        {
                            products.Add(prod2);
                        }
                    }
                }
                // The elevation layout is computed only for the focused product, and only if that
                // product belongs to an elevation group.
                if (!string.IsNullOrEmpty(s_lastSyncId))
                {
                    group = ElevationStore.FindGroup(db2, tr, s_lastSyncId);
                    if (group != null)
                    {
                        // ToDictionary needs distinct ids. A repeated id throws, and OnSyncIdle's
                        // catch then abandons the whole refresh.
                        Dictionary<string, Product> memberProducts = products.ToDictionary((Product c) => c.Id, StringComparer.Ordinal);
                        MemberPlace placeFocused = ElevationEngine.Compute(group, memberProducts).Find(s_lastSyncId);
                        ElevationMember memberFocused = group.Find(s_lastSyncId);
                        if (placeFocused != null && memberFocused != null)
                        {
                            // Takes the placement X minus the panel thickness when the member has
                            // a left panel. For example, X = 1218 with an 18 mm panel gives 1200.
                            // Both price and targetY stay 0 when the product has no group, no
                            // placement or no member.
                            price = placeFocused.X - ((memberFocused.LeftPanel ? group.PanelThickness : 0.0));
                            targetY = placeFocused.Z;
                        }
                    }
                }
            }
            // The tree is rebuilt on every refresh. SelectedId is set after Load so the new nodes
            // can match the focused product.
            s_workbench.Browser.Load(buildModel(products), products.Count);
            s_workbench.Browser.SelectedId = s_lastSyncId;
            // The status line totals boards and holes over all listed products and shows the last
            // time and run count kept by RecordElapsed.
            s_workbench.Status.Update(products.Count, products.Sum((Product c) => c.Boards.Count), products.Sum((Product c) => c.Holes.Count), s_recognizeMs, s_recognizeCount, -1, true);
            // If the focused product was filtered out above or no longer exists, the inspector is
            // cleared, even though s_lastSyncId keeps its value.
            Product selectedProduct = products.FirstOrDefault((Product c) => c.Id == s_lastSyncId);
            if (selectedProduct == null)
            {
                s_workbench.Inspector.Clear();
            }
            else
            {
                loadInspector(selectedProduct, group, price, targetY);
            }
        }
        /// <summary>
        /// Builds a two-level browser tree. Products are grouped under the prefix of their name,
        /// and each product node has one child per board role.
        /// </summary>
        private static List<ProductNode> buildModel(List<Product> products)
        {
            List<ProductNode> groups = new List<ProductNode>();
            // Groups are ordered by name using the default, culture-sensitive string comparison.
            foreach (IGrouping<string, Product> group in from c in products
                                                         group c by ProductGroupName(c) into c
                                                         orderby c.Key
                                                         select c)
            {
                // The group badge shows how many products the group holds, formatted with the
                // invariant culture.
                ProductNode node = new ProductNode
                {
                    Name = group.Key,
                    Badge = group.Count().ToString(CultureInfo.InvariantCulture)
                };
                // Collects the style parts that occur more than once within the group. It is built
                // from the raw split names, before the fallback below is applied.
                HashSet<string> duplicateBases = group.GroupBy((Product c) => ProductNames.Split(c.Name).Item2).Where((IGrouping<string, Product> c) => c.Skip(1).Any()).Select((IGrouping<string, Product> c) => c.Key)
                                              .ToHashSet();
                Dictionary<string, int> styleOrdinals = new Dictionary<string, int>();
                foreach (Product prod2 in group)
                {
                    CabinetSpec spec = prod2.Cabinet;
                    string styleLabel = ProductNames.Split(prod2.Name).Item2;
                    // A product with no style part in its name falls back to its cabinet spec
                    // name, or to a table string if it has no spec. Such fallback labels are
                    // numbered only if the same text also occurs as a repeated raw style part.
                    if (styleLabel.Length == 0)
                    {
                        styleLabel = spec?.Name ?? StringTable.StringAt1454();
                    }
                    string label2 = styleLabel;
                    // Repeated styles are numbered in iteration order. For example, two products
                    // with style "A" become the StringAt1455 format of ("A", 1) and ("A", 2),
                    // while unique styles keep their plain label.
                    if (duplicateBases.Contains(styleLabel))
                    {
                        styleOrdinals[styleLabel] = styleOrdinals.TryGetValue(styleLabel, out int ord2) ? (ord2 + 1) : 1;
                        label2 = string.Format(StringTable.StringAt1455(), styleLabel, styleOrdinals[styleLabel]);
                    }
                    // The product node is expanded when it is the focused product. Its badge is
                    // the cabinet width, or a table string when there is no spec. HasOverride is
                    // set when any described parameter is in the override state.
                    ProductNode child = new ProductNode
                    {
                        Id = prod2.Id,
                        Selectable = true,
                        Expanded = (prod2.Id == s_lastSyncId),
                        FullName = prod2.Name,
                        Name = label2,
                        Badge = ((spec != null) ? spec.Width.ToString(StringTable.StringAt1456(), CultureInfo.InvariantCulture) : StringTable.StringAt5()),
                        HasOverride = spec != null && CabinetEditor.Describe(prod2).Any((ParamInfo c) => c.State == Zennevio.Core.ParamState.Override)
                    };
                    // Adds one child node per board role. A role with several boards shows the
                    // role name and the count, while a single board shows its own name. The badge
                    // is the smallest of the three extents, e.g. 18 for a 600 x 18 x 720 board.
                    // The override mark is set when any board in the role is tweaked in the spec
                    // or counts as added.
                    foreach (IGrouping<BoardRole, Board> group2 in prod2.Boards.GroupBy((Board c) => c.Role))
                    {
                        Board firstBoard = group2.First();
                        child.Children.Add(new ProductNode
                        {
                            Name = ((group2.Count() > 1) ? string.Format(StringTable.StringAt1457(), roleDisplayName(group2.Key), group2.Count()) : firstBoard.Name),
                            Badge = fmtMm1(Math.Min(firstBoard.Size(Axis.X), Math.Min(firstBoard.Size(Axis.Y), firstBoard.Size(Axis.Z)))),
                            HasOverride = (spec != null && group2.Any((Board c) => spec.Tweaks.ContainsKey(c.Id) || CabinetIds.IsAdded(c.Id)))
                        });
                    }
                    node.Children.Add(child);
                }
                groups.Add(node);
            }
            return groups;
        }
        /// <summary>
        /// Maps each board role to a table string. Roles without a case fall to StringAt1464, the
        /// same string boardTab uses as its group title.
        /// </summary>
        private static string roleDisplayName(BoardRole role)
        {
            string result;
            switch (role)
            {
                case BoardRole.Top:
                    result = StringTable.StringAt274();
                    break;
                case BoardRole.Bottom:
                    result = StringTable.StringAt276();
                    break;
                case BoardRole.LeftSide:
                    result = StringTable.StringAt270();
                    break;
                case BoardRole.RightSide:
                    result = StringTable.StringAt272();
                    break;
                case BoardRole.Shelf:
                    result = StringTable.StringAt35();
                    break;
                case BoardRole.Rail:
                    result = StringTable.StringAt38();
                    break;
                case BoardRole.Back:
                    result = StringTable.StringAt1274();
                    break;
                case BoardRole.Divider:
                    result = StringTable.StringAt1458();
                    break;
                case BoardRole.Door:
                    result = StringTable.StringAt1272();
                    break;
                case BoardRole.DrawerFront:
                    result = StringTable.StringAt1459();
                    break;
                case BoardRole.Kick:
                    result = StringTable.StringAt1460();
                    break;
                case BoardRole.Filler:
                    result = StringTable.StringAt1461();
                    break;
                case BoardRole.EndPanel:
                    result = StringTable.StringAt1462();
                    break;
                case BoardRole.Trim:
                    result = StringTable.StringAt1463();
                    break;
                default:
                    result = StringTable.StringAt1464();
                    break;
            }
            return result;
        }
        /// <summary>
        /// Builds the inspector header and tabs for one product. With a cabinet spec, the tabs are
        /// parameters, boards, holes and an extra tab; without one, there is only the board tab. A
        /// views tab is always appended last. Extra groups are then pushed to the front of the
        /// first tab, and group and price/targetY come from reloadNav's elevation lookup.
        /// </summary>
        private static void loadInspector(Product prod, ElevationGroup group = null, double price = 0.0, double targetY = 0.0)
        {
            Product product = prod;
            CabinetSpec spec = product.Cabinet;
            string size;
            if (spec != null)
            {
                ElevationMember member = group?.Find(product.Id);
                // Inside an elevation group the outer extent comes from ElevationEngine using the
                // placement values from reloadNav. Otherwise it is simply the spec's width, depth
                // and height with zero offsets.
                ElevationEngine.OuterExtent ext = ((group != null && member != null)
                    ? ElevationEngine.ComputeOuterExtent(group, member, spec, price, targetY)
                    : new ElevationEngine.OuterExtent(spec.Width, spec.Depth, spec.Height, 0.0, 0.0, 0.0));
                size = fmtMm1(ext.TotalW) + StringTable.StringAt1465() + fmtMm1(ext.TotalD) + StringTable.StringAt1465() + fmtMm1(ext.TotalH);
            }
            else
            {
                // Without a spec, the size shown is the extent of the first board. A product with
                // no boards shows a table string instead.
                size = ((product.Boards.Count > 0) ? (fmtMm1(product.Boards[0].Size(Axis.X)) + StringTable.StringAt1465() + fmtMm1(product.Boards[0].Size(Axis.Y)) + StringTable.StringAt1465() + fmtMm1(product.Boards[0].Size(Axis.Z))) : StringTable.StringAt5());
            }
            // Only cabinet products have editable parameters. The override count below is
            // therefore 0 for any other product.
            IReadOnlyList<ParamInfo> editable = ((spec == null) ? ((IReadOnlyList<ParamInfo>)Array.Empty<ParamInfo>()) : CabinetEditor.Describe(product));
            int tweaks = editable.Count((ParamInfo c) => c.State == Zennevio.Core.ParamState.Override);
            // Two chips are always shown. A warning chip is added for overrides and another for
            // product warnings, each only when its count is above 0.
            List<Chip> chips = new List<Chip>
            {
                new Chip(StringTable.StringAt1466(), ChipKind.Accent),
                new Chip(string.Format(StringTable.StringAt1467(), product.Boards.Count, product.Holes.Count), ChipKind.Neutral)
            };
            if (tweaks > 0)
            {
                chips.Add(new Chip(string.Format(StringTable.StringAt1468(), tweaks), ChipKind.Warning));
            }
            if (product.Warnings.Count > 0)
            {
                chips.Add(new Chip(string.Format(StringTable.StringAt1469(), product.Warnings.Count), ChipKind.Warning));
            }
            // The status line includes the spec name and template version when a spec exists.
            // Otherwise it carries only the product revision.
            string status =
                ((spec != null) ?
                    string.Format(StringTable.StringAt1471(), spec.Name, spec.TemplateVersion,
                                  product.Revision) : string.Format(StringTable.StringAt1470(), product.Revision));
            List<InspectorTab> tabs = new List<InspectorTab>();
            if (spec != null)
            {
                ParamGroup geometry = new ParamGroup
                {
                    Title = StringTable.StringAt1472(),
                    Note = StringTable.StringAt1473() + fmtMm1(spec.Limits.MinWidth) + StringTable.StringAt1474() + fmtMm1(spec.Limits.MaxWidth)
                };
                ParamGroup faces = new ParamGroup { Title = StringTable.StringAt1475() };
                ParamGroup options = new ParamGroup { Title = StringTable.StringAt1476() };
                ParamGroup structure = new ParamGroup
                {
                    Title = StringTable.StringAt38(),
                    Note = string.Format(StringTable.StringAt1477(), product.Boards.Count((Board c) => c.Role == BoardRole.Rail))
                };
                ParamGroup mounting = new ParamGroup
                {
                    Title = StringTable.StringAt1478(),
                    Note = StringTable.StringAt1479()
                };
                ParamGroup hidden = new ParamGroup { Title = StringTable.StringAt1480() };
                ParamGroup materials = new ParamGroup
                {
                    Title = StringTable.StringAt1481(),
                    Note = StringTable.StringAt1482()
                };
                // Sorts each parameter into a group, and the order of the tests matters because
                // the first match wins. A key that matches an earlier prefix lands there even if
                // it also contains ':'. Keys that match nothing go to faces.
                foreach (ParamInfo item in editable)
                {
                    ParamRow row = paramRow(item);
                    string key = item.Key;
                    bool num = key == StringTable.StringAt540() || key == StringTable.StringAt541() || key == StringTable.StringAt542() || key == StringTable.StringAt255();
                    if (num)
                    {
                        geometry.Rows.Add(row);
                    }
                    else if (item.Key == StringTable.StringAt167() || item.Key.StartsWith(StringTable.StringAt372(), StringComparison.Ordinal))
                    {
                        faces.Rows.Add(row);
                    }
                    else if (item.Key.StartsWith(StringTable.StringAt1483(), StringComparison.Ordinal) || item.Key.StartsWith(StringTable.StringAt1484(), StringComparison.Ordinal))
                    {
                        options.Rows.Add(row);
                    }
                    else if (item.Key.StartsWith(StringTable.StringAt248(), StringComparison.Ordinal) || item.Key.StartsWith(StringTable.StringAt1485(), StringComparison.Ordinal))
                    {
                        structure.Rows.Add(row);
                    }
                    else if (item.Key.IndexOf(':') >= 0)
                    {
                        mounting.Rows.Add(row);
                    }
                    else if (item.Key.StartsWith(StringTable.StringAt1486(), StringComparison.Ordinal))
                    {
                        materials.Rows.Add(row);
                    }
                    else if (item.Key.StartsWith(StringTable.StringAt607(), StringComparison.Ordinal))
                    {
                        hidden.Rows.Add(row);
                    }
                    else
                    {
                        faces.Rows.Add(row);
                    }
                }
                // Geometry, faces, options and structure are always added to the first tab, even
                // when empty. Mounting is added only when it received at least one row.
                InspectorTab dim = new InspectorTab
                {
                    Title = StringTable.StringAt838(),
                    Groups = new List<ParamGroup> { geometry, faces, options, structure }
                };
                if (mounting.Rows.Count > 0)
                {
                    dim.Groups.Add(mounting);
                }
                tabs.Add(dim);
                tabs.Add(boardTab(product));
                tabs.Add(holesTab(product));
                // One read-only row per hole kind, showing how many holes of that kind the product
                // has.
                ParamGroup jointGroup = new ParamGroup
                {
                    Title = StringTable.StringAt1487(),
                    Rows = product.Holes.GroupBy((Hole c) => c.Kind).Select((IGrouping<HoleKind, Hole> c) => new ParamRow
                    {
                        Key = StringTable.StringAt1784() + c.Key.ToString(),
                        Label = Hole.KindName(c.Key),
                        Value = string.Format(StringTable.StringAt1517(), c.Count()),
                        Editable = false
                    }).ToList()
                };
                tabs.Add(new InspectorTab
                {
                    Title = StringTable.StringAt1488(),
                    Groups = new List<ParamGroup> { hidden, materials, jointGroup }
                });
            }
            else
            {
                tabs.Add(boardTab(product));
            }
            // The section for the selected board or hole is placed at the top of the first tab,
            // and that tab is selected. This only happens for cabinet products, and boardHit
            // returns null for an unknown key.
            if (spec != null && s_lastBoardKey != null)
            {
                ParamGroup hit = boardHit(product, s_lastBoardKey);
                if (hit != null)
                {
                    tabs[0].Groups.Insert(0, hit);
                    s_workbench.Inspector.SelectedTab = 0;
                }
            }
            tabs.Add(viewsTab(product));
            // Only the scan picks that belong to this product are shown.
            List<(string Id, string BoardKey, string Value)> picks = s_scanPicks.Where(((string Id, string BoardKey, string Value) c) => c.Id == product.Id).ToList();
            if (picks.Count > 0)
            {
                // Picks and warnings are both inserted at index 0, after the board or hole
                // section. The final top-to-bottom order of the first tab is therefore warnings,
                // picks, that section, and then the parameter groups.
                List<ParamGroup> groups = tabs[0].Groups;
                int index = 0;
                ParamGroup orig = new ParamGroup
                {
                    Title = StringTable.StringAt1489(),
                    Note = StringTable.StringAt1490(),
                    Rows = picks.Select(((string Id, string BoardKey, string Value) it, int c) => new ParamRow
                    {
                        Key = StringTable.StringAt1786() + c,
                        Label = StringTable.StringAt1787(),
                        Value = it.Value,
                        Editable = false,
                        OnClick = ((it.BoardKey != null) ? delegate
                        {
                            // Picks with a board key become clickable and select that board. Picks
                            // without one have no click action.
                            boardSelect(product.Id, it.BoardKey);
                        } : ((Action)null))
                    }).ToList()
                };
                groups.Insert(index, orig);
            }
            // Inserted last, so the warnings end up above every other group in the first tab.
            if (product.Warnings.Count > 0)
            {
                List<ParamGroup> groups2 = tabs[0].Groups;
                int index2 = 0;
                ParamGroup warnings = new ParamGroup
                {
                    Title = StringTable.StringAt1491(),
                    Rows = product.Warnings.Select((string w, int c) => new ParamRow
                    {
                        Key = StringTable.StringAt1785() + c,
                        Label = StringTable.StringAt1491(),
                        Value = w,
                        Editable = false
                    }).ToList()
                };
                groups2.Insert(index2, warnings);
            }
            s_workbench.Inspector.Load(product.Id, product.Name, status, size, chips, tabs);
        }
        /// <summary>
        /// Replaces the scan picks and chooses the focus. An explicit product id wins, otherwise
        /// the first item's id is used; with neither, the previous focus is kept. The message is
        /// logged and a refresh is scheduled.
        /// </summary>
        public static void loadSnapshot(string focusedProductId, List<(string Id, string BoardKey, string Value)> items, string message)
        {
            s_scanPicks.Clear();
            s_scanPicks.AddRange(items);
            if (!string.IsNullOrEmpty(focusedProductId))
            {
                s_lastSyncId = focusedProductId;
            }
            else if (items.Count > 0)
            {
                s_lastSyncId = items[0].Id;
            }
            LogMessage(message);
            ScheduleRefresh();
        }
        /// <summary>
        /// Focuses one board of a product and selects its entities in the drawing. The focus is
        /// stored before the lookup, so it is shown even if the selection fails.
        /// </summary>
        private static void boardSelect(string id, string boardKey)
        {
            Document doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc2 == null)
            {
                return;
            }
            s_lastSyncId = id;
            s_lastBoardKey = boardKey;
            try
            {
                List<ObjectId> pick = new List<ObjectId>();
                using (OpenCloseTransaction tr = doc2.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (KeyValuePair<string, string> g in ProductStore.EntityHandles(doc2.Database, tr, id))
                    {
                        // The board key must appear between two StringAt686 separators. This way a
                        // key such as "B1" does not match a handle key that contains "B12".
                        if (g.Key.Contains(StringTable.StringAt686() + boardKey + StringTable.StringAt686()) && BoardWriter.TryGetEntity(doc2.Database, g.Value, out ObjectId eid))
                        {
                            pick.Add(eid);
                        }
                    }
                }
                if (pick.Count > 0)
                {
                    // Palette callbacks run outside a command, so the document is locked while the
                    // implied selection is set.
                    using (doc2.LockDocument())
                    {
                        doc2.Editor.SetImpliedSelection(pick.ToArray());
                    }
                    doc2.Editor.UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            // Scheduled even when nothing was selected or an exception was traced, so the new
            // focus still reaches the views.
            ScheduleRefresh();
        }
        /// <summary>
        /// Builds the inspector section for the selected key. A key with the StringAt1492 prefix
        /// names a hole and any other key names a board. It returns null when the hole or board
        /// cannot be found.
        /// </summary>
        private static ParamGroup boardHit(Product prod, string boardKey)
        {
            string str = boardKey;
            if (str.StartsWith(StringTable.StringAt1492(), StringComparison.Ordinal))
            {
                // Whatever follows the prefix is compared with the hole ids of the product.
                Hole h = prod.Holes.FirstOrDefault((Hole c) => c.Id == str.Substring(StringTable.StringAt1492().Length));
                if (h == null)
                {
                    return null;
                }
                // The hole's board may be missing. In that case the board row and the edit rows
                // below are left out.
                Board board0 = prod.FindBoard(h.BoardId);
                ParamGroup group = new ParamGroup
                {
                    Title = StringTable.StringAt1493() + Hole.KindName(h.Kind),
                    Note = StringTable.StringAt1494()
                };
                group.Rows.Add(new ParamRow
                {
                    Key = StringTable.StringAt1495(),
                    Label = StringTable.StringAt1496(),
                    Value = StringTable.StringAt1497() + fmtMm1(h.Diameter) + StringTable.StringAt1498() + fmtMm1(h.Depth),
                    Editable = false
                });
                if (board0 != null)
                {
                    group.Rows.Add(new ParamRow
                    {
                        Key = StringTable.StringAt1499(),
                        Label = StringTable.StringAt1500(),
                        Value = board0.Name,
                        Editable = false
                    });
                }
                // Side holes get two editable distances: from the hole centre down to the board's
                // bottom, and up to its top. For example, Min.Z 0, Max.Z 720 and a centre at 37
                // give 37 and 683. Both rows share the hole's override state.
                if (h.Kind == HoleKind.Side && board0 != null)
                {
                    Zennevio.Workbench.ParamState state2 = ((h.State == Zennevio.Core.ParamState.Override) ? Zennevio.Workbench.ParamState.Override : Zennevio.Workbench.ParamState.Default);
                    ParamRow item = new ParamRow
                    {
                        Key = StringTable.StringAt1501() + h.Group,
                        Label = StringTable.StringAt1502(),
                        Value = fmtMm1(h.Center.Z - board0.Min.Z),
                        Unit = StringTable.StringAt140(),
                        State = state2,
                        Editable = true
                    };
                    group.Rows.Add(item);
                    ParamRow item2 = new ParamRow
                    {
                        Key = StringTable.StringAt1503() + h.Group,
                        Label = StringTable.StringAt1504(),
                        Value = fmtMm1(board0.Max.Z - h.Center.Z),
                        Unit = StringTable.StringAt140(),
                        State = state2,
                        Editable = true
                    };
                    group.Rows.Add(item2);
                }
                return group;
            }
            Board b = prod.FindBoard(boardKey);
            if (b == null)
            {
                return null;
            }
            // Picks the axis with the smallest extent. For a 600 x 18 x 720 board this is Y, so
            // the editable row shows 18.
            Axis lenAx = (from a in MathUtil.IsFiniteInRange<Axis>()
                          orderby b.Size(a)
                          select a).First();
            ParamGroup group2 = new ParamGroup
            {
                Title = StringTable.StringAt1505() + b.Name,
                Note = fmtMm1(b.Size(Axis.X)) + StringTable.StringAt1465() + fmtMm1(b.Size(Axis.Y)) + StringTable.StringAt1465() + fmtMm1(b.Size(Axis.Z))
            };
            group2.Rows.Add(new ParamRow
            {
                Key = StringTable.StringAt1506() + b.Id,
                Label = StringTable.StringAt32(),
                Value = fmtMm1(b.Size(lenAx)),
                Unit = StringTable.StringAt140(),
                Editable = true
            });
            // Rails get an extra editable row. Its value is the rail's bottom Z minus what
            // CabinetEditor.BelowTop returns for this board.
            if (b.Role == BoardRole.Rail)
            {
                group2.Rows.Add(new ParamRow
                {
                    Key = StringTable.StringAt1485() + b.Id,
                    Label = StringTable.StringAt1507(),
                    Value = fmtMm1(b.Min.Z - CabinetEditor.BelowTop(prod, b)),
                    Unit = StringTable.StringAt140(),
                    Editable = true
                });
            }
            return group2;
        }
        /// <summary>
        /// Converts one parameter into an inspector row. Two keys get fixed choice lists, whose
        /// order commitValue relies on when it maps the chosen text back to 0, 1 or 2.
        /// </summary>
        private static ParamRow paramRow(ParamInfo c)
        {
            string[] choices;
            bool editable;
            if (c.Key == StringTable.StringAt634())
            {
                choices = new[] { StringTable.StringAt455(), StringTable.StringAt457() };
            }
            else if (c.Key == StringTable.StringAt630())
            {
                choices = new[] { StringTable.StringAt449(), StringTable.StringAt451(), StringTable.StringAt453() };
            }
            else
            {
                choices = null;
            }
            string[] enums = choices;
            // A row is editable unless its key is StringAt255 or contains ':'. Keys with the
            // StringAt1485 prefix are always editable. StringAt255 rows also get a hint, and all
            // other rows get StringAt5 as their hint.
            editable = (c.Key != StringTable.StringAt255() && c.Key.IndexOf(':') < 0) || c.Key.StartsWith(StringTable.StringAt1485(), StringComparison.Ordinal);
            return new ParamRow
            {
                Key = c.Key,
                Label = c.Label,
                Value = c.Value,
                State = ((c.State == Zennevio.Core.ParamState.Override) ? Zennevio.Workbench.ParamState.Override : Zennevio.Workbench.ParamState.Default),
                Editable = editable,
                Choices = enums,
                Hint = ((c.Key == StringTable.StringAt255()) ? StringTable.StringAt1508() : StringTable.StringAt5())
            };
        }
        /// <summary>
        /// Lists every board of the product as a read-only row with its three extents. A row is
        /// marked as overridden when a cabinet spec tweaks that board or the board counts as added.
        /// </summary>
        private static InspectorTab boardTab(Product prod)
        {
            CabinetSpec spec = prod.Cabinet;
            ParamGroup group = new ParamGroup
            {
                Title = StringTable.StringAt1464(),
                Note = string.Format(StringTable.StringAt1509(), prod.Boards.Count)
            };
            foreach (Board b in prod.Boards)
            {
                bool changed = spec != null && (spec.Tweaks.ContainsKey(b.Id) || CabinetIds.IsAdded(b.Id));
                string bid = b.Id;
                group.Rows.Add(new ParamRow
                {
                    Key = StringTable.StringAt1510() + bid,
                    Label = b.Name,
                    Editable = false,
                    Value = fmtMm1(b.Size(Axis.X)) + StringTable.StringAt1465() + fmtMm1(b.Size(Axis.Y)) + StringTable.StringAt1465() + fmtMm1(b.Size(Axis.Z)),
                    State = ((!changed) ? Zennevio.Workbench.ParamState.Default : Zennevio.Workbench.ParamState.Override),
                    OnClick = delegate
                    {
                        boardSelect(prod.Id, bid);
                    }
                });
            }
            return new InspectorTab { Title = StringTable.StringAt40(), Groups = new List<ParamGroup> { group } };
        }
        /// <summary>
        /// Lists the leaf spaces of the product's space tree. The stored tree is used when present,
        /// otherwise one is built. Row keys count from 0 while the labels count from 1.
        /// </summary>
        private static InspectorTab holesTab(Product prod)
        {
            SpaceNode tree = prod.SpaceTree ?? SpaceTreeBuilder.Build(prod);
            List<SpaceNode> leaves = new List<SpaceNode>();
            collectLeaves(tree, ref leaves);
            ParamGroup g = new ParamGroup
            {
                Title = StringTable.StringAt1511(),
                Note = string.Format(StringTable.StringAt1512(), leaves.Count)
            };
            for (int c = 0; c < leaves.Count; c++)
            {
                SpaceNode s = leaves[c];
                g.Rows.Add(new ParamRow
                {
                    Key = StringTable.StringAt1513() + c,
                    Label = string.Format(StringTable.StringAt1514(), c + 1),
                    Editable = false,
                    Value = fmtMm1(s.Size(Axis.X)) + StringTable.StringAt1465() + fmtMm1(s.Size(Axis.Y)) + StringTable.StringAt1465() + fmtMm1(s.Size(Axis.Z)),
                    State = Zennevio.Workbench.ParamState.Default
                });
            }
            return new InspectorTab { Title = StringTable.StringAt1515(), Groups = new List<ParamGroup> { g } };
        }
        /// <summary>
        /// One read-only row per view. The label falls back to the view key. A cut view shows its
        /// kind and the cut position, and other views show the kind, followed by a suffix when
        /// doors are hidden.
        /// </summary>
        private static InspectorTab viewsTab(Product prod)
        {
            ParamGroup g = new ParamGroup
            {
                Title = StringTable.StringAt1516(),
                Note = string.Format(StringTable.StringAt1517(), prod.Views.Count)
            };
            foreach (ViewPlacement p in prod.Views)
            {
                g.Rows.Add(new ParamRow
                {
                    Key = StringTable.StringAt1518() + p.Key,
                    Label = string.IsNullOrEmpty(p.Label) ? p.Key : p.Label,
                    Editable = false,
                    Value = (p.CutAt.HasValue ? (ViewAxes.Name(p.Kind) + StringTable.StringAt1520() + fmtMm1(p.CutAt.Value)) : (ViewAxes.Name(p.Kind) + (p.ShowDoors ? StringTable.StringAt5() : StringTable.StringAt1519())))
                });
            }
            return new InspectorTab { Title = StringTable.StringAt1516(), Groups = new List<ParamGroup> { g } };
        }
        /// <summary>
        /// Turns the edited text into a number and applies it. The whole edit is refused when the
        /// license check fails.
        /// </summary>
        private static CommitResult commitValue(string id, string key, string text)
        {
            if (!Zennevio.Cad.LicenseHost.Ensure(StringTable.StringAt505()))
            {
                return new CommitResult(false, StringTable.StringAt1521());
            }
            double value;
            // Choice texts map to their index in paramRow's lists: StringAt457 gives 1 and
            // anything else gives 0. For the second key, StringAt451 gives 1, StringAt453 gives 2
            // and anything else gives 0.
            if (key == StringTable.StringAt634())
            {
                value = ((text == StringTable.StringAt457()) ? 1 : 0);
            }
            else if (key == StringTable.StringAt630())
            {
                if (text == StringTable.StringAt451())
                {
                    value = 1;
                }
                else if (text == StringTable.StringAt453())
                {
                    value = 2;
                }
                else
                {
                    value = 0;
                }
            }
            else if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return new CommitResult(false, StringTable.StringAt1522() + text + StringTable.StringAt1523());
            }
            // The value is captured by the lambda, which commitEdit calls inside its transaction.
            return commitEdit(id, (Product c) => CabinetEditor.Set(c, key, value));
        }
        /// <summary>
        /// Passes the key to CabinetEditor.RestoreFollow through the same write path that
        /// commitValue uses. It is gated by its own license check.
        /// </summary>
        private static CommitResult restoreHoleDist(string id, string key)
        {
            if (!Zennevio.Cad.LicenseHost.Ensure(StringTable.StringAt547()))
            {
                return new CommitResult(false, StringTable.StringAt1524());
            }
            return commitEdit(id, (Product c) => CabinetEditor.RestoreFollow(c, key));
        }
        /// <summary>
        /// Shared write path for inspector edits. It reads the product under a document lock,
        /// applies the edit, writes the product, syncs its board entities and updates its elevation
        /// group, all in one transaction.
        /// </summary>
        private static CommitResult commitEdit(string id, Func<Product, EditOutcome> edit)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return new CommitResult(false, StringTable.StringAt9());
            }
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr0 = doc.Database.TransactionManager.StartTransaction())
                    {
                        Product cur = ProductStore.Read(doc.Database, tr0, id);
                        // Returning before Commit disposes the transaction uncommitted, so nothing
                        // is written. The same holds for a product without a cabinet spec and for
                        // a failed edit.
                        if (cur == null)
                        {
                            return new CommitResult(false, StringTable.StringAt1525());
                        }
                        if (cur.Cabinet == null)
                        {
                            return new CommitResult(false, StringTable.StringAt1526());
                        }
                        EditOutcome outcome = edit(cur);
                        if (!outcome.Ok)
                        {
                            return new CommitResult(false, outcome.Message + StringTable.StringAt1527());
                        }
                        // EditTracker.Suspended is true only around the three writes, and the
                        // finally block resets it even when one of them throws.
                        EditTracker.Suspended = true;
                        try
                        {
                            ProductStore.Write(doc.Database, tr0, outcome.Result);
                            BoardWriter.Sync(doc.Database, tr0, outcome.Result, false, false, null);
                            // Receives both the product as read and the edited result.
                            ElevationSync.UpdateCabinetProduct(doc.Database, tr0, doc.Editor, cur, outcome.Result);
                        }
                        finally
                        {
                            EditTracker.Suspended = false;
                        }
                        // The elapsed time is recorded only after a successful commit, and it
                        // covers reading, editing, writing and committing.
                        tr0.Commit();
                        RecordElapsed(sw.Elapsed.TotalMilliseconds);
                        doc.Editor.UpdateScreen();
                        // Any warnings on the result are appended to the success message, joined
                        // with StringAt679.
                        string note = ((outcome.Result.Warnings.Count > 0) ? (StringTable.StringAt1528() + string.Join(StringTable.StringAt679(), outcome.Result.Warnings)) : StringTable.StringAt5());
                        ScheduleRefresh();
                        return new CommitResult(true, outcome.Message + note);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return new CommitResult(false, StringTable.StringAt1529() + ex.Message);
            }
        }
        /// <summary>
        /// Renames a product. It returns null when the name was changed or left the same, and an
        /// error text otherwise.
        /// </summary>
        private static string commitIdentity(string id, string name)
        {
            if (!Zennevio.Cad.LicenseHost.Ensure(StringTable.StringAt505()))
            {
                return StringTable.StringAt1530();
            }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return StringTable.StringAt9();
            }
            // A null name counts as empty. A name that is empty after trimming is refused.
            string name2 = (name ?? StringTable.StringAt5()).Trim();
            if (name2.Length == 0)
            {
                return StringTable.StringAt1531();
            }
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        Product cur = ProductStore.Read(doc.Database, tr, id);
                        if (cur == null)
                        {
                            return StringTable.StringAt1525();
                        }
                        string oldName = cur.Name;
                        if (oldName == name2)
                        {
                            // 未改动：不写、不重算。
                            return null;
                        }
                        cur.Name = name2;
                        // The revision goes up only when the name actually changes.
                        cur.Revision++;
                        EditTracker.Suspended = true;
                        try
                        {
                            ProductStore.Write(doc.Database, tr, cur);
                        }
                        finally
                        {
                            EditTracker.Suspended = false;
                        }
                        tr.Commit();
                        LogMessage(StringTable.StringAt1532() + oldName + StringTable.StringAt1533() + name2);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return StringTable.StringAt1534() + ex.Message;
            }
            // Reached only after a successful write. The unchanged-name path returned earlier
            // without scheduling a refresh.
            ScheduleRefresh();
            return null;
        }
        /// <summary>
        /// Focuses a whole product and selects every entity whose handle it stores. Handles that no
        /// longer resolve are skipped.
        /// </summary>
        private static void selectProduct(string id)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // The focus is set before any drawing access, and the board key is cleared, so the
            // refresh shows the product section even if selecting its entities fails.
            s_lastBoardKey = null;
            s_lastSyncId = id;
            try
            {
                List<ObjectId> pick = new List<ObjectId>();
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (string handle in ProductStore.EntityHandles(doc.Database, tr, id).Values)
                    {
                        if (BoardWriter.TryGetEntity(doc.Database, handle, out ObjectId eid))
                        {
                            pick.Add(eid);
                        }
                    }
                }
                if (pick.Count > 0)
                {
                    using (doc.LockDocument())
                    {
                        doc.Editor.SetImpliedSelection(pick.ToArray());
                    }
                    doc.Editor.UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            ScheduleRefresh();
        }
        /// <summary>
        /// Returns 0 when the system variable cannot be read or converted, which
        /// InitializeWorkbench treats as the dark theme.
        /// </summary>
        private static int themeIndex()
        {
            try
            {
                return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringTable.StringAt1535()), CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// With no active drawing nothing is written. Exceptions from the editor are traced and not
        /// rethrown.
        /// </summary>
        public static void LogMessage(string message)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(StringTable.StringAt118() + message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        /// <summary>
        /// Uses the same StringAt1456 format with the invariant culture as the width badge in
        /// buildModel.
        /// </summary>
        private static string fmtMm1(double value)
        {
            return value.ToString(StringTable.StringAt1456(), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The name prefix decides the browser group. A product with no prefix falls back to its
        /// cabinet spec name, or to a table string when it has no spec.
        /// </summary>
        internal static string ProductGroupName(Product c)
        {
            string prefix = ProductNames.Split(c.Name).Item1;
            if (prefix.Length > 0)
            {
                return prefix;
            }
            return c.Cabinet?.Name ?? StringTable.StringAt1543();
        }
        /// <summary>
        /// Collects leaves depth-first, in child order. A null tree adds nothing, and a root
        /// without children is itself the only leaf.
        /// </summary>
        private static void collectLeaves(SpaceNode node, ref List<SpaceNode> leaves)
        {
            if (node == null)
            {
                return;
            }
            if (node.Children.Count == 0)
            {
                leaves.Add(node);
                return;
            }
            foreach (SpaceNode child in node.Children)
            {
                collectLeaves(child, ref leaves);
            }
        }
    }
}
