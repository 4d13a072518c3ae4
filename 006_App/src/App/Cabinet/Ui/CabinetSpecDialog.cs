/*
 * Shows a window for editing a cloned cabinet spec through a property adapter, with category names
 * from its browsable properties listed on the left and a door group added when the spec has cell
 * doors. Selecting a list entry rebuilds the right-hand body for that group. Every edit builds a
 * candidate spec and passes it to the apply callback, and only an accepted result replaces
 * _adapter. After a property edit, the stored refreshers re-read every editor from the new adapter
 * while _suppress is set, so these programmatic updates do not start another apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Localization;
using Zennevio.Core;
using Zennevio.Workbench;

namespace App.Cabinet.Ui;

internal sealed class CabinetSpecDialog : System.Windows.Window
{
    /// <summary>
    /// Validates a candidate spec and returns acceptance, a message shown in the footer, and an
    /// optional final spec that, when non-null, is stored instead of the candidate.
    /// </summary>
    private readonly System.Func<CabinetSpec, (bool ok, string message, CabinetSpec? result)>
        _applySpec;
    /// <summary>
    /// Replaced on each accepted edit, so the closures below read the field at call time instead of
    /// holding an earlier adapter.
    /// </summary>
    private CabinetPropertyAdapter _adapter;
    private readonly System.Windows.Controls.StackPanel _body = new();
    private readonly System.Windows.Controls.TextBlock _message = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap
    };
    private readonly System.Windows.Controls.ListBox _groups = new()
    {
        MinWidth = 125
    };
    private readonly Theme _theme;
    /// <summary>
    /// Holds one refresh action per editor in the current group and is cleared on each rebuild, so
    /// actions for discarded controls are never run.
    /// </summary>
    private readonly List<Action> _refreshers = new();
    /// <summary>
    /// True only while refreshers run, so SelectionChanged and text updates caused by refreshing do
    /// not call ApplyProperty again.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Stays null when doorId matches no door; the dialog then opens on the first group.
    /// </summary>
    private string? _selectedDoorId;
    private string _group = StringTable.GetCachedString2();

    public CabinetSpecDialog(
        string ownerName,
        CabinetSpec spec,
        System.Func<CabinetSpec, (bool ok, string message, CabinetSpec? result)> apply,
        bool configureMode = false,
        string? doorId = null)
    {
        _theme = Theme.Current;
        _applySpec = apply;
        // The dialog never writes to the caller's spec object; edits only reach the caller through
        // the apply callback.
        _adapter = new CabinetPropertyAdapter(spec.Clone());
        _selectedDoorId = _adapter.Spec.CellDoors.FirstOrDefault(d => d.Id == doorId)?.Id;
        Title = $"{StringTable.WorkbenchTitle()}{ownerName}";
        // Caps the preferred size of 760 by 700 to the screen work area.
        Width = System.Math.Min(760, System.Windows.SystemParameters.WorkArea.Width);
        Height = System.Math.Min(700, System.Windows.SystemParameters.WorkArea.Height);
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

        System.Windows.Controls.DockPanel root = new() { Margin = new System.Windows.Thickness(16) };
        Background = _theme.Panel;
        Content = root;
        WorkbenchChrome.Apply(root, _theme);
        // Escape pressed inside a text box is marked handled by that box's PreviewKeyDown, so
        // there it reverts the text instead of closing the dialog.
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        };

        System.Windows.Controls.TextBlock title = new()
        {
            Text = ownerName,
            Foreground = _theme.Text,
            FontSize = 20,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
        root.Children.Add(title);

        System.Windows.Controls.DockPanel footer = new()
        {
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        };
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);
        System.Windows.Controls.Button confirm = new()
        {
            Content = configureMode ? StringTable.GenerateCabinet() : StringTable.Confirm(),
            Padding = new System.Windows.Thickness(18, 5, 18, 5)
        };
        // Accepted edits are already stored in _adapter, so confirming only closes the window with
        // a true result.
        confirm.Click += (_, _) => { DialogResult = true; };
        System.Windows.Controls.DockPanel.SetDock(
            confirm,
            System.Windows.Controls.Dock.Right);
        footer.Children.Add(confirm);
        _message.Foreground = _theme.Muted;
        footer.Children.Add(_message);

        System.Windows.Controls.DockPanel.SetDock(_groups, System.Windows.Controls.Dock.Left);
        root.Children.Add(_groups);
        root.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new System.Windows.Thickness(16, 0, 2, 0)
        });

        // GroupBy keeps the order in which categories first appear, so the list follows the
        // property order reported by TypeDescriptor.
        foreach (IGrouping<string, PropertyDescriptor> group in
            TypeDescriptor.GetProperties(_adapter)
                .Cast<PropertyDescriptor>()
                .Where(c => c.IsBrowsable)
                .ToArray()
                .GroupBy(c => c.Category))
        {
            _groups.Items.Add(group.Key);
        }

        if (_adapter.Spec.CellDoors.Count > 0)
        {
            _groups.Items.Add(StringTable.GetCachedString293());
        }

        // Attached before SelectedIndex is set, so that assignment builds the first body.
        _groups.SelectionChanged += (_, _) =>
        {
            _group = _groups.SelectedItem as string ?? StringTable.GetCachedString2();
            BuildGroup();
        };
        // A non-null _selectedDoorId means a door matched, so the door entry was added and IndexOf
        // finds it.
        _groups.SelectedIndex = _selectedDoorId is null
            ? 0
            : _groups.Items.IndexOf(StringTable.GetCachedString293());
    }

    /// <summary>
    /// Rebuilds the whole body for _group, either as property rows or as the door editor.
    /// </summary>
    private void BuildGroup()
    {
        _refreshers.Clear();
        _body.Children.Clear();
        if (_group == StringTable.GetCachedString293())
        {
            BuildCellDoors();
            return;
        }
        foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(_adapter))
        {
            if (!property.IsBrowsable || property.Category != _group) { continue; }
            System.Windows.Controls.Grid row = new()
            {
                Margin = new System.Windows.Thickness(0, 4, 0, 4),
                ToolTip = property.Description
            };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            _body.Children.Add(row);
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = property.DisplayName,
                Foreground = _theme.Text,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            System.Windows.FrameworkElement editor;
            // Read-only properties get a label, booleans and exclusive standard-value lists get a
            // combo box, and every other property gets a text box parsed by its converter.
            if (property.IsReadOnly)
            {
                System.Windows.Controls.TextBlock label = new()
                {
                    Text = Format(property),
                    Foreground = _theme.Muted,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };
                _refreshers.Add(() => label.Text = Format(property));
                editor = label;
            }
            else if (property.PropertyType == typeof(bool)
                || property.Converter.GetStandardValuesExclusive())
            {
                System.Windows.Controls.ComboBox combo = new()
                {
                    ItemsSource = property.Converter.GetStandardValues()?.Cast<object>().ToArray()
                };
                combo.SelectedItem = property.GetValue(_adapter);
                _refreshers.Add(() => combo.SelectedItem = property.GetValue(_adapter));
                combo.SelectionChanged += (_, _) =>
                {
                    // Skips the apply when the selection already equals the adapter's value, such
                    // as after a refresh.
                    if (!_suppress && combo.SelectedItem is { } value
                        && !Equals(value, property.GetValue(_adapter)))
                    {
                        ApplyProperty(property, value);
                    }
                };
                editor = combo;
            }
            else
            {
                System.Windows.Controls.TextBox box = new() { Text = Format(property) };
                box.Padding = new System.Windows.Thickness(5);
                box.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                _refreshers.Add(() => box.Text = Format(property));
                void Commit()
                {
                    // Unchanged text is ignored, so leaving the box without editing does not call
                    // the apply callback.
                    if (_suppress || box.Text == Format(property)) { return; }
                    // Parse errors are shown with the property name and the text is reset; errors
                    // raised while applying are reported inside ApplyProperty.
                    try { ApplyProperty(property, property.Converter.ConvertFromString(box.Text)); }
                    catch (System.Exception ex)
                    {
                        _message.Text = $"{property.DisplayName}{StringTable.GetCachedString99()}{ex.GetBaseException().Message}";
                        box.Text = Format(property);
                    }
                }
                // After Enter commits, the refresher rewrites the text to the formatted value, so
                // the later focus loss finds equal text and does nothing.
                box.LostKeyboardFocus += (_, _) => Commit();
                box.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == System.Windows.Input.Key.Enter) { Commit(); e.Handled = true; }
                    else if (e.Key == System.Windows.Input.Key.Escape)
                    {
                        box.Text = Format(property);
                        _message.Text = StringTable.GetCachedString2();
                        e.Handled = true;
                    }
                };
                editor = box;
            }
            System.Windows.Controls.Grid.SetColumn(editor, 1);
            row.Children.Add(editor);
        }
    }

    /// <summary>
    /// Shows a door selector above a 3 by 3 grid with the door in the center and a cover combo box
    /// on each of its four sides.
    /// </summary>
    private void BuildCellDoors()
    {
        System.Collections.Generic.List<CellDoor> doors = _adapter.Spec.CellDoors;
        if (doors.Count == 0) { return; }
        // Falls back to the first door when the stored id is no longer in the spec, such as after
        // an accepted spec changed the door list.
        CellDoor selected = doors.FirstOrDefault(d => d.Id == _selectedDoorId) ?? doors[0];
        _selectedDoorId = selected.Id;
        System.Windows.Controls.ComboBox choices = new() { Margin = new System.Windows.Thickness(6) };
        choices.SelectedValuePath = StringTable.KvKey();
        choices.DisplayMemberPath = StringTable.KvValue();
        // Item labels use a 1-based position, so the second door, at i = 1, shows 2 together with
        // its count.
        choices.ItemsSource = doors.Select((d, i) => new Pair2<string, string>(
            d.Id,
            $"{StringTable.GetCachedString281()}{i + 1}{StringTable.GetCachedString282()}{d.Count}{StringTable.GetCachedString283()}")).ToArray();
        choices.SelectedValue = selected.Id;
        choices.SelectionChanged += (_, _) =>
        {
            // Choosing another door rebuilds the whole group, so the cover combos show that door's
            // values.
            if (choices.SelectedValue is string id && id != _selectedDoorId)
            { _selectedDoorId = id; BuildGroup(); }
        };
        _body.Children.Add(choices);
        System.Windows.Controls.Grid preview = new() { Margin = new System.Windows.Thickness(6, 18, 6, 6) };
        // Center at row 1, column 1 and covers at (0,1), (1,0), (1,2) and (2,1); the four corner
        // cells stay empty.
        for (int i = 0; i < 3; i++)
        {
            preview.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            preview.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
        }
        _body.Children.Add(preview);
        System.Windows.Controls.Border center = new()
        {
            Background = _theme.Raise,
            BorderBrush = _theme.Line,
            BorderThickness = new System.Windows.Thickness(1),
            MinHeight = 120,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = StringTable.Door(),
                Foreground = _theme.Text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        System.Windows.Controls.Grid.SetRow(center, 1);
        System.Windows.Controls.Grid.SetColumn(center, 1);
        preview.Children.Add(center);
        AddCover(StringTable.TopCover(), 0, 1, selected.TopCover, (d, c) => d.TopCover = c);
        AddCover(StringTable.GetCachedString243(), 1, 0, selected.LeftCover, (d, c) => d.LeftCover = c);
        AddCover(StringTable.GetCachedString242(), 1, 2, selected.RightCover, (d, c) => d.RightCover = c);
        AddCover(StringTable.BottomCover(), 2, 1, selected.BottomCover, (d, c) => d.BottomCover = c);

        void AddCover(
            string title,
            int row,
            int column,
            DoorEdgeCover value,
            Action<CellDoor, DoorEdgeCover> assign)
        {
            System.Windows.Controls.StackPanel panel = new()
            {
                Margin = new System.Windows.Thickness(3),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                Foreground = _theme.Text
            });
            System.Windows.Controls.ComboBox combo = new()
            {
                ItemsSource = Utility.GetEnumValues<DoorEdgeCover>(),
                SelectedItem = value
            };
            panel.Children.Add(combo);
            System.Windows.Controls.Grid.SetRow(panel, row);
            System.Windows.Controls.Grid.SetColumn(panel, column);
            preview.Children.Add(panel);
            combo.SelectionChanged += (_, _) =>
            {
                // value is the cover captured at build time; since every change rebuilds the
                // group, it matches the current spec.
                if (combo.SelectedItem is not DoorEdgeCover cover || cover == value) { return; }
                try
                {
                    CabinetSpec next = _adapter.Spec.Clone();
                    // Finds the door by id in the fresh clone; if none matches, Single throws and
                    // the catch below shows the error.
                    CellDoor door = next.CellDoors.Single(d => d.Id == selected.Id);
                    assign(door, cover);
                    (bool ok, string msg, CabinetSpec? finalized) = _applySpec(next);
                    _message.Text = msg;
                    // Only an accepted result replaces _adapter; on rejection the old spec stays
                    // and the rebuild below resets the combo to it.
                    if (ok) { _adapter = new CabinetPropertyAdapter((finalized ?? next).Clone()); }
                }
                catch (System.Exception ex)
                {
                    _message.Text = ex.GetBaseException().Message;
                }
                // Rebuilding after an error or a rejection also puts the combo back on the stored
                // value.
                BuildGroup();
            };
        }
    }

    /// <summary>
    /// Applies one property edit through a fresh adapter and the apply callback, then refreshes
    /// every editor in the current group.
    /// </summary>
    private void ApplyProperty(PropertyDescriptor property, object? value)
    {
        try
        {
            // Sets the value on a clone so a rejected or throwing setter leaves _adapter unchanged.
            CabinetPropertyAdapter next = new(_adapter.Spec.Clone());
            property.SetValue(next, value);
            (bool ok, string message, CabinetSpec? result) = _applySpec(next.Spec);
            // Only a rejection message gets the property name and separator in front of it.
            _message.Text = ok ? message : $"{property.DisplayName}{StringTable.GetCachedString99()}{message}";
            if (ok) { _adapter = new CabinetPropertyAdapter((result ?? next.Spec).Clone()); }
        }
        catch (System.Exception ex)
        {
            _message.Text = $"{property.DisplayName}{StringTable.GetCachedString99()}{ex.GetBaseException().Message}";
        }
        // Refreshers set SelectedItem and Text, which raise change events; the flag stops those
        // handlers from applying again.
        _suppress = true;
        try { foreach (System.Action refresh in _refreshers) { refresh(); } }
        finally { _suppress = false; }
    }

    /// <summary>
    /// Uses the fallback string when the converter gives null.
    /// </summary>
    private string Format(PropertyDescriptor property)
        => property.Converter.ConvertToString(property.GetValue(_adapter)) ?? StringTable.GetCachedString2();
}
