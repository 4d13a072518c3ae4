/*
 * Registers the SJ2_ADMIN AutoCAD command, which passes a license check and then opens a modal
 * admin window. The window reaches drawing, template, module library, account, update and settings
 * operations through an AdminHost made of delegates. Callbacks that need the drawing in the
 * foreground (inserting a template, placing a plan module, opening or relocating an elevation)
 * only record their target in captured locals and close the window. Once ShowModalWindow returns,
 * ShowAdminWindow runs at most one of those deferred actions. Other callbacks act at once, usually
 * inside a document lock and transaction, and successful template or module changes start a
 * background profile push.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Cabinet.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.License;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad;

/// <summary>侯台/模板管理：以模态对话框打开管理中心</summary>
public sealed class AdminCommands
{
    [CommandMethod("SJ2_ADMIN")]
    public void Open()
    {
        // When the license check fails the command returns without showing anything; otherwise the
        // window opens in normal mode at page 0.
        if (!LicenseHost.Ensure(Localizer.Product)) return;
        ShowAdminWindow(0);
    }

    /// <summary>
    /// In normal mode, page picks the start page. In silent mode only page 4 is acted on, and it
    /// opens page 1. Building the host, showing the window and running the deferred action all sit
    /// in one try, so any exception ends up as a traced message instead of reaching AutoCAD.
    /// </summary>
    internal static void ShowAdminWindow(int page, bool silent = false)
    {
        try
        {
            // Captured by the callbacks below and assigned only after the host is built; callbacks
            // read it when they run, so they see the created window.
            AdminWindow? win = null;
            // Deferred targets set by callbacks just before they close the window. After the modal
            // loop ends they are checked in a fixed order: templateId, editModule, openCode,
            // insertCode. Only the first one set is acted on.
            string? templateId = null, openCode = null, insertCode = null;
            (ModuleItem Item, string Payload)? editModule = null;
            // Every delegate here runs while the modal window is open. A callback that closes the
            // window hands its real work to the code after ShowModalWindow.
            var host = new AdminHost
            {
                Version = typeof(AdminCommands).Assembly.GetName().Version?.ToString() ?? Localizer.AboutVersionUnknown,
                ListElevations = () =>
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // With no active drawing the elevation list is empty, not an error.
                    if (doc == null) return Array.Empty<ElevationPanelGroup>();
                    var db = doc.Database;
                    // The open-close transaction is used only for reading and is never committed;
                    // it is disposed when the delegate returns.
                    using var tr = db.TransactionManager.StartOpenCloseTransaction();
                    var list = new System.Collections.Generic.List<ElevationPanelGroup>();
                    foreach (var g in ElevationRepository.GetAll(db, tr))
                    {
                        var products = new System.Collections.Generic.Dictionary<string, Product>();
                        // A member is kept only if its product has drawer entries and reads back
                        // non-null. Products are keyed by Id, so repeated product ids collapse to
                        // one entry.
                        foreach (var m in g.Members)
                            if (ProductDrawer.HasAnyEntries(db, tr, m.ProductId))
                            {
                                var product = ProductStore.ReadProduct(db, tr, m.ProductId);
                                if (product != null) products[product.Id] = product;
                            }
                        // Groups with no drawable product are left out of the list completely.
                        if (products.Count == 0) continue;
                        // The group is cloned before members are pruned, so the stored group is
                        // not changed. The layout is then computed for the remaining members only.
                        var clone = g.Clone();
                        clone.Members.RemoveAll(member => !products.ContainsKey(member.ProductId));
                        var layout = ElevationEngine.Compute(clone, products);
                        // Each layout place becomes a panel member with the product's name, the
                        // layer's display name, and its X, Z, width and height.
                        var members = layout.Places.Select(c => new ElevationPanelMember(
                            c.ProductId, products[c.ProductId].Name,
                            ElevationGroup.LayerName(c.Layer), c.X, c.Z, c.Width, c.Height)).ToArray();
                        // Revision is sent so a later boundary move can be checked against it. The
                        // right trim is the one the layout computed. Errors come before warnings,
                        // joined with " · ", and the text is empty when there are none.
                        list.Add(new ElevationPanelGroup(clone.Id, clone.Revision, clone.Name,
                            clone.WallLength, clone.TopLine, clone.LeftTrim, layout.RightTrimActual,
                            members, string.Join(" · ", layout.Errors.Concat(layout.Warnings))));
                    }
                    // Each group is built from its own product set, so one group's filtering does
                    // not affect another's.
                    return list.ToArray();
                },
                MoveElevationBoundary = (groupId, revision, leftProductId, rightProductId, offset) =>
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // Unlike the listing, writes need a locked document and a full transaction.
                    // Any early return below skips Commit, so the transaction is disposed and
                    // nothing is written.
                    if (doc == null) return new CommitResult(false, Localizer.AdminNoDocument);
                    using (doc.LockDocument())
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // SingleOrDefault throws if two stored groups share the id; that exception
                        // leaves this delegate unhandled.
                        var group = ElevationRepository.GetAll(doc.Database, tr).SingleOrDefault(g => g.Id == groupId);
                        // Optimistic check against the revision the panel showed. For example, a
                        // panel listed at revision 3 while the stored group is now at 4 gets the
                        // revision-changed message and no edit is made. A group that has
                        // disappeared is treated the same way.
                        if (group == null || group.Revision != revision) return new CommitResult(false, Localizer.ElevationRevisionChanged);
                        var products = new System.Collections.Generic.Dictionary<string, Product>();
                        // Here every member's product is read, with no drawer-entry filter, so the
                        // layout covers the whole stored group.
                        foreach (var member in group.Members)
                        {
                            var product = ProductStore.ReadProduct(doc.Database, tr, member.ProductId);
                            if (product != null) products[product.Id] = product;
                        }
                        var layout = ElevationEngine.Compute(group, products);
                        // A layout with errors blocks the move, and the errors become the message.
                        if (!layout.Ok) return new CommitResult(false, string.Join(" · ", layout.Errors));
                        // MoveBoundary reports failure through a non-empty error string, not
                        // through its return value.
                        var edited = ElevationEdit.MoveBoundary(group, layout, leftProductId, offset, out var error, rightProductId);
                        if (error.Length > 0) return new CommitResult(false, error);
                        if (!ElevationSynchronizer.ApplyElevation(doc.Database, tr, doc.Editor, edited, false))
                            return new CommitResult(false, Localizer.ElevationBoundaryApplyFailed);
                        // Commit comes before the redraw and the idle refresh, so both show the
                        // applied boundary.
                        tr.Commit();
                        doc.Editor.UpdateScreen();
                        WorkbenchHost.RequestIdleRefresh();
                        return new CommitResult(true, Localizer.ElevationBoundaryApplied);
                    }
                },
                EditElevation = open =>
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // The window closes even when there is no document. The queued text runs as a
                    // command after the modal loop ends, and the trailing space ends the command
                    // input.
                    win?.Close();
                    if (doc == null) return;
                    doc.SendStringToExecute("SJ2 " + open + " ", true, false, false);
                },
                OpenElevation = code =>
                {
                    // Only records the group id; the group is found and pushed after the window
                    // closes.
                    openCode = code;
                    win?.Close();
                },
                InsertElevation = code =>
                {
                    // Recorded for Relocate, which prompts for a point and so needs the window
                    // gone.
                    insertCode = code;
                    win?.Close();
                },
                DeleteElevation = ElevationDelete,
                OpenFolder = path =>
                {
                    // The folder is created first so Explorer always has something to open. The
                    // path is quoted so spaces survive.
                    Directory.CreateDirectory(path);
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
                },
                Aliases = WorkbenchHost.Aliases,
                AutoCadNames = WorkbenchHost.AutoCad,

                // —— 模板管理 ——
                ListTemplates = () =>
                    TemplateCatalog.All.Select(TemplateRow).ToList(),
                GetTemplate = id =>
                {
                    var t = TemplateCatalog.Find(id);
                    // A missing template id gives null rather than an empty detail.
                    return t == null ? null : TemplateDetail(t);
                },
                BendTest = id =>
                {
                    var t = TemplateCatalog.Find(id);
                    return t == null ? null : BendTest(t);
                },
                NewTemplate = () =>
                {
                    // A fresh template is cloned from the default one and committed. The profile
                    // is pushed only when the commit succeeds.
                    var result = TemplateCommitter.CommitTemplate(NewTemplate(), true, false);
                    if (result.Ok) CloudSyncService.RunPushProfileInBackground();
                    return result;
                },
                CopyTemplate = id =>
                {
                    var result = Copy(id);
                    if (result.Ok) CloudSyncService.RunPushProfileInBackground();
                    return result;
                },
                EditTemplate = id => Edit(id),
                InsertTemplate = id =>
                {
                    // The success result only means the insert is queued. Placement and its
                    // outcome message come after the window closes.
                    templateId = id;
                    win?.Close();
                    return new CommitResult(true, Localizer.AdminTemplatePending);
                },
                CanEditSystemTemplates = LicenseHost.Client?.IsAdmin == true,
                SyncTemplates = () =>
                {
                    // The async refresh is waited on synchronously, so this callback blocks its
                    // caller until the catalog refresh finishes.
                    var (ok, message) = LicenseHost.RefreshTemplateCatalogAsync().GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                DeleteTemplate = id =>
                {
                    // Built-in templates can never be deleted from here, whatever the user's
                    // rights.
                    if (TemplateCatalog.IsBuiltin(id))
                        return new CommitResult(false, Localizer.AdminBuiltinDeleteDenied);
                    // When the store delete fails, no profile push happens.
                    if (!TemplateStore.Delete(id))
                        return new CommitResult(false, Localizer.AdminDeleteFailed);
                    CloudSyncService.RunPushProfileInBackground();
                    return new CommitResult(true, Localizer.AdminDeleted);
                },
                SetDefaultTemplate = id =>
                    new CommitResult(true, Localizer.AdminDefaultSet + (TemplateCatalog.Find(id)?.Name ?? id) + Localizer.AdminDefaultSetTail),
                ImportTemplate = path =>
                {
                    // Import is pushed only when a template was actually added.
                    var result = Import(path);
                    if (result.Ok) CloudSyncService.RunPushProfileInBackground();
                    return result;
                },
                ExportTemplate = (id, path) => Export(id, path),

                // —— 侯台库 ——
                SaveFromDrawing = () => ModuleCommands.CaptureModule(win!),
                InsertModule = (item, payload) =>
                {
                    // A null or empty payload kind is treated as a plan module, the same as
                    // "plan".
                    if (item.PayloadKind == "plan" || string.IsNullOrEmpty(item.PayloadKind))
                    {
                        // 平面模块在关窗后插入（必须独占前台，故先关窗）
                        editModule = (item, payload);
                        win?.Close();
                        return new CommitResult(true, Localizer.AdminModulePending);
                    }
                    // 非平面模块无放置命令：就地创建/更新即完成「插入」
                    return ModuleCommands.CommitModule(win!, item, payload);
                },
                ApplyModuleStyle = (item, payload) => ModuleCommands.ApplyModule(win!, item, payload),
                ModulesChanged = () => CloudSyncService.RunPushProfileInBackground(),

                CanEditSystemModules = LicenseHost.Client?.IsAdmin == true,
                SyncSystemModules = () =>
                {
                    // Blocks on the fetch and passes its success flag and message straight
                    // through.
                    var (ok, message) = CloudSyncService.FetchSystemModulesAsync().GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                PublishSystemModule = (item, payload) =>
                {
                    var client = LicenseHost.Client;
                    // Publishing needs a signed-in administrator. Otherwise no request is sent.
                    if (client == null || !client.IsAdmin)
                        return new CommitResult(false, Localizer.SystemModuleNoPermission);
                    // The server result decides the message: the module name and version on
                    // success, the server message appended on failure.
                    var r = client.PublishSystemModuleAsync(item.Id, item.Version, payload).GetAwaiter().GetResult();
                    return r.Ok
                        ? new CommitResult(true, $"{Localizer.SystemModulePublished}{item.Name} v{item.Version}{Localizer.SystemModuleReplaced}")
                        : new CommitResult(false, Localizer.SystemModulePublishFailed + r.Message);
                },
                DeleteSystemModule = id =>
                {
                    // 先落本地缓存，确保未登录也能删
                    new ModuleStore().DeleteSystem(id);
                    // The returned result reports only the permission check or the server call;
                    // the local removal above is not reported on its own.
                    var client = LicenseHost.Client;
                    if (client == null || !client.IsAdmin)
                        return new CommitResult(false, Localizer.SystemModuleNoPermission);
                    var r = client.DeleteSystemModuleAsync(id).GetAwaiter().GetResult();
                    return new CommitResult(r.Ok, r.Message);
                },

                CurrentAccountLabel = () =>
                {
                    var client = LicenseHost.Client;
                    // With no client, or a license state of None, the label shows the user as not
                    // signed in.
                    if (client == null) return Localizer.AccountNotSignedIn;
                    var st = client.Status;
                    if (st.State == LicenseState.None) return Localizer.AccountNotSignedIn;
                    // An empty membership plan shows the local-account badge instead of a plan
                    // name.
                    return $"{st.Username} · {(string.IsNullOrEmpty(st.MembershipPlan) ? Localizer.LocalBadgeAccount : LicenseStatus.PlanName(st.MembershipPlan))} {Localizer.SettingsLive}";
                },
                UploadAccountProfile = () =>
                {
                    // The push result is waited on and passed through as-is.
                    var (ok, message) = CloudSyncService.PushProfileAsync(true).GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                RestoreAccountProfile = () =>
                {
                    // The pull is awaited the same way as the upload above.
                    var (ok, message) = CloudSyncService.PullProfileAsync(true).GetAwaiter().GetResult();
                    return new CommitResult(ok, message);
                },
                CheckUpdateAsync = ct => Update(ct),
                DownloadAndInstallUpdateAsync = (p, ct) => Install(p, ct),

                // —— 设置 ——
                CommandsSaved = aliases =>
                {
                    // Saved aliases are applied at once to the workbench.
                    WorkbenchHost.ApplyAliasSettings(aliases, true);
                },
                Saved = s =>
                {
                    // Auto-recognition is stored in AutoAddState before ApplyAutoRecognize reads
                    // it. Palette auto-hide and theme follow, and the refresh runs last, after the
                    // profile push has started and the saved message has been shown.
                    AutoAddState.AutoAdd = s.General.AutoRecognize;
                    WorkbenchHost.ApplyAutoRecognize();
                    WorkbenchHost.SetAllPalettesAutoRollUp(s.General.PanelAutoHide);
                    Theme.Current = s.General.ResolveTheme(Theme.Current);
                    CloudSyncService.RunPushProfileInBackground();
                    WorkbenchHost.ShowMessage(Localizer.AdminSaved);
                    WorkbenchHost.RequestIdleRefresh();
                }
            };

            // The window's first theme comes from the saved general settings, resolved against the
            // current theme.
            var initial = AdminSettings.Load().General.ResolveTheme(Theme.Current);
            // win is assigned before the window is shown, so callbacks that close it or capture
            // modules always find it.
            win = new AdminWindow(host, null, null, initial, silent);
            // For example: normal mode with page 2 opens page 2, and page 0 keeps the window's own
            // start page. Silent mode with page 4 opens page 1, and silent mode with any other
            // page leaves the default.
            if (!silent && page > 0) win.View.ShowPage(page);
            else if (silent && page == 4) win.View.ShowPage(1);
            // Blocks until the window closes. Every deferred target below was set during this
            // call.
            Application.ShowModalWindow(win);

            if (!string.IsNullOrEmpty(templateId))
            {
                // No owner window is passed, so Insert does not start a user-interaction scope.
                WorkbenchHost.ShowMessage(Insert(templateId!, null).Message);
                WorkbenchHost.RequestIdleRefresh();
            }
            else if (editModule.HasValue)
            {
                var (item, payload) = editModule.Value;
                // The module is committed with no window, because the window has already closed.
                WorkbenchHost.ShowMessage(ModuleCommands.CommitModule(null, item, payload).Message);
                WorkbenchHost.RequestIdleRefresh();
            }
            else if (!string.IsNullOrEmpty(openCode))
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    ElevationGroup? group = null;
                    // The group is read in its own short transaction; PushElevation is called
                    // after that transaction is disposed.
                    using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                        group = ElevationRepository.GetAll(doc.Database, tr).FirstOrDefault(g => g.Id == openCode);
                    if (group != null)
                        ElevationSync.PushElevation(doc, group);
                }
            }
            else if (!string.IsNullOrEmpty(insertCode))
            {
                // Relocate prompts in the editor now that the modal window is gone.
                WorkbenchHost.ShowMessage(Relocate(insertCode!).Message);
                WorkbenchHost.RequestIdleRefresh();
            }
        }
        catch (System.Exception ex)
        {
            // The full exception goes to the trace; the user sees only its message.
            Trace.WriteLine(ex);
            WorkbenchHost.ShowMessage(Localizer.AdminOpenFailed + ex.Message);
        }
    }

    // ========================= 模板操作 =========================

    private static CabinetTemplate NewTemplate()
    {
        // The default is looked up by id and by name from saved settings. When neither finds a
        // template, the base template is used.
        var general = AdminSettings.Load().General;
        var baseTemplate = TemplateCatalog.FindDefault(general.DefaultTemplateId, general.DefaultTemplate)
            ?? TemplateCatalog.Base();
        // Cloned so the catalog's template is never changed. The clone gets a new id, the
        // new-template name and version 1.
        var t = baseTemplate.Clone();
        t.Id = TemplateStore.NewId();
        t.Name = Localizer.AdminNewTemplateName;
        t.Version = 1;
        return t;
    }

    /// <summary>
    /// With a non-null owner, the editor hides that window while the user picks. With null, the
    /// using over a null value does nothing.
    /// </summary>
    private static CommitResult Insert(string id, Window? owner)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, Localizer.AdminNoDocument);
        var t = TemplateCatalog.Find(id);
        // A template removed since the list was built gives the gone message.
        if (t == null) return new CommitResult(false, Localizer.AdminGone);

        // The document stays locked for the whole placement. A false result from PlaceCabinet is
        // reported as a cancelled placement.
        using (doc.LockDocument())
        using (owner != null ? doc.Editor.StartUserInteraction(owner) : null)
            return Commands.PlaceCabinet(doc, t, null)
                ? new CommitResult(true, Localizer.AdminPlaced + t.Name + Localizer.AdminPlacedTail)
                : new CommitResult(false, Localizer.AdminPlaceCancelled);
    }

    /// <summary>
    /// The copy keeps all settings but gets a new id, the source name plus the copy suffix, and
    /// version 1. A failed save returns the store's error text.
    /// </summary>
    private static CommitResult Copy(string id)
    {
        var t = TemplateCatalog.Find(id);
        if (t == null) return new CommitResult(false, Localizer.AdminGone);
        var copy = t.Clone();
        copy.Id = TemplateStore.NewId();
        copy.Name = t.Name + Localizer.AdminCopySuffix;
        copy.Version = 1;
        return TemplateStore.Save(copy, out var error)
            ? new CommitResult(true, Localizer.AdminCopied + copy.Name + Localizer.AdminCopiedTail)
            : new CommitResult(false, error);
    }

    /// <summary>
    /// Built-in templates can be edited only by an administrator, and their commit uses different
    /// flags with no profile push. User templates push the profile after a successful commit.
    /// </summary>
    private static CommitResult Edit(string id)
    {
        var t = TemplateCatalog.Find(id);
        if (t == null) return new CommitResult(false, Localizer.AdminGone);
        if (TemplateCatalog.IsBuiltin(t.Id))
        {
            if (!(LicenseHost.Client?.IsAdmin ?? false))
                return new CommitResult(false, Localizer.AdminBuiltinEditNoPermission);
            // Built-in edits go through the committer without the background profile push used for
            // user templates.
            return TemplateCommitter.CommitTemplate(t.Clone(), false, true);
        }
        var result = TemplateCommitter.CommitTemplate(t.Clone(), false, false);
        if (result.Ok) CloudSyncService.RunPushProfileInBackground();
        return result;
    }

    /// <summary>
    /// The file is read as UTF-8. Any read or parse exception becomes a failed result carrying its
    /// message.
    /// </summary>
    private static CommitResult Import(string path)
    {
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            // A null template means the store rejected the text, and error explains why.
            var t = TemplateStore.Import(json, out var error);
            return t == null
                ? new CommitResult(false, error)
                : new CommitResult(true, Localizer.AdminImported + t.Name + Localizer.AdminAdded);
        }
        catch (System.Exception ex)
        {
            return new CommitResult(false, Localizer.AdminImportFailed + ex.Message);
        }
    }

    /// <summary>
    /// UTF8Encoding(false) writes the file without a byte-order mark. Write exceptions become a
    /// failed result.
    /// </summary>
    private static CommitResult Export(string id, string path)
    {
        var t = TemplateCatalog.Find(id);
        if (t == null) return new CommitResult(false, Localizer.AdminGone);
        try
        {
            File.WriteAllText(path, TemplateStore.Export(t), new UTF8Encoding(false));
            return new CommitResult(true, Localizer.AdminExported + path);
        }
        catch (System.Exception ex)
        {
            return new CommitResult(false, Localizer.AdminExportFailed + ex.Message);
        }
    }

    // ========================= 序列化为页面 VO =========================

    private static TemplateRow TemplateRow(CabinetTemplate t)
    {
        // Builds a list row: the size limits come from the prototype, and the preview is a line
        // projection of a sample product.
        var prototype = t.Prototype;
        var lim = prototype.Limits;

        // Defaults used when no preview can be made. The out parameter of Create overwrites the
        // message once that call is reached.
        TemplateLine[] lines = Array.Empty<TemplateLine>();
        string previewError = Localizer.AdminNoPreview;
        try
        {
            // A sample product is created with no extra inputs. The preview uses its front view
            // without doors and without a section cut.
            var p = CabinetFactory.Create(t, null, null, null, 0, 0, out previewError);
            var v = p?.Views.FirstOrDefault(x => x.Kind == ViewKind.Front && !x.ShowDoors && !x.CutAt.HasValue);
            // When there is no product or no such view, the lines stay empty and previewError
            // keeps whatever Create reported.
            if (p != null && v != null)
                lines = ViewProjection.Project(p, v)
                    .Select(s => new TemplateLine(s.A.X, s.A.Y, s.B.X, s.B.Y)).ToArray();
        }
        catch (System.Exception ex)
        {
            // Only the innermost exception's message is shown, so wrapped exceptions still give a
            // readable reason.
            previewError = ex.GetBaseException().Message;
        }

        // For example, version 3 shows as "v3". SpecCount is the number of variants, and built-in
        // templates are marked read-only.
        return new TemplateRow
        {
            Id = t.Id,
            Name = t.Name,
            Category = t.Category,
            Version = "v" + t.Version,
            Preview = lines,
            PreviewError = previewError,
            WidthMin = lim.MinWidth, WidthMax = lim.MaxWidth,
            DepthMin = lim.MinDepth, DepthMax = lim.MaxDepth,
            HeightMin = lim.MinHeight, HeightMax = lim.MaxHeight,
            SpecCount = t.Variants.Count,
            ReadOnly = TemplateCatalog.IsBuiltin(t.Id)
        };
    }

    private static TemplateDetail TemplateDetail(CabinetTemplate t)
    {
        var s = t.Prototype;
        var d = new TemplateDetail { Id = t.Id, Name = t.Name };
        // The subtitle joins the category, version and a built-in or enterprise label.
        d.Subtitle = t.Category + Localizer.AdminVersionDot + t.Version + (TemplateCatalog.IsBuiltin(t.Id) ? Localizer.AdminBuiltin : Localizer.AdminEnterprise);

        var groups = new System.Collections.Generic.List<ParamGroup>();
        // For example, a width of 600, depth of 560 and height of 720 appear as one row of the
        // three values separated by "×", each formatted with LengthFormat.
        groups.Add(new ParamGroup
        {
            Title = Localizer.AdminSpec,
            Rows = { CreateParamRow(Localizer.AdminSizeLabels, s.Width.ToString(Localizer.LengthFormat) + "×" + s.Depth.ToString(Localizer.LengthFormat) + "×" + s.Height.ToString(Localizer.LengthFormat)) }
        });
        // Each limit row shows minimum and maximum joined by an en dash, formatted with
        // LimitFormat rather than LengthFormat.
        groups.Add(new ParamGroup
        {
            Title = Localizer.AdminLimits,
            Rows =
            {
                CreateParamRow(Localizer.PropWidth, s.Limits.MinWidth.ToString(Localizer.LimitFormat) + "–" + s.Limits.MaxWidth.ToString(Localizer.LimitFormat)),
                CreateParamRow(Localizer.PropDepth, s.Limits.MinDepth.ToString(Localizer.LimitFormat) + "–" + s.Limits.MaxDepth.ToString(Localizer.LimitFormat)),
                CreateParamRow(Localizer.PropHeight, s.Limits.MinHeight.ToString(Localizer.LimitFormat) + "–" + s.Limits.MaxHeight.ToString(Localizer.LimitFormat)),
            }
        });
        // Toe-kick and top-trim heights are read through the prototype's extension keys, not
        // dedicated properties.
        groups.Add(new ParamGroup
        {
            Title = Localizer.ParamGroupMaterial,
            Rows =
            {
                CreateParamRow(Localizer.PropPanelThickness, s.Thickness.ToString(Localizer.LengthFormat)),
                CreateParamRow(Localizer.AdminBackThickness, s.BackThickness.ToString(Localizer.LengthFormat)),
                CreateParamRow(Localizer.MatToeKick, s.T(ExtKeys.ToeKickHeight).ToString(Localizer.LengthFormat)),
                CreateParamRow(Localizer.MatTopTrim, s.T(ExtKeys.TopTrimHeight).ToString(Localizer.LengthFormat))
            }
        });
        // Enum values go through the label helpers below, so unknown values still get a label.
        groups.Add(new ParamGroup
        {
            Title = Localizer.ParamGroupStructure,
            Rows = { CreateParamRow(Localizer.StruBackStyle, BackStyleLabel(s.BackStyle)),
                     CreateParamRow(Localizer.StruOverlay, DoorOverlayLabel(s.Overlay)),
                     CreateParamRow(Localizer.StruDoorBackGap, s.DoorBackGap.ToString(Localizer.LengthFormat)) }
        });
        // Hinge distances show bottom then top, joined by a localized separator.
        groups.Add(new ParamGroup
        {
            Title = Localizer.DrillVariant,
            Rows =
            {
                CreateParamRow(Localizer.AdminHingeDistance, s.Hinge.BottomDistance.ToString(Localizer.LengthFormat) + Localizer.AdminHingeDistanceSeparator + s.Hinge.TopDistance.ToString(Localizer.LengthFormat)),
                CreateParamRow(Localizer.DrillPitch, s.Hinge.Spacing.ToString(Localizer.LengthFormat)),
                CreateParamRow(Localizer.AdminHingeRelief, s.Hinge.CupDiameter.ToString(Localizer.LengthFormat))
            }
        });
        d.Groups = groups;
        return d;
    }

    private static BendTestReport BendTest(CabinetTemplate t)
    {
        // The summary counts failures against total cases when the test fails. Otherwise it counts
        // passed cases and adds the warning count or a no-warnings note. For example, 2 failures
        // out of 40 cases shows 2 and 40.
        var report = TemplateBendTest.Run(t);
        var result = new BendTestReport { Ok = report.Ok };
        result.Summary = !report.Ok
            ? $"{report.Failures.Count}{Localizer.BendFailedOf}{report.Cases}{Localizer.BendFailedTail}"
            : $"{report.Cases}{Localizer.BendPassedTail}"
              + (report.Warnings.Count <= 0
                  ? Localizer.BendNoWarnings
                  : $"{Localizer.BendWarningsPrefix}{report.Warnings.Count}{Localizer.BendWarningsTail}");
        // All failures are listed, but warnings are capped at the first 10. Each case uses the
        // same message for both its text fields.
        result.Cases = report.Failures.Select(f => new BendCase(f, false, f))
            .Concat(report.Warnings.Take(10).Select(w => new BendCase(w, true, w)))
            .ToList();
        return result;
    }

    /// <summary>
    /// The key doubles as the displayed label.
    /// </summary>
    internal static ParamRow CreateParamRow(string key, string value) =>
        new() { Key = key, Label = key, Value = value };

    /// <summary>
    /// Any value other than Half or Inset, including undefined ones, shows the overlay label.
    /// </summary>
    internal static string DoorOverlayLabel(DoorOverlay o) => o switch
    {
        DoorOverlay.Half => Localizer.EnumDoorHalf,
        DoorOverlay.Inset => Localizer.EnumDoorInset,
        _ => Localizer.EnumDoorOverlay
    };

    /// <summary>
    /// Any value other than Overlay or Recessed shows the inset label.
    /// </summary>
    internal static string BackStyleLabel(BackStyle b) => b switch
    {
        BackStyle.Overlay => Localizer.EnumBackOverlay,
        BackStyle.Recessed => Localizer.EnumBackRecessed,
        _ => Localizer.EnumBackInset
    };

    // ========================= 立面 =========================

    private static CommitResult ElevationDelete(string id)
    {
        // Deletes every member's product data and then the group's drawing objects, all in one
        // committed transaction. An unknown id returns before anything is erased.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, Localizer.AdminNoDocument);
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var selected = ElevationRepository.GetAll(db, tr).FirstOrDefault(g => g.Id == id);
            if (selected == null) return new CommitResult(false, Localizer.ElevationNotFound);
            // The name is saved before the group is erased, for the result message.
            var name = selected.Name;
            foreach (var member in selected.Members)
                ProductStore.DeleteProductData(db, tr, member.ProductId);
            ElevationSynchronizer.EraseGroup(db, tr, selected);
            tr.Commit();
            doc.Editor.UpdateScreen();
            WorkbenchHost.RequestIdleRefresh();
            return new CommitResult(true, Localizer.ElevationDeleted + name + Localizer.ElevationNameTail);
        }
    }

    /// <summary>
    /// The point is picked before the document is locked or a transaction is opened. Cancelling
    /// returns without touching the database.
    /// </summary>
    private static CommitResult Relocate(string id)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new CommitResult(false, Localizer.AdminNoDocument);
        var ed = doc.Editor;
        var db = doc.Database;
        // AllowNone is false, so pressing Enter without a point is refused. Any result other than
        // OK, such as Esc, counts as a cancel.
        var pr = ed.GetPoint(new PromptPointOptions(Localizer.ElevationPickTarget) { AllowNone = false });
        if (pr.Status != PromptStatus.OK) return new CommitResult(false, Localizer.ElevationPickCancelled);
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var g = ElevationRepository.GetAll(db, tr).FirstOrDefault(x => x.Id == id);
            if (g == null) return new CommitResult(false, Localizer.ElevationNotFound);
            // Only the clone's X and Y origin change; the picked point's Z is ignored.
            var moved = g.Clone();
            moved.OriginX = pr.Value.X;
            moved.OriginY = pr.Value.Y;
            // When the move cannot be applied, the transaction is not committed.
            if (!ElevationSynchronizer.ApplyElevation(db, tr, ed, moved, true))
                return new CommitResult(false, Localizer.ElevationMoveFailed);
            tr.Commit();
            ed.UpdateScreen();
            return new CommitResult(true, Localizer.ElevationRelocated + moved.Name + Localizer.ElevationNameTail);
        }
    }

    // ========================= 更新 / 安装 =========================

    /// <summary>检查更新</summary>
    private static async Task<UpdateSummary> Update(CancellationToken ct)
    {
        // Without a license client, a summary carrying the not-initialized message is returned and
        // no network call is made.
        var client = LicenseHost.Client;
        if (client == null)
            return new UpdateSummary(false, false, Localizer.AboutVersionUnknown, Localizer.AboutVersionUnknown, false, Localizer.AboutVersionUnknown,
                Localizer.LicenseNotInitialized);
        // ConfigureAwait(false) lets the rest run off the calling context; only the client and
        // plain values are used after it.
        var r = await client.CheckUpdateAsync(ct).ConfigureAwait(false);
        if (r == null)
            return new UpdateSummary(false, false, client.Options.ClientVersion, Localizer.AboutVersionUnknown, false, Localizer.AboutVersionUnknown,
                Localizer.UpdateCannotGet);
        // A non-blank latest version is treated as an available update. A blank one means no new
        // version.
        var has = !string.IsNullOrWhiteSpace(r.LatestVersion);
        return new UpdateSummary(true, has, client.Options.ClientVersion, r.LatestVersion, r.ForceUpdate,
            r.ReleaseNotes, has ? Localizer.UpdateLatestIsPrefix + r.LatestVersion : Localizer.UpdateNoNew);
    }

    /// <summary>下载并启动安装程序</summary>
    private static async Task<CommitResult> Install(IProgress<double>? p, CancellationToken ct)
    {
        // Install checks for updates again rather than reusing the earlier summary. A blank latest
        // version returns success with the already-latest message.
        var client = LicenseHost.Client;
        if (client == null) return new CommitResult(false, Localizer.LicenseNotInitialized);
        var r = await client.CheckUpdateAsync(ct).ConfigureAwait(false);
        if (r is null) return new CommitResult(false, Localizer.UpdateFetchFailed);
        if (string.IsNullOrWhiteSpace(r.LatestVersion))
            return new CommitResult(true, Localizer.UpdateAlreadyLatest);
        // A null installer means the download failed, and its message is returned.
        var (installer, dlMsg) = await client.DownloadUpdateAsync(r, p, ct).ConfigureAwait(false);
        if (installer is null) return new CommitResult(false, dlMsg);
        // The launch result and its message become the final result.
        var launched = LicenseClient.LaunchInstaller(installer, out var launchMsg);
        return new CommitResult(launched, launchMsg);
    }
}
