/*
 * Builds the about page of the admin workbench, with version and runtime rows, an update check and
 * install section, and rows of storage paths that have open and copy buttons. Most values come
 * from the host context (Ctx.Host), with local fallbacks when the host returns empty strings. The
 * two local update functions share one cancellation source, one busy flag and the two buttons.
 * Installing always runs a fresh check first and downloads only when that check reports an update.
 * Opening a folder goes through the host's OpenFolder callback.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;
using static AppCore.ElementFactory;
using static AppCore.InputFactory;

namespace AboutPanel;

/// <summary>关于。版本 / 组件 / 更新 / 数据存储。版本来自工具本体（Ctx.Host）。</summary>
internal sealed class AboutView(PageContext context, Func<string> getSettingsPath, Func<string> getModuleRoot, Func<string> getLoadError) : AdminPage(context)
{
    /// <summary>
    /// These delegates are called only inside BuildView, so the rows show the paths and error text
    /// as they are when the view is built, not when the page is constructed.
    /// </summary>
    private readonly Func<string> getSettingsPath = getSettingsPath;
    private readonly Func<string> getModuleRoot = getModuleRoot;
    private readonly Func<string> getLoadError = getLoadError;

    public override string Key => "about";
    public override string Title => "关于";
    /// <summary>
    /// Fallback chain: the host version if it is non-empty, then the assembly's informational
    /// version if that is non-empty, then the assembly version, then "未知". Example: host "" and
    /// informational "1.2.0+abc" gives "1.2.0+abc".
    /// </summary>
    public string Version => Ctx.Host.Version.Length > 0 ? Ctx.Host.Version : typeof(AboutView).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        is { Length: > 0 } info ? info : typeof(AboutView).Assembly.GetName().Version?.ToString() ?? "未知";
    /// <summary>
    /// An empty host value means the host has none, so the admin settings directory is used
    /// instead.
    /// </summary>
    public string DataDirectory => Ctx.Host.DataDirectory.Length > 0 ? Ctx.Host.DataDirectory : AdminSettings.DataDirectory;
    /// <summary>
    /// Falls back to a "cache" subfolder of DataDirectory, which may itself be a fallback. Example:
    /// data directory D:\tool\data gives D:\tool\data\cache.
    /// </summary>
    public string LogDirectory => Ctx.Host.LogDirectory.Length > 0 ? Ctx.Host.LogDirectory : Path.Combine(DataDirectory, "cache");

    public override FrameworkElement BuildView()
    {
        var root = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        root.Children.Add(CreateNoteBlock(Th, "关于", "示例基金研究团队 · 研发组内部工具 · 事后投研研究专用"));

        root.Children.Add(CreateSectionCard(Th, "组件", "", out var comp));
        comp.Children.Add(Row("版本：", Version));
        comp.Children.Add(Row("工具：", "示例投研看板"));
        comp.Children.Add(Row(".NET 运行时：", $".NET {Environment.Version}"));

        root.Children.Add(CreateSectionCard(Th, "检查更新", "来自 host 配置的自动更新源", out var upd));
        var updateStatus = CreateText(Th, "版本检查、下载、安装交给 AppUpdateService。更新源来自 host.config.json 的 update 段，不再请求 GitHub Releases。", Th.Text, 12.5, false, false);
        updateStatus.TextWrapping = TextWrapping.Wrap;
        upd.Children.Add(CreateFormRow(Th, "自动更新", updateStatus, "", "", 110, 0));
        // The note and its row are toggled together and stay hidden until a check returns
        // non-blank release notes.
        var updateNote = new TextBlock { Foreground = Th.Muted, FontFamily = Th.Sans, FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var updateNotePanel = CreateFormRow(Th, "最新更新说明", updateNote, "", "", 110, 0);
        updateNotePanel.Visibility = Visibility.Collapsed;
        upd.Children.Add(updateNotePanel);
        var updateProgress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 8,
            Foreground = Th.Teal,
            Background = Th.Bg,
            BorderBrush = Th.Line,
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed
        };
        var updateProgressPanel = CreateFormRow(Th, "更新进度", updateProgress, "", "", 110, 260);
        // The progress row is revealed only by an install, never by a plain check.
        updateProgressPanel.Visibility = Visibility.Collapsed;
        upd.Children.Add(updateProgressPanel);

        // These locals are captured by both update functions and by the Unloaded handler, so each
        // BuildView call gets its own independent update state.
        CancellationTokenSource? updateCancel = null;
        var checking = false;
        // The buttons are declared before they are created so the update functions can refer to
        // them. Those functions still test for null before toggling IsEnabled.
        Border? checkButton = null;
        Border? installButton = null;
        // The returned task is discarded. Errors raised inside each function's try block are shown
        // in the status text and are not lost with the task.
        checkButton = CreateButtonBorder(Th, "立即检查", () => _ = CheckForUpdatesAsync(), ButtonKind.Normal, "从更新源检查是否有新版本");
        installButton = CreateButtonBorder(Th, "立即更新", () => _ = InstallUpdateAsync(), ButtonKind.Primary, "下载并安装最新版本");
        // When the view is unloaded, any running check or download is cancelled. Errors from
        // Cancel or Dispose are swallowed, and the field is cleared so a later run never touches a
        // disposed source.
        root.Unloaded += (_, _) =>
        {
            try
            {
                updateCancel?.Cancel();
                updateCancel?.Dispose();
            }
            catch
            {
            }
            updateCancel = null;
        };
        upd.Children.Add(CreateFormRow(Th, "Git / 自动更新：", CreateWrapPanel(new UIElement[] { checkButton, installButton }), "", "", 110, 0));

        root.Children.Add(CreateSectionCard(Th, "数据存储", "跟随工具（便携版）；已保存的 JSON 与日志不会因升级被改写", out var store));
        store.Children.Add(PathRow("数据目录：", DataDirectory, false));
        store.Children.Add(PathRow("模型库缓存：", getSettingsPath(), true));
        // A null or blank host alias path falls back to AliasSettings.DefaultPath. With openParent
        // true, "打开" opens the file's folder instead of the file path itself.
        store.Children.Add(PathRow("借名册：", string.IsNullOrWhiteSpace(Ctx.Host.AliasPath) ? AliasSettings.DefaultPath : Ctx.Host.AliasPath, true));
        store.Children.Add(PathRow("备注：", getModuleRoot(), false));
        // The team-share row appears only when a share path is configured.
        if (Ctx.Draft.Modules.TeamSharePath.Length > 0)
        {
            store.Children.Add(PathRow("团队共享：", Ctx.Draft.Modules.TeamSharePath, false));
        }
        store.Children.Add(PathRow("日志目录：", LogDirectory, false));

        // 当前处理
        var status = getLoadError();
        // The status card is added only when the load-error text is non-empty.
        if (status.Length > 0)
        {
            root.Children.Add(CreateSectionCard(Th, "当前处理", "", out var statePanel));
            statePanel.Children.Add(CreateTextBlock(Th, status, Th.Amber, 12.5, null));
        }

        return CreateScrollViewer(root);

        async Task CheckForUpdatesAsync()
        {
            // With no host callback the function returns before setting the busy flag, so no
            // button state changes.
            if (Ctx.Host.CheckUpdateAsync is not { } checkUpdate)
            {
                Ctx.ShowMessage("工具本体未连接", false);
                return;
            }
            // The flag is shared with InstallUpdateAsync and is set before the first await, so a
            // second click on either button returns at once.
            if (checking) return;
            checking = true;
            if (checkButton is not null) checkButton.IsEnabled = false;
            if (installButton is not null) installButton.IsEnabled = false;
            updateStatus.Text = "正在检查更新…";
            updateStatus.Foreground = Th.Muted;
            try
            {
                // Because the busy flag blocks overlap, the source cancelled here can only be one
                // left over from an earlier, finished run.
                updateCancel?.Cancel();
                updateCancel?.Dispose();
                updateCancel = new CancellationTokenSource();
                var result = await checkUpdate(updateCancel.Token);
                // There are three outcomes: a failed check, already up to date, or an update
                // available.
                if (!result.Ok)
                {
                    updateStatus.Text = result.Message;
                    updateStatus.Foreground = Th.Amber;
                    updateNotePanel.Visibility = Visibility.Collapsed;
                    updateNote.Visibility = Visibility.Collapsed;
                    Ctx.ShowMessage(result.Message, false);
                    return;
                }
                if (!result.HasUpdate)
                {
                    updateStatus.Text = "当前已是最新版本 " + result.CurrentVersion + "。";
                    updateStatus.Foreground = Th.Teal;
                    updateNotePanel.Visibility = Visibility.Collapsed;
                    updateNote.Visibility = Visibility.Collapsed;
                    Ctx.ShowMessage("已是最新版本", true);
                    return;
                }
                // A forced update only changes the wording and colour. Nothing is installed until
                // the user presses the install button.
                updateStatus.Text = result.ForceUpdate
                    ? "强制更新：最新版本 " + result.LatestVersion + "，当前 " + result.CurrentVersion + "，需立即更新。"
                    : "发现新版本 " + result.LatestVersion + "，当前 " + result.CurrentVersion + "。";
                updateStatus.Foreground = result.ForceUpdate ? Th.Amber : Th.Teal;
                // Blank notes leave the note row as it was, so notes from an earlier check can
                // stay visible.
                if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
                {
                    updateNote.Text = result.ReleaseNotes;
                    updateNote.Visibility = Visibility.Visible;
                    updateNotePanel.Visibility = Visibility.Visible;
                }
                Ctx.ShowMessage("发现新版本 " + result.LatestVersion, true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation, for example from Unloaded, is caught silently above. Any other
                // exception is reported here.
                updateStatus.Text = "检查更新失败：" + ex.Message;
                updateStatus.Foreground = Th.Amber;
                Ctx.ShowMessage("检查更新失败：" + ex.Message, false);
            }
            finally
            {
                // This runs on every exit, including the early returns, so the flag and both
                // buttons are always restored.
                checking = false;
                if (checkButton is not null) checkButton.IsEnabled = true;
                if (installButton is not null) installButton.IsEnabled = true;
            }
        }

        async Task InstallUpdateAsync()
        {
            // Both callbacks are required because an install begins with its own fresh check.
            if (Ctx.Host.CheckUpdateAsync is not { } checkUpdate || Ctx.Host.DownloadAndInstallUpdateAsync is not { } installUpdate)
            {
                Ctx.ShowMessage("工具本体未连接", false);
                return;
            }
            if (checking) return;
            checking = true;
            if (checkButton is not null) checkButton.IsEnabled = false;
            if (installButton is not null) installButton.IsEnabled = false;
            try
            {
                updateCancel?.Cancel();
                updateCancel?.Dispose();
                updateCancel = new CancellationTokenSource();
                updateStatus.Text = "安装前正在检查更新…";
                updateStatus.Foreground = Th.Muted;
                // The check is repeated here so the install acts on current data rather than on an
                // earlier press of the check button.
                var check = await checkUpdate(updateCancel.Token);
                if (!check.Ok)
                {
                    updateStatus.Text = check.Message;
                    updateStatus.Foreground = Th.Amber;
                    Ctx.ShowMessage(check.Message, false);
                    return;
                }
                if (!check.HasUpdate)
                {
                    updateStatus.Text = "当前已是最新版本 " + check.CurrentVersion + "，无需更新。";
                    updateStatus.Foreground = Th.Teal;
                    Ctx.ShowMessage("已是最新版本", true);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(check.ReleaseNotes))
                {
                    updateNote.Text = check.ReleaseNotes;
                    updateNote.Visibility = Visibility.Visible;
                    updateNotePanel.Visibility = Visibility.Visible;
                }
                // The bar is reset on each install. After an install finishes it stays visible.
                updateProgress.Value = 0;
                updateProgress.Visibility = Visibility.Visible;
                updateProgressPanel.Visibility = Visibility.Visible;
                updateStatus.Text = "正在下载 " + check.LatestVersion + " 并更新…";
                // Reports are fractions that are scaled by 100 and clamped to 0–100. Example:
                // 0.456 shows 45.6 and the text "45.6%", while 1.2 is clamped to 100. Progress<T>
                // posts each report to the context it was created on.
                var progress = new Progress<double>(v =>
                {
                    var percent = Math.Max(0, Math.Min(100, v * 100));
                    updateProgress.Value = percent;
                    updateStatus.Text = $"正在下载 {check.LatestVersion}：{percent:F1}%";
                });
                var result = await installUpdate(progress, updateCancel.Token);
                // On success the bar is filled to 100. On failure it keeps the last reported
                // value.
                updateProgress.Value = result.Ok ? 100 : updateProgress.Value;
                updateStatus.Text = result.Message;
                updateStatus.Foreground = result.Ok ? Th.Teal : Th.Amber;
                Ctx.ShowResult(result);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                updateStatus.Text = "更新失败：" + ex.Message;
                updateStatus.Foreground = Th.Amber;
                Ctx.ShowMessage("更新失败：" + ex.Message, false);
            }
            finally
            {
                checking = false;
                if (checkButton is not null) checkButton.IsEnabled = true;
                if (installButton is not null) installButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// This is a read-only value row, using the same 110 label width as the other form rows.
    /// </summary>
    private FrameworkElement Row(string label, string value)
    {
        var tb = CreateText(Th, value, Th.Text, 12.5, true, false);
        return CreateFormRow(Th, label, tb, "", "", 110, 0);
    }

    private FrameworkElement PathRow(string label, string value, bool openParent = false)
    {
        // The three columns hold the label, the value and the buttons. The outer two are 110 and
        // 150 wide.
        var row = CreateColumnGrid(new double[] { 110, -1, 150 });
        row.MinHeight = 30;
        AddToColumn(row, 0, CreateText(Th, label, Th.Muted, 12.5, false, false));
        var tb = CreateText(Th, value, Th.Text, 12, true, false);
        // The tooltip repeats the full value.
        tb.ToolTip = value;
        tb.Margin = new Thickness(0, 0, 10, 0);
        AddToColumn(row, 1, tb);

        // Example: C:\data\models.json opens C:\data. When GetDirectoryName returns null, the
        // value itself is opened. The copy button always copies the value, never the target.
        var target = openParent ? (Path.GetDirectoryName(value) ?? value) : value;
        var actions = CreateWrapPanel(new UIElement[]
        {
            CreateButtonBorder(Th, "打开", () => OpenPath(target), ButtonKind.Normal, target),
            CreateButtonBorder(Th, "复制", () =>
            {
                // Clipboard failures are reported as a message and are not rethrown.
                try { System.Windows.Clipboard.SetText(value); Ctx.ShowMessage("结果已复制", true); }
                catch (Exception ex) { Ctx.ShowMessage("复制失败：" + ex.Message, false); }
            }, ButtonKind.Normal, null)
        });
        actions.VerticalAlignment = VerticalAlignment.Center;
        AddToColumn(row, 2, actions);
        return row;
    }

    private void OpenPath(string path)
    {
        // The callback is read on every click, so a host that attaches later still works.
        var open = Ctx.Host.OpenFolder;
        if (open is null)
        {
            Ctx.ShowMessage("工具本体未连接", false);
            return;
        }
        // The success message is shown only after the callback returns without throwing.
        try { open(path); Ctx.ShowMessage("已打开 " + path, true); }
        catch (Exception ex) { Ctx.ShowMessage("打开失败：" + ex.Message, false); }
    }
}
