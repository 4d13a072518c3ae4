/*
 * Mirrors the host's template list for the template page, and every read, write and check goes
 * through an AdminHost delegate. Reload fills Rows, keeps or repairs the selection and then reads
 * Detail for it; Select also re-reads Detail. Commands on the selected template pass through
 * WithTemplateAction and WithActions. These turn exceptions into failed results and reload only
 * after a successful action that changes the list. Bend test reports are kept per template id
 * across reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Workbench.Admin;

/// <summary>
/// 图框模板页的视图模型：列表 + 当前模板详情、「设为当前默认」、抗弯/挠度校验结果。
/// </summary>
public sealed class TemplateLibraryVm
{
    private readonly AdminHost host;
    /// <summary>
    /// Keyed by template id, so switching templates shows each one's last report. Entries survive
    /// Reload because nothing here removes them.
    /// </summary>
    private readonly Dictionary<string, BendTestReport> bendReports = new();

    private IReadOnlyList<TemplateRow> rows = Array.Empty<TemplateRow>();
    private string selectedId;
    private TemplateDetail detail;
    private string error = Localization.UiText.cvj();

    public TemplateLibraryVm(AdminHost host)
    {
        // Nothing is loaded here, unlike the module page, so Rows stays empty until the page calls
        // Reload.
        this.host = host ?? new AdminHost();
    }

    /// <summary>host 没接模板接口时为 false。</summary>
    public bool Connected => host.ListTemplates != null;

    public IReadOnlyList<TemplateRow> Rows
    {
        get => rows;
        private set => rows = value;
    }

    public string SelectedId
    {
        get => selectedId;
        private set => selectedId = value;
    }

    public TemplateRow Selected => SelectedId == null ? null : Rows.FirstOrDefault(a => a.Id == SelectedId);

    /// <summary>选中的那份模板展开后的详情（参数清单用）。</summary>
    public TemplateDetail Detail
    {
        get => detail;
        private set => detail = value;
    }

    /// <summary>选中模板上一次抗弯/挠度校验的结果；没跑过返回 null。</summary>
    public BendTestReport Bend => SelectedId != null && bendReports.TryGetValue(SelectedId, out var a) ? a : null;

    /// <summary>最近一次列表/详情读取出的错误；空串表示正常。</summary>
    public string Error
    {
        get => error;
        private set => error = value;
    }

    public bool CanImport => host.ImportTemplate != null;

    public bool CanExport => host.ExportTemplate != null;

    /// <summary>
    /// 重新读一次模板列表（增删改导入之后都要调一次这条，否则列表和磁盘对不上）。
    /// 读取失败时不抛——页面仍要能把空态、错误展示出来。
    /// </summary>
    public CommitResult Reload()
    {
        Error = Localization.UiText.cvj();
        var read = host.ListTemplates;
        // Without a list delegate, rows, selection and detail are all cleared and a failed result
        // is returned.
        if (read == null)
        {
            Rows = Array.Empty<TemplateRow>();
            SelectedId = null;
            Detail = null;

            return new CommitResult(false, Localization.UiText.fdh());
        }

        try
        {
            // A null list from the host is treated as empty.
            Rows = read()?.ToList() ?? new List<TemplateRow>();
        }
        catch (Exception ex)
        {
            Rows = Array.Empty<TemplateRow>();
            Error = Localization.UiText.fdi() + ex.Message;
        }

        // A missing or vanished selection falls back to the first row, or to null when the list is
        // empty, so whenever rows exist a template is selected.
        if (SelectedId == null || Rows.All(a => a.Id != SelectedId))
        {
            SelectedId = Rows.FirstOrDefault()?.Id;
        }

        // RefreshDetail can write its own message into Error. That makes this Reload report
        // failure even when the list read succeeded.
        RefreshDetail();

        // Success is reported only when Error is empty after both the list read and the detail
        // read.
        return Error.Length <= 0
            ? new CommitResult(true, Rows.Count + Localization.UiText.fdj())
            : new CommitResult(false, Error);
    }

    /// <summary>切换列表里当前选中的模板（拿不到 id 就当取消选中）。</summary>
    public void Select(string id)
    {
        SelectedId = id != null && Rows.Any(a => a.Id == id) ? id : null;
        RefreshDetail();
    }

    private void RefreshDetail()
    {
        // Detail is cleared first, so a failed read or a missing reader leaves it null instead of
        // showing the previous template.
        Detail = null;
        var read = host.GetTemplate;
        var id = SelectedId;
        if (id == null || read == null)
        {
            return;
        }

        try
        {
            Detail = read(id);
        }
        catch (Exception ex)
        {
            Error = Localization.UiText.fdk() + ex.Message;
        }
    }

    /// <summary>用当前默认样式新建一份模板。</summary>
    public CommitResult New()
    {
        var action = host.NewTemplate;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        // The list is reloaded only when the host reports success.
        return WithActions(() => action(), reload: true);
    }

    /// <summary>以当前选中模板为底子另存一份副本。</summary>
    public CommitResult Copy() => WithTemplateAction(host.CopyTemplate, reload: true);

    /// <summary>编辑当前选中模板；宿主不允许改系统模板时，系统模板拒绝编辑。</summary>
    public CommitResult Edit() => WithTemplateAction(
        host.EditTemplate,
        reload: true,
        blockSystem: !host.CanEditSystemTemplates);

    /// <summary>删除当前选中模板；系统模板不删。</summary>
    public CommitResult Delete() => WithTemplateAction(
        host.DeleteTemplate,
        reload: true,
        blockSystem: true);

    /// <summary>把当前选中模板插入当前画布。</summary>
    public CommitResult Insert() => WithTemplateAction(
        host.InsertTemplate,
        reload: false);

    /// <summary>从云端库同步模板；成功后重读列表。</summary>
    public CommitResult SyncCloud()
    {
        var action = host.SyncTemplates;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        return WithActions(() => action(), reload: true);
    }

    /// <summary>从磁盘上的模板文件导入一份；成功后重读列表。</summary>
    public CommitResult Import(string path)
    {
        var action = host.ImportTemplate;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        return WithActions(() => action(path), reload: true);
    }

    /// <summary>把当前选中模板导出成一份模板文件（导出路径由调用方向对话框取得）。</summary>
    public CommitResult Export(string path)
    {
        var action = host.ExportTemplate;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        // The id comes from the selection and the path comes from the caller. Export leaves the
        // list unchanged, so there is no reload.
        return WithTemplateAction(id => action(id, path), reload: false);
    }

    /// <summary>
    /// 把当前选中模板设为默认——settings 里记名字 + id，
    /// 宿主层能设默认时先交给宿主。
    /// </summary>
    public CommitResult SetDefault(AdminSettings settings)
    {
        var selected = Selected;
        if (selected == null)
        {
            return new CommitResult(false, Localization.UiText.fdl());
        }

        // When the host can set defaults it goes first, and a failure there leaves settings
        // untouched. Without that delegate, only settings are updated.
        var action = host.SetDefaultTemplate;
        if (action != null)
        {
            var defaulted = WithActions(() => action(selected.Id), reload: false);
            if (!defaulted.Ok)
            {
                return defaulted;
            }
        }

        settings.General.DefaultTemplate = selected.Name;
        settings.General.DefaultTemplateId = selected.Id;

        return new CommitResult(true, Localization.UiText.del() + selected.Name + Localization.UiText.fdm());
    }

    /// <summary>对当前选中模板跑抗弯/挠度校验；结果缓存在 SelectedId 那一格。</summary>
    public CommitResult RunBendTest()
    {
        var action = host.BendTest;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        var id = SelectedId;
        if (id == null)
        {
            return new CommitResult(false, Localization.UiText.fdl());
        }

        try
        {
            var report = action(id);
            if (report == null)
            {
                return new CommitResult(false, Localization.UiText.fdn());
            }

            // The report is cached before its outcome is checked, so Bend also shows failing runs.
            bendReports[id] = report;
            var failed = report.Cases.Count(a => !a.Ok);
            // The message uses the report's own summary first, then the number of failing cases,
            // then the total case count. For example, 5 cases with 2 not Ok and an empty summary
            // give a message built around 2. The result's Ok comes from report.Ok, not from the
            // cases.
            var message = report.Summary.Length > 0 ? report.Summary
                : failed > 0 ? Localization.UiText.fdo() + failed + Localization.UiText.fdp()
                : Localization.UiText.fdq() + report.Cases.Count + Localization.UiText.fdr();

            return new CommitResult(report.Ok, message);
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.fds() + ex.Message);
        }
    }

    /// <summary>对当前选中模板做一次动作，reload 决定成功后是否再刷一次列表。</summary>
    private CommitResult WithTemplateAction(Func<string, CommitResult> act, bool reload, bool blockSystem = false)
    {
        if (act == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        var selected = Selected;
        if (selected == null)
        {
            return new CommitResult(false, Localization.UiText.fdl());
        }

        // ReadOnly marks a template as system here. Delete always sets blockSystem, while Edit
        // sets it only when the host forbids editing system templates.
        if (blockSystem && selected.ReadOnly)
        {
            return new CommitResult(false, Localization.UiText.del() + selected.Name + Localization.UiText.fdt());
        }

        return WithActions(() => act(selected.Id), reload);
    }

    private CommitResult WithActions(Func<CommitResult> act, bool reload)
    {
        try
        {
            var result = act();
            // Reload's own result is dropped, so the caller sees the action's result; a Reload
            // failure still shows through Error.
            if (result.Ok && reload)
            {
                Reload();
            }

            return result;
        }
        catch (Exception ex)
        {
            // Exceptions from the host become a failed result made of a fixed prefix and the
            // exception text.
            return new CommitResult(false, Localization.UiText.fdu() + ex.Message);
        }
    }
}
