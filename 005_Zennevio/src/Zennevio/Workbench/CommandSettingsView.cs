/*
 * Presents an editable table of command aliases in a WPF panel and writes them out only when
 * asked. The constructor clones the incoming AliasSettings into a draft. Build lays out a
 * three-by-three grid and creates one FeatureRow per catalogue feature in _rows, and RefreshList
 * places those same row elements into the scrolling list according to the search filter. Every
 * alias edit, override toggle, reset or import changes the draft and then calls Validate, which
 * recolours each row's status and box border, sums up counts in the footer and enables Save only
 * when no blocking issue remains. The host learns of a successful write or a cancel through the
 * Saved and Cancelled events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AppCore;
using Localization;
using Microsoft.Win32;

namespace Zennevio.Workbench;

/// <summary>The command alias settings view.</summary>
public sealed class CommandSettingsView : Border
{
    private readonly Theme _theme;

    /// <summary>Every command row, keyed by feature id.</summary>
    private readonly Dictionary<string, FeatureRow> _rows = new();

    /// <summary>
    /// Scrolling container that RefreshList refills with group labels and the Frame borders owned
    /// by _rows, so rows are reused rather than rebuilt when the filter changes.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Footer status line, created in the constructor before Build places it in the footer;
    /// Validate, Save, Import and ExportCsv all overwrite its text and colour.
    /// </summary>
    private readonly TextBlock _meta;
    /// <summary>
    /// Nullable because it is only assigned partway through Build; Validate checks it before
    /// changing enablement.
    /// </summary>
    private Border? _saveButton;
    /// <summary>
    /// Trimmed search text; an empty value shows every feature.
    /// </summary>
    private string _filter = UiText.Blank();

    /// <summary>The working copy. Never written until the user saves.</summary>
    private readonly AliasSettings _draft;

    /// <summary>Command names that already exist in AutoCAD.</summary>
    private readonly IReadOnlyDictionary<string, string> _autocadNames;

    /// <summary>
    /// Destination for Save, falling back to AliasSettings.DefaultPath when no path is given;
    /// export writes elsewhere and leaves this untouched.
    /// </summary>
    private readonly string _path;

    /// <summary>
    /// Raised with the draft object itself after a successful write to _path.
    /// </summary>
    public event Action<AliasSettings>? Saved;

    public event Action? Cancelled;

    /// <summary>The working draft.</summary>
    public AliasSettings Draft => _draft;

    /// <summary>
    /// Initializes the command settings view.
    /// </summary>
    /// <param name="current">The current.</param>
    /// <param name="autocadNames">The AutoCAD names.</param>
    /// <param name="path">The path.</param>
    /// <param name="theme">The theme.</param>
    public CommandSettingsView(AliasSettings current, IReadOnlyDictionary<string, string> autocadNames, string? path = null, Theme? theme = null)
    {
        _theme = theme ?? Theme.Current;
        // All edits in this view go to the object returned by Clone rather than to current.
        _draft = current.Clone();
        _autocadNames = autocadNames;
        _path = path ?? AliasSettings.DefaultPath;
        Background = _theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        // _meta must exist before Build, which adds it to the footer.
        _meta = ElementFactory.CreateText(_theme, UiText.Blank(), _theme.Muted, 12, false, false);
        Child = Build();
        // Runs after Build so that _rows and _saveButton exist; this paints the initial statuses
        // and footer summary.
        Validate();
    }

    private UIElement Build()
    {
        // Rows are a 44-pixel header, a stretching body and a 54-pixel footer; columns are a
        // 170-pixel profile list, the stretching command table and a 270-pixel guide.
        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });

        DockPanel header = new() { Margin = new Thickness(16, 0, 16, 0) };
        TextBlock path = ElementFactory.CreateText(_theme, UiText.HeaderPath, _theme.Muted, 12, false, false);
        // The path is docked right and added first so the title, added last, fills the remaining
        // width.
        DockPanel.SetDock(path, Dock.Right);
        header.Children.Add(path);
        header.Children.Add(ElementFactory.CreateText(_theme, UiText.Title, _theme.Text, 13.5, false, true));
        Border headerEdge = new()
        {
            BorderBrush = _theme.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header
        };
        Grid.SetColumnSpan(headerEdge, 3);
        root.Children.Add(headerEdge);

        StackPanel profiles = new() { Margin = new Thickness(0, 8, 0, 0) };
        // Only the custom entry is highlighted, with a soft teal background and a 2-pixel left
        // bar; the preset entries stay muted and carry a tooltip.
        foreach ((string label, bool isCustom) in new[]
                 {
                     (UiText.ProfileA, false), (UiText.ProfileCustom, true), (UiText.ProfileB, false), (UiText.ProfileC, false), (UiText.ProfileD, false), (UiText.ProfileE, false)
                 })
        {
            TextBlock text = ElementFactory.CreateText(_theme, label, isCustom ? _theme.Text : _theme.Muted, 12.5, false, false);
            text.Margin = new Thickness(16, 7, 16, 7);
            Border item = new()
            {
                Child = text,
                Background = isCustom ? _theme.TealSoft : Brushes.Transparent,
                BorderBrush = _theme.Teal,
                BorderThickness = new Thickness(isCustom ? 2 : 0, 0, 0, 0)
            };
            if (!isCustom)
            {
                item.ToolTip = UiText.LoadsPresetDesc;
            }

            profiles.Children.Add(item);
        }

        Border left = new()
        {
            BorderBrush = _theme.Line,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = profiles
        };
        // The column defaults to 0, so the profile list sits in the left column of the body row.
        Grid.SetRow(left, 1);
        root.Children.Add(left);

        // Filter and header bar dock to the top, and the ScrollViewer added last fills what is
        // left.
        DockPanel content = new() { LastChildFill = true };

        DockPanel filter = new() { Margin = new Thickness(18, 12, 18, 8) };
        TextBox search = ElementFactory.CreateTextBox(_theme, UiText.Blank(), false, false);
        search.Width = 200;
        // The placeholder overlays the text box in the same Grid cell, and IsHitTestVisible false
        // lets clicks fall through to the box.
        TextBlock placeholder = new() { Text = UiText.FilterPlaceholder, Foreground = _theme.Dim, FontFamily = _theme.Sans, FontSize = 12, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        search.TextChanged += (_, _) =>
        {
            // Visibility uses the raw text while the filter uses the trimmed text, so typing only
            // spaces hides the placeholder but still lists every feature.
            placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _filter = search.Text.Trim();
            RefreshList();
        };
        Grid searchStack = new();
        searchStack.Children.Add(search);
        searchStack.Children.Add(placeholder);
        DockPanel.SetDock(searchStack, Dock.Right);
        filter.Children.Add(searchStack);
        filter.Children.Add(ElementFactory.CreateText(_theme, UiText.SearchHint, _theme.Muted, 12, false, false));
        DockPanel.SetDock(filter, Dock.Top);
        content.Children.Add(filter);

        // The header uses the same Columns layout as each feature row, so its labels line up with
        // the cells below.
        Grid headRow = Columns();
        Column(headRow, 0, ElementFactory.CreateText(_theme, UiText.ColCommand, _theme.Muted, 11.5, false, false));
        Column(headRow, 1, ElementFactory.CreateText(_theme, UiText.ColAlias, _theme.Muted, 11.5, false, false));
        Column(headRow, 2, ElementFactory.CreateText(_theme, UiText.ColBuiltIn, _theme.Muted, 11.5, false, false));
        Column(headRow, 3, ElementFactory.CreateText(_theme, UiText.ColAutoCad, _theme.Muted, 11.5, false, false));
        Column(headRow, 4, ElementFactory.CreateText(_theme, UiText.ColStatus, _theme.Muted, 11.5, false, false));
        Border headBar = new()
        {
            BorderBrush = _theme.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = headRow,
            Padding = new Thickness(18, 4, 18, 6)
        };
        DockPanel.SetDock(headBar, Dock.Top);
        content.Children.Add(headBar);

        // Each row is built once here and kept for the life of the view; filtering only moves the
        // existing Frame elements in and out of _list.
        foreach (Feature feature in FeatureCatalog.All)
        {
            _rows[feature.Id] = BuildFeature(feature);
        }

        content.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list });
        // Fills the list only after every row exists in _rows, because RefreshList indexes _rows by
        // feature id and would throw on a missing key.
        RefreshList();
        Grid.SetRow(content, 1);
        Grid.SetColumn(content, 1);
        root.Children.Add(content);

        StackPanel guide = new() { Margin = new Thickness(16, 14, 16, 0) };
        foreach (string line in new[]
                 {
                     UiText.GuideRule1, UiText.GuideRule2, UiText.GuideRule3, UiText.GuideRule4, UiText.GuideRule5
                 })
        {
            guide.Children.Add(new TextBlock { Text = line, Foreground = _theme.Muted, FontFamily = _theme.Sans, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), LineHeight = 20 });
        }

        Border guideBorder = new()
        {
            BorderBrush = _theme.Line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = guide
        };
        Grid.SetRow(guideBorder, 1);
        Grid.SetColumn(guideBorder, 2);
        root.Children.Add(guideBorder);

        DockPanel footer = new() { Margin = new Thickness(16, 0, 8, 0), LastChildFill = true };
        StackPanel actionLeft = new() { Orientation = Orientation.Horizontal };
        // Resets the draft and then pushes the values back into every box, which would otherwise
        // still show the old aliases.
        actionLeft.Children.Add(ElementFactory.CreateButton(_theme, UiText.ClearCustom, ElementFactory.ButtonKind.Danger, () => { _draft.ResetAll(); SyncAllBoxes(); }, null));
        actionLeft.Children.Add(ElementFactory.CreateButton(_theme, UiText.ImportCsv, ElementFactory.ButtonKind.Ghost, Import, null));
        actionLeft.Children.Add(ElementFactory.CreateButton(_theme, UiText.SaveAsCsv, ElementFactory.ButtonKind.Ghost, ExportCsv, null));
        DockPanel.SetDock(actionLeft, Dock.Left);
        footer.Children.Add(actionLeft);

        StackPanel actionRight = new() { Orientation = Orientation.Horizontal };
        actionRight.Children.Add(ElementFactory.CreateButton(_theme, UiText.Cancel, ElementFactory.ButtonKind.Ghost, () => Cancelled?.Invoke(), null));
        // Kept in a field so Validate can disable it and dim it to 0.45 opacity while blocking
        // issues exist.
        _saveButton = ElementFactory.CreateButton(_theme, UiText.Save, ElementFactory.ButtonKind.Primary, Save, null);
        actionRight.Children.Add(_saveButton);
        DockPanel.SetDock(actionRight, Dock.Right);
        footer.Children.Add(actionRight);

        _meta.Margin = new Thickness(12, 0, 12, 0);
        _meta.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(_meta);

        Border footerEdge = new()
        {
            BorderBrush = _theme.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = footer
        };
        Grid.SetRow(footerEdge, 2);
        Grid.SetColumnSpan(footerEdge, 3);
        root.Children.Add(footerEdge);

        return root;
    }

    /// <summary>
    /// Four fixed columns of 118, 150, 70 and 150 pixels (488 in total) hold command, alias box,
    /// built-in defaults and AutoCAD name, and a star column gives the status cell the rest.
    /// </summary>
    private static Grid Columns()
    {
        Grid grid = new();
        foreach (double width in new[] { 118.0, 150, 70, 150 })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private static void Column(Grid parent, int index, UIElement child)
    {
        Grid.SetColumn(child, index);
        parent.Children.Add(child);
    }

    /// <summary>
    /// Builds one table row from a catalogue feature and wires its alias box and override check box
    /// into the draft; the returned FeatureRow keeps the parts Validate and RefreshList need.
    /// </summary>
    private FeatureRow BuildFeature(Feature feature)
    {
        Grid row = Columns();
        TextBlock name = new() { FontFamily = _theme.Sans, FontSize = 12.5, Foreground = _theme.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Inlines.Add(new Run(feature.Name));
        // The stage suffix is added as a smaller dimmed run only when the feature has one.
        if (feature.Stage.Length > 0)
        {
            name.Inlines.Add(new Run(UiText.EmDash + feature.Stage) { Foreground = _theme.Dim, FontSize = 10.5 });
        }

        name.ToolTip = feature.Description.Length > 0 ? feature.Group + UiText.Separator + feature.Description : feature.Group;
        Column(row, 0, name);

        // The initial text is formatted from the draft before the TextChanged handler is attached,
        // so filling the box does not trigger a write-back.
        TextBox box = ElementFactory.CreateTextBox(_theme, AliasSettings.Format(_draft.For(feature)), true, false);
        box.TextAlignment = TextAlignment.Left;
        box.Margin = new Thickness(0, 0, 12, 0);
        // Every edit parses the box, replaces this feature's aliases in the draft and calls
        // Validate, which recomputes issues for the whole draft and repaints every row.
        box.TextChanged += (_, _) => { _draft.SetAliases(feature, AliasSettings.Parse(box.Text)); Validate(); };
        Column(row, 1, box);

        Column(row, 2, ElementFactory.CreateText(_theme, AliasSettings.Format(feature.Defaults), _theme.Dim, 12, true, false));
        Column(row, 3, ElementFactory.CreateText(_theme, feature.Internal, _theme.Dim, 11.5, true, false));

        TextBlock status = new() { FontFamily = _theme.Sans, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        CheckBox allow = new()
        {
            Content = UiText.Override,
            Foreground = _theme.Amber,
            FontFamily = _theme.Sans,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // Only aliases that are AutoCAD command names are touched. Each one's entries are first
        // removed ignoring case and then, if the box is checked, added once, so repeated clicks
        // leave no duplicates; with aliases L and LI where only L is an AutoCAD name, checking
        // adds L alone and unchecking removes L or l.
        allow.Click += (_, _) =>
        {
            foreach (string alias in _draft.For(feature))
            {
                if (_autocadNames.ContainsKey(alias))
                {
                    _draft.AllowOverride.RemoveAll(value => string.Equals(value, alias, StringComparison.OrdinalIgnoreCase));
                    if (allow.IsChecked == true)
                    {
                        _draft.AllowOverride.Add(alias);
                    }
                }
            }

            // Validate recomputes the check state from the issues, so the box ends up showing what
            // the draft now yields.
            Validate();
        };
        DockPanel statusStack = new();
        DockPanel.SetDock(allow, Dock.Right);
        statusStack.Children.Add(allow);
        statusStack.Children.Add(status);
        Column(row, 4, statusStack);

        // This hover-highlight border is the element placed in the list, so it is what RefreshList
        // moves and what the record calls Frame.
        Border frame = ElementFactory.CreateHoverHighlight(row, _theme.Raise);
        frame.Padding = new Thickness(18, 3, 18, 3);
        return new FeatureRow(box, status, allow, frame);
    }

    /// <summary>Only the commands whose alias or name matches <see cref="_filter"/>.</summary>
    private void RefreshList()
    {
        // Detaches every previous child so the list can be rebuilt in catalogue order.
        _list.Children.Clear();
        string? group = null;
        foreach (Feature feature in FeatureCatalog.All)
        {
            // A feature stays when the filter is empty or when its name, any of its current draft
            // aliases or its AutoCAD name contains the filter, ignoring case; with filter li, a
            // feature named Line or one with alias LI is kept.
            if (_filter.Length > 0 && !feature.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase) && !_draft.For(feature).Any(Matches) && !feature.Internal.Contains(_filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A group label is inserted whenever the group differs from the previous visible
            // feature, so a group split across non-adjacent catalogue entries gets one label per
            // run.
            if (feature.Group != group)
            {
                group = feature.Group;
                TextBlock groupLabel = ElementFactory.CreateText(_theme, group, _theme.Dim, 11, false, false);
                groupLabel.Margin = new Thickness(18, 10, 18, 2);
                _list.Children.Add(groupLabel);
            }

            FeatureRow item = _rows[feature.Id];
            // A WPF element can belong to only one panel at a time, so the frame is removed from
            // any current panel before being added to the list.
            if (item.Frame.Parent is Panel parent)
            {
                parent.Children.Remove(item.Frame);
            }

            _list.Children.Add(item.Frame);
        }
    }

    /// <summary>Repopulates every box after the draft changes from somewhere other than these rows.</summary>
    private void SyncAllBoxes()
    {
        // Setting Text fires each box's TextChanged handler, which parses the text back into the
        // draft and runs Validate; the final call covers the case where no box text changed.
        foreach (Feature feature in FeatureCatalog.All)
        {
            _rows[feature.Id].Box.Text = AliasSettings.Format(_draft.For(feature));
        }

        Validate();
    }

    private void Validate()
    {
        // Issues are computed once for the whole draft and then split per feature by FeatureId.
        IReadOnlyList<AliasIssue> issues = _draft.Validate(_autocadNames, null);
        foreach (Feature feature in FeatureCatalog.All)
        {
            // Skips features without a row, which happens if Validate runs before Build has
            // created all of them.
            if (!_rows.TryGetValue(feature.Id, out FeatureRow? item))
            {
                continue;
            }

            List<AliasIssue> own = issues.Where(issue => issue.FeatureId == feature.Id).ToList();
            AliasIssue? blocking = own.FirstOrDefault(issue => issue.Blocking);
            AliasIssue? warning = own.FirstOrDefault(issue => !issue.Blocking);
            // Status precedence is empty aliases, then the first blocking issue, then the first
            // warning, then a pending change, then nothing; a row with both a blocking issue and a
            // warning shows only the blocking message.
            if (_draft.For(feature).Length == 0)
            {
                item.Status.Text = UiText.AliasEmpty;
                item.Status.Foreground = _theme.Dim;
            }
            else if (blocking != null)
            {
                item.Status.Text = blocking.Message;
                item.Status.Foreground = _theme.Amber;
            }
            else if (warning != null)
            {
                item.Status.Text = warning.Message;
                item.Status.Foreground = _theme.Amber;
            }
            else if (_draft.IsChanged(feature))
            {
                item.Status.Text = UiText.AliasDraft;
                item.Status.Foreground = _theme.Teal;
            }
            else
            {
                item.Status.Text = UiText.Blank();
            }

            item.Status.ToolTip = item.Status.Text.Length > 0 ? item.Status.Text : null;
            // Border colour follows its own precedence: amber line for a blocking issue, teal line
            // for a changed but unblocked feature, plain line otherwise.
            item.Box.BorderBrush = blocking != null ? _theme.AmberLine : _draft.IsChanged(feature) ? _theme.TealLine : _theme.Line;
            bool hasAutoCadClash = own.Any(issue => issue.Kind == IssueKind.AutoCad);
            // The override check box appears only when the feature has an AutoCAD clash, and is
            // checked only when every such clash is non-blocking.
            item.Allow.Visibility = hasAutoCadClash ? Visibility.Visible : Visibility.Collapsed;
            item.Allow.IsChecked = hasAutoCadClash && own.Where(issue => issue.Kind == IssueKind.AutoCad).All(issue => !issue.Blocking);
        }

        int blockingCount = issues.Count(issue => issue.Blocking);
        int changedCount = FeatureCatalog.All.Count(_draft.IsChanged);
        // With 2 blocking issues the footer shows 2 followed by the error suffix; with none but 3
        // changed features it shows the pending text around 3; otherwise it shows Clean.
        _meta.Text = blockingCount > 0 ? $"{blockingCount}{UiText.ErrorsSuffix}" : changedCount > 0 ? $"{UiText.PendingPrefix}{changedCount}{UiText.PendingSuffix}" : UiText.Clean;
        _meta.Foreground = blockingCount > 0 ? _theme.Amber : _theme.Muted;
        if (_saveButton != null)
        {
            _saveButton.IsEnabled = blockingCount == 0;
            _saveButton.Opacity = blockingCount == 0 ? 1.0 : 0.45;
        }
    }

    /// <summary>Writes the draft to the settings path.</summary>
    private void Save()
    {
        // When CanSave refuses, it revalidates instead of writing, so the rows show why.
        if (!_draft.CanSave(_autocadNames))
        {
            Validate();
            return;
        }

        // A failed write leaves the draft as it is, does not raise Saved and puts the exception
        // message in the footer.
        try
        {
            _draft.Save(_path);
            Saved?.Invoke(_draft);
        }
        catch (Exception ex)
        {
            _meta.Text = UiText.SaveFailed + ex.Message;
            _meta.Foreground = _theme.Amber;
        }
    }

    /// <summary>Loads a file into the draft. Validation runs, but nothing is saved yet.</summary>
    private void Import()
    {
        OpenFileDialog dialog = new() { Filter = UiText.CsvFilter, Title = UiText.ImportAliasCsv };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        AliasSettings imported = AliasSettings.Load(dialog.FileName);
        // A load error is shown in the footer and leaves the draft untouched.
        if (imported.LoadError.Length > 0)
        {
            _meta.Text = imported.LoadError;
            _meta.Foreground = _theme.Amber;
            return;
        }

        // The draft is reset before copying, so features missing from the file end up with their
        // reset aliases rather than earlier edits.
        _draft.ResetAll();
        foreach (KeyValuePair<string, string[]> entry in imported.Aliases)
        {
            _draft.Aliases[entry.Key] = entry.Value;
        }

        // Override entries and Team also come from the file; nothing is written to _path until
        // Save.
        _draft.AllowOverride.AddRange(imported.AllowOverride);
        _draft.Team = imported.Team;
        SyncAllBoxes();
    }

    /// <summary>Exports the draft to a file the user picks.</summary>
    private void ExportCsv()
    {
        // Writes through the same AliasSettings.Save used for the settings file, but to the chosen
        // path, and raises no Saved event.
        SaveFileDialog dialog = new() { Filter = UiText.CsvFilter, FileName = UiText.ExportFileName, Title = UiText.ExportAliasCsv };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _draft.Save(dialog.FileName);
            _meta.Text = UiText.CsvExported;
            _meta.Foreground = _theme.Teal;
        }
        catch (Exception ex)
        {
            _meta.Text = UiText.ExportFailed + ex.Message;
            _meta.Foreground = _theme.Amber;
        }
    }

    /// <summary>
    /// Case-insensitive substring test against the current filter, applied to each alias by
    /// RefreshList.
    /// </summary>
    private bool Matches(string alias) => alias.Contains(_filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>One command's box, its status line, its override toggle, and the border that tints with validity.</summary>
    private sealed record FeatureRow(TextBox Box, TextBlock Status, CheckBox Allow, Border Frame);
}
