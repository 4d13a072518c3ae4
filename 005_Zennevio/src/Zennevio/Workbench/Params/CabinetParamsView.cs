/*
 * Edits a cabinet's parameters, with elevation and plan previews on the left, a scrollable form of
 * sections on the right and a command bar below. Values pass through Commit into the ParamDraft,
 * which may refuse them. Each accepted value goes to the preview delegate, whose result updates
 * the status line, field errors and drawing. Apply sends the whole draft snapshot to the apply
 * delegate, and Restore sends one key to the restore delegate; both reload the draft from the
 * returned sheet. BuildSections recreates every row and fills the key-to-row map that single-row
 * refreshes and visibility updates rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AppCore;
using Localization;

namespace Zennevio.Workbench.Params;

/// <summary>
/// 櫃體參數：左側立面與平面預覽，右側按節排列的參數；改動先進草稿並試算預覽，套用時一次提交。
/// </summary>
public sealed class CabinetParamsView : Border
{
    private readonly Theme _theme;
    /// <summary>
    /// Host delegates: preview tries one key and value, apply takes the whole pending set, and
    /// restore takes one key; each answers with a ParamApplyResult.
    /// </summary>
    private readonly Func<string, string, ParamApplyResult> _preview;
    private readonly Func<IReadOnlyDictionary<string, string>, ParamApplyResult> _apply;
    private readonly Func<string, ParamApplyResult> _restore;
    private readonly StackPanel _sections = new() { Margin = new Thickness(14, 10, 14, 10) };
    private readonly PreviewCanvas _elevation;
    private readonly PreviewCanvas _plan;
    private readonly TextBlock _status;
    /// <summary>
    /// Maps a field key to the Border hosting its row, so one row can be rebuilt in place; filled
    /// by FieldGrid and cleared by BuildSections. A key seen twice keeps only its last host.
    /// </summary>
    private readonly Dictionary<string, Border> _rows = new(StringComparer.Ordinal);
    private readonly List<DoorCoverPanel> _doorPanels = new();
    /// <summary>
    /// The last preview received; a result without one leaves it in place.
    /// </summary>
    private ParamPreview? _currentPreview;
    /// <summary>
    /// The key of the text box that last got keyboard focus; its preview keys are highlighted along
    /// with those of pending fields.
    /// </summary>
    private string _focusKey = string.Empty;

    public CabinetParamsView(ParamSheet sheet, Func<string, string, ParamApplyResult> preview,
        Func<IReadOnlyDictionary<string, string>, ParamApplyResult> apply, Func<string, ParamApplyResult> restore, Theme theme)
    {
        _theme = theme;
        _preview = preview;
        _apply = apply;
        _restore = restore;
        Draft = new ParamDraft(sheet);
        _currentPreview = sheet.Preview;
        Background = _theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchWidgets.ApplyChrome(this, _theme);

        _elevation = new PreviewCanvas(_theme, false);
        _plan = new PreviewCanvas(_theme, true);
        _status = ElementFactory.CreateText(_theme, UiText.cvj(), _theme.Muted, 12, false, false);

        var previews = new Grid { Background = _theme.Canvas };
        // The elevation takes three fifths of the height and the plan two fifths.
        previews.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        previews.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        previews.Children.Add(_elevation);
        Grid.SetRow(_plan, 1);
        previews.Children.Add(_plan);

        var form = new Border
        {
            BorderBrush = _theme.Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Child = WorkbenchWidgets.CreateScrollViewer(_sections),
        };

        var commandBar = new DockPanel { Margin = new Thickness(16, 0, 8, 0), LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmx(), ElementFactory.ButtonKind.Plain, Cancel, null));
        buttons.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmy(), ElementFactory.ButtonKind.Primary, ApplyPending, null));
        // The buttons are docked right and added before the status text, so the status, as the
        // last child, fills the width left of them.
        DockPanel.SetDock(buttons, Dock.Right);
        commandBar.Children.Add(buttons);
        commandBar.Children.Add(_status);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The form column is fixed at 460 wide and the previews take the rest; the second row, 54
        // high, holds the command bar across both columns.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(460) });
        root.Children.Add(previews);
        Grid.SetColumn(form, 1);
        root.Children.Add(form);
        var commandBorder = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = commandBar };
        Grid.SetRow(commandBorder, 1);
        Grid.SetColumnSpan(commandBorder, 2);
        root.Children.Add(commandBorder);
        Child = root;

        BuildSections();
        // Draws the preview the sheet came with, since nothing has been sent to the host yet.
        RefreshPreview();
    }

    /// <summary>Whether a change was applied, or the sheet confirmed, while the view was open.</summary>
    public bool Applied { get; private set; }

    /// <summary>Values typed but not yet applied.</summary>
    public ParamDraft Draft { get; }

    /// <summary>Raised when the view wants its window closed; true once a change was applied.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Drops the draft and asks for the window to close.</summary>
    public void Cancel()
    {
        // Dropping the draft first resets the host's trial preview before the close; Applied is
        // passed on, so an apply made earlier in the session still reports true.
        DiscardPending();
        CloseRequested?.Invoke(Applied);
    }

    /// <summary>Drops the typed values and resets the host's trial preview to the applied state.</summary>
    public void DiscardPending()
    {
        // With nothing typed, the host is not called at all.
        if (Draft.Count == 0) return;
        Draft.Clear();
        // The reset key asks the host to drop its trial state; passing false leaves the status
        // line alone when the host returns no message.
        ShowResult(_preview(ParamSheet.PreviewReset, string.Empty), false);
        // Rebuilt so every row shows its applied value again.
        BuildSections();
    }

    /// <summary>Selects a door in the door-cover section and scrolls it into view.</summary>
    public void SelectDoorCover(int index)
    {
        // Only the first door-cover panel is used; with none, nothing happens.
        DoorCoverPanel? panel = _doorPanels.FirstOrDefault();
        if (panel is null) return;
        panel.SelectedIndex = index;
        panel.BringIntoView();
    }

    private void ApplyPending()
    {
        // OK with nothing typed confirms the sheet as it stands.
        if (Draft.Count == 0)
        {
            Applied = true;
            CloseRequested?.Invoke(true);
            return;
        }
        // The host gets one snapshot of every pending value at once rather than one call per
        // field.
        ParamApplyResult result = _apply(Draft.Snapshot());
        if (!result.Ok)
        {
            // On failure the draft keeps its values and takes the returned field errors. The
            // status is overwritten even with an empty message, and the rows are rebuilt so each
            // error appears under its field.
            Draft.SetErrors(result.FieldErrors);
            ShowResult(result, true);
            BuildSections();
            return;
        }
        Applied = true;
        // The view stays open on the fresh sheet and preview the host returns.
        Draft.Load(result.Sheet ?? Draft.Sheet, false);
        // The preview falls back from the result's own preview to the returned sheet's, then to
        // the one already shown.
        _currentPreview = result.Preview ?? result.Sheet?.Preview ?? _currentPreview;
        ShowResult(result, false);
        BuildSections();
        RefreshPreview();
    }

    private void Restore(string key)
    {
        ParamApplyResult result = _restore(key);
        // The status is updated even with an empty message, because a restore reports through the
        // status line whether it worked or not.
        ShowResult(result, true);
        if (!result.Ok) return;
        Applied = true;
        // The restored sheet replaces the old one; typed values on other fields survive.
        if (result.Sheet is not null) Draft.Load(result.Sheet, true);
        _currentPreview = result.Preview ?? result.Sheet?.Preview ?? _currentPreview;
        BuildSections();
        RefreshPreview();
    }

    /// <summary>Puts a value into the draft and asks the host for a trial preview.</summary>
    private void Commit(string key, string value)
    {
        // Set returns false when the draft refuses the value.
        if (!Draft.Set(key, value))
        {
            // A refused value is reported on the status line and the row shows the draft again.
            if (Draft.Sheet.Find(key) is { } field && ParamDraft.Check(field, value) is { } refusal)
            {
                // Reached only when the field is found and Check gives a reason; otherwise the
                // status keeps its previous text.
                _status.Text = refusal;
                _status.Foreground = _theme.Amber;
            }
            // Rebuilding the row puts the draft's value back into the editor, replacing the
            // refused text.
            RefreshRow(key);
            return;
        }
        // The value sent to the preview is read back from the draft, not taken from the typed
        // text.
        RunPreview(key, Draft.ValueOf(key));
        RefreshRow(key);
        // A change can show or hide other fields, so visibility is recomputed for every row.
        UpdateVisibility();
    }

    private void RunPreview(string key, string value)
    {
        ParamApplyResult result = _preview(key, value);
        // Errors are stored only on failure, and a result without a preview keeps the current
        // drawing; the highlight is redrawn either way.
        if (!result.Ok) Draft.SetErrors(result.FieldErrors);
        ShowResult(result, !result.Ok);
        if (result.Preview is not null) _currentPreview = result.Preview;
        RefreshPreview();
    }

    private void ShowResult(ParamApplyResult result, bool showEmpty)
    {
        // An ok result with an empty message and showEmpty false leaves the status as it was. A
        // failed result with an empty message and showEmpty true clears the status and turns it
        // amber.
        if (result.Message.Length == 0 && !showEmpty) return;
        _status.Text = result.Message;
        _status.Foreground = result.Ok ? _theme.Teal : _theme.Amber;
    }

    private void RefreshPreview()
    {
        var highlight = new HashSet<string>(StringComparer.Ordinal);
        // Each pending key and the focused key add their field's preview keys to the set, which
        // drops duplicates; a key with no field falls back to an empty preview key.
        foreach (string key in Draft.Pending.Keys.Append(_focusKey))
        {
            ParamField? f = Draft.Sheet.Find(key);
            foreach (string k in ParamPreview.SplitKeys(f?.PreviewKey ?? string.Empty)) highlight.Add(k);
        }
        // Both canvases draw the same preview with the same highlight set.
        _elevation.SetPreview(_currentPreview, highlight);
        _plan.SetPreview(_currentPreview, highlight);
    }

    private void BuildSections()
    {
        // All three collections are cleared together, so no stale host or panel is refreshed after
        // the rebuild.
        _sections.Children.Clear();
        _rows.Clear();
        _doorPanels.Clear();
        ParamSheet sheet = Draft.Sheet;
        _sections.Children.Add(ElementFactory.CreateText(_theme, sheet.Title, _theme.Text, 15, false, true));
        if (sheet.Subtitle.Length > 0)
            _sections.Children.Add(ElementFactory.CreateText(_theme, sheet.Subtitle, _theme.Muted, 12, false, false));

        foreach (ParamSection section in sheet.Sections)
        {
            UIElement? extra = null;
            if (section.RestoreKey.Length > 0)
            {
                // The key is copied into a local so the link's handler restores this section's
                // key.
                string restoreKey = section.RestoreKey;
                extra = WorkbenchWidgets.CreateLinkButton(_theme, section.RestoreText, _theme.Amber, _theme.AmberSoft, () => Restore(restoreKey), null, 11.5);
            }
            Border card = WorkbenchWidgets.CreateSection(_theme, section.Title, section.Note, out StackPanel body, extra);
            card.Margin = new Thickness(0, 10, 0, 0);
            _sections.Children.Add(card);

            // A door-cover section is handed whole to its own panel. Its fields get no entry in
            // the row map, so RefreshRow reaches them only through the panel's Refresh.
            if (section.Kind == ParamSectionKind.DoorCover)
            {
                var panel = new DoorCoverPanel(section, Draft, _theme) { Height = 420 };
                // Door-panel changes go straight to a trial preview and a row refresh, not through
                // Commit, so no refusal handling or visibility update happens on this path.
                panel.ValueChanged += (key, value) => { RunPreview(key, value); RefreshRow(key); };
                panel.RestoreRequested += Restore;
                _doorPanels.Add(panel);
                body.Children.Add(panel);
                continue;
            }

            body.Children.Add(FieldGrid(section.Fields, section.Columns));
            foreach (ParamBlock block in section.Blocks)
            {
                var title = ElementFactory.CreateText(_theme, block.Title, _theme.Text, 12.5, false, true);
                title.Margin = new Thickness(0, 8, 0, 2);
                // A block without a note gets no tooltip rather than an empty one.
                title.ToolTip = block.Note.Length > 0 ? block.Note : null;
                body.Children.Add(title);
                // The empty note appears only for a block with no fields; an empty grid is still
                // added below it.
                if (block.Fields.Count == 0 && block.EmptyNote.Length > 0)
                    body.Children.Add(ElementFactory.CreateText(_theme, block.EmptyNote, _theme.Dim, 11.5, false, false));
                body.Children.Add(FieldGrid(block.Fields, section.Columns));
            }
        }
        // Run last so the freshly created hosts take each field's current visibility.
        UpdateVisibility();
    }

    private Panel FieldGrid(List<ParamField> fields, int columns)
    {
        // More than one column gives an even grid; one column, zero or fewer gives a vertical
        // stack.
        Panel panel = columns > 1 ? new UniformGrid { Columns = columns } : new StackPanel();
        foreach (ParamField field in fields)
        {
            var host = new Border();
            // A field with an empty key still gets a row, but that row is never refreshed on its
            // own and never hidden.
            if (field.Key.Length > 0) _rows[field.Key] = host;
            host.Child = FieldRow(field);
            panel.Children.Add(host);
        }
        return panel;
    }

    private void RefreshRow(string key)
    {
        ParamField? field = Draft.Sheet.Find(key);
        if (field is not null && _rows.TryGetValue(key, out Border? host)) host.Child = FieldRow(field);
        // Every door panel is refreshed on each call, whatever the key.
        foreach (DoorCoverPanel panel in _doorPanels) panel.Refresh();
    }

    private void UpdateVisibility()
    {
        foreach (var (key, host) in _rows)
        {
            ParamField? field = Draft.Sheet.Find(key);
            // A key no longer found in the sheet leaves its row visible.
            host.Visibility = field is null || Draft.IsVisible(field) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Label, editor, unit and the state marks of one field; errors show beneath.</summary>
    private UIElement FieldRow(ParamField field)
    {
        string key = field.Key;
        string value = Draft.ValueOf(key);
        bool pending = Draft.IsPending(key);
        // A field is marked bad when the host reported an error for it, or when a typed value lies
        // outside its range; an applied value is not range-checked here.
        bool bad = Draft.Errors.ContainsKey(key) || (pending && ParamDraft.IsOutOfRange(field, value));

        var grid = new Grid { MinHeight = 30 };
        // The fixed 130 label width matches the error line's left margin below, so errors line up
        // under the editor.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = ElementFactory.CreateText(_theme, field.Label, _theme.Muted, 12.5, false, false);
        label.Margin = new Thickness(0, 0, 8, 0);
        if (field.Hint.Length > 0) label.ToolTip = field.Hint;
        grid.Children.Add(label);

        FrameworkElement editor = Editor(field, value, pending, bad);
        editor.Margin = new Thickness(0, 2, 6, 2);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);

        if (field.Unit.Length > 0)
        {
            var unit = ElementFactory.CreateText(_theme, field.Unit, _theme.Dim, 12, false, false);
            unit.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(unit, 2);
            grid.Children.Add(unit);
        }

        var marks = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // As in the door-cover rows, a typed value comes first: its tag and revert link hide the
        // override badge until the value is applied or reverted.
        if (pending)
        {
            marks.Children.Add(WorkbenchWidgets.CreateTag(_theme, UiText.emz(), _theme.Amber, _theme.AmberLine, _theme.AmberSoft, null));
            marks.Children.Add(WorkbenchWidgets.CreateLinkButton(_theme, UiText.enk(), _theme.Muted, _theme.Raise, () =>
            {
                // The typed value is removed, then the preview is rerun with the draft's value so
                // the host's trial state matches it again; finally the row and visibility are
                // rebuilt.
                Draft.Revert(key);
                RunPreview(key, Draft.ValueOf(key));
                RefreshRow(key);
                UpdateVisibility();
            }, UiText.enl(), 11.5));
        }
        else if (field.State == ParamState.Override)
            marks.Children.Add(ElementFactory.CreateParamBadge(_theme, ParamState.Override, field.IsRestorable ? () => Restore(key) : null));
        else if (field.State == ParamState.Follow && field.Kind != ParamFieldKind.ReadOnly)
            marks.Children.Add(ElementFactory.CreateParamBadge(_theme, ParamState.Follow, null));
        Grid.SetColumn(marks, 3);
        grid.Children.Add(marks);

        // Without an error the bare grid is the row; with one, the grid and the wrapped error text
        // are stacked.
        if (!Draft.Errors.TryGetValue(key, out string? error)) return grid;
        var err = ElementFactory.CreateText(_theme, error, WorkbenchWidgets.ErrorBrush(_theme), 11, false, false);
        err.TextWrapping = TextWrapping.Wrap;
        err.Margin = new Thickness(130, 0, 0, 4);
        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(err);
        return stack;
    }

    private FrameworkElement Editor(ParamField field, string value, bool pending, bool bad)
    {
        string key = field.Key;
        // Amber here means either a typed value or an applied override; it colours the choice and
        // toggle editors.
        bool amber = pending || field.State == ParamState.Override;
        switch (field.Kind)
        {
            case ParamFieldKind.Choice:
                // A dropdown or a segmented control, chosen per field; either one commits on each
                // pick.
                return field.Dropdown
                    ? WorkbenchWidgets.CreateDropdown(_theme, field.Options, value, amber, v => Commit(key, v))
                    : WorkbenchWidgets.CreateSegmentedControl(_theme, field.Options, value, amber, v => Commit(key, v));
            case ParamFieldKind.Toggle:
                // A toggle reads its state through ParamText.IsOn and commits the UiText on or off
                // text.
                return WorkbenchWidgets.CreateToggle(_theme, ParamText.IsOn(value), amber,
                    on => Commit(key, on ? UiText.ParamOn() : UiText.ParamOff()));
            case ParamFieldKind.ReadOnly:
                return ElementFactory.CreateText(_theme, value, _theme.Muted, 12.5, true, false);
        }
        // Every other kind gets a text box, EditorWidth wide when positive and 96 otherwise.
        TextBox box = WorkbenchWidgets.CreateTextBox(_theme, value, field.EditorWidth > 0 ? field.EditorWidth : 96);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        // A bad value gets the amber line, which takes precedence over the teal line of a pending
        // or overridden value.
        if (bad) box.BorderBrush = _theme.AmberLine;
        else if (amber) box.BorderBrush = _theme.TealLine;
        // The tooltip shows the allowed range only when ParamText.Range returns text.
        box.ToolTip = ParamText.Range(field.Min, field.Max) is { Length: > 0 } range ? range : null;
        // Focusing a box highlights its field's preview keys even before anything is typed.
        box.GotKeyboardFocus += (_, _) => { _focusKey = key; RefreshPreview(); };
        // A number is committed once, when the box loses focus or on Enter, not on every
        // keystroke; the commit rebuilds the row, which takes the focus from this box.
        bool sent = false;
        void Send()
        {
            // Compares against the value the row was built with, so retyping 720 over a shown 720
            // commits nothing; the flag stops Enter and the following focus loss from committing
            // twice.
            if (sent || box.Text == value) return;
            sent = true;
            Commit(key, box.Text);
        }
        box.LostKeyboardFocus += (_, _) => Send();
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Send();
            e.Handled = true;
        };
        return box;
    }
}
