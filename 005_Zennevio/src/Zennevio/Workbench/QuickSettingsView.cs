/*
 * Builds a themed settings dialog from a list of sections and keeps every field's current value as
 * a string in one dictionary keyed by field key. The constructor seeds that dictionary from each
 * field's Value. It then builds a header, a footer with the hint line and buttons, and a scrolling
 * body in which each field row gets an editor chosen by its kind. Editors write back into the
 * dictionary as the user edits, and text and numeric editors also register sync actions and
 * validators. The confirm button runs ValidateAndCommit, which raises ConfirmRequested only when
 * no validator reports an error. Callers read results through Values or the typed getters.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AppCore;

namespace Zennevio.Workbench;

/// <summary>
/// Plain data for one titled group; a section whose Fields list is empty is skipped when the body
/// is built.
/// </summary>
public sealed class QuickSection
{
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<QuickField> Fields { get; init; } = Array.Empty<QuickField>();
}

/// <summary>
/// Describes one row: Kind picks the editor, Value seeds the stored string, and Min, Max, AllowZero
/// and Required feed validation.
/// </summary>
public sealed class QuickField
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string Unit { get; init; } = "";
    public string Hint { get; init; } = "";
    public QuickFieldKind Kind { get; init; }
    public string Value { get; init; } = "";
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The infinite defaults mean no bound, because Validate checks for infinity before comparing
    /// against Min or Max.
    /// </summary>
    public double Min { get; init; } = double.NegativeInfinity;
    public double Max { get; init; } = double.PositiveInfinity;
    /// <summary>
    /// When false, a parsed 0, or a double within 1e-9 of 0, gets the same error message as empty
    /// text.
    /// </summary>
    public bool AllowZero { get; init; } = true;
    /// <summary>
    /// Read only by the Text editor's validator; numeric fields reject empty text whatever this
    /// says.
    /// </summary>
    public bool Required { get; init; }

    /// <summary>
    /// Returns the same two strings the view stores for Bool fields, and ParseBool reads the first
    /// one as true.
    /// </summary>
    public static string OnOff(bool on) => on ? "开启" : "关闭";
    /// <summary>
    /// Up to three decimals in invariant culture, e.g. 2.5 gives "2.5", 1.23456 gives "1.235" and
    /// 3.0 gives "3"; Validate uses it in range messages.
    /// </summary>
    public static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    public static string Num(int v) => v.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Compact, themed settings panel: one label column + one control column per field,
/// grouped into titled sections. A single one-line hint at the bottom shows the
/// focused or hovered field's description; invalid input is explained there instead of a pop-up.
/// </summary>
public sealed class QuickSettingsView : Border
{
    /// <summary>
    /// A read-only view of the live dictionary, so entries change as editors fire, including
    /// invalid numeric text.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values => values;

    public event Action? CancelRequested;
    public event Action? ConfirmRequested;

    readonly Theme theme;
    readonly IReadOnlyList<QuickSection> sections;
    /// <summary>
    /// A repeated key across fields shares one entry: the later field's seed wins and both editors
    /// write into it.
    /// </summary>
    readonly Dictionary<string, string> values = new(StringComparer.Ordinal);
    /// <summary>
    /// ValidateAndCommit runs these first, so stored values match the current text box contents
    /// before any validator reads them.
    /// </summary>
    readonly List<Action> valueSyncs = new();
    /// <summary>
    /// Only Text and numeric fields register a validator; Bool and Choice fields can never block
    /// confirmation.
    /// </summary>
    readonly Dictionary<string, Func<string?>> validators = new(StringComparer.Ordinal);
    /// <summary>
    /// Only numeric cells are registered here, so ValidateAndCommit recolours their borders but not
    /// those of Text boxes.
    /// </summary>
    readonly Dictionary<string, Control> editors = new(StringComparer.Ordinal);
    readonly TextBlock hintText;

    public QuickSettingsView(string title, string subtitle,
        IReadOnlyList<QuickSection> sections, string confirmText = "确定", Theme? theme = null)
    {
        this.theme = theme ?? Theme.Current;
        this.sections = sections;
        Background = this.theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, this.theme);

        // Must run before any editor is built, since Editor reads values[f.Key] with the indexer,
        // which throws for a missing key. Bool values are normalised, so "1" or "true" becomes the
        // on string; all other kinds are stored as given.
        foreach (var field in sections.SelectMany(x => x.Fields))
            values[field.Key] = field.Kind == QuickFieldKind.Bool
                ? (ParseBool(field.Value) ? "开启" : "关闭") : field.Value;

        // With LastChildFill, the scroll viewer added last takes the space left after the header
        // and footer, so the order of adding children matters.
        var root = new DockPanel { LastChildFill = true };

        // Header: title + subtitle.
        var header = new Border
        {
            Background = this.theme.Chrome, BorderBrush = this.theme.LineSoft,
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 12, 18, 11)
        };
        var headerStack = new StackPanel();
        headerStack.Children.Add(ElementFactory.CreateText(this.theme, title, this.theme.Text, 15, false, true));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            var subtitleText = ElementFactory.CreateText(this.theme, subtitle, this.theme.Muted, 11.5, false, false);
            subtitleText.Margin = new Thickness(0, 3, 0, 0);
            headerStack.Children.Add(subtitleText);
        }
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // One-line hint of the last focused or hovered field.
        hintText = new TextBlock
        {
            Text = L10n.Text("settings.quick.hover_field_description") + confirmText,
            Foreground = this.theme.Muted,
            FontFamily = this.theme.Sans,
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        var cancel = ElementFactory.CreateButton(this.theme, ApplicationI18n.Translate("common.action.cancel"), ElementFactory.ButtonKind.Secondary, () => CancelRequested?.Invoke(), null);
        cancel.MinWidth = 74;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // On failed validation the footer already shows the first error and ConfirmRequested is
        // not raised, so the caller sees nothing.
        var confirm = ElementFactory.CreateButton(this.theme, confirmText, ElementFactory.ButtonKind.Primary, () =>
        {
            if (ValidateAndCommit()) ConfirmRequested?.Invoke();
        }, null);
        confirm.MinWidth = 84;
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var footerRow = new DockPanel();
        // The buttons are docked right before the hint is added, so the hint fills the leftover
        // width and trims with an ellipsis.
        DockPanel.SetDock(buttons, Dock.Right);
        footerRow.Children.Add(buttons);
        footerRow.Children.Add(hintText);
        var footer = new Border
        {
            Background = this.theme.Chrome, BorderBrush = this.theme.LineSoft,
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10, 16, 10)
        };
        footer.Child = footerRow;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Sections body (scrolls if the window is short).
        var body = new StackPanel { Margin = new Thickness(16, 12, 14, 14) };
        foreach (var section in sections)
        {
            if (section.Fields.Count == 0) continue;
            body.Children.Add(SectionCard(section));
        }
        root.Children.Add(WorkbenchWidgets.CreateScrollViewer(body, false));

        Child = root;
    }

    /// <summary>
    /// A missing key becomes "", which ParseBool reads as false.
    /// </summary>
    public bool GetBool(string key) => ParseBool(values.TryGetValue(key, out var v) ? v : "");
    public string GetString(string key) => values.TryGetValue(key, out var v) ? v : "";
    /// <summary>
    /// Invariant culture without thousands separators, so a stored "1,5" or a missing key returns
    /// fallback.
    /// </summary>
    public double GetDouble(string key, double fallback = 0)
        => values.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    /// <summary>
    /// A stored "2.0" fails the integer parse and returns fallback.
    /// </summary>
    public int GetInt(string key, int fallback = 0)
        => values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// Every field is validated even after an error, so all numeric borders update. Only the first
    /// error in section order is shown, as label plus colon plus message. Numeric validators also
    /// store the trimmed text, so values may hold invalid text when this returns false.
    /// </summary>
    public bool ValidateAndCommit()
    {
        foreach (var sync in valueSyncs) sync();
        string? firstError = null;
        foreach (var field in sections.SelectMany(x => x.Fields))
        {
            var error = validators.TryGetValue(field.Key, out var validate) ? validate() : null;
            if (editors.TryGetValue(field.Key, out var editor))
                editor.BorderBrush = error is null ? theme.Line : theme.Error;
            if (error is not null && firstError is null) firstError = field.Label + ":" + error;
        }
        if (firstError is not null)
        {
            ShowHint(firstError, true);
            return false;
        }
        return true;
    }

    Border SectionCard(QuickSection section)
    {
        var card = new Border
        {
            Background = theme.Chrome, BorderBrush = theme.LineSoft, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(14, 11, 14, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var stack = new StackPanel();

        var headRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The subtitle is docked right before the title is added, so the title fills the left part
        // of the row.
        if (!string.IsNullOrWhiteSpace(section.Subtitle))
        {
            var sub = ElementFactory.CreateText(theme, section.Subtitle, theme.Dim, 11, false, false);
            sub.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(sub, Dock.Right);
            headRow.Children.Add(sub);
        }
        headRow.Children.Add(ElementFactory.CreateText(theme, section.Title, theme.Text, 12.5, false, true));
        stack.Children.Add(headRow);

        for (var i = 0; i < section.Fields.Count; i++)
        {
            var rowEl = FieldRow(section.Fields[i]);
            // The last row gets no bottom margin; the card's own padding supplies that spacing.
            if (i < section.Fields.Count - 1) rowEl.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(rowEl);
        }

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// A fixed 165 px label column and a star-sized editor column; hovering anywhere in the row
    /// puts the field's hint in the footer.
    /// </summary>
    Grid FieldRow(QuickField f)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock
        {
            Text = f.Label,
            Foreground = theme.Muted,
            FontFamily = theme.Sans,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 10, 0),
            ToolTip = string.IsNullOrWhiteSpace(f.Hint) ? null : f.Hint
        };
        g.Children.Add(label);

        var editor = Editor(f);
        Grid.SetColumn(editor, 1);
        g.Children.Add(editor);

        if (!string.IsNullOrWhiteSpace(f.Hint))
            g.MouseEnter += (_, _) => ShowHint(f.Hint, false);

        return g;
    }

    /// <summary>
    /// Any kind other than Bool, Choice and Text gets the numeric editor, which Validate treats as
    /// a double unless Kind is Int.
    /// </summary>
    FrameworkElement Editor(QuickField f)
    {
        switch (f.Kind)
        {
            case QuickFieldKind.Bool:
            {
                var on = ParseBool(values[f.Key]);
                FrameworkElement toggle = WorkbenchWidgets.CreateToggle(theme, on, false, value =>
                {
                    values[f.Key] = value ? "开启" : "关闭";
                    if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                });
                if (!string.IsNullOrWhiteSpace(f.Hint)) toggle.ToolTip = f.Hint;
                return toggle;
            }

            case QuickFieldKind.Choice:
            {
                var current = values[f.Key];
                var options = f.Choices;
                // Four or fewer choices, including zero, get a segmented control; five or more get
                // a 160 px dropdown. For example, three choices give segments.
                FrameworkElement editor = options.Count <= 4
                    ? WorkbenchWidgets.CreateSegmentedControl(theme, options, current, false, selected =>
                        {
                            // The selection is stored as reported, with no validator for this
                            // kind.
                            values[f.Key] = selected;
                            if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                        }, false)
                    : WorkbenchWidgets.CreateDropdown(theme, options, current, false, selected =>
                        {
                            values[f.Key] = selected;
                            if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                        }, 160, false);
                if (!string.IsNullOrWhiteSpace(f.Hint)) editor.ToolTip = f.Hint;
                return editor;
            }

            case QuickFieldKind.Text:
            {
                TextBox tb = ElementFactory.CreateTextBox(theme, values[f.Key], false, false);
                tb.Height = 27;
                if (!string.IsNullOrWhiteSpace(f.Hint)) tb.ToolTip = f.Hint;
                valueSyncs.Add(() => values[f.Key] = tb.Text.Trim());
                // Trimmed both on each change and in the sync, so leading and trailing spaces are
                // never stored.
                tb.TextChanged += (_, _) => values[f.Key] = tb.Text.Trim();
                tb.GotKeyboardFocus += (_, _) =>
                {
                    tb.SelectAll();
                    if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                };
                // Only a Required field fails, and only when its text is empty or whitespace;
                // otherwise any text passes.
                validators[f.Key] = () => f.Required && string.IsNullOrWhiteSpace(values[f.Key]) ? "此项不能为空" : null;
                return tb;
            }

            case QuickFieldKind.Int:
            default:
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                TextBox cell = WorkbenchWidgets.CreateTextBox(theme, values[f.Key], 108);
                if (!string.IsNullOrWhiteSpace(f.Hint)) cell.ToolTip = f.Hint;
                editors[f.Key] = cell;

                // Validating also commits the trimmed text, so values tracks what is typed even
                // while it is invalid.
                string? ValidateInput()
                {
                    var text = cell.Text.Trim();
                    values[f.Key] = text;
                    return Validate(f, text);
                }
                validators[f.Key] = ValidateInput;
                valueSyncs.Add(() => values[f.Key] = cell.Text.Trim());

                // Runs on every keystroke, so the border turns to the error colour and the red
                // hint appears at once; valid input restores the field hint.
                void Refresh()
                {
                    var error = ValidateInput();
                    cell.BorderBrush = error is null ? theme.Line : theme.Error;
                    if (error is not null) ShowHint(f.Label + ":" + error, true);
                    else if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                }
                cell.TextChanged += (_, _) => Refresh();
                cell.GotKeyboardFocus += (_, _) =>
                {
                    cell.SelectAll();
                    // The teal border marks focus until the next change or loss of focus recolours
                    // it.
                    cell.BorderBrush = theme.Teal;
                    if (!string.IsNullOrWhiteSpace(f.Hint)) ShowHint(f.Hint!, false);
                };
                // Recomputes only the border and leaves the footer hint as it is.
                cell.LostKeyboardFocus += (_, _) =>
                {
                    var error = ValidateInput();
                    cell.BorderBrush = error is null ? theme.Line : theme.Error;
                };
                row.Children.Add(cell);
                if (!string.IsNullOrWhiteSpace(f.Unit))
                {
                    var unit = ElementFactory.CreateText(theme, f.Unit, theme.Dim, 11.5, false, false);
                    unit.Margin = new Thickness(7, 0, 0, 0);
                    unit.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(unit);
                }
                return row;
            }
        }
    }

    /// <summary>
    /// Empty text always gets the required message. Int path: "12.5" fails as an invalid integer,
    /// and with Min 1 and AllowZero true, "0" gets the lower-bound message built from Num(1).
    /// </summary>
    static string? Validate(QuickField f, string text)
    {
        if (text.Length == 0) return ApplicationI18n.Translate("settings.app.error.value_required");
        if (f.Kind == QuickFieldKind.Int)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return ApplicationI18n.Translate("settings.app.error.invalid_integer");
            if (!f.AllowZero && n == 0) return ApplicationI18n.Translate("settings.app.error.value_required");
            // The int is compared against a double bound, so with Min 1.5, 1 fails and 2 passes.
            if (!double.IsNegativeInfinity(f.Min) && n < f.Min) return "不能小于 " + QuickField.Num(f.Min);
            if (!double.IsPositiveInfinity(f.Max) && n > f.Max) return "不能大于 " + QuickField.Num(f.Max);
            return null;
        }
        // Invariant double parsing accepts words such as "NaN" or "Infinity", so the
        // CoreHelpers.IsFinite check is what rejects them here.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || !CoreHelpers.IsFinite(d))
            return ApplicationI18n.Translate("settings.app.error.invalid_number");
        if (!f.AllowZero && Math.Abs(d) < 1e-9) return ApplicationI18n.Translate("settings.app.error.value_required");
        // Bounds allow 1e-9 of slack: with Max 10, "10.0000000005" passes and "10.01" fails.
        if (!double.IsNegativeInfinity(f.Min) && d < f.Min - 1e-9) return "不能小于 " + QuickField.Num(f.Min);
        if (!double.IsPositiveInfinity(f.Max) && d > f.Max + 1e-9) return "不能大于 " + QuickField.Num(f.Max);
        return null;
    }

    void ShowHint(string message, bool error)
    {
        hintText.Text = message;
        // Each call sets the colour, so a later normal hint clears the error colour.
        hintText.Foreground = error ? theme.Error : theme.Muted;
    }

    /// <summary>
    /// Matches exactly after trimming, so "TRUE", "yes" or null give false.
    /// </summary>
    static bool ParseBool(string? value)
    {
        var text = (value ?? "").Trim();
        return text is "开启" or "1" or "true" or "True";
    }
}
