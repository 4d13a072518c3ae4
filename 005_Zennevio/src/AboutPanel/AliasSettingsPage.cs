/*
 * An admin page edits command shortcut aliases through a CommandSettingsView that is created only
 * when first needed. The view's draft comes from the host's aliases when present, otherwise from
 * the file at AliasPath; reset and file load swap in a fresh view. Text edits and button clicks
 * bubbling out of the view refresh a status line that shows blocking validation issues first, else
 * the count of changed features. TryValidate and SaveDraft both treat a never-built view as
 * nothing to publish, and BuildView re-parents the view and status text into a new header layout
 * each time it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AppCore;
using Localization;
using Zennevio.Workbench;

namespace AboutPanel;

/// <summary>命令快捷方式设置页：左侧分类栏与上下栏隐藏，只保留命令列表。</summary>
internal sealed class AliasSettingsPage : AdminPage {
    /// <summary>
    /// Stays null until EnsureView, ResetToDefaults or LoadFromFile assigns it, so Touched also
    /// becomes true after a reset or file load.
    /// </summary>
    CommandSettingsView? view;
    readonly TextBlock statusText;

    /// <summary>AutoCAD 中英名称对照表（来自后台数据）；为空时退回内置子集。</summary>
    public IReadOnlyDictionary<string, string> Acad => Ctx.Host.AutoCadNames ?? AutoCadNames.Fallback;

    /// <summary>命令快捷方式文件路径；未配置时用默认路径。</summary>
    public string AliasPath => string.IsNullOrWhiteSpace(Ctx.Host.AliasPath) ? AliasSettings.DefaultPath : Ctx.Host.AliasPath;

    /// <summary>本次会话中该页是否被查看过。</summary>
    public bool Touched => view != null;

    /// <summary>编辑中的副本；页面未曾被查看时为 <c>null</c>。</summary>
    public AliasSettings? Draft => view?.Draft;

    public AliasSettingsPage(PageContext ctx) : base(ctx) {
        statusText = ElementFactory.CreateText(Th, UiText.ShortcutsReady(), Th.Muted, 12, false, false);
    }

    public override string Key => UiText.ShortcutsKey();
    public override string Title => UiText.ShortcutsTitle();

    /// <summary>
    /// Acts only on a 3×3 Grid child; e.g. a child at row 1, column 2 stays visible, while one at
    /// row 0 or column 0 is collapsed.
    /// </summary>
    static void HideChrome(CommandSettingsView v) {
        if (v.Child is not Grid g || g.RowDefinitions.Count != 3 || g.ColumnDefinitions.Count != 3) return;
        g.RowDefinitions[0].Height = new GridLength(0);
        g.RowDefinitions[2].Height = new GridLength(0);
        g.ColumnDefinitions[0].Width = new GridLength(0);
        foreach (UIElement child in g.Children)
            if (Grid.GetRow(child) != 1 || Grid.GetColumn(child) == 0) child.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A load error is shown to the user, but the view is still built from whatever Load returned.
    /// </summary>
    CommandSettingsView EnsureView() {
        if (view != null) return view;
        AliasSettings aliases;
        if (Ctx.Host.Aliases != null) {
            aliases = Ctx.Host.Aliases;
        } else {
            aliases = AliasSettings.Load(AliasPath);
            if (aliases.LoadError.Length > 0) Ctx.ShowMessage(aliases.LoadError, false);
        }
        view = CreateView(aliases);
        return view;
    }

    /// <summary>刷新本页当前编辑草稿的状态文字。</summary>
    void RefreshStatus() {
        // This only refreshes the status line and writes nothing to disk.
        // Blocking issues take priority over the changed count.
        var d = view?.Draft;
        if (d is null) { statusText.Text = UiText.ShortcutsReady(); return; }
        int issues = d.Validate(Acad).Count(static x => x.Blocking);
        int touched = FeatureCatalog.All.Count(d.IsChanged);
        statusText.Text = issues > 0 ? $"{issues}{UiText.ShortcutIssuesSuffix()}"
            : touched > 0 ? $"{UiText.ShortcutTouchedPrefix()}{touched}{UiText.ShortcutTouchedSuffix()}" : UiText.ShortcutsUnchanged();
        statusText.Foreground = issues > 0 ? Th.Amber : Th.Muted;
    }

    /// <summary>
    /// The message carries the blocking count but only the first issue's text, e.g. three issues
    /// give prefix, "3", separator, first message.
    /// </summary>
    public bool TryValidate(out string message) {
        message = UiText.ShortcutsReady();
        var d = view?.Draft;
        if (d is null) return true; // untouched page — nothing to publish
        var issues = d.Validate(Acad).Where(static x => x.Blocking).ToList();
        if (issues.Count == 0) return true;
        message = $"{UiText.ShortcutsHasIssuesPrefix()}{issues.Count}{UiText.IssueSeparator()}{issues[0].Message}";
        return false;
    }

    /// <summary>
    /// Unlike SaveToFile, no try/catch here, so a failing Save throws to the caller.
    /// </summary>
    public AliasSettings? SaveDraft() {
        var d = view?.Draft;
        if (d is null) return null;
        d.Save(AliasPath);
        return d;
    }

    /// <summary>
    /// The new view is not attached anywhere until BuildView runs again; nothing is written to
    /// disk.
    /// </summary>
    public override bool ResetToDefaults() { view = CreateView(new AliasSettings()); return true; }
    public CommitResult LoadFromFile(string fileToLoad) {
        var loaded = AliasSettings.Load(fileToLoad);
        // On a load error the current view and its draft are left untouched.
        if (loaded.LoadError.Length > 0) return new CommitResult(false, loaded.LoadError);
        view = CreateView(loaded);
        return new CommitResult(true, UiText.ShortcutsAligned());
    }
    public CommitResult SaveToFile(string savePath) {
        // EnsureView lets this save even if the page was never shown, writing the host or file
        // aliases as loaded.
        try { EnsureView().Draft.Save(savePath); return new CommitResult(true, UiText.ShortcutsSaved()); }
        catch (Exception ex) { return new CommitResult(false, UiText.ShortcutsSaveFailedPrefix() + ex.Message); }
    }

    /// <summary>
    /// Two overloads are needed because TextChanged and Click use different handler delegate types.
    /// </summary>
    void OnViewEdited(object? sender, TextChangedEventArgs e) => RefreshStatus();
    void OnViewEdited(object? sender, RoutedEventArgs e) => RefreshStatus();

    CommandSettingsView CreateView(AliasSettings aliases) {
        var view = new CommandSettingsView(aliases, Acad, AliasPath, Th);
        HideChrome(view);
        // Registered on the view itself so events bubbling from any nested text box or button
        // reach it.
        view.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnViewEdited));
        view.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnViewEdited));

        return view;
    }

    public override FrameworkElement BuildView() {
        var view = EnsureView();
        // A WPF element can have only one parent, so it is detached from any earlier host before
        // being added below.
        switch (view.Parent) {
            case Panel host: host.Children.Remove(view); break;
            case Decorator host: host.Child = null; break;
        }
        var head = new DockPanel { LastChildFill = true };
        var copy = new DockPanel { Margin = new Thickness(0, 0, 22, 0) };
        switch (statusText.Parent) {
            case Panel host: host.Children.Remove(statusText); break;
        }
        statusText.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(statusText, Dock.Right);
        copy.Children.Add(statusText);
        copy.Children.Add(InputFactory.CreateNoteBlock(Th, UiText.ShortcutsTitle(), UiText.ShortcutFilePrefix() + AliasPath + UiText.ShortcutFileSuffix()));
        var headBar = new Border { BorderBrush = Th.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = copy };
        DockPanel.SetDock(headBar, Dock.Top);
        head.Children.Add(headBar);
        // Added last so it fills the space left under the top-docked header.
        head.Children.Add(view);
        // Ensures the status reflects the current draft whenever the page is rebuilt.
        RefreshStatus();

        return head;
    }
}
