/*
 * A modal WPF window that edits a clone of a CabinetSpec through a SpecHolder proxy. The left list
 * shows the proxy's browsable property categories, plus one extra entry for per-door edge covers
 * when the spec has cell doors. Each edit is made on a fresh clone and passed to the apply
 * callback. Only when the callback reports success is the proxy replaced, by the returned spec or
 * else the edited clone, and the callback's message always goes to the status line. Render
 * rebuilds the right panel for the selected category and registers refresher actions, which Commit
 * runs so the editors show the accepted values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;
using Zennevio.Core;
using Zennevio.Workbench;

namespace App.Capture
{
    internal sealed class CabinetDoorDialog : Window
    {
        private const string CellsCategory = "按格门四边";
        /// <summary>
        /// Called for every edit with a candidate spec; returns a success flag, a status message
        /// and an optional replacement spec, where a null third item means the candidate itself is
        /// kept.
        /// </summary>
        private readonly Func<CabinetSpec, ValueTuple<bool, string, CabinetSpec>> apply;
        private readonly StackPanel group = new StackPanel();
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly ListBox categories = new ListBox { MinWidth = 125 };
        private readonly Theme theme = Theme.Current;
        /// <summary>
        /// One action per editor built by the current Render; Render clears the list and Commit
        /// runs it.
        /// </summary>
        private readonly List<Action> refreshers = new List<Action>();
        /// <summary>
        /// Wraps the working copy and is replaced rather than mutated after an accepted edit, so a
        /// rejected candidate never reaches it.
        /// </summary>
        private SpecHolder proxy;
        /// <summary>
        /// True while Commit runs the refreshers, so the selection and text changes they cause do
        /// not re-enter Commit.
        /// </summary>
        private bool updating;
        private string category = StringTable.StringAt5();
        /// <summary>
        /// Id of the door shown in the cells view; null or a stale Id makes RenderCells fall back
        /// to the first door.
        /// </summary>
        private string outcome;

        public CabinetDoorDialog(string title, CabinetSpec spec, Func<CabinetSpec, ValueTuple<bool, string, CabinetSpec>> apply, bool preview = false, string doorId = null)
        {
            this.apply = apply;
            // Cloned so the caller's spec is untouched; changes reach the caller only through the
            // apply callback.
            proxy = new SpecHolder(spec.Clone());
            Title = StringTable.Cabinet() + title;
            Width = Math.Min(760, SystemParameters.WorkArea.Width);
            Height = Math.Min(700, SystemParameters.WorkArea.Height);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DockPanel shell = new DockPanel { Margin = new Thickness(16) };
            Background = theme.Panel;
            Content = shell;
            WorkbenchChrome.Apply(shell, theme);
            KeyDown += (_, e) => { if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; } };
            TextBlock heading = new TextBlock { Text = title, Foreground = theme.Text, FontSize = 20, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(heading, Dock.Top);
            shell.Children.Add(heading);
            DockPanel actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(actions, Dock.Bottom);
            shell.Children.Add(actions);
            Button ok = new Button { Content = preview ? StringTable.Preview() : StringTable.Apply(), Padding = new Thickness(18, 5, 18, 5) };
            // Only closes the window; every edit has already been sent through apply as it was
            // made.
            ok.Click += delegate { DialogResult = true; };
            DockPanel.SetDock(ok, Dock.Right);
            actions.Children.Add(ok);
            status.Foreground = theme.Muted;
            actions.Children.Add(status);
            DockPanel.SetDock(categories, Dock.Left);
            shell.Children.Add(categories);
            shell.Children.Add(new ScrollViewer { Content = group, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 0, 2, 0) });
            // Adds one entry per distinct Category of the browsable descriptors, in order of first
            // appearance.
            foreach (var properties in TypeDescriptor.GetProperties(proxy).Cast<PropertyDescriptor>().Where(p => p.IsBrowsable).ToArray().GroupBy(p => p.Category)) { categories.Items.Add(properties.Key); }
            // Null when doorId is null or matches no door.
            string selectedDoor = spec.CellDoors.FirstOrDefault(d => d.Id == doorId)?.Id;
            outcome = selectedDoor;
            if (spec.CellDoors.Count > 0) { categories.Items.Add(StringTable.StringAt278()); }
            categories.SelectionChanged += delegate { category = categories.SelectedItem as string ?? StringTable.StringAt5(); Render(); };
            // Setting SelectedIndex fires SelectionChanged, which performs the first Render; a
            // matching doorId opens the dialog on the cells entry.
            categories.SelectedIndex = selectedDoor == null ? 0 : categories.Items.IndexOf(StringTable.StringAt278());
        }

        /// <summary>
        /// Rebuilds the right panel from the proxy. Read-only properties get a text label, bools
        /// and exclusive standard-value properties get a combo box, and the rest get a text box.
        /// </summary>
        private void Render()
        {
            // Old refreshers point at controls that are about to be removed, so they are dropped
            // first.
            refreshers.Clear();
            group.Children.Clear();
            if (category == StringTable.StringAt278()) { RenderCells(); return; }
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(proxy))
            {
                if (!property.IsBrowsable || property.Category != category) { continue; }

                Grid row = new Grid { Margin = new Thickness(0, 4, 0, 4), ToolTip = property.Description };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition());
                group.Children.Add(row);
                row.Children.Add(new TextBlock { Text = property.DisplayName, Foreground = theme.Text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                FrameworkElement editor;
                if (property.IsReadOnly)
                {
                    TextBlock text = new TextBlock { Text = Display(property), Foreground = theme.Muted, TextWrapping = TextWrapping.Wrap };
                    refreshers.Add(() => text.Text = Display(property));
                    editor = text;
                }
                else if (property.PropertyType == typeof(bool) || property.Converter.GetStandardValuesExclusive())
                {
                    ComboBox combo = new ComboBox { ItemsSource = property.Converter.GetStandardValues()?.Cast<object>().ToArray(), SelectedItem = property.GetValue(proxy) };
                    refreshers.Add(() => combo.SelectedItem = property.GetValue(proxy));
                    // Skips changes made by refreshers, null selections and values equal to the
                    // proxy's current value.
                    combo.SelectionChanged += delegate { if (!updating) { object value = combo.SelectedItem; if (value != null && !Equals(value, property.GetValue(proxy))) { Commit(property, value); } } };
                    editor = combo;
                }
                else
                {
                    TextBox box = new TextBox { Text = Display(property), Padding = new Thickness(5), HorizontalContentAlignment = HorizontalAlignment.Right };
                    refreshers.Add(() => box.Text = Display(property));
                    void CommitText()
                    {
                        // An unchanged text is not re-applied, so moving focus in and out does not
                        // call apply again.
                        if (updating || box.Text == Display(property)) { return; }

                        // A conversion failure shows the message and restores the displayed value;
                        // failures inside apply are handled by Commit itself.
                        try { Commit(property, property.Converter.ConvertFromString(box.Text)); }
                        catch (Exception ex) { status.Text = property.DisplayName + StringTable.StringAt95() + ex.GetBaseException().Message; box.Text = Display(property); }
                    }
                    // Commits on focus loss and Return; Escape restores the proxy's value instead.
                    box.LostKeyboardFocus += delegate { CommitText(); };
                    box.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
                    {
                        if (e.Key == Key.Return) { CommitText(); e.Handled = true; }
                        else if (e.Key == Key.Escape) { box.Text = Display(property); status.Text = StringTable.StringAt5(); e.Handled = true; }
                    };
                    editor = box;
                }
                Grid.SetColumn(editor, 1);
                row.Children.Add(editor);
            }
        }

        /// <summary>
        /// Builds a door selector above a 3x3 grid with a centre label and one cover combo per edge
        /// of the selected door.
        /// </summary>
        private void RenderCells()
        {
            List<CellDoor> doors = proxy.Spec.CellDoors;
            if (doors.Count == 0) { return; }
            // Writing the Id back keeps the same door selected on later re-renders.
            CellDoor selected = doors.FirstOrDefault(d => d.Id == outcome) ?? doors[0];
            outcome = selected.Id;
            ComboBox selector = new ComboBox
            {
                Margin = new Thickness(6),
                SelectedValuePath = StringTable.Id(),
                DisplayMemberPath = StringTable.Display(),
                ItemsSource = doors.Select((door, index) => new Pair2<string, string>(door.Id, string.Format(StringTable.StringAt268(), index + 1, door.Count))).ToArray(),
                SelectedValue = selected.Id
            };
            selector.SelectionChanged += delegate
            {
                string value = selector.SelectedValue as string;
                // Equal values are ignored, so the selection set during Render does not re-render
                // again.
                if (value != null && value != outcome) { outcome = value; Render(); }
            };
            group.Children.Add(selector);
            Grid preview = new Grid { Margin = new Thickness(6, 18, 6, 6) };
            // Three equal columns and three auto-height rows: the centre sits at (1,1), top at
            // (0,1), left at (1,0), right at (1,2) and bottom at (2,1).
            for (int i = 0; i < 3; i++) { preview.ColumnDefinitions.Add(new ColumnDefinition()); preview.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            group.Children.Add(preview);
            Border center = new Border { Background = theme.Raise, BorderBrush = theme.Line, BorderThickness = new Thickness(1), MinHeight = 120, Child = new TextBlock { Text = StringTable.Center(), Foreground = theme.Text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetRow(center, 1);
            Grid.SetColumn(center, 1);
            preview.Children.Add(center);

            // Here value is the selected door's current cover. A change clones the spec, applies
            // the assign delegate to that door in the clone, then sends the clone to apply.
            void Add(string text, int row, int column, DoorEdgeCover value, Action<CellDoor, DoorEdgeCover> assign)
            {
                StackPanel panel = new StackPanel { Margin = new Thickness(3), VerticalAlignment = VerticalAlignment.Center };
                panel.Children.Add(new TextBlock { Text = text, Foreground = theme.Text });
                ComboBox combo = new ComboBox { ItemsSource = MathUtil.EnumValues<DoorEdgeCover>(), SelectedItem = value };
                panel.Children.Add(combo);
                Grid.SetRow(panel, row);
                Grid.SetColumn(panel, column);
                preview.Children.Add(panel);
                combo.SelectionChanged += delegate
                {
                    object sender = combo.SelectedItem;
                    if (!(sender is DoorEdgeCover option) || option == value) { return; }

                    try
                    {
                        CabinetSpec updated = this.proxy.Spec.Clone();
                        // The door is looked up by Id in the clone, because the captured selected
                        // door belongs to the proxy's spec.
                        assign(updated.CellDoors.Single(d => d.Id == selected.Id), option);
                        var result = apply(updated);
                        status.Text = result.Item2;
                        if (result.Item1) { this.proxy = new SpecHolder((result.Item3 ?? updated).Clone()); }
                    }
                    catch (Exception error) { status.Text = error.GetBaseException().Message; }
                    // Re-rendering from the proxy resets every combo, which reverts a rejected
                    // choice.
                    Render();
                };
            }

            Add(StringTable.Top(), 0, 1, selected.TopCover, (door, value) => door.TopCover = value);
            Add(StringTable.StringAt229(), 1, 0, selected.LeftCover, (door, value) => door.LeftCover = value);
            Add(StringTable.StringAt228(), 1, 2, selected.RightCover, (door, value) => door.RightCover = value);
            Add(StringTable.Bottom(), 2, 1, selected.BottomCover, (door, value) => door.BottomCover = value);
        }

        /// <summary>
        /// Text form of the proxy's value; a null conversion falls back to StringTable.StringAt5().
        /// </summary>
        private string Display(PropertyDescriptor property) => property.Converter.ConvertToString(property.GetValue(proxy)) ?? StringTable.StringAt5();

        private void Commit(PropertyDescriptor property, object value)
        {
            try
            {
                // The value is set on a separate holder, so a throwing setter or rejection leaves
                // the proxy unchanged.
                var candidate = new SpecHolder(proxy.Spec.Clone());
                property.SetValue(candidate, value);
                var result = apply(candidate.Spec);
                // The property name is prefixed only to failure messages.
                status.Text = result.Item1 ? result.Item2 : property.DisplayName + StringTable.StringAt95() + result.Item2;
                if (result.Item1) { proxy = new SpecHolder((result.Item3 ?? candidate.Spec).Clone()); }
            }
            catch (Exception ex)
            {
                status.Text = property.DisplayName + StringTable.StringAt95() + ex.GetBaseException().Message;
            }

            // Refreshers run after success or failure, so rejected input is replaced by the
            // proxy's value.
            updating = true;
            try { foreach (Action update in refreshers) { update(); } } finally { updating = false; }
        }
    }
}
