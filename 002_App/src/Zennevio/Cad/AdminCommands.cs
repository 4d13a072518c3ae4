/*
 * Runs an AutoCAD command that checks the license, opens a modal admin window and connects each of
 * its host callbacks to drawing data, the template catalog, module capture, the license server and
 * update handling. Callbacks that must work on the drawing after the window is gone only record an
 * id or a module tuple in captured locals and close the window. Once ShowModalWindow returns,
 * these slots are checked in a fixed order and only the first one set is carried out. The
 * remaining callbacks act at once inside document locks and transactions and report back through a
 * CommitResult flag and message. Any exception while building or showing the window is traced and
 * written to the palette log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using App.Capture;
using App.Strings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.License;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Window = System.Windows.Window;

namespace Zennevio.Cad;

/// <summary>
/// 관리자 콘솔 AutoCAD 셸. UI는 Zennevio.Workbench.Admin 이 맡고
/// 이 호스트는 라이선스 확인과 AutoCAD 브리지만 제공한다. 요청된 페이지가 있으면
/// ShowPage 로 해당 페이지에서 시작하고, 창이 닫힌 뒤 고른 삽입·열기 작업을 도면에 수행한다.
/// 작업할 도면이 없으면 그리지 않고 안내한다.
/// </summary>
public sealed class AdminCommands
{
    /// <summary>
    /// Command entry point. If LicenseHost.Ensure returns false nothing opens. Page 0 leaves the
    /// window on its default page, because ShowPage is only called for a positive page.
    /// </summary>
    [CommandMethod("SJ2_ADMIN", CommandFlags.Modal)]
    public void Open()
    {
        if (!LicenseHost.Ensure(StringTable.StringAt6())) return;
        OpenAdminWindow(0);
    }

    /// <summary>
    /// ignoreFileDialogs is handed to AdminWindow and also changes page handling: with it set, only
    /// page 4 is redirected (to page 1) and every other page stays on the default.
    /// </summary>
    internal static void OpenAdminWindow(int page, bool ignoreFileDialogs = false)
    {
        try
        {
            // Declared before the host so the lambdas can capture it. It is assigned only after
            // the host is built, so the null-conditional Close calls do nothing if a callback
            // fires before that.
            AdminWindow window = null;
            // insertedTemplateId, pendingModule, openedElevationId and insertedElevationId are
            // read only after the modal window closes. If more than one is set, the if/else chain
            // acts on the first in the order template, module, opened elevation, inserted
            // elevation.
            string insertedTemplateId = null;
            (ModuleItem, string)? pendingModule = null;
            string openedElevationId = null;
            string insertedElevationId = null;
            AdminHost host = new AdminHost
            {
                Version = typeof(AdminCommands).Assembly.GetName().Version?.ToString() ?? StringTable.StringAt5(),
                ListElevations = () =>
                {
                    // With no active drawing the panel gets an empty list instead of an error.
                    Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                    if (doc == null) return System.Array.Empty<ElevationPanelGroup>();
                    Database db = doc.Database;
                    // A read-only open/close transaction. It is disposed without Commit, because
                    // nothing is written.
                    using var tr = db.TransactionManager.StartOpenCloseTransaction();
                    var list = new System.Collections.Generic.List<ElevationPanelGroup>();
                    foreach (ElevationGroup group in ElevationStore.LoadAll(db, tr))
                    {
                        // Keyed by product id, so a product listed twice in one group is loaded
                        // only once.
                        var products = new System.Collections.Generic.Dictionary<string, Product>();
                        foreach (ElevationMember located in group.Members)
                        {
                            // Members whose product BoardWriter.IsLinked rejects are skipped, as
                            // are products that fail to load.
                            if (!BoardWriter.IsLinked(db, tr, located.ProductId)) continue;
                            Product p = ProductStore.Load(db, tr, located.ProductId);
                            if (p != null) products[p.Id] = p;
                        }
                        // A group with no usable product is left out of the list entirely.
                        if (products.Count == 0) continue;
                        // The layout is computed on a clone with unusable members removed. For
                        // members A, B and C where B is unlinked, the stored group keeps all
                        // three, but the layout and the panel show only A and C.
                        ElevationGroup active = group.Clone();
                        active.Members.RemoveAll(m => !products.ContainsKey(m.ProductId));
                        ElevationLayout layout = ElevationEngine.Compute(active, products);
                        var members = layout.Places.Select(p => new ElevationPanelMember(p.ProductId, products[p.ProductId].Name, ElevationGroup.LayerName(p.Layer), p.X, p.Z, p.Width, p.Height)).ToArray();
                        // The left trim comes from the group and the right trim from the computed
                        // layout. The last argument joins errors first, then warnings, into one
                        // string.
                        list.Add(new ElevationPanelGroup(
                            active.Id, active.Revision, active.Name, active.WallLength,
                            active.TopLine, active.LeftTrim, layout.RightTrimActual, members,
                            string.Join(StringTable.StringAt679(), layout.Errors.Concat(layout.Warnings))));
                    }
                    return list.ToArray();
                },
                MoveElevationBoundary = (id, revision, kind, field, value) =>
                {
                    // Rejects the move when no drawing is open.
                    Document owner = AcadApp.DocumentManager.MdiActiveDocument;
                    if (owner == null) return new CommitResult(false, StringTable.StringAt9());
                    using (owner.LockDocument())
                    using (Transaction tr = owner.Database.TransactionManager.StartTransaction())
                    {
                        ElevationGroup group = ElevationStore.LoadAll(owner.Database, tr)
                            .SingleOrDefault(g => g.Id == id);
                        // Optimistic check: the id must match exactly one stored group and the
                        // caller's revision must equal the stored revision. An edit based on a
                        // stale panel is therefore refused.
                        if (group == null || group.Revision != revision) return new CommitResult(false, StringTable.StringAt1544());
                        // Unlike ListElevations, every member product is loaded here, with no link
                        // check.
                        var products = new System.Collections.Generic.Dictionary<string, Product>();
                        foreach (ElevationMember located in group.Members)
                        {
                            Product p = ProductStore.Load(owner.Database, tr, located.ProductId);
                            if (p != null) products[p.Id] = p;
                        }
                        ElevationLayout layout = ElevationEngine.Compute(group, products);
                        // No boundary move is attempted while the current layout has errors.
                        if (!layout.Ok) return new CommitResult(false, string.Join(StringTable.StringAt679(), layout.Errors));
                        string error;
                        // MoveBoundary returns the edited group and reports problems through the
                        // out string. Any non-empty text aborts before anything is written.
                        ElevationGroup edited = ElevationEdit.MoveBoundary(group, layout, kind, value, out error, field);
                        if (error.Length > 0) return new CommitResult(false, error);
                        // Returning before Commit lets the disposed transaction discard partial
                        // changes. The false flag differs from InsertElevation, which passes true.
                        if (!ElevationSync.ApplyElevation(owner.Database, tr, owner.Editor, edited, false))
                            return new CommitResult(false, StringTable.StringAt1545());
                        // Committed only after every check passes. The screen update and palette
                        // refresh follow the commit.
                        tr.Commit();
                        owner.Editor.UpdateScreen();
                        PaletteHost.ScheduleRefresh();
                        return new CommitResult(true, StringTable.StringAt1546());
                    }
                },
                EditElevation = id =>
                {
                    // The document is read before the window closes. The command string is queued
                    // with SendStringToExecute and built by putting the id between two table
                    // strings.
                    Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                    ((Window)window)?.Close();
                    if (doc == null) return;
                    doc.SendStringToExecute(StringTable.StringAt1562() + id + StringTable.StringAt1453(), true, false, false);
                },
                OpenElevation = id =>
                {
                    // Only records the id and closes the window. ShowComposer runs after
                    // ShowModalWindow returns.
                    openedElevationId = id;
                    ((Window)window)?.Close();
                },
                InsertElevation = id =>
                {
                    // Records the id; the point prompt and the insert run after the window has
                    // closed.
                    insertedElevationId = id;
                    ((Window)window)?.Close();
                },
                DeleteElevation = DeleteElevation,
                OpenFolder = path =>
                {
                    // Makes sure the folder exists before it is shown. CreateDirectory does
                    // nothing if the folder is already there.
                    Directory.CreateDirectory(path);
                    // Starts the process named by a table string through the shell, with the path
                    // placed between two copies of the same table string.
                    Process.Start(new ProcessStartInfo(StringTable.StringAt1547(), StringTable.StringAt1548() + path + StringTable.StringAt1548()) { UseShellExecute = true });
                },
                Aliases = PaletteHost.Aliases,
                AutoCadNames = PaletteHost.AutoCad,
                ListTemplates = () => TemplateCatalog.All.Select(ToRow).ToList(),
                GetTemplate = id => TemplateCatalog.Find(id) is { } t ? Detail(t) : null,
                BendTest = id => TemplateCatalog.Find(id) is { } t ? ToReport(t) : null,
                NewTemplate = () =>
                {
                    // The catalog change is signalled only when the commit succeeds.
                    CommitResult result = CabinetTemplates.CommitTemplate(Draft(), true, false);
                    if (result.Ok) CatalogSync.NotifyChanged();
                    return result;
                },
                CopyTemplate = id =>
                {
                    CommitResult result = CopyTemplate(id);
                    if (result.Ok) CatalogSync.NotifyChanged();
                    return result;
                },
                EditTemplate = id =>
                {
                    // Unknown ids fail before any commit.
                    if (TemplateCatalog.Find(id) is not { } t)
                        return new CommitResult(false, StringTable.StringAt10());
                    // Built-in templates need an admin client. A null client counts as non-admin
                    // through the != true test. These are committed with the last flag true and
                    // without NotifyChanged.
                    if (TemplateCatalog.IsBuiltin(t.Id))
                    {
                        if (LicenseHost.Client?.IsAdmin != true)
                            return new CommitResult(false, StringTable.StringAt1549());
                        return CabinetTemplates.CommitTemplate(t.Clone(), false, true);
                    }
                    CommitResult result = CabinetTemplates.CommitTemplate(t.Clone(), false, false);
                    if (result.Ok) CatalogSync.NotifyChanged();
                    return result;
                },
                InsertTemplate = id =>
                {
                    // Reports success before any drawing happens. The real placement result is
                    // logged after the window closes.
                    insertedTemplateId = id;
                    ((Window)window)?.Close();
                    return new CommitResult(true, StringTable.StringAt1563());
                },
                CanEditSystemTemplates = LicenseHost.Client?.IsAdmin == true,
                SyncTemplates = () =>
                {
                    // Blocks the calling thread until the async sync finishes. GetResult rethrows
                    // the original exception rather than an AggregateException.
                    var (ok, message) = LicenseHost.SyncTemplatesAsync().GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                DeleteTemplate = id =>
                {
                    // Built-in ids are rejected before the store is touched. The change is
                    // signalled only after a successful delete.
                    if (TemplateCatalog.IsBuiltin(id))
                        return new CommitResult(false, StringTable.StringAt1550());
                    if (!TemplateStore.Delete(id))
                        return new CommitResult(false, StringTable.StringAt1551());
                    CatalogSync.NotifyChanged();
                    return new CommitResult(true, StringTable.StringAt1552());
                },
                SetDefaultTemplate = id => new CommitResult(true, StringTable.StringAt1553() + (TemplateCatalog.Find(id)?.Name ?? id) + StringTable.StringAt1554()),
                ImportTemplate = path =>
                {
                    CommitResult result = ImportTemplate(path);
                    if (result.Ok) CatalogSync.NotifyChanged();
                    return result;
                },
                ExportTemplate = ExportTemplate,
                SaveFromDrawing = () =>
                    CaptureService.CaptureSelection(window),
                InsertModule = (module, style) =>
                {
                    // A module whose payload kind is empty or equals the StringAt86 value is
                    // deferred until the window closes and then committed with a null owner. Any
                    // other kind is committed at once with the window as owner.
                    if (module.PayloadKind == StringTable.StringAt86() || string.IsNullOrEmpty(module.PayloadKind))
                    {
                        pendingModule = (module, style);
                        ((Window)window)?.Close();
                        return new CommitResult(true, StringTable.StringAt1564());
                    }
                    return CaptureService.CommitProducts(window, module, style);
                },
                ApplyModuleStyle = (module, style) => CaptureService.CommitModule(window, module, style),
                ModulesChanged = () => CatalogSync.NotifyChanged(),
                CanEditSystemModules = LicenseHost.Client?.IsAdmin == true,
                SyncSystemModules = () =>
                {
                    var (ok, message) = CatalogSync.SyncModuleAssetsAsync().GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                PublishSystemModule = (m, draft) =>
                {
                    // Publishing needs an admin client. A server failure is reported as a table
                    // prefix plus the server message.
                    LicenseClient client = LicenseHost.Client;
                    if (client == null || !client.IsAdmin)
                        return new CommitResult(false, StringTable.StringAt1555());
                    LicenseClient.OpResult result = client.PublishSystemModuleAsync(m.Id, m.Version, draft).GetAwaiter().GetResult();
                    if (!result.Ok)
                        return new CommitResult(false, StringTable.StringAt1556() + result.Message);
                    return new CommitResult(true, string.Format(StringTable.StringAt1557(), m.Name, m.Version));
                },
                DeleteSystemModule = id =>
                {
                    // The local system copy is deleted first; the admin check and the server
                    // delete come after it.
                    var moduleStore = new ModuleStore();
                    moduleStore.DeleteSystem(id);
                    LicenseClient client = LicenseHost.Client;
                    if (client == null || !client.IsAdmin)
                        return new CommitResult(false, StringTable.StringAt1558());
                    LicenseClient.OpResult result = client.DeleteSystemModuleAsync(id).GetAwaiter().GetResult();
                    return new CommitResult(result.Ok, result.Message);
                },
                CurrentAccountLabel = () =>
                {
                    // A missing status or a Missing license state gives a fixed label. Otherwise
                    // it shows the username and then the plan name, or a fallback text when no
                    // plan is set.
                    LicenseStatus status = LicenseHost.Client?.Status;
                    return status == null || status.State == LicenseState.Missing
                        ? StringTable.StringAt1559()
                        : status.Username + StringTable.StringAt1265() +
                          (string.IsNullOrEmpty(status.MembershipPlan) ? StringTable.StringAt1560() : LicenseStatus.PlanName(status.MembershipPlan)) + StringTable.StringAt475();
                },
                UploadAccountProfile = () =>
                {
                    var (ok, message) = CatalogSync.SyncAccountProfileAsync(true).GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                RestoreAccountProfile = () =>
                {
                    var (ok, message) = CatalogSync.RestoreAccountProfileAsync(true).GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                CheckUpdateAsync = token => CheckUpdateAsync(token),
                DownloadAndInstallUpdateAsync = (progress, token) => DownloadAndInstallUpdateAsync(progress, token),
                CommandsSaved = aliases => PaletteHost.ApplyAliases(aliases, true),
                Saved = settings =>
                {
                    // The flag is set before ApplyAutoRecognize so the palettes read the new
                    // value. The theme is resolved against the one currently active.
                    FeatureFlags.AutoAdd = settings.General.AutoRecognize;
                    PaletteHost.ApplyAutoRecognize();
                    PaletteHost.SetAutoHideForPalettes(settings.General.PanelAutoHide);
                    Theme.Current = settings.General.ResolveTheme(Theme.Current);
                    CatalogSync.NotifyChanged();
                    PaletteHost.LogMessage(StringTable.StringAt1561());
                    PaletteHost.ScheduleRefresh();
                },
            };
            // The start theme comes from saved settings, resolved against the current theme.
            Theme theme = AdminSettings.Load().General.ResolveTheme(Theme.Current);
            window = new AdminWindow(host, null, null, theme, ignoreFileDialogs);
            // Example: page 3 without ignoreFileDialogs opens page 3. With ignoreFileDialogs, page
            // 3 stays on the default page and page 4 opens page 1.
            if (!ignoreFileDialogs && page > 0)
                window.View.ShowPage(page);
            else if (ignoreFileDialogs && page == 4)
                window.View.ShowPage(1);
            // Blocks until the window closes; every deferred slot is read after this.
            AcadApp.ShowModalWindow(window);
            if (!string.IsNullOrEmpty(insertedTemplateId))
            {
                // A null owner means no StartUserInteraction is needed, because the window is
                // already closed.
                PaletteHost.LogMessage(InsertFromTemplate(null, insertedTemplateId).Message);
                PaletteHost.ScheduleRefresh();
            }
            else if (pendingModule.HasValue)
            {
                var (module, style) = pendingModule.Value;
                PaletteHost.LogMessage(CaptureService.CommitProducts(null, module, style).Message);
                PaletteHost.ScheduleRefresh();
            }
            else if (!string.IsNullOrEmpty(openedElevationId))
            {
                // If the drawing or the group is missing, nothing happens and no message is
                // logged.
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    ElevationGroup group = null;
                    using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        // The group is loaded in a short read transaction. The composer is shown
                        // only after that transaction is disposed.
                        group = ElevationStore.LoadAll(doc.Database, tr).FirstOrDefault(g => g.Id == openedElevationId);
                    }
                    if (group != null)
                        ComposerCommands.ShowComposer(doc, group);
                }
            }
            else if (!string.IsNullOrEmpty(insertedElevationId))
            {
                PaletteHost.LogMessage(InsertElevation(insertedElevationId).Message);
                PaletteHost.ScheduleRefresh();
            }
        }
        catch (System.Exception ex)
        {
            // Catches failures from building, showing or running the deferred actions, so the
            // command itself does not throw.
            Trace.WriteLine(ex);
            PaletteHost.LogMessage(StringTable.StringAt7() + ex.Message);
        }
    }

    /// <summary>
    /// Starts from the default template named in the settings, or the base template when none is
    /// found. It then gets a fresh id, a fixed table name and version 1.
    /// </summary>
    private static CabinetTemplate Draft()
    {
        GeneralSettings settings = AdminSettings.Load().General;
        CabinetTemplate template = (TemplateCatalog.FindDefault(settings.DefaultTemplateId, settings.DefaultTemplate) ?? TemplateCatalog.Base()).Clone();
        template.Id = TemplateStore.NewId();
        template.Name = StringTable.StringAt8();
        template.Version = 1;
        return template;
    }

    /// <summary>
    /// With an owner window the placement runs inside StartUserInteraction. With null, the using
    /// statement receives null and does nothing.
    /// </summary>
    private static CommitResult InsertFromTemplate(Window owner, string id)
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, StringTable.StringAt9());
        CabinetTemplate template = TemplateCatalog.Find(id);
        if (template == null) return new CommitResult(false, StringTable.StringAt10());
        // The document is locked because placement writes to the database outside a normal command
        // context.
        using (doc.LockDocument())
        using (owner != null ? doc.Editor.StartUserInteraction(owner) : null)
            return Commands.PlaceCabinet(doc, template, null)
                ? new CommitResult(true, StringTable.StringAt12() + template.Name + StringTable.StringAt13())
                : new CommitResult(false, StringTable.StringAt11());
    }

    /// <summary>
    /// The copy gets a new id, the source name plus a table suffix, and version 1. A save error
    /// comes back through the out string.
    /// </summary>
    private static CommitResult CopyTemplate(string id)
    {
        if (TemplateCatalog.Find(id) is not { } src)
            return new CommitResult(false, StringTable.StringAt10());
        CabinetTemplate copy = src.Clone();
        copy.Id = TemplateStore.NewId();
        copy.Name = src.Name + StringTable.StringAt14();
        copy.Version = 1;
        return TemplateStore.Save(copy, out string error)
            ? new CommitResult(true, StringTable.StringAt15() + copy.Name + StringTable.StringAt16())
            : new CommitResult(false, error);
    }

    /// <summary>
    /// Reads the file as UTF-8. A null from Import is turned into its error text, and I/O or parse
    /// exceptions become a failed result.
    /// </summary>
    private static CommitResult ImportTemplate(string path)
    {
        CabinetTemplate imported;
        try
        {
            imported = TemplateStore.Import(File.ReadAllText(path, Encoding.UTF8), out string error);
            return imported is null
                ? new CommitResult(false, error)
                : new CommitResult(true, StringTable.StringAt17() + imported.Name + StringTable.StringAt13());
        }
        catch (System.Exception ex) { return new CommitResult(false, StringTable.StringAt18() + ex.Message); }
    }

    /// <summary>
    /// UTF8Encoding(false) writes the file without a byte-order mark.
    /// </summary>
    private static CommitResult ExportTemplate(string id, string path)
    {
        if (TemplateCatalog.Find(id) is not { } template)
            return new CommitResult(false, StringTable.StringAt10());
        try
        {
            File.WriteAllText(path, TemplateStore.Export(template), new UTF8Encoding(false));
            return new CommitResult(true, StringTable.StringAt19() + path);
        }
        catch (System.Exception ex) { return new CommitResult(false, StringTable.StringAt20() + ex.Message); }
    }

    /// <summary>
    /// Builds one catalog card. PreviewError starts as a table string, then takes whatever Create
    /// puts in its out error, or the base exception message if anything throws.
    /// </summary>
    private static TemplateRow ToRow(CabinetTemplate t)
    {
        SizeLimits lim = t.Prototype.Limits;
        TemplateLine[] preview = System.Array.Empty<TemplateLine>();
        string error = StringTable.StringAt5();
        try
        {
            // 특수 형태마다 기준 치수로 정면 도면을 한 번만 만들어 카드에 띄운다.
            // 도면을 만들 수 없으면 실패 사유를 남겨 둔다.
            Product product = CabinetFactory.Create(t, null, null, null, 0, 0, out error);
            // Uses the first front view that hides doors and has no cut plane. If there is no such
            // view, the preview stays empty.
            ViewPlacement placement = product?.Views.FirstOrDefault(v => v.Kind == ViewKind.Front && !v.ShowDoors && !v.CutAt.HasValue);
            if (product != null && placement != null)
                preview = ViewProjection.Project(product, placement)
                    .Select(e => new TemplateLine(e.A.X, e.A.Y, e.B.X, e.B.Y)).ToArray();
        }
        catch (System.Exception ex) { error = ex.GetBaseException().Message; }
        return new TemplateRow
        {
            Id = t.Id,
            Name = t.Name,
            Category = t.Category,
            Version = StringTable.StringAt21() + t.Version,
            Preview = preview,
            PreviewError = error,
            WidthMin = lim.MinWidth, WidthMax = lim.MaxWidth,
            DepthMin = lim.MinDepth, DepthMax = lim.MaxDepth,
            HeightMin = lim.MinHeight, HeightMax = lim.MaxHeight,
            SpecCount = t.Variants.Count,
            ReadOnly = TemplateCatalog.IsBuiltin(t.Id)
        };
    }

    /// <summary>
    /// Builds five parameter groups in a fixed order: size, limits, thicknesses, back and door, and
    /// hinges. Each value is formatted through a table format string.
    /// </summary>
    private static TemplateDetail Detail(CabinetTemplate t)
    {
        CabinetSpec p = t.Prototype;
        var detail = new TemplateDetail
        {
            Id = t.Id,
            Name = t.Name,
            Subtitle = string.Format(StringTable.StringAt22(), t.Category, t.Version,
                       TemplateCatalog.IsBuiltin(t.Id) ? StringTable.StringAt23() : StringTable.StringAt5()),
            Groups = new System.Collections.Generic.List<ParamGroup>()
        };
        detail.Groups.Add(new ParamGroup { Title = StringTable.StringAt24(), Rows =
        {
            CreateParamRow(StringTable.StringAt25(), string.Format(StringTable.StringAt26(), p.Width, p.Depth, p.Height))
        }});
        detail.Groups.Add(new ParamGroup { Title = StringTable.StringAt27(), Rows =
        {
            CreateParamRow(StringTable.StringAt28(), string.Format(StringTable.StringAt29(), p.Limits.MinWidth, p.Limits.MaxWidth)),
            CreateParamRow(StringTable.StringAt30(), string.Format(StringTable.StringAt29(), p.Limits.MinDepth, p.Limits.MaxDepth)),
            CreateParamRow(StringTable.StringAt31(), string.Format(StringTable.StringAt29(), p.Limits.MinHeight, p.Limits.MaxHeight))
        }});
        detail.Groups.Add(new ParamGroup { Title = StringTable.StringAt32(), Rows =
        {
            CreateParamRow(StringTable.StringAt33(), string.Format(StringTable.StringAt34(), p.Thickness)),
            CreateParamRow(StringTable.StringAt35(), string.Format(StringTable.StringAt34(), p.BackThickness)),
            CreateParamRow(StringTable.StringAt36(), string.Format(StringTable.StringAt34(), p.T(StringTable.StringAt37()))),
            CreateParamRow(StringTable.StringAt38(), string.Format(StringTable.StringAt34(), p.T(StringTable.StringAt39())))
        }});
        detail.Groups.Add(new ParamGroup { Title = StringTable.StringAt40(), Rows =
        {
            CreateParamRow(StringTable.StringAt41(), BackStyleLabel(p.BackStyle)),
            CreateParamRow(StringTable.StringAt42(), DoorOverlayLabel(p.Overlay)),
            CreateParamRow(StringTable.StringAt43(), string.Format(StringTable.StringAt34(), p.DoorBackGap))
        }});
        detail.Groups.Add(new ParamGroup { Title = StringTable.StringAt44(), Rows =
        {
            CreateParamRow(StringTable.StringAt45(), string.Format(StringTable.StringAt46(), p.Hinge.BottomDistance, p.Hinge.TopDistance)),
            CreateParamRow(StringTable.StringAt47(), string.Format(StringTable.StringAt34(), p.Hinge.Spacing)),
            CreateParamRow(StringTable.StringAt48(), string.Format(StringTable.StringAt34(), p.Hinge.CupDiameter))
        }});
        return detail;
    }

    /// <summary>
    /// A passing summary shows the case count and adds the warning count only when there are
    /// warnings. A failing summary shows failures out of cases.
    /// </summary>
    private static BendTestReport ToReport(CabinetTemplate t)
    {
        BendReport report = TemplateBendTest.Run(t);
        return new BendTestReport
        {
            Ok = report.Ok,
            Summary = report.Ok
                ? string.Format(StringTable.StringAt50(), report.Cases) + (report.Warnings.Count > 0 ? string.Format(StringTable.StringAt51(), report.Warnings.Count) : StringTable.StringAt5())
                : string.Format(StringTable.StringAt49(), report.Failures.Count, report.Cases),
            Cases = report.Failures.Select(f => new BendCase(f, false, f))
                .Concat(report.Warnings.Take(10).Select(f => new BendCase(f, true, f))).ToList()
        };
    }

    /// <summary>
    /// Every member product is detached before the group is removed, in one transaction. The name
    /// is read first so the message can still use it.
    /// </summary>
    private static CommitResult DeleteElevation(string id)
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, StringTable.StringAt9());
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            ElevationGroup group = ElevationStore.LoadAll(db, tr).FirstOrDefault(e => e.Id == id);
            if (group == null) return new CommitResult(false, StringTable.StringAt52());
            string name = group.Name;
            foreach (ElevationMember member in group.Members) ProductStore.Detach(db, tr, member.ProductId);
            ElevationSync.RemoveGroup(db, tr, group);
            tr.Commit();
            doc.Editor.UpdateScreen();
            PaletteHost.ScheduleRefresh();
            return new CommitResult(true, StringTable.StringAt53() + name + StringTable.StringAt54());
        }
    }

    /// <summary>
    /// The point is asked for before the lock and the transaction, and a cancelled prompt ends
    /// without changes. Palette refresh is left to the caller.
    /// </summary>
    private static CommitResult InsertElevation(string id)
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, StringTable.StringAt9());
        Editor editor = doc.Editor;
        Database db = doc.Database;
        PromptPointResult point = editor.GetPoint(new PromptPointOptions(StringTable.StringAt55()) { AllowNone = false });
        if (point.Status != PromptStatus.OK) return new CommitResult(false, StringTable.StringAt56());
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            ElevationGroup source = ElevationStore.LoadAll(db, tr).FirstOrDefault(e => e.Id == id);
            if (source == null) return new CommitResult(false, StringTable.StringAt52());
            ElevationGroup copy = source.Clone();
            // Only the X and Y of the picked point move the copy's origin; Z is ignored.
            copy.OriginX = point.Value.X;
            copy.OriginY = point.Value.Y;
            if (!ElevationSync.ApplyElevation(db, tr, editor, copy, true)) return new CommitResult(false, StringTable.StringAt57());
            tr.Commit();
            editor.UpdateScreen();
            return new CommitResult(true, StringTable.StringAt58() + copy.Name + StringTable.StringAt54());
        }
    }

    /// <summary>
    /// Key and Label both take the label text.
    /// </summary>
    internal static ParamRow CreateParamRow(string label, string value) => new ParamRow { Key = label, Label = label, Value = value };

    /// <summary>
    /// Any overlay other than Half or Full falls through to the last label.
    /// </summary>
    internal static string DoorOverlayLabel(DoorOverlay overlay) => overlay switch
    {
        DoorOverlay.Half => StringTable.StringAt59(),
        DoorOverlay.Full => StringTable.StringAt60(),
        _ => StringTable.StringAt61()
    };

    /// <summary>
    /// Any back style other than Thin or DoorBack falls through to the default label.
    /// </summary>
    internal static string BackStyleLabel(BackStyle back) => back switch
    {
        BackStyle.Thin => StringTable.StringAt62(),
        BackStyle.DoorBack => StringTable.StringAt63(),
        _ => StringTable.StringAt64()
    };

    /// <summary>
    /// No client means the check is not marked as run. A null response means it ran without a
    /// result and reports only the current version. An update counts as available when
    /// LatestVersion is not blank.
    /// </summary>
    private static async Task<UpdateSummary> CheckUpdateAsync(System.Threading.CancellationToken cancellationToken)
    {
        LicenseClient lic = LicenseHost.Client;
        if (lic == null) return new UpdateSummary(false, false, StringTable.StringAt5(), StringTable.StringAt5(), false, StringTable.StringAt5(), StringTable.StringAt1788());
        UpdateCheckResponse update = await lic.CheckUpdateAsync(cancellationToken).ConfigureAwait(false);
        if (update == null) return new UpdateSummary(false, false, lic.Options.ClientVersion, StringTable.StringAt5(), false, StringTable.StringAt5(), StringTable.StringAt1789());
        bool available = !string.IsNullOrWhiteSpace(update.LatestVersion);
        return new UpdateSummary(true, available, lic.Options.ClientVersion, update.LatestVersion, update.ForceUpdate, update.ReleaseNotes,
            available ? StringTable.StringAt1791() + update.LatestVersion
                      : StringTable.StringAt1790());
    }

    /// <summary>
    /// Asks the server again rather than reusing an earlier check result. A blank LatestVersion
    /// counts as success with nothing to install.
    /// </summary>
    private static async Task<CommitResult> DownloadAndInstallUpdateAsync(IProgress<double> progress, System.Threading.CancellationToken cancellationToken)
    {
        LicenseClient lic = LicenseHost.Client;
        if (lic == null) return new CommitResult(false, StringTable.StringAt1788());
        UpdateCheckResponse update = await lic.CheckUpdateAsync(cancellationToken).ConfigureAwait(false);
        if (update == null) return new CommitResult(false, StringTable.StringAt1792());
        if (string.IsNullOrWhiteSpace(update.LatestVersion)) return new CommitResult(true, StringTable.StringAt1793());
        (string path, string digest) = await lic.DownloadUpdateAsync(update, progress, cancellationToken).ConfigureAwait(false);
        // A null path means the download failed; the second tuple value is then used as the
        // failure message.
        if (path == null) return new CommitResult(false, digest);
        // Starts the installer; its out message becomes the result text whether or not the launch
        // succeeds.
        bool ok = LicenseClient.LaunchInstaller(path, out string message);
        return new CommitResult(ok, message);
    }
}
