/*
 * Hosts the two AutoCAD palette sets of the cabinet workbench and routes calls between the
 * workbench view models and AutoCAD. InitializeWorkbench binds the view-model callbacks (rail run,
 * browser select and rename, inspector commit and restore) to methods here, subscribes to document
 * events and creates the palettes. Selection and command events only update the shared static
 * fields currentId, currentBoardId and selectionItems and call RequestIdleRefresh. The rebuild
 * itself runs once on the next Idle event: it reads every product in a read-only transaction and
 * loads the browser, the status strip and the inspector. Edits and renames use their own write
 * transactions under a document lock, then request another idle refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Localization;
using Zennevio.Cad;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

// 팔레트 부팅/디스패치 - AutoCAD/시스템 호출을 한 군데로 모은다.

namespace App.Cabinet.Ui;

/// <summary>
/// All fields are static, so one workbench view model and one pair of palettes serve every open
/// document. The focused product and board are cleared whenever the active document changes or a
/// document is closed.
/// </summary>
internal static class WorkbenchHost
{
    /// <summary>
    /// Created lazily by EnsurePalettes and kept for the session. They stay null until then, and
    /// TogglePalettes and SetAllPalettesAutoRollUp check for that.
    /// </summary>
    private static PaletteSet? browserPalette;
    private static PaletteSet? inspectorPalette;
    /// <summary>
    /// These ContentControls wrap the palette content, so OnThemeChanged can swap in newly built
    /// content without recreating the palette sets.
    /// </summary>
    private static ContentControl? browserHost;
    private static ContentControl? inspectorHost;
    /// <summary>
    /// A single view model shared by both palettes: the browser palette binds its Rail and Browser,
    /// and the inspector palette binds its Inspector and Status.
    /// </summary>
    private static readonly WorkbenchVm workbench = new();
    /// <summary>
    /// Documents whose events are subscribed. AttachDocument relies on Add's return value to skip a
    /// document already present. OnDocumentToBeDestroyed unsubscribes only members of this set.
    /// </summary>
    private static readonly HashSet<Document> attachedDocuments = [];
    /// <summary>
    /// Filled by ShowProductSelection. LoadInspector shows the entries whose Id matches the
    /// inspected product as a group of clickable rows. Cleared on document activation and
    /// destruction.
    /// </summary>
    private static readonly List<(string Id, string Board, string Name)> selectionItems = [];
    /// <summary>
    /// True while OnIdle is subscribed, so repeated RequestIdleRefresh calls collapse into one
    /// refresh.
    /// </summary>
    private static bool refreshPending;
    /// <summary>
    /// Product and board currently shown in the inspector. The board id may also start with the
    /// hole prefix that BuildFocusGroup tests, in which case it names a hole.
    /// </summary>
    private static string? currentId;
    private static string? currentBoardId;
    /// <summary>
    /// Set by RecordEditDuration after each committed edit and passed to the status strip on every
    /// refresh.
    /// </summary>
    private static int editCount;
    private static double lastEditMs;
    /// <summary>
    /// Replaced by LoadNameMaps and ApplyAliasSettings. Its EffectiveMap over AutoCad is the map
    /// registered as commands.
    /// </summary>
    public static AliasSettings Aliases { get; private set; } = new();
    /// <summary>
    /// Starts as AutoCadNames.Fallback until LoadNameMaps merges the aliases parsed from the PGP
    /// file over it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AutoCad { get; private set; } = AutoCadNames.Fallback;
    /// <summary>
    /// Case-insensitive set of internal command names. ExecuteFeature sends a feature's command
    /// only when its Internal name is in this set; otherwise it reports the feature's stage.
    /// </summary>
    public static readonly HashSet<string> internalCommandNames = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetCachedString494(), StringTable.GetCachedString512(), StringTable.GetCachedString528(),
        StringTable.GetCachedString544(), StringTable.GetCachedString573(), StringTable.GetCachedString587(),
        StringTable.GetCachedString602(), StringTable.GetCachedString614(), StringTable.GetCachedString1621(),
        StringTable.GetCachedString1622(), StringTable.GetCachedString1623(), StringTable.GetCachedString533(),
        StringTable.GetCachedString1313(), StringTable.GetCachedString1314(), StringTable.GetCachedString1315(),
        StringTable.GetCachedString1316(), StringTable.GetCachedString1317(), StringTable.GetCachedString1318(),
        StringTable.GetCachedString1(), StringTable.GetCachedString1115(), StringTable.GetCachedString1116(),
        StringTable.GetCachedString1122(), StringTable.GetCachedString1124(), StringTable.GetCachedString1139(),
        StringTable.GetCachedString1140(), StringTable.GetCachedString1141(), StringTable.GetCachedString1142(),
        StringTable.GetCachedString1156(), StringTable.GetCachedString1160(), StringTable.GetCachedString1158(),
        StringTable.GetCachedString1167(), StringTable.GetCachedString1169(), StringTable.GetCachedString1171(),
        StringTable.GetCachedString1154(), StringTable.GetCachedString1173(), StringTable.GetCachedString1185(),
        StringTable.GetCachedString1192(), StringTable.GetCachedString1194(), StringTable.GetCachedString1026(),
        StringTable.GetCachedString1297(), StringTable.GetCachedString759(), StringTable.GetCachedString1196(),
        StringTable.GetCachedString1624(), StringTable.GetCachedString1625(), StringTable.GetCachedString1626(),
        StringTable.GetCachedString1627()
    };
    /// <summary>
    /// Reads the panel auto-hide preference from the admin settings. If loading throws, the default
    /// true is kept, so a new palette still auto-hides.
    /// </summary>
    private static void ApplyPanelAutoHide(PaletteSet target)
    {
        var auto = true;
        try
        {
            auto = AdminSettings.Load().General.PanelAutoHide;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
        ApplyPanelAutoHide(target, auto);
    }
    /// <summary>
    /// Sets auto-hide through reflection on the first writable bool property among three candidate
    /// names and stops at the first match, then also sets AutoRollUp directly. If none of the names
    /// exists on the runtime PaletteSet type, only AutoRollUp changes. Any exception is traced and
    /// swallowed.
    /// </summary>
    private static void ApplyPanelAutoHide(PaletteSet target, bool value)
    {
        try
        {
            var type = target.GetType();
            foreach (var name in new[] { StringTable.GetCachedString1527(), StringTable.GetCachedString1528(), StringTable.GetCachedString1529() })
            {
                var p = type.GetProperty(name);
                // Requiring both a setter and a bool type keeps SetValue from being called on a
                // property that cannot take this value.
                if (p?.CanWrite == true && p.PropertyType == typeof(bool))
                {
                    p.SetValue(target, value);
                    break;
                }
            }
            target.AutoRollUp = value;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }
    /// <summary>
    /// Only palettes that already exist are changed, so calling this before EnsurePalettes does
    /// nothing.
    /// </summary>
    public static void SetAllPalettesAutoRollUp(bool value)
    {
        foreach (var set in new[] { browserPalette, inspectorPalette })
            if (set != null) ApplyPanelAutoHide(set, value);
    }
    /// <summary>
    /// Pushes the current AutoAddState.AutoAdd into the status strip with notify false, so
    /// AutoRecognizeChanged is not raised and no message is printed.
    /// </summary>
    public static void ApplyAutoRecognize() => workbench.Status.SetAutoRecognize(AutoAddState.AutoAdd, notify: false);
    /// <summary>
    /// Sets the theme, loads the name maps, binds the view-model callbacks, hooks document events
    /// and creates the visible palettes. The DocumentManager handlers are added here with no
    /// matching removal. Any failure is traced and reported on the command line.
    /// </summary>
    public static void InitializeWorkbench()
    {
        try
        {
            // A UI theme value of 1 selects the light theme. Any other value selects dark,
            // including the 0 that GetUiTheme returns when the system variable cannot be read.
            Theme.Current = GetUiTheme() == 1 ? Theme.Light : Theme.Dark;
            LoadNameMaps();

            // The rail is filled from Aliases, so LoadNameMaps has to run on the line before.
            workbench.Rail.LoadFrom(Aliases);
            workbench.Rail.Run = ExecuteFeature;
            workbench.Browser.Select = SelectProduct;
            workbench.Browser.Rename = RenameProduct;
            workbench.Inspector.Commit = CommitParam;
            workbench.Inspector.Restore = RestoreParam;
            // The admin setting seeds the shared flag. notify false keeps this first sync from
            // running the change callback assigned below.
            AutoAddState.AutoAdd = AdminSettings.Load().General.AutoRecognize;
            workbench.Status.SetAutoRecognize(AutoAddState.AutoAdd, notify: false);
            // When the user toggles the strip, the shared flag is updated and one of two messages
            // is printed, depending on the new state.
            workbench.Status.AutoRecognizeChanged = on =>
            {
                AutoAddState.AutoAdd = on;
                ShowMessage(on ? StringTable.GetCachedString1870() : StringTable.GetCachedString1869());
            };

            // Documents that are already open are attached first. The subscription after that
            // attaches documents as they are created.
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                AttachDocument(doc);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += (_, e) => AttachDocument(e.Document);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            // When the active document changes, the focus from the previous drawing no longer
            // applies, so it is cleared and the palettes are rebuilt for the new document.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += (_, _) =>
            {
                currentId = null; currentBoardId = null; selectionItems.Clear();
                RequestIdleRefresh();
            };
            Theme.Changed += OnThemeChanged;

            // Creates both palettes and shows them.
            EnsurePalettes(true);
            RequestIdleRefresh();   // PALETTESET 명령 없이도 시작 시 첫 선택을 반영
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            ShowMessage(StringTable.GetCachedString1530() + ex.Message);
        }
    }
    /// <summary>
    /// Shows both palettes when the browser palette does not exist yet or is hidden, and otherwise
    /// hides both. The inspector palette's own visibility is not checked.
    /// </summary>
    public static void TogglePalettes() =>
        EnsurePalettes(browserPalette == null || !browserPalette.Visible);
    /// <summary>
    /// Two-column grid: the quick-draw rail sits at auto width in column 0 and the product browser
    /// fills the rest in column 1. OnThemeChanged rebuilds it whole.
    /// </summary>
    private static UIElement BuildBrowserContent()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new QuickDrawRail(workbench.Rail));
        var browser = new ProductBrowser(workbench.Browser);
        Grid.SetColumn(browser, 1);
        grid.Children.Add(browser);
        return grid;
    }
    /// <summary>
    /// The status strip is added first and docked at the bottom. Because LastChildFill is true, the
    /// inspector panel added after it fills the remaining space. Reversing the order would make the
    /// strip the filling child.
    /// </summary>
    private static UIElement BuildInspectorContent()
    {
        var root = new System.Windows.Controls.DockPanel { LastChildFill = true };
        var strip = new StatusStrip(workbench.Status);
        System.Windows.Controls.DockPanel.SetDock(strip, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(strip);
        root.Children.Add(new InspectorPanel(workbench.Inspector));
        return root;
    }
    /// <summary>
    /// Rebuilds both palette contents and the ribbon tab. The view models are reused, so the
    /// browser and inspector keep the data they already loaded.
    /// </summary>
    private static void OnThemeChanged(Theme _)
    {
        if (browserHost != null) browserHost.Content = BuildBrowserContent();
        if (inspectorHost != null) inspectorHost.Content = BuildInspectorContent();
        RibbonBootstrap.BuildRibbonTab();
    }
    /// <summary>
    /// Creates each palette set once, each with its own GUID, then sets both to the requested
    /// visibility.
    /// </summary>
    public static void EnsurePalettes(bool show)
    {
        if (browserPalette == null)
        {
            var ps = new PaletteSet(StringTable.GetCachedString1531(), new Guid(StringTable.GetCachedString1532()))
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(240, 300)
            };
            browserHost = new ContentControl { Content = BuildBrowserContent() };
            ps.AddVisual(StringTable.GetCachedString1533(), browserHost);
            // The browser docks on the left and the inspector on the right. The initial widths
            // (266 and 330) are above their MinimumSize widths (240 and 300).
            ps.Dock = DockSides.Left;
            ps.Size = new System.Drawing.Size(266, 600);
            // The admin preference is read only when the palette is created. Later changes go
            // through SetAllPalettesAutoRollUp.
            ApplyPanelAutoHide(ps);
            browserPalette = ps;
        }
        if (inspectorPalette == null)
        {
            var ps = new PaletteSet(StringTable.GetCachedString1534(), new Guid(StringTable.GetCachedString1535()))
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(300, 300)
            };
            inspectorHost = new ContentControl { Content = BuildInspectorContent() };
            ps.AddVisual(StringTable.GetCachedString1536(), inspectorHost);
            ps.Dock = DockSides.Right;
            ps.Size = new System.Drawing.Size(330, 600);
            ApplyPanelAutoHide(ps);
            inspectorPalette = ps;
        }
        // After this call both palettes have the same visibility.
        browserPalette.Visible = show;
        inspectorPalette.Visible = show;
    }
    /// <summary>
    /// Unsubscribes only documents this class attached. For any destroyed document it still clears
    /// the focus and selection items and requests a refresh.
    /// </summary>
    private static void OnDocumentToBeDestroyed(object? _, DocumentCollectionEventArgs e)
    {
        if (e.Document != null && attachedDocuments.Remove(e.Document))
        {
            e.Document.ImpliedSelectionChanged -= OnImpliedSelectionChanged;
            e.Document.CommandEnded -= OnCommandFinished;
            e.Document.CommandCancelled -= OnCommandFinished;
        }
        currentId = null;
        currentBoardId = null;
        selectionItems.Clear();
        RequestIdleRefresh();
    }
    /// <summary>
    /// Runs when a document's pickfirst selection changes. Senders that are not a Document are
    /// ignored.
    /// </summary>
    private static void OnImpliedSelectionChanged(object? sender, EventArgs e)
    {
        if (sender is Document doc) SyncSelection(doc);
    }
    /// <summary>
    /// Ending or cancelling a command can change product data in the drawing, so the palettes are
    /// rebuilt on the next idle.
    /// </summary>
    private static void OnCommandFinished(object? _, CommandEventArgs e) => RequestIdleRefresh();
    /// <summary>
    /// Add returns false for a document already in the set. This keeps handlers from being attached
    /// twice when both InitializeWorkbench and DocumentCreated pass the same document.
    /// </summary>
    private static void AttachDocument(Document doc)
    {
        if (!attachedDocuments.Add(doc)) return;
        doc.ImpliedSelectionChanged += OnImpliedSelectionChanged;
        doc.CommandEnded += OnCommandFinished;
        doc.CommandCancelled += OnCommandFinished;
    }
    /// <summary>
    /// Merges the PGP aliases over the fallback command names, loads the alias settings from their
    /// default path, reports any load error and registers the effective command map. The loaded
    /// Aliases is used even when an error is reported.
    /// </summary>
    public static void LoadNameMaps()
    {
        AutoCad = AutoCadNames.Merge(ReadPgpAliases(), AutoCadNames.Fallback);
        Aliases = Zennevio.Workbench.AliasSettings.Load(AliasSettings.DefaultPath);
        if (Aliases.LoadError.Length > 0) ShowMessage(Aliases.LoadError);
        CommandRegistry.RegisterCommands(Aliases.EffectiveMap(AutoCad));
    }
    /// <summary>
    /// Replaces the alias settings at run time: re-registers the commands, reloads the rail and the
    /// ribbon, prints a confirmation and, unless pushProfile is false, starts a background profile
    /// push.
    /// </summary>
    public static void ApplyAliasSettings(AliasSettings alias, bool pushProfile = true)
    {
        Aliases = alias;
        CommandRegistry.RegisterCommands(alias.EffectiveMap(AutoCad));
        workbench.Rail.LoadFrom(alias);
        RibbonBootstrap.BuildRibbonTab();
        ShowMessage(StringTable.GetCachedString1537());
        if (pushProfile) CloudSyncService.RunPushProfileInBackground();
    }
    /// <summary>
    /// Finds the PGP file through AutoCAD's file search against the working database. A missing
    /// path, a missing file or any exception yields an empty map, so Merge falls back entirely to
    /// the defaults.
    /// </summary>
    private static Dictionary<string, string> ReadPgpAliases()
    {
        try
        {
            Database db = HostApplicationServices.WorkingDatabase;
            var path = HostApplicationServices.Current.FindFile(StringTable.GetCachedString1538(), db, FindFileHint.Default);
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return AutoCadNames.ParsePgp(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
        }
        return new Dictionary<string, string>();
    }
    /// <summary>
    /// Runs a catalog feature in the active document by sending its internal command name. An
    /// unknown feature id or no active document makes it return without a message.
    /// </summary>
    public static void ExecuteFeature(string featureId)
    {
        var feature = FeatureCatalog.Find(featureId);
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (feature == null || doc == null) return;
        // Features whose internal command is not in the set are reported with their name and
        // stage. When Stage is empty, a default text is shown instead.
        if (!internalCommandNames.Contains(feature.Internal))
        {
            ShowMessage(StringTable.GetCachedString1539() + feature.Name + StringTable.GetCachedString1540() +
                (feature.Stage.Length > 0 ? feature.Stage : StringTable.GetCachedString1541()) + StringTable.GetCachedString1542());
            return;
        }
        // The command string wraps the internal name between two fixed strings. The flags activate
        // the document, do not wrap up an inactive document, and echo the command.
        doc.SendStringToExecute(StringTable.GetCachedString1543() + feature.Internal + StringTable.GetCachedString413(), true, false, true);
    }
    /// <summary>
    /// Reads the pickfirst selection and moves the inspector focus to the first picked entity that
    /// resolves to a product. A refresh is requested only when currentId or currentBoardId actually
    /// changes.
    /// </summary>
    private static void SyncSelection(Document doc)
    {
        try
        {
            PromptSelectionResult r = doc.Editor.SelectImplied();
            // With no implied selection, the current product stays in the inspector and only the
            // board focus is dropped.
            if (r.Status != PromptStatus.OK || r.Value == null)
            {
                if (currentBoardId != null)
                {
                    currentBoardId = null;
                    RequestIdleRefresh();
                }
                return;
            }

            using Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            // Entities that do not resolve to a product reference are skipped. The first one that
            // does decide the focus and ends the loop through the return below.
            foreach (ObjectId id in r.Value.GetObjectIds())
            {
                ProductReference reference = BoardEntityReader.ResolveProductRef(tr.GetObject(id, OpenMode.ForRead));
                if (reference == null) continue;
                // A board is focused when one entity is picked, or when every picked entity belongs
                // to the same board of the same product; otherwise the inspector shows the product
                // without a board focus group.
                var focusBoard = r.Value.Count == 1 || r.Value.GetObjectIds().All(o =>
                    BoardEntityReader.ResolveProductRef(tr.GetObject(o, OpenMode.ForRead)) is ProductReference other &&
                    other.ProductId == reference.ProductId && other.BoardId == reference.BoardId) ? reference.BoardId : null;
                // Example: after board B1 of product A was focused, picking two different boards
                // of A gives focusBoard null. currentBoardId then changes from B1 to null, so a
                // refresh is requested even though the product is the same.
                if (reference.ProductId != currentId || currentBoardId != focusBoard)
                {
                    currentId = reference.ProductId;
                    currentBoardId = focusBoard;
                    RequestIdleRefresh();
                }
                return;
            }

            // Entities were picked but none belongs to a product, so only the board focus is
            // cleared, as in the empty-selection case.
            if (currentBoardId != null)
            {
                currentBoardId = null;
                RequestIdleRefresh();
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
        }
    }
    /// <summary>
    /// Called after each committed edit. The count grows by one, but only the latest duration is
    /// kept.
    /// </summary>
    public static void RecordEditDuration(double ms)
    {
        editCount++;
        lastEditMs = ms;
    }
    /// <summary>
    /// Defers RefreshPalettes to AutoCAD's next Idle event. Any number of calls before that event
    /// produce a single refresh.
    /// </summary>
    public static void RequestIdleRefresh()
    {
        if (refreshPending) return;
        refreshPending = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }
    /// <summary>
    /// The handler unsubscribes and clears the flag before refreshing. A refresh that itself calls
    /// RequestIdleRefresh therefore schedules a new Idle pass instead of being dropped. Refresh
    /// errors are only traced.
    /// </summary>
    private static void OnIdle(object? sender, EventArgs e)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        refreshPending = false;
        try
        {
            RefreshPalettes();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }
    /// <summary>
    /// Rebuilds all palette data from the active drawing. It collects every product, works out the
    /// placed position of the focused product in its elevation group, then loads the browser, the
    /// status strip and the inspector. With no active document the inspector is cleared and the
    /// browser emptied.
    /// </summary>
    private static void RefreshPalettes()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            workbench.Inspector.Clear();
            workbench.Browser.Load([], 0);
            return;
        }
        Database db = doc.Database;
        var products = new List<Product>();
        ElevationGroup? group = null;
        double placedX = 0, placedZ = 0;
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Keys starting with a fixed prefix, and products with no drawn entries, are skipped.
            // A key whose ReadProduct result is null is left out as well.
            foreach (var productId in ProductStore.EnumerateProductKeys(db, tr).ToList())
            {
                if (productId.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal) ||
                    !ProductDrawer.HasAnyEntries(db, tr, productId)) continue;
                Product product = ProductStore.ReadProduct(db, tr, productId);
                if (product != null) products.Add(product);
            }
            // The elevation group is looked up by the focused product's id. When the group exists,
            // the product's computed place gives the X and Z passed to LoadInspector; otherwise
            // both stay 0.
            if (!string.IsNullOrEmpty(currentId))
            {
                group = ElevationRepository.FindByName(db, tr, currentId);
                if (group != null)
                {
                    var byId = products.ToDictionary(p => p.Id, StringComparer.Ordinal);
                    MemberPlace mp = ElevationEngine.Compute(group, byId).Find(currentId);
                    ElevationMember me = group.Find(currentId);
                    if (mp != null && me != null)
                    {
                        // A left panel shifts X by the group's panel thickness. For example, a
                        // place X of 1200 with a panel thickness of 18 gives placedX 1182.
                        placedX = mp.X - (me.LeftPanel ? group.PanelThickness : 0);
                        placedZ = mp.Z;
                    }
                }
            }
        }
        // The status strip receives the total of products, boards and holes summed over all
        // collected products, plus the last edit time and the edit count.
        workbench.Browser.Load(BuildProductNodes(products), products.Count);
        workbench.Browser.SelectedId = currentId;
        workbench.Status.Update(
            products.Count,
            products.Sum(p => p.Boards.Count),
            products.Sum(p => p.Holes.Count),
            lastEditMs,
            editCount,
            -1,
            kernelOn: true);

        // Only a product in the collected list can be inspected. A currentId for a product that
        // was skipped or is gone clears the inspector.
        Product? p0 = products.FirstOrDefault(p => p.Id == currentId);
        if (p0 == null)
        {
            workbench.Inspector.Clear();
            return;
        }
        LoadInspector(p0, group, placedX, placedZ);
    }
    /// <summary>
    /// Groups products by display name, sorted by key, into parent nodes whose badge is the group
    /// count. Each child is named by the suffix of its product name, or by the spec name (or a
    /// default) when the suffix is empty. Suffixes shared within a group get a running number: two
    /// products with suffix A become A, a separator and 1, then A, the separator and 2.
    /// </summary>
    private static List<ProductNode> BuildProductNodes(List<Product> products)
    {
        var nodes = new List<ProductNode>();
        foreach (var grp in products.GroupBy(GetProductDisplayName).OrderBy(g => g.Key))
        {
            var node = new ProductNode
            {
                Name = grp.Key,
                Badge = grp.Count().ToString(CultureInfo.InvariantCulture)
            };
            // Collisions are detected on the raw name suffix, before the empty-suffix fallback
            // applied below.
            var collided = grp.GroupBy(p => ProductNames.Split(p.Name).Item2).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            var seen = new Dictionary<string, int>();
            foreach (Product p in grp)
            {
                var spec = p.Cabinet;
                var suffix = ProductNames.Split(p.Name).Item2;
                if (suffix.Length == 0) suffix = spec?.Name ?? StringTable.GetCachedString1544();
                var disp = suffix;
                if (collided.Contains(suffix))
                {
                    // The counter starts at 1 for the first product with a colliding suffix and
                    // increases in product order within the group.
                    seen[suffix] = seen.TryGetValue(suffix, out var n) ? n + 1 : 1;
                    disp = $"{suffix}{StringTable.GetCachedString413()}{seen[suffix]}";
                }
                // The badge is the spec width in the shared millimetre format. HasOverride marks a
                // product with any overridden parameter, and only the focused product starts
                // expanded.
                var child = new ProductNode
                {
                    Id = p.Id,
                    Selectable = true,
                    Expanded = p.Id == currentId,
                    FullName = p.Name,
                    Name = disp,
                    Badge = spec != null ? spec.Width.ToString(StringTable.GetCachedString22(), CultureInfo.InvariantCulture) : StringTable.GetCachedString2(),
                    HasOverride = spec != null && CabinetEditor.Describe(p).Any(it => it.State == Zennevio.Core.ParamState.Override)
                };
                // Adds one child per board role. A single board shows its own name; several show
                // the role name and the count. The badge is the smallest of the first board's
                // three sizes. The role is flagged when any of its boards is tweaked in the spec
                // or was added.
                foreach (var role in p.Boards.GroupBy(b => b.Role))
                {
                    Board first = role.First();
                    child.Children.Add(new ProductNode
                    {
                        Name = role.Count() > 1 ? $"{GetRoleName(role.Key)}{StringTable.GetCachedString1545()}{role.Count()}" : first.Name,
                        Badge = FormatMm(Math.Min(first.Size(Axis.X), Math.Min(first.Size(Axis.Y), first.Size(Axis.Z)))),
                        HasOverride = spec != null && role.Any(b => spec.Tweaks.ContainsKey(b.Id) || CabinetIds.IsAdded(b.Id))
                    });
                }
                node.Children.Add(child);
            }
            nodes.Add(node);
        }
        return nodes;
    }
    /// <summary>
    /// Maps each role to a label. Both side roles share one label, and unlisted roles fall back to
    /// the same text used as the boards-tab title.
    /// </summary>
    private static string GetRoleName(BoardRole role) => role switch
    {
        BoardRole.SideLeft or BoardRole.SideRight => StringTable.GetCachedString289(),
        BoardRole.Top => StringTable.GetCachedString291(),
        BoardRole.Bottom => StringTable.GetCachedString285(),
        BoardRole.Back => StringTable.GetCachedString287(),
        BoardRole.Divider => StringTable.GetCachedString32(),
        BoardRole.Shelf => StringTable.GetCachedString35(),
        BoardRole.DividerL => StringTable.GetCachedString1357(),
        BoardRole.DividerR => StringTable.GetCachedString1546(),
        BoardRole.Door => StringTable.GetCachedString1355(),
        BoardRole.Machining => StringTable.GetCachedString1547(),
        BoardRole.Filler => StringTable.GetCachedString1548(),
        BoardRole.LowerFrame => StringTable.GetCachedString1549(),
        BoardRole.Bracket => StringTable.GetCachedString1550(),
        BoardRole.Texture => StringTable.GetCachedString1551(),
        _ => StringTable.GetCachedString1552()
    };
    /// <summary>
    /// Builds the header (dimensions, chips, status line) and the tabs for one product and loads
    /// them into the inspector. Products with a template spec get parameter, boards, spaces and
    /// advanced tabs; others get only a boards tab. Every product gets a views tab last. Groups
    /// inserted at index 0 of the first tab stack in reverse order: warnings end up above the
    /// selection items, which end up above the board focus group.
    /// </summary>
    private static void LoadInspector(Product p, ElevationGroup? group = null, double placedX = 0, double placedZ = 0)
    {
        var spec = p.Cabinet;
        var sep = StringTable.GetCachedString23();
        string dims;
        if (spec != null)
        {
            // 입면 그룹을 알면 입면선 상의 외형 치수, 모르면 자기 몸통.
            var me = group?.Find(p.Id);
            var ext = group != null && me != null
                ? ElevationEngine.ComputeOuterExtent(group, me, spec, placedX, placedZ)
                : new ElevationEngine.OuterExtent(spec.Width, spec.Depth, spec.Height, 0, 0, 0);
            // The outer dimensions are joined in width, depth, height order with one separator.
            dims = FormatMm(ext.TotalW) + sep + FormatMm(ext.TotalD) + sep + FormatMm(ext.TotalH);
        }
        else
        {
            // Without a template spec, the first board's size is shown as the product size, or a
            // default text when there are no boards.
            dims = p.Boards.Count > 0
                ? FormatMm(p.Boards[0].Size(Axis.X)) + sep + FormatMm(p.Boards[0].Size(Axis.Y)) + sep + FormatMm(p.Boards[0].Size(Axis.Z))
                : StringTable.GetCachedString2();
        }
        IReadOnlyList<ParamInfo> all = spec == null
            ? Array.Empty<ParamInfo>()
            : CabinetEditor.Describe(p);
        // Counts overridden parameters. The accent chip for it appears only when the count is
        // above zero.
        var overrides = all.Count(it => it.State == Zennevio.Core.ParamState.Override);
        var chips = new List<Chip>
        {
            new(StringTable.GetCachedString1553(), ChipKind.Muted)
        };
        chips.Add(new Chip($"{StringTable.GetCachedString1554()}{p.Boards.Count}{StringTable.GetCachedString1555()}{p.Holes.Count}", ChipKind.Normal));
        if (overrides > 0) chips.Add(new Chip($"{overrides}{StringTable.GetCachedString1556()}", ChipKind.Accent));
        if (p.Warnings.Count > 0) chips.Add(new Chip($"{p.Warnings.Count}{StringTable.GetCachedString1557()}", ChipKind.Accent));
        // With a spec, the status line shows template name, template version and revision; without
        // one, a fixed label and the revision.
        var status = spec != null
            ? $"{spec.Name}{StringTable.GetCachedString1559()}{spec.TemplateVersion}{StringTable.GetCachedString1560()}{p.Revision}"
            : $"{StringTable.GetCachedString1558()}{p.Revision}";

        var tabs = new List<InspectorTab>();
        if (spec != null)
        {
            var key = new ParamGroup { Title = StringTable.GetCachedString1561(), Note = StringTable.GetCachedString1562() + FormatMm(spec.Limits.MinWidth) + StringTable.GetCachedString27() + FormatMm(spec.Limits.MaxWidth) };
            var standard = new ParamGroup { Title = StringTable.GetCachedString1563() };
            var moves = new ParamGroup { Title = StringTable.GetCachedString1564() };
            var shelves = new ParamGroup { Title = StringTable.GetCachedString35(), Note = $"{p.Boards.Count(b => b.Role == BoardRole.Shelf)}{StringTable.GetCachedString1489()}" };
            var swaps = new ParamGroup { Title = StringTable.GetCachedString1565(), Note = StringTable.GetCachedString1566() };
            var other = new ParamGroup { Title = StringTable.GetCachedString1567() };
            var clauses = new ParamGroup { Title = StringTable.GetCachedString1568(), Note = StringTable.GetCachedString1569() };
            // Each parameter goes to the first group whose test matches, in this order. A key with
            // a colon that matches no earlier test lands in swaps. A key that matches nothing goes
            // to the standard group.
            foreach (ParamInfo it in all)
            {
                var row = ToParamRow(it);
                if (it.Key == StringTable.GetCachedString566() || it.Key == StringTable.GetCachedString567() ||
                    it.Key == StringTable.GetCachedString568() || it.Key == StringTable.GetCachedString268())
                    key.Rows.Add(row);
                else if (it.Key == StringTable.GetCachedString181() || it.Key.StartsWith(StringTable.GetCachedString388(), StringComparison.Ordinal))
                    standard.Rows.Add(row);
                else if (it.Key.StartsWith(StringTable.GetCachedString1570(), StringComparison.Ordinal) || it.Key.StartsWith(StringTable.GetCachedString1571(), StringComparison.Ordinal))
                    moves.Rows.Add(row);
                else if (it.Key.StartsWith(StringTable.GetCachedString262(), StringComparison.Ordinal) || it.Key.StartsWith(StringTable.GetCachedString1572(), StringComparison.Ordinal))
                    shelves.Rows.Add(row);
                else if (it.Key.IndexOf(':') >= 0)
                    swaps.Rows.Add(row);
                else if (it.Key.StartsWith(StringTable.GetCachedString1573(), StringComparison.Ordinal))
                    clauses.Rows.Add(row);
                else if (it.Key.StartsWith(StringTable.GetCachedString645(), StringComparison.Ordinal))
                    other.Rows.Add(row);
                else
                    standard.Rows.Add(row);
            }
            // Swaps is added only when it has rows. The key, standard, moves and shelves groups
            // are added even when empty.
            var paramsTab = new InspectorTab { Title = StringTable.GetCachedString888(), Groups = [key, standard, moves, shelves] };
            if (swaps.Rows.Count > 0) paramsTab.Groups.Add(swaps);
            tabs.Add(paramsTab);
            tabs.Add(BuildBoardsTab(p));
            tabs.Add(BuildSpacesTab(p));
            // Hole counts grouped by kind, one read-only row per kind.
            var advanced = new ParamGroup
            {
                Title = StringTable.GetCachedString1574(),
                Rows = p.Holes.GroupBy(h => h.Kind).Select(g => new ParamRow
                {
                    Key = $"{StringTable.GetCachedString1871()}{g.Key}",
                    Label = Hole.KindName(g.Key),
                    Value = $"{g.Count()}{StringTable.GetCachedString91()}",
                    Editable = false
                }).ToList()
            };
            tabs.Add(new InspectorTab { Title = StringTable.GetCachedString1575(), Groups = [other, clauses, advanced] });
        }
        else
        {
            tabs.Add(BuildBoardsTab(p));
        }

        // Board focus applies only to template products. The inspector is switched to the first
        // tab, which holds the inserted group.
        if (spec != null && currentBoardId != null)
        {
            ParamGroup? focusBoard = BuildFocusGroup(p, currentBoardId);
            if (focusBoard != null)
            {
                tabs[0].Groups.Insert(0, focusBoard);
                workbench.Inspector.SelectedTab = 0;
            }
        }

        tabs.Add(BuildViewsTab(p));
        // tabs[0] is the parameter tab for template products and the boards tab otherwise, so
        // selection items and warnings go on whichever tab comes first. An item row is clickable
        // only when it carries a board id.
        var itemRows = selectionItems.Where(it => it.Id == p.Id).ToList();
        if (itemRows.Count > 0)
            tabs[0].Groups.Insert(0, new ParamGroup
            {
                Title = StringTable.GetCachedString1576(),
                Note = StringTable.GetCachedString1577(),
                Rows = itemRows.Select((it, i) => new ParamRow
                {
                    Key = $"{StringTable.GetCachedString1873()}{i}",
                    Label = StringTable.GetCachedString1874(),
                    Value = it.Name,
                    Editable = false,
                    OnClick = it.Board != null ? () => FocusBoard(p.Id, it.Board) : null
                }).ToList()
            });
        if (p.Warnings.Count > 0)
            tabs[0].Groups.Insert(0, new ParamGroup
            {
                Title = StringTable.GetCachedString1578(),
                Rows = p.Warnings.Select((w, i) => new ParamRow { Key = $"{StringTable.GetCachedString1872()}{i}", Label = StringTable.GetCachedString1578(), Value = w, Editable = false }).ToList()
            });
        // The inspector gets everything in one call, replacing what it showed before.
        workbench.Inspector.Load(p.Id, p.Name, status, dims, chips, tabs);
    }
    /// <summary>
    /// Replaces the selection list and focuses the given product, or else the first item's product.
    /// It then prints the feedback and schedules a refresh. With no focused id and no items,
    /// currentId stays as it was.
    /// </summary>
    public static void ShowProductSelection(string? focusedProductId, List<(string Id, string Board, string Name)> items, string feedback)
    {
        selectionItems.Clear();
        selectionItems.AddRange(items);
        if (!string.IsNullOrEmpty(focusedProductId)) currentId = focusedProductId;
        else if (items.Count > 0) currentId = items[0].Id;
        ShowMessage(feedback);
        RequestIdleRefresh();
    }
    /// <summary>
    /// Focuses one board. It sets the current ids, selects the drawn entities whose page-map key
    /// contains the board id with the delimiter on both sides, and refreshes. The delimiters keep
    /// an id such as B1 from matching B10.
    /// </summary>
    private static void FocusBoard(string id, string boardId)
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        currentId = id;
        currentBoardId = boardId;
        try
        {
            var ids = new List<ObjectId>();
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                foreach (KeyValuePair<string, string> m in ProductStore.ReadPageMap(doc.Database, tr, id))
                    if (m.Key.Contains(StringTable.GetCachedString448() + boardId + StringTable.GetCachedString448()) &&
                        ProductDrawer.TryGetEntityId(doc.Database, m.Value, out ObjectId oid))
                        ids.Add(oid);
            if (ids.Count > 0)
            {
                // The document lock is held only around SetImpliedSelection. UpdateScreen runs
                // after it is released.
                using (doc.LockDocument())
                    doc.Editor.SetImpliedSelection(ids.ToArray());
                doc.Editor.UpdateScreen();
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
        }
        // A refresh is requested even when no entity was found or the lookup failed, so the
        // inspector still follows the new ids.
        RequestIdleRefresh();
    }
    /// <summary>
    /// Builds the inspector group for the focused item. An id with the hole prefix names a hole:
    /// its size and owner board are listed, and visible-patch holes get two editable distances to
    /// the owner's bottom and top faces. Any other id names a board, shown with an editable
    /// thickness and, for shelves, a height offset. An unknown id returns null, and then no group
    /// is inserted.
    /// </summary>
    private static ParamGroup? BuildFocusGroup(Product p, string boardId)
    {
        var holePrefix = StringTable.GetCachedString1579();
        if (boardId.StartsWith(holePrefix, StringComparison.Ordinal))
        {
            Hole? hole = p.Holes.FirstOrDefault(h => h.Id == boardId.Substring(holePrefix.Length));
            if (hole == null) return null;
            Board? owner = p.FindBoard(hole.BoardId);
            var drill = new ParamGroup { Title = StringTable.GetCachedString1580() + Hole.KindName(hole.Kind), Note = StringTable.GetCachedString1581() };
            drill.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1582(), Label = StringTable.GetCachedString1583(), Value = StringTable.GetCachedString1584() + FormatMm(hole.Diameter) + StringTable.GetCachedString1370() + FormatMm(hole.Depth), Editable = false });
            if (owner != null)
                drill.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1585(), Label = StringTable.GetCachedString1586(), Value = owner.Name, Editable = false });
            if (hole.Kind == HoleKind.VisiblePatch && owner != null)
            {
                Zennevio.Workbench.ParamState st = hole.State == Zennevio.Core.ParamState.Override ? Zennevio.Workbench.ParamState.Override : Zennevio.Workbench.ParamState.Normal;
                // Example: an owner spanning Z 0 to 720 with a hole center at Z 100 shows 100 from
                // the bottom and 620 from the top.
                drill.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1587() + hole.Group, Label = StringTable.GetCachedString1588(), Value = FormatMm(hole.Center.Z - owner.Min.Z), Unit = StringTable.GetCachedString152(), State = st, Editable = true });
                drill.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1589() + hole.Group, Label = StringTable.GetCachedString1590(), Value = FormatMm(owner.Max.Z - hole.Center.Z), Unit = StringTable.GetCachedString152(), State = st, Editable = true });
            }
            return drill;
        }
        Board? b = p.FindBoard(boardId);
        if (b == null) return null;
        // The thickness axis is the axis with the smallest size. Sizes X 600, Y 18 and Z 400 pick
        // Y.
        Axis thick = Utility.GetEnumValues<Axis>().OrderBy(axis => b.Size(axis)).First();
        var sep = StringTable.GetCachedString23();
        var group = new ParamGroup { Title = StringTable.GetCachedString1591() + b.Name, Note = FormatMm(b.Size(Axis.X)) + sep + FormatMm(b.Size(Axis.Y)) + sep + FormatMm(b.Size(Axis.Z)) };
        group.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1592() + b.Id, Label = StringTable.GetCachedString30(), Value = FormatMm(b.Size(thick)), Unit = StringTable.GetCachedString152(), Editable = true });
        // The shelf offset is the shelf's bottom Z minus the value CabinetEditor.BelowTop returns
        // for this shelf.
        if (b.Role == BoardRole.Shelf)
            group.Rows.Add(new ParamRow { Key = StringTable.GetCachedString1572() + b.Id, Label = StringTable.GetCachedString1593(), Value = FormatMm(b.Min.Z - CabinetEditor.BelowTop(p, b)), Unit = StringTable.GetCachedString152(), Editable = true });
        return group;
    }
    /// <summary>
    /// Turns an engine parameter into a row. Two keys get fixed choice lists whose texts
    /// CommitParam maps back to numbers. Only the excluded key gets a hint text.
    /// </summary>
    private static ParamRow ToParamRow(ParamInfo it)
    {
        string[]? suggest;
        if (it.Key == StringTable.GetCachedString678())
            suggest = new[] { StringTable.GetCachedString475(), StringTable.GetCachedString477() };
        else if (it.Key == StringTable.GetCachedString674())
            suggest = new[] { StringTable.GetCachedString469(), StringTable.GetCachedString471(), StringTable.GetCachedString473() };
        else
            suggest = null;
        // && binds tighter than ||. A row is editable when its key is not the excluded key and has
        // no colon. It is also editable when the key starts with the prefix used for the shelf row
        // key in BuildFocusGroup, even if it has a colon.
        var editable = it.Key != StringTable.GetCachedString268() && it.Key.IndexOf(':') < 0 || it.Key.StartsWith(StringTable.GetCachedString1572(), StringComparison.Ordinal);
        return new ParamRow
        {
            Key = it.Key,
            Label = it.Label,
            Value = it.Value,
            State = (Zennevio.Workbench.ParamState)it.State,
            Editable = editable,
            Choices = suggest,
            Hint = it.Key == StringTable.GetCachedString268() ? StringTable.GetCachedString1594() : StringTable.GetCachedString2()
        };
    }
    /// <summary>
    /// Lists every board with its three sizes. A board is marked overridden when the spec tweaks it
    /// or it was added. Clicking a row focuses that board.
    /// </summary>
    private static InspectorTab BuildBoardsTab(Product p)
    {
        var spec = p.Cabinet;
        var sep = StringTable.GetCachedString23();
        var boards = new ParamGroup { Title = StringTable.GetCachedString1552(), Note = $"{p.Boards.Count}{StringTable.GetCachedString1595()}" };
        foreach (Board b in p.Boards)
        {
            bool dirty = spec != null && (spec.Tweaks.ContainsKey(b.Id) || CabinetIds.IsAdded(b.Id));
            // Each row's click handler captures this id together with the product id.
            var boardId = b.Id;
            boards.Rows.Add(new ParamRow
            {
                Key = StringTable.GetCachedString1596() + boardId,
                Label = b.Name,
                Editable = false,
                Value = FormatMm(b.Size(Axis.X)) + sep + FormatMm(b.Size(Axis.Y)) + sep + FormatMm(b.Size(Axis.Z)),
                State = dirty ? Zennevio.Workbench.ParamState.Override : Zennevio.Workbench.ParamState.Normal,
                OnClick = () => FocusBoard(p.Id, boardId)
            });
        }
        return new InspectorTab { Title = StringTable.GetCachedString37(), Groups = [boards] };
    }
    /// <summary>
    /// Uses the stored space tree, or builds one when it is absent. Only its leaf cells are listed,
    /// in depth-first order; keys count from 0 and labels from 1.
    /// </summary>
    private static InspectorTab BuildSpacesTab(Product p)
    {
        SpaceNode tree = p.SpaceTree ?? SpaceTreeBuilder.Build(p);
        var cells = new List<SpaceNode>();
        CollectLeafSpaces(tree, cells);
        var sep = StringTable.GetCachedString23();
        var verify = new ParamGroup { Title = StringTable.GetCachedString1597(), Note = $"{cells.Count}{StringTable.GetCachedString1598()}" };
        for (int i = 0; i < cells.Count; i++)
        {
            SpaceNode c = cells[i];
            verify.Rows.Add(new ParamRow
            {
                Key = StringTable.GetCachedString1599() + i.ToString(),
                Label = $"{StringTable.GetCachedString1600()}{i + 1}{StringTable.GetCachedString1598()}",
                Editable = false,
                Value = FormatMm(c.Size(Axis.X)) + sep + FormatMm(c.Size(Axis.Y)) + sep + FormatMm(c.Size(Axis.Z)),
                State = Zennevio.Workbench.ParamState.Normal
            });
        }
        return new InspectorTab { Title = StringTable.GetCachedString1601(), Groups = [verify] };
    }
    /// <summary>
    /// Each view shows its kind name. A view without a CutAt value adds a suffix when doors are
    /// hidden; one with CutAt appends the cut position in millimetres.
    /// </summary>
    private static InspectorTab BuildViewsTab(Product p)
    {
        var g = new ParamGroup { Title = StringTable.GetCachedString1602(), Note = $"{p.Views.Count}{StringTable.GetCachedString91()}" };
        foreach (ViewPlacement v in p.Views)
            g.Rows.Add(new ParamRow
            {
                Key = StringTable.GetCachedString1603() + v.Key,
                Label = string.IsNullOrEmpty(v.Label) ? v.Key : v.Label,
                Editable = false,
                Value = v.CutAt == null
                    ? ViewAxes.Name(v.Kind) + (v.ShowDoors ? StringTable.GetCachedString2() : StringTable.GetCachedString1604())
                    : ViewAxes.Name(v.Kind) + StringTable.GetCachedString1605() + FormatMm(v.CutAt.Value)
            });
        return new InspectorTab { Title = StringTable.GetCachedString1602(), Groups = [g] };
    }
    /// <summary>
    /// Turns the inspector text into a number. The two choice keys map their choice texts to 0 or
    /// 1, and 0, 1 or 2; any other text gives 0. Other keys must parse as invariant-culture floats,
    /// so 12.5 is accepted and 12,5 is rejected.
    /// </summary>
    private static CommitResult CommitParam(string id, string key, string text)
    {
        // Each edit is checked against the license first. A refusal returns a failed result
        // without touching the drawing.
        if (!LicenseHost.Ensure(StringTable.GetCachedString528())) return new CommitResult(false, StringTable.GetCachedString1606());
        double value;
        if (key == StringTable.GetCachedString678())
            value = text == StringTable.GetCachedString477() ? 1 : 0;
        else if (key == StringTable.GetCachedString674())
            value = text == StringTable.GetCachedString471() ? 1 : text == StringTable.GetCachedString473() ? 2 : 0;
        else if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return new CommitResult(false, StringTable.GetCachedString1607() + text + StringTable.GetCachedString1608());
        return ApplyEdit(id, p => CabinetEditor.Set(p, key, value));
    }
    private static CommitResult RestoreParam(string id, string key)
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString573())) return new CommitResult(false, StringTable.GetCachedString1609());
        return ApplyEdit(id, p => CabinetEditor.RestoreFollow(p, key));
    }
    /// <summary>
    /// Shared edit pipeline. It reads the product in a write transaction under the document lock,
    /// runs the edit, and on success writes, redraws and syncs the elevation before committing. An
    /// early return disposes the transaction without Commit, so the drawing is left unchanged.
    /// </summary>
    private static CommitResult ApplyEdit(string id, Func<Product, EditOutcome> run)
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, StringTable.GetCachedString5());
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Product p = ProductStore.ReadProduct(doc.Database, tr, id);
                if (p == null) return new CommitResult(false, StringTable.GetCachedString1610());
                if (p.Cabinet == null) return new CommitResult(false, StringTable.GetCachedString1611());
                EditOutcome outcome = run(p);
                if (!outcome.Ok) return new CommitResult(false, outcome.Message + StringTable.GetCachedString1612());
                // EditCache is suspended only around the three writes and is restored in finally,
                // even if one of them throws.
                EditCache.Suspended = true;
                try
                {
                    ProductStore.WriteProduct(doc.Database, tr, outcome.Result);
                    ProductDrawer.DrawProduct(doc.Database, tr, outcome.Result, false, false, null);
                    // Elevation sync receives both the product as read and the edited result.
                    ElevationSynchronizer.SyncProductElevation(doc.Database, tr, doc.Editor, p, outcome.Result);
                }
                finally
                {
                    EditCache.Suspended = false;
                }
                tr.Commit();
                // The timing covers reading through commit. The returned message is the edit's
                // message plus any warnings joined with a separator.
                RecordEditDuration(sw.Elapsed.TotalMilliseconds);
                doc.Editor.UpdateScreen();
                var warnings = outcome.Result.Warnings.Count > 0 ? StringTable.GetCachedString1613() + string.Join(StringTable.GetCachedString728(), outcome.Result.Warnings) : StringTable.GetCachedString2();
                RequestIdleRefresh();
                return new CommitResult(true, outcome.Message + warnings);
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
            return new CommitResult(false, StringTable.GetCachedString1614() + e.Message);
        }
    }
    /// <summary>
    /// Returns null on success or when nothing changed, and an error text otherwise. A trimmed name
    /// equal to the current one returns before any write, so the revision is bumped only on a real
    /// rename.
    /// </summary>
    private static string? RenameProduct(string id, string next)
    {
        if (!LicenseHost.Ensure(StringTable.GetCachedString528())) return StringTable.GetCachedString1615();
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return StringTable.GetCachedString5();
        next = (next ?? StringTable.GetCachedString2()).Trim();
        // A null name becomes the default text before trimming, and a name that is empty after
        // trimming is rejected.
        if (next.Length == 0) return StringTable.GetCachedString1616();
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Product p = ProductStore.ReadProduct(doc.Database, tr, id);
                if (p == null) return StringTable.GetCachedString1610();
                var previous = p.Name;
                if (previous == next) return null;
                p.Name = next;
                p.Revision++;
                EditCache.Suspended = true;
                try
                {
                    ProductStore.WriteProduct(doc.Database, tr, p);
                }
                finally
                {
                    EditCache.Suspended = false;
                }
                tr.Commit();
                ShowMessage(StringTable.GetCachedString1617() + previous + StringTable.GetCachedString1618() + next);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return StringTable.GetCachedString1619() + ex.Message;
        }
        // Reached only after a successful commit; the error paths and the unchanged-name case
        // return earlier without a refresh.
        RequestIdleRefresh();
        return null;
    }
    /// <summary>
    /// Focuses the product with no board and selects every drawn entity in its page map. Handles
    /// that cannot be resolved to an entity are skipped.
    /// </summary>
    private static void SelectProduct(string id)
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        currentBoardId = null;
        currentId = id;
        try
        {
            var ids = new List<ObjectId>();
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                foreach (string handle in ProductStore.ReadPageMap(doc.Database, tr, id).Values)
                    if (ProductDrawer.TryGetEntityId(doc.Database, handle, out ObjectId oid)) ids.Add(oid);
            if (ids.Count > 0)
            {
                using (doc.LockDocument())
                    doc.Editor.SetImpliedSelection(ids.ToArray());
                doc.Editor.UpdateScreen();
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
        }
        RequestIdleRefresh();
    }
    /// <summary>
    /// Returns 0, which selects the dark theme, when the system variable cannot be read or
    /// converted.
    /// </summary>
    private static int GetUiTheme()
    {
        try
        {
            return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringTable.GetCachedString1620()), CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }
    /// <summary>
    /// Writes to the active document's command line after a fixed prefix. Without an active
    /// document nothing is written, and errors are only traced.
    /// </summary>
    public static void ShowMessage(string message)
    {
        try
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(StringTable.GetCachedString127() + message);
        }
        catch (Exception e)
        {
            Trace.WriteLine(e);
        }
    }
    /// <summary>
    /// Every millimetre value uses one format string with the invariant culture, so the decimal
    /// separator does not follow the user's locale.
    /// </summary>
    private static string FormatMm(double v)
    {
        return v.ToString(StringTable.GetCachedString22(), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns the product name prefix when it is not empty, else the cabinet spec name, else a
    /// default text. BuildProductNodes groups the browser by this value.
    /// </summary>
    internal static string GetProductDisplayName(Product p)
    {
        var name = ProductNames.Split(p.Name).Item1;
        if (name.Length > 0) return name;
        return p.Cabinet?.Name ?? StringTable.GetCachedString1628();
    }
    /// <summary>
    /// Depth-first walk that collects nodes with no children. A null node adds nothing.
    /// </summary>
    private static void CollectLeafSpaces(SpaceNode node, List<SpaceNode> leafSpaces)
    {
        if (node == null) return;
        if (node.Children.Count == 0)
        {
            leafSpaces.Add(node);
            return;
        }
        foreach (SpaceNode child in node.Children) CollectLeafSpaces(child, leafSpaces);
    }
}
