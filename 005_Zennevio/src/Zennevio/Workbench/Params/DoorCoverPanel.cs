/*
 * Builds a WPF editor for the door cover settings of each door in a parameter section, with a left
 * pane holding a DoorCoverCanvas and four EdgeStripPreview strips, and a right pane of per-edge
 * controls. Every edit goes through SetCover. SetCover writes the edge's field key into the shared
 * ParamDraft, raises ValueChanged only when the draft reports a change, and then calls Refresh. As
 * a result, the settings list, canvas and strips are rebuilt from the draft rather than patched in
 * place. Resolve and Offset turn a stored value into one of three cover forms and a millimetre
 * offset, and DoorSize combines these into door dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AppCore;
using Localization;

namespace Zennevio.Workbench.Params;

/// <summary>
/// 防盖面板：左侧每一门一份预览；右侧是所选门的设置。
/// </summary>
public sealed class DoorCoverPanel : Border
{
    public const string Full = "全盖";
    public const string Half = "半盖";
    public const string Inset = "内嵌";

    private readonly Theme _theme;
    private readonly ParamSection _section;
    private readonly ParamDraft _draft;
    private readonly DoorCoverCanvas _canvas;
    /// <summary>
    /// One preview strip per edge slot. Index 0 to 3 matches Edges[0..3], and Refresh passes null
    /// for slots the door has no edge for.
    /// </summary>
    private readonly EdgeStripPreview[] _strips = new EdgeStripPreview[4];
    private readonly StackPanel _settings = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
    /// <summary>
    /// This field is not clamped when Doors changes, so Current clamps it again in case the door
    /// list has shrunk since it was set.
    /// </summary>
    private int _selectedIndex;

    /// <summary>防盖值发生变化。</summary>
    public event Action<string, string>? ValueChanged;

    /// <summary>用户要求恢复设计计算值。</summary>
    public event Action<string>? RestoreRequested;

    public DoorCoverPanel(ParamSection section, ParamDraft draft, Theme? theme = null)
    {
        _theme = theme ?? Theme.Current;
        _section = section;
        _draft = draft;
        Background = _theme.Panel;

        ElementFactory.ApplyCrispRendering(this);
        WorkbenchWidgets.ApplyChrome(this, _theme);

        // 左：预览
        _canvas = new DoorCoverCanvas(_theme);
        // Canvas clicks arrive as edge indices, and CycleEdge moves that edge to its next cover
        // form.
        _canvas.AddEdgeSelected(CycleEdge);
        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(10, 0, 10, 10) };
        for (int ij = 0; ij < 4; ij++) { _strips[ij] = new EdgeStripPreview(_theme) { Height = 104, Margin = new Thickness(3) }; grid.Children.Add(new Border { BorderBrush = _theme.LineSoft, BorderThickness = new Thickness(1), Child = _strips[ij], CornerRadius = new CornerRadius(4), Margin = new Thickness(3) }); }
        var left = new DockPanel { Background = _theme.Canvas };
        var legend = WorkbenchWidgets.CreateKeyValueRow(_theme, UiText.emu(), UiText.emv());
        DockPanel.SetDock(legend, Dock.Top);
        left.Children.Add(legend);
        var preview = new StackPanel();
        var previewTitle = ElementFactory.CreateText(_theme, UiText.emw(), _theme.Dim, 11, false, false);
        previewTitle.Margin = new Thickness(14, 4, 14, 2);
        preview.Children.Add(previewTitle);
        preview.Children.Add(grid);
        // Legend is docked to the top and preview to the bottom before the canvas is added, so the
        // canvas is the last child and fills the remaining space.
        DockPanel.SetDock(preview, Dock.Bottom);
        left.Children.Add(preview);
        left.Children.Add(_canvas);

        // 右：设置
        var right = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(1, 0, 0, 0), Background = _theme.Panel, Child = WorkbenchWidgets.CreateScrollViewer(_settings, false) };

        var wrap = new Grid();
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The left pane takes all spare width, while the settings column stays fixed at 330.
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        wrap.Children.Add(left);
        Grid.SetColumn(right, 1);
        wrap.Children.Add(right);
        Child = wrap;
        // This must run last, because it needs _canvas, _strips and _settings already built.
        Refresh();
    }

    /// <summary>当前节里的门。</summary>
    public IReadOnlyList<DoorCoverSpec> Doors => _section.DoorCovers;

    /// <summary>当前所选的门（第几个门板）。</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        // Clamps to 0..Count-1 and then redraws. For example, 5 with three doors becomes 2, -1
        // becomes 0, and any value becomes 0 when there are no doors.
        set { _selectedIndex = Math.Max(0, Math.Min(value, Math.Max(0, Doors.Count - 1))); Refresh(); }
    }

    /// <summary>正在编辑的那一份（没有门时为 null）。</summary>
    public DoorCoverSpec? Current => Doors.Count == 0 ? null : Doors[Math.Min(_selectedIndex, Doors.Count - 1)];

    /// <summary>把自动 / 留空 / 非法值解析成一个清楚的密封形态。</summary>
    public static string Resolve(DoorCoverEdge edge, string value)
    {
        // Returns value when it is dqa, dqb or dqc. Otherwise it falls back to the edge's
        // AutoValue if that is one of the three, and finally to dqb for a shared edge or dqa for
        // an unshared one, so the result is always one of the three forms.
        if (value == UiText.dqa() || value == UiText.dqb() || value == UiText.dqc()) return value;
        var auto = edge.AutoValue;
        if (auto == UiText.dqa() || auto == UiText.dqb() || auto == UiText.dqc()) return edge.AutoValue;
        return edge.Shared ? UiText.dqb() : UiText.dqa();
    }

    /// <summary>该边封住的量（外侧，毫米）。</summary>
    public static double Offset(string cover, double board, double gap) =>
        cover == UiText.dqa() ? board - gap
        : cover == UiText.dqb() ? (board - gap) / 2
        : -gap;

    /// <summary>一扇门的尺寸：四侧封住的量加到格子尺寸上，宽度扣掉门缝后按门数平分。</summary>
    public static (double Width, double Height) DoorSize(DoorCoverSpec d, Func<DoorCoverEdge, string> cover)
    {
        // Offset gives board − gap for dqa, half of that for dqb, and −gap otherwise. With board
        // 18 and gap 2 that is 16, 8 or −2.
        double board = d.BoardThickness, gap = d.Gap;
        // Edges are read by position: index 2 is left, 3 right, 0 top and 1 bottom. A side with no
        // edge counts as dqa.
        double Left() => d.Edges.Count > 2 ? Offset(Resolve(d.Edges[2], cover(d.Edges[2])), board, gap) : Offset(UiText.dqa(), board, gap);
        double Right() => d.Edges.Count > 3 ? Offset(Resolve(d.Edges[3], cover(d.Edges[3])), board, gap) : Offset(UiText.dqa(), board, gap);
        double Top() => d.Edges.Count > 0 ? Offset(Resolve(d.Edges[0], cover(d.Edges[0])), board, gap) : Offset(UiText.dqa(), board, gap);
        double Bottom() => d.Edges.Count > 1 ? Offset(Resolve(d.Edges[1], cover(d.Edges[1])), board, gap) : Offset(UiText.dqa(), board, gap);
        // Example: a 600 × 700 cell with all four edges dqa, board 18 and gap 2 gives a width of
        // 632 and a height of 732.
        double width = d.CellWidth + Left() + Right();
        double height = d.CellHeight + Top() + Bottom();
        // A DoorCount below 1 is treated as one door, which also keeps the division below from
        // dividing by zero.
        int count = Math.Max(1, d.DoorCount);
        // Width loses two gaps per join between doors before it is split. With two doors, (632 −
        // 4) / 2 = 314. Height is the same for every door.
        return ((width - (count - 1) * 2 * gap) / count, height);
    }

    /// <summary>读某一侧的设置（解析成明确的形态）。</summary>
    private string CoverOf(DoorCoverEdge edge) =>
        Resolve(edge, _draft.ValueOf(edge.Field.Key));

    /// <summary>先写进草稿，有变化再广播，然后重画。</summary>
    private void SetCover(DoorCoverEdge edge, string cover)
    {
        // When the draft's Set returns false nothing changed, so no event is raised, but the panel
        // still redraws.
        if (_draft.Set(edge.Field.Key, cover)) ValueChanged?.Invoke(edge.Field.Key, cover);
        Refresh();
    }

    /// <summary>重画一份的四侧（改了柜子或设置之后）。</summary>
    public void Refresh()
    {
        // The right pane is rebuilt from scratch on each call, so the click handlers created below
        // capture the door d shown at that moment.
        _settings.Children.Clear();
        var d = Current;
        if (d == null)
        {
            _settings.Children.Add(CreateNote(UiText.emx(), _theme.Muted));
            // With no doors, the canvas and strips are cleared and given dqa as the cover for any
            // edge.
            _canvas.SetSpec(null, a => UiText.dqa());
            for (int j = 0; j < 4; j++) _strips[j].SetEdgeState(null, null, UiText.dqa());
            return;
        }

        // Door tabs appear only when the section has more than one door.
        if (Doors.Count > 1)
        {
            _settings.Children.Add(ElementFactory.CreateText(_theme, UiText.emy(), _theme.Dim, 11, false, false));
            var tabs = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
            for (int i = 0; i < Doors.Count; i++)
            {
                // idx is copied on each iteration so each tab's click selects its own door rather
                // than the loop's final index.
                int idx = i; bool sel = i == _selectedIndex;
                // A tab gets the pending tag when any of that door's edge keys holds an unsaved
                // draft value.
                bool hasPending = Doors[i].Edges.Any(a => _draft.IsPending(a.Field.Key));
                var head = new DockPanel();
                if (hasPending)
                {
                    var mark = WorkbenchWidgets.CreateTag(_theme, UiText.emz(), _theme.Amber, _theme.AmberLine, _theme.AmberSoft, null);
                    DockPanel.SetDock(mark, Dock.Right);
                    head.Children.Add(mark);
                }
                head.Children.Add(ElementFactory.CreateText(_theme, Doors[i].Title, sel ? _theme.Text : _theme.Muted, 12.5, false, false));
                var tab = ElementFactory.CreateClickable(head, () => SelectedIndex = idx, sel ? _theme.TealSoft : Brushes.Transparent, sel ? _theme.TealSoft : _theme.Raise, null);
                tab.BorderBrush = sel ? _theme.Teal : Brushes.Transparent;
                tab.BorderThickness = new Thickness(2, 0, 0, 0);
                tab.Padding = new Thickness(8, 5, 8, 5);
                tabs.Children.Add(tab);
            }
            _settings.Children.Add(tabs);
        }

        _settings.Children.Add(ElementFactory.CreateText(_theme, d.Title, _theme.Text, 14, false, true));
        var info = ElementFactory.CreateText(_theme, UiText.ena() + ParamText.Num(d.CellWidth) + UiText.dri() + ParamText.Num(d.CellHeight) + UiText.dna() + Math.Max(1, d.DoorCount) + UiText.enb() + ParamText.Num(d.Gap), _theme.Muted, 12, true, false);
        info.Margin = new Thickness(0, 2, 0, 8);
        _settings.Children.Add(info);

        // 这一份的四侧设置。
        foreach (var a in d.Edges) _settings.Children.Add(CreateEdgeRow(a));

        // 四侧一起设置。
        var common = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        // The auto button passes each edge's AutoValue through Resolve, so an invalid auto value
        // becomes dqb on shared edges and dqa elsewhere. Each SetCover call redraws, so the panel
        // is rebuilt once per edge.
        common.Children.Add(CreateActionButton(UiText.enc(), ElementFactory.ButtonKind.Primary, () => { foreach (var a in d.Edges) SetCover(a, Resolve(a, a.AutoValue)); }, UiText.end()));
        common.Children.Add(CreateActionButton(UiText.ene(), ElementFactory.ButtonKind.Primary, () => { foreach (var a in d.Edges) SetCover(a, UiText.dqa()); }));
        common.Children.Add(CreateActionButton(UiText.enf(), ElementFactory.ButtonKind.Primary, () => { foreach (var a in d.Edges) SetCover(a, UiText.dqb()); }));
        common.Children.Add(CreateActionButton(UiText.eng(), ElementFactory.ButtonKind.Primary, () => { foreach (var a in d.Edges) SetCover(a, UiText.dqc()); }));
        _settings.Children.Add(common);

        // 按当前设置推出的门尺寸。
        var doorSize = DoorSize(d, CoverOf);
        // Door size is computed from the resolved draft values, so it already reflects unsaved
        // edits.
        double doorW = doorSize.Width, doorH = doorSize.Height;
        // The door-count suffix is appended only when DoorCount is greater than one.
        var hint = ElementFactory.CreateText(_theme, UiText.emb() + ParamText.Num(Math.Round(doorW, 1)) + UiText.dri() + ParamText.Num(Math.Round(doorH, 1)) + (d.DoorCount <= 1 ? UiText.cvj() : (UiText.dri() + d.DoorCount + UiText.ehg())), _theme.Amber, 12.5, true, false);
        hint.Margin = new Thickness(0, 4, 0, 4);
        _settings.Children.Add(hint);

        // 共用板上仍是全盖的那几侧单独提示。
        var sharedFull = d.Edges.Where(a => a.Shared && CoverOf(a) == UiText.dqa()).Select(a => a.Side + UiText.flp() + a.Board + UiText.flq()).ToList();
        foreach (var note in sharedFull) _settings.Children.Add(CreateNote(note, _theme.Amber));

        _settings.Children.Add(CreateNote(UiText.enh(), _theme.Dim));

        _canvas.SetSpec(d, CoverOf);
        // Strip slots beyond the door's edge count receive a null edge and dqa.
        for (int ij = 0; ij < 4; ij++)
        {
            var a = ij < d.Edges.Count ? d.Edges[ij] : null;
            _strips[ij].SetEdgeState(d, a, a == null ? UiText.dqa() : CoverOf(a));
        }
    }

    private UIElement CreateEdgeRow(DoorCoverEdge edge)
    {
        var field = edge.Field;
        string value = CoverOf(edge);
        // edited means the draft holds an unsaved value for this key. bad means the draft has
        // recorded a validation error for it.
        bool edited = _draft.IsPending(field.Key);
        bool bad = _draft.Errors.ContainsKey(field.Key);

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        grid.Children.Add(ElementFactory.CreateText(_theme, edge.Side, _theme.Text, 13, false, true));

        // Fields with no options of their own fall back to the three forms in the order dqc, dqb,
        // dqa.
        IReadOnlyList<string> opts = field.Options.Count > 0 ? field.Options : new[] { UiText.dqc(), UiText.dqb(), UiText.dqa() };
        // The segmented control is marked when the value is pending or the field is an override.
        var sub = WorkbenchWidgets.CreateSegmentedControl(_theme, opts, value, edited || field.State == ParamState.Override, v => SetCover(edge, v), true);
        Grid.SetColumn(sub, 1);
        grid.Children.Add(sub);

        var foot = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        foot.Children.Add(ElementFactory.CreateText(_theme, edge.Board + (edge.Shared ? UiText.enj() : UiText.eni()), _theme.Dim, 11, false, false));
        // Pending takes precedence over override. A pending edge shows the tag and a revert link,
        // never the override badge.
        if (edited)
        {
            foot.Children.Add(CreateSpacer());
            foot.Children.Add(WorkbenchWidgets.CreateTag(_theme, UiText.emz(), _theme.Amber, _theme.AmberLine, _theme.AmberSoft, null));
            // Revert drops the draft value, reports the key with whatever value the draft now
            // returns, and then redraws.
            foot.Children.Add(WorkbenchWidgets.CreateLinkButton(_theme, UiText.enk(), _theme.Muted, _theme.Raise, () => { _draft.Revert(field.Key); ValueChanged?.Invoke(field.Key, _draft.ValueOf(field.Key)); Refresh(); }, UiText.enl(), 11.5));
        }
        else if (field.State == ParamState.Override)
        {
            foot.Children.Add(CreateSpacer());
            foot.Children.Add(ElementFactory.CreateParamBadge(_theme, ParamState.Override, null));
            // Restore only raises RestoreRequested. It neither touches the draft nor redraws here.
            if (field.IsRestorable) foot.Children.Add(WorkbenchWidgets.CreateLinkButton(_theme, UiText.enm(), _theme.Amber, _theme.AmberSoft, () => RestoreRequested?.Invoke(field.Key), UiText.enn(), 11.5));
        }
        // When there is an error, the foot and the error text are stacked in one panel so both sit
        // in row 1, column 1.
        if (bad)
        {
            var err = ElementFactory.CreateText(_theme, _draft.Errors[field.Key], WorkbenchWidgets.ErrorBrush(_theme), 11, false, false);
            err.TextWrapping = TextWrapping.Wrap;
            err.Margin = new Thickness(0, 2, 0, 0);
            var span = new StackPanel();
            span.Children.Add(foot);
            span.Children.Add(err);
            Grid.SetRow(span, 1);
            Grid.SetColumn(span, 1);
            grid.Children.Add(span);
        }
        else
        {
            Grid.SetRow(foot, 1);
            Grid.SetColumn(foot, 1);
            grid.Children.Add(foot);
        }

        return new Border { BorderBrush = _theme.LineSoft, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid, Padding = new Thickness(0, 2, 0, 4) };
    }

    /// <summary>小间隔。</summary>
    private static FrameworkElement CreateSpacer() => new Border { Width = 6 };

    /// <summary>
    /// Wraps CreateButton with tighter padding and a right and bottom margin so the buttons in the
    /// WrapPanel stay apart.
    /// </summary>
    private Border CreateActionButton(string text, ElementFactory.ButtonKind kind, Action onClick, string? tip = null)
    {
        var chip = ElementFactory.CreateButton(_theme, text, kind, onClick, tip);
        chip.Padding = new Thickness(9, 2, 9, 3);
        chip.Margin = new Thickness(0, 0, 6, 6);
        return chip;
    }

    private TextBlock CreateNote(string text, Brush brush) => new TextBlock { Text = text, Foreground = brush, FontFamily = _theme.Sans, FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };

    /// <summary>左边的图：点一侧就把它换到下一种。</summary>
    private void CycleEdge(int edgeIndex)
    {
        var d = Current;
        // Ignores the click when no door is shown or the index lies outside this door's edges.
        if (d is null || edgeIndex < 0 || edgeIndex >= d.Edges.Count) return;
        var edge = d.Edges[edgeIndex];
        string current = CoverOf(edge);
        // Cycles dqa → dqb → dqc → dqa. Because CoverOf resolves the value first, current is
        // always one of the three.
        string next = current == UiText.dqa() ? UiText.dqb() : current == UiText.dqb() ? UiText.dqc() : UiText.dqa();
        SetCover(edge, next);
    }
}
