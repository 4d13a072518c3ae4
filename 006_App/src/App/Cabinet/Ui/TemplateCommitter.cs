/*
 * Runs the formal commit of a cabinet template as a sequence of modal windows. The name and
 * category are confirmed first, then a parameter window edits a clone of the prototype. Each apply
 * builds the candidate with CabinetFactory and runs TemplateBendTest on it. The last prototype
 * that built successfully is written back to the template, which is then saved to the local store
 * or the system store. A system save made by an admin client is also published.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Zennevio.Cad;
using Zennevio.Core;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
 
namespace App.Cabinet.Ui;
 
/// <summary>
/// 模板编辑器正式构筑流程：
/// 先确认名称/分类 → 打开 Prototype 参数面板（每次应用都用
/// <see cref="CabinetFactory"/> 生成并用 <see cref="TemplateBendTest"/> 验形）→
/// 面板确认后落盘（本地库或系统库；系统库在管理员身份下同时发布）。
/// </summary>
internal static class TemplateCommitter
{
    /// <param name="inSession">false=独立库流程（落盘时版本号加一）。</param>
    public static CommitResult CommitTemplate(CabinetTemplate t, bool inSession,
        bool saveToShop = false)
    {
        // Cancelling, or leaving the name blank, ends the flow before the template is changed.
        if (!ConfirmNameCategory(t))
            return new CommitResult(false, "已取消。");
 
        // The window works on a clone, so the template's own prototype stays untouched until the
        // commit succeeds.
        var proto = t.Prototype.Clone();
        var win = ParamSheetFactory.CreateParamsWindow(
            t.Name,
            t.Category + " · 版本 v" + t.Version,
            proto,
            c =>
            {
                var tpl = t.Clone();
                tpl.Prototype = c;
                // The candidate is tried on a throwaway copy. If generation fails, false is
                // returned and proto keeps its earlier value.
                if (CabinetFactory.Create(tpl, null, null, null, 0d, 0d, out var err) is null)
                    return (false, "模型还不能生成：" + err, null);
                var rep = TemplateBendTest.Run(tpl);
                // proto is updated even when the bend test reports failures, because only a
                // generation error rejects the candidate.
                proto = c;
                return (true, rep.Ok
                    ? $"试模具 {rep.Cases} 例，生成/展卷/合并全部通过。"
                    : $"试模具有 {rep.Failures.Count} 项失败。第一条：{rep.Failures.FirstOrDefault()}",
                    c);
            },
            true,
            null);
 
        var ok = AcApp.ShowModalWindow(win);
        // Closing the window after an apply still commits the last applied prototype.
        if (ok != true && !win.Applied)
            return new CommitResult(false, "构筑已取消。");
 
        t.Prototype = proto;
        // For example, v3 becomes v4 outside a session.
        if (!inSession)
            t.Version++; // 独立模式下面板里改了但要发版，抬一格
 
        if (saveToShop)
        {
            if (!TemplateStore.SaveSystem(t, out var se))
                return new CommitResult(false, se);
            var lic = LicenseHost.Client;
            // A null client or a non-admin client skips publishing and keeps the saved result.
            if (lic is { IsAdmin: true })
            {
                var pr = lic.PublishSystemTemplateAsync(
                    t.Id, t.Version, TemplateStore.Export(t)).GetAwaiter().GetResult();
                // The system save has already succeeded, so a publish failure still reports
                // success, with the server message appended.
                if (!pr.Ok)
                    return new CommitResult(true,
                        "已正式构筑，但" + pr.Message);
                return new CommitResult(true,
                    $"已正式构筑{t.Name} v{t.Version}，档案已落盘，家具商店的<b>新增家具</b>页。");
            }
            return new CommitResult(true,
                $"已正式构筑{t.Name} v{t.Version}，档案已落盘。家具商店的<b>新增家具</b>页。");
        }
        if (!TemplateStore.Save(t, out var e))
            return new CommitResult(false, e);
        return new CommitResult(true,
            $"已正式构筑{t.Name} v{t.Version}");
    }
 
    /// <summary>落盘前的名称/分类确认框（<see cref="QuickSettingsWindow"/> 通用入口）。</summary>
    private static bool ConfirmNameCategory(CabinetTemplate t)
    {
        var sections = new[]
        {
            new QuickSection
            {
                Title = "模板信息",
                Fields = new[]
                {
                    new QuickField { Key = nameof(CabinetTemplate.Name), Label = "模板名称",
                        Kind = QuickFieldKind.Text, Value = t.Name, Required = true,
                        Hint = "会作为家具商店里那条目的名字；同厂商名下不能重名" },
                    new QuickField { Key = nameof(CabinetTemplate.Category), Label = "分类 / 目录",
                        Kind = QuickFieldKind.Text, Value = t.Category,
                        Hint = "留空就进「未分类」；写「客厅/柜类」这种会自动建多级菜单" },
                },
            },
        };
 
        var win = new QuickSettingsWindow("确认模板信息 · 正式构筑", "再核对一下要落盘的名字和分类",
            sections, "构筑并落盘", 460, 290, null);
        if (AcApp.ShowModalWindow(win) != true)
            return false;
        var name = win.GetString(nameof(CabinetTemplate.Name)).Trim();
        // A name that is only whitespace trims to empty and is treated as a cancel.
        if (name.Length == 0)
            return false;
        t.Name = name;
        // An empty category is allowed and stored as an empty string.
        t.Category = win.GetString(nameof(CabinetTemplate.Category)).Trim();
        return true;
    }
}
