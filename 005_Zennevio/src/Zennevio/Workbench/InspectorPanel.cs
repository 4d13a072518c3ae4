/*
 * Shows the inspector view model as a panel, with a status line docked at the bottom and a
 * scrollable body. The body is thrown away and rebuilt from the view model on every property
 * change except the message. The panel listens to PropertyChanged only while loaded, so a panel
 * that is unloaded and loaded again rebuilds at once to catch up. Edits leave through two calls on
 * the view model: TryCommit for a typed or picked value, and TryRestore from the override badge.
 * The panel keeps no copy of the values.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppCore;

namespace Zennevio.Workbench;

/// <summary>
/// The product inspector of the workbench palette: name, size and chips of the loaded product,
/// its tabs, and per group the parameter rows. An edited value is saved through InspectorVm on
/// Enter or when the box loses focus; the override badge restores the followed value.
/// </summary>
public sealed class InspectorPanel : Border
{
    private readonly InspectorVm vm;
    private readonly Theme theme;
    /// <summary>
    /// Holds every generated element; Rebuild clears it wholesale, so anything else added here
    /// would be lost on the next change.
    /// </summary>
    private readonly StackPanel body = new() { Margin = new Thickness(10, 8, 10, 8) };
    private readonly TextBlock message;

    public InspectorPanel(InspectorVm vm, Theme? theme = null)
    {
        this.vm = vm;
        this.theme = theme ?? Theme.Current;
        Background = this.theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, this.theme);

        message = ElementFactory.CreateText(this.theme, string.Empty, this.theme.Muted!, 11.5);
        message.TextWrapping = TextWrapping.Wrap;
        message.Margin = new Thickness(10, 4, 10, 6);
        // The message is added to the DockPanel first and docked to the bottom, so the scroll
        // viewer added last fills the space above it.
        DockPanel.SetDock(message, Dock.Bottom);
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(message);
        root.Children.Add(WorkbenchWidgets.CreateScrollViewer(body));
        Child = root;

        // The handler is attached on Loaded and dropped on Unloaded, so this handler does not keep
        // the panel referenced once it leaves the tree; the Rebuild here picks up changes missed
        // while detached.
        Loaded += (_, _) => { vm.PropertyChanged += OnChanged; Rebuild(); };
        Unloaded += (_, _) => vm.PropertyChanged -= OnChanged;
        // Builds once at construction so the panel has content before it is first loaded.
        Rebuild();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A message change only resets the status text and colour; every other property name,
        // including null or empty, rebuilds the whole body.
        if (e.PropertyName == nameof(InspectorVm.Message)) ShowMessage();
        else Rebuild();
    }

    private void ShowMessage()
    {
        message.Text = vm.Message;
        message.Foreground = vm.MessageOk ? theme.Teal : theme.Amber;
    }

    private void Rebuild()
    {
        body.Children.Clear();
        // The message is shown before the empty check, so a status survives when nothing is
        // loaded.
        ShowMessage();
        if (vm.IsEmpty) return;

        body.Children.Add(ElementFactory.CreateText(theme, vm.Name, theme.Text!, 15, false, true));
        if (vm.Subtitle.Length > 0)
            body.Children.Add(ElementFactory.CreateText(theme, vm.Subtitle, theme.Muted!, 12));
        if (vm.Dimensions.Length > 0)
            body.Children.Add(ElementFactory.CreateText(theme, vm.Dimensions, theme.Text!, 12.5, true));
        if (vm.Chips.Count > 0)
        {
            var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (Chip chip in vm.Chips) chips.Children.Add(ElementFactory.CreateChip(theme, chip));
            body.Children.Add(chips);
        }
        if (vm.Tabs.Count == 0) return;

        // The tab strip writes the chosen index straight back into SelectedTab, and only the
        // groups of the tab at that index are built below.
        FrameworkElement tabs = WorkbenchWidgets.CreateTabStrip(theme, vm.Tabs.Select(t => t.Title).ToList(), vm.SelectedTab, i => vm.SelectedTab = i);
        tabs.Margin = new Thickness(0, 8, 0, 6);
        body.Children.Add(tabs);
        foreach (ParamGroup group in vm.Tabs[vm.SelectedTab].Groups)
        {
            Border section = WorkbenchWidgets.CreateSection(theme, group.Title, group.Note, out StackPanel rows);
            section.Margin = new Thickness(0, 0, 0, 8);
            foreach (ParamRow row in group.Rows) rows.Children.Add(Row(row));
            body.Children.Add(section);
        }
    }

    private UIElement Row(ParamRow row)
    {
        // Four columns: the label takes the spare width, then value, unit and badge size to their
        // content; the unit and badge cells stay empty when absent.
        var grid = new Grid { MinHeight = 28 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock label = ElementFactory.CreateText(theme, row.Label, theme.Muted!, 12.5);
        if (row.Hint.Length > 0) label.ToolTip = row.Hint;
        grid.Children.Add(label);

        FrameworkElement value = Editor(row);
        value.Margin = new Thickness(6, 1, 4, 1);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        if (row.Unit.Length > 0)
        {
            TextBlock unit = ElementFactory.CreateText(theme, row.Unit, theme.Dim!, 11.5);
            unit.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(unit, 2);
            grid.Children.Add(unit);
        }
        // Fixed rows show no badge; the badge is clickable only for an editable override, where
        // the click calls TryRestore with the row's key.
        if (row.State != ParamState.Fixed)
        {
            string key = row.Key;
            Border badge = ElementFactory.CreateParamBadge(theme, row.State,
                row.State == ParamState.Override && row.Editable ? () => vm.TryRestore(key) : null);
            Grid.SetColumn(badge, 3);
            grid.Children.Add(badge);
        }
        // A row with its own click action is wrapped whole, using a transparent brush and the
        // theme's Raise brush, with the hint as tooltip when there is one.
        if (row.OnClick is null) return grid;
        return ElementFactory.CreateClickable(grid, row.OnClick, System.Windows.Media.Brushes.Transparent, theme.Raise!, row.Hint.Length > 0 ? row.Hint : null);
    }

    private FrameworkElement Editor(ParamRow row)
    {
        string key = row.Key;
        // Read-only rows show the value as plain text and never commit.
        if (!row.Editable)
            return ElementFactory.CreateText(theme, row.Value, theme.Text!, 12.5, true);
        bool amber = row.State == ParamState.Override;
        // A dropdown commits as soon as a choice is picked, with no Enter or focus step.
        if (row.Choices is { Count: > 0 } choices)
            return WorkbenchWidgets.CreateDropdown(theme, choices, row.Value, amber, v => vm.TryCommit(key, v), 90);
        TextBox box = WorkbenchWidgets.CreateTextBox(theme, row.Value, 90);
        if (amber) box.BorderBrush = theme.AmberLine;
        // Saved on Enter or on leaving the box, once, and only when the text differs from the shown
        // value; a save reloads the inspector, which takes the focus from this box.
        bool sent = false;
        void Send()
        {
            // Without the flag, Enter followed by the focus loss from the reload would send twice.
            // Unchanged text sends nothing: 600 typed over a shown 600 is not committed.
            if (sent || box.Text == row.Value) return;
            sent = true;
            vm.TryCommit(key, box.Text);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Send();
            // Marking Enter handled keeps the key from bubbling further.
            e.Handled = true;
        };
        box.LostKeyboardFocus += (_, _) => Send();
        return box;
    }
}
