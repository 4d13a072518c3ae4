/*
 * Drives one list-and-editor card over a list of IAdminPreset items that the owning page hands
 * over as a getter. Build calls Refresh, which settles the selection, rebuilds the card's content
 * and places it in the single _body border, so the element returned once stays valid across
 * rebuilds. The action buttons (create, copy, delete, set default) change the list from the
 * getter, move _selected, report through the page context, then call Refresh. Renaming rebuilds
 * only the names list, so the name box being typed into is not replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AppCore
{
    /// <summary>
    /// The shared list-and-editor card of the admin console's preset pages. The list column and
    /// the editing fields sit side by side on one card; the page's actions sit below the preset
    /// names, and the default preset carries a chip.
    /// </summary>
    internal sealed class PresetListEditor<T> where T : class, IAdminPreset
    {
        private readonly PageContext _ctx;
        private readonly Theme Th;
        private readonly string _title;
        private readonly string _subtitle;
        /// <summary>
        /// Called on every use, so each operation works on whatever list the owner currently
        /// returns.
        /// </summary>
        private readonly Func<List<T>> _items;
        private readonly Func<T> _create;
        private readonly Action<StackPanel, T> _editor;

        /// <summary>
        /// The one element handed out by Build; each Refresh replaces only its Child.
        /// </summary>
        private readonly Border _body = new Border();
        /// <summary>
        /// Kept for the editor's lifetime and moved into each new card, so RefreshNames can rebuild
        /// it without rebuilding the card.
        /// </summary>
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// Null when the list is empty; it is checked against the current list on every Refresh.
        /// </summary>
        private T _selected;

        public PresetListEditor(PageContext ctx, string title, string subtitle, Func<List<T>> items,
            Func<T> create, Action<StackPanel, T> editor)
        {
            _ctx = ctx;
            Th = ctx.Th;
            _title = title;
            _subtitle = subtitle;
            _items = items;
            _create = create;
            _editor = editor;
        }

        /// <summary>The page's card — the connected list + editor surface.</summary>
        public FrameworkElement Build()
        {
            Refresh();
            return _body;
        }

        private void Refresh()
        {
            List<T> items = _items();
            // If there is no selection, or the selected item is no longer in the list (for
            // example, after the library was replaced), Refresh falls back to the first default
            // preset, then the first item, and finally null for an empty list.
            if (_selected == null || !items.Contains(_selected))
            {
                _selected = items.FirstOrDefault(x => x.IsDefault) ?? items.FirstOrDefault();
            }

            Border card = InputFactory.CreateSectionCard(Th, _title, _subtitle, out StackPanel stack);

            // A fixed list column, a narrow gap, and the editor filling the rest.
            Grid body = new Grid();
            // List column is 210 wide, then an 18-unit gap; the editor takes the remaining width
            // in column 2.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The command column: the action strip docked at the bottom, the preset names filling the rest.
            DockPanel commands = new DockPanel { LastChildFill = true };
            WrapPanel actions = InputFactory.CreateWrapPanel(new UIElement[]
            {
                InputFactory.CreateButtonBorder(Th, UiText.Btn_NewPresetMulti(), Create, ElementFactory.ButtonKind.Normal, null),
                InputFactory.CreateButtonBorder(Th, UiText.Btn_CopyCurrent(), CopyCurrent, ElementFactory.ButtonKind.Normal, null),
                InputFactory.CreateButtonBorder(Th, UiText.Btn_DeleteCurrent(), DeleteCurrent, ElementFactory.ButtonKind.Danger, null),
                InputFactory.CreateButtonBorder(Th, UiText.Btn_SetDefault(), SetDefault, ElementFactory.ButtonKind.Normal, null)
            });
            foreach (UIElement button in actions.Children)
            {
                if (button is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 4, 4);
            }
            // The action strip is docked and added before the names border, so LastChildFill gives
            // the names border the remaining height.
            DockPanel.SetDock(actions, Dock.Bottom);
            commands.Children.Add(actions);

            // The preset names list is reused across rebuilds, so it is detached from its old host first.
            if (_list.Parent is Panel oldPanel)
            {
                // A WPF element can have only one logical parent, so _list must leave its previous
                // border before it becomes the Child of the new one.
                oldPanel.Children.Remove(_list);
            }
            else if (_list.Parent is Decorator oldDecorator)
            {
                oldDecorator.Child = null;
            }
            _list.Margin = new Thickness(0, 0, 0, 6);
            RefreshNames();
            commands.Children.Add(new Border
            {
                BorderBrush = Th.LineSoft, BorderThickness = new Thickness(1),
                Background = Th.Background, Margin = new Thickness(0, 0, 0, 6), Child = _list, MinHeight = 60
            });
            body.Children.Add(commands);

            StackPanel editorStack = new StackPanel();
            if (_selected != null)
            {
                // Each edit goes through NameChanged, which renames _selected and refreshes only
                // the names column.
                TextBox name = InputFactory.CreateTextBox(Th, _selected.Name, v => NameChanged(v), false);
                editorStack.Children.Add(InputFactory.CreateFormRow(Th, UiText.Field_Name(), name,
                    UiText.Blank(), UiText.Blank(), 110, 180));
                // The owning page's delegate appends the type-specific fields below the name row.
                _editor(editorStack, _selected);
            }
            else
            {
                editorStack.Children.Add(InputFactory.CreateTextBlock(Th, UiText.Adm_NoPreset(), Th.Dim, 12, null));
            }
            // Only the editor needs an explicit column; the command dock stays in column 0.
            Grid.SetColumn(editorStack, 2);
            body.Children.Add(editorStack);

            stack.Children.Add(body);
            _body.Child = card;
        }

        private void RefreshNames()
        {
            // Rebuilt from scratch on every call, so the rows always match the list's current
            // order, names and default flags.
            _list.Children.Clear();
            foreach (T item in _items())
            {
                DockPanel row = new DockPanel();
                if (item.IsDefault)
                {
                    Border chip = InputFactory.CreateChipBorder(Th, UiText.Adm_Default(), ChipKind.Teal);
                    DockPanel.SetDock(chip, Dock.Right);
                    row.Children.Add(chip);
                }
                // An empty name is shown as the untitled placeholder in amber, so it stays visible
                // and clickable.
                row.Children.Add(ElementFactory.CreateText(Th, item.Name.Length > 0 ? item.Name : UiText.Adm_Untitled(),
                    item.Name.Length > 0 ? Th.Text : Th.Amber, 12.5, false, false));
                // Rows highlight by reference equality with _selected. Clicking a row selects it
                // and rebuilds the whole card, including the editor column.
                Border line = InputFactory.CreateSelectableBorder(Th, row, item == _selected, () =>
                {
                    _selected = item;
                    Refresh();
                });
                line.Padding = new Thickness(8, 4, 8, 4);
                _list.Children.Add(line);
            }
        }

        /// <summary>
        /// Comparison is case-insensitive. If "A" and "A" + separator + "2" already exist, the loop
        /// skips 2 and returns "A" + separator + "3". A name that is not taken is returned
        /// unchanged.
        /// </summary>
        private string UniqueName(string wanted)
        {
            HashSet<string> used = new HashSet<string>(_items().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(wanted)) return wanted;
            int n = 2;
            while (used.Contains($"{wanted}{UiText.Adm_NumberSeparator()}{n}")) n++;
            return $"{wanted}{UiText.Adm_NumberSeparator()}{n}";
        }

        private void Create()
        {
            T item = _create();
            item.Name = UniqueName(item.Name);
            // A preset created in an empty list becomes the default; otherwise it joins the end of
            // the list as a non-default.
            item.IsDefault = _items().Count == 0;
            _items().Add(item);
            _selected = item;
            _ctx.ShowMessage(UiText.Adm_PresetCreated() + item.Name + UiText.Adm_Added(), true);
            Refresh();
        }

        private void CopyCurrent()
        {
            if (_selected == null) { _ctx.ShowMessage(UiText.Adm_NoPresetSelected(), false); return; }
            T copy = AdminSettings.Copy(_selected);
            // The copy suffix is added before the uniqueness check. The copy is never the default
            // and is inserted directly after its source.
            copy.Name = UniqueName(_selected.Name + UiText.Adm_CopySuffix());
            copy.IsDefault = false;
            List<T> items = _items();
            items.Insert(items.IndexOf(_selected) + 1, copy);
            _selected = copy;
            _ctx.ShowMessage(UiText.Adm_PresetCopied() + copy.Name + UiText.Adm_CopyMade(), true);
            Refresh();
        }

        private void DeleteCurrent()
        {
            if (_selected == null) { _ctx.ShowMessage(UiText.Adm_NoPresetSelected(), false); return; }
            List<T> items = _items();
            // At least one preset must always remain, so deleting the only item is refused.
            if (items.Count <= 1) { _ctx.ShowMessage(UiText.Adm_CannotDeleteLast(), false); return; }
            string name = _selected.Name;
            int index = items.IndexOf(_selected);
            items.Remove(_selected);
            // Called on the remaining items before the new selection is chosen.
            AdminSettings.EnsureOneDefault(items);
            // Selects the item that moved into the deleted slot, or the new last item. For
            // example, deleting index 2 of 3 leaves 2 items, and Math.Min(2, 1) selects index 1.
            _selected = items[Math.Min(index, items.Count - 1)];
            _ctx.ShowMessage(UiText.Adm_PresetDeleted() + name + UiText.Adm_Added(), true);
            Refresh();
        }

        private void SetDefault()
        {
            if (_selected == null) { _ctx.ShowMessage(UiText.Adm_NoPresetSelected(), false); return; }
            // Marking the default is left to AdminSettings.SetDefault, given the whole list and
            // the selected preset.
            AdminSettings.SetDefault(_items(), _selected);
            _ctx.ShowMessage(UiText.Adm_DefaultPrefix() + _selected.Name + UiText.Adm_DefaultSet(), true);
            Refresh();
        }

        private void NameChanged(string name)
        {
            // Guards against a name edit arriving when no preset is selected.
            if (_selected == null) return;
            _selected.Name = name;
            RefreshNames();
        }
    }
}
