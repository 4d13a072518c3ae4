/*
 * Shows BrowserVm's product nodes as a flat StackPanel of indented rows, with a filter box above
 * and an error line docked below. Rebuild discards every row and walks vm.Roots again. Clicks,
 * folds and rename steps call it directly, and view-model property changes call it while the
 * control is loaded. The only local state is the id of the node being renamed. Selection and
 * renaming are handed to the view model's Select and Rename delegates.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppCore;

namespace Zennevio.Workbench;

/// <summary>
/// The product tree of the workbench palette: a filter box over the nodes of BrowserVm. A click
/// selects a product, a double click renames it in place, a click on a group folds it.
/// </summary>
public sealed class ProductBrowser : Border
{
    private readonly BrowserVm vm;
    private readonly Theme theme;
    private readonly StackPanel tree = new() { Margin = new Thickness(0, 4, 0, 4) };
    private readonly TextBlock error;
    /// <summary>
    /// Id of the node whose row is drawn as an edit box instead of text; null when no rename is
    /// open.
    /// </summary>
    private string? renaming;

    public ProductBrowser(BrowserVm vm, Theme? theme = null)
    {
        this.vm = vm;
        this.theme = theme ?? Theme.Current;
        Background = this.theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, this.theme);

        TextBox filter = ElementFactory.CreateTextBox(this.theme, vm.Filter, false);
        filter.Margin = new Thickness(8, 8, 8, 4);
        // The filter box only writes vm.Filter. The tree is redrawn through OnChanged, or by a
        // later Rebuild.
        filter.TextChanged += (_, _) => vm.Filter = filter.Text;
        DockPanel.SetDock(filter, Dock.Top);
        error = ElementFactory.CreateText(this.theme, string.Empty, this.theme.Amber!, 11.5);
        error.Margin = new Thickness(8, 2, 8, 6);
        error.TextWrapping = TextWrapping.Wrap;
        DockPanel.SetDock(error, Dock.Bottom);

        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(filter);
        root.Children.Add(error);
        root.Children.Add(WorkbenchWidgets.CreateScrollViewer(tree));
        Child = root;

        // The view model outlives the palette content (it is rebuilt on theme changes), so the
        // view listens only while it is shown.
        Loaded += (_, _) => { vm.PropertyChanged += OnChanged; Rebuild(); };
        // Unsubscribing keeps an unloaded browser from rebuilding rows for a view model that other
        // content still uses.
        Unloaded += (_, _) => vm.PropertyChanged -= OnChanged;
        // Fills the tree before the first Loaded, so the rows exist as soon as the control is
        // constructed.
        Rebuild();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // All rows are thrown away, including any open rename box, which AddNode recreates from
        // renaming.
        tree.Children.Clear();
        foreach (ProductNode node in vm.Roots)
            AddNode(node, 0);
    }

    /// <summary>
    /// Recursive: a group is kept when any descendant matches. With filter "oak", a group named
    /// "Base" stays visible if one child's Name or FullName contains "OAK". An empty filter keeps
    /// every node.
    /// </summary>
    private bool Matches(ProductNode node) =>
        vm.Filter.Length == 0
        || node.Name.Contains(vm.Filter, StringComparison.OrdinalIgnoreCase)
        || (node.FullName?.Contains(vm.Filter, StringComparison.OrdinalIgnoreCase) ?? false)
        || node.Children.Any(Matches);

    private void AddNode(ProductNode node, int depth)
    {
        if (!Matches(node)) return;
        bool selected = node.Selectable && node.Id == vm.SelectedId;
        // Indent grows by 14 per level; a depth-2 row starts 36 from the left.
        var row = new DockPanel { Margin = new Thickness(8 + depth * 14, 0, 6, 0), MinHeight = 24 };
        if (node.Badge.Length > 0)
        {
            Border badge = WorkbenchWidgets.CreateTag(theme, node.Badge, theme.Muted!, theme.Line!, theme.Background!);
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        if (renaming == node.Id)
        {
            TextBox box = ElementFactory.CreateTextBox(theme, node.Name, false);
            box.KeyDown += (_, e) =>
            {
                // Enter hands the text to Rename, and Escape closes the box without calling the
                // host. Both mark the key handled.
                if (e.Key == Key.Enter) { Rename(node.Id, box.Text); e.Handled = true; }
                else if (e.Key == Key.Escape) { renaming = null; Rebuild(); e.Handled = true; }
            };
            // The box is new on every Rebuild, so focus and selection can only be set once it is
            // in the tree.
            box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            row.Children.Add(box);
            tree.Children.Add(row);
        }
        else
        {
            // An override colours the name amber even when the node is selected.
            var text = ElementFactory.CreateText(theme, node.Name, node.HasOverride ? theme.Amber! : selected ? theme.Text! : theme.Muted!, 12.5, false, selected);
            text.ToolTip = node.FullName;
            row.Children.Add(text);
            Border line = ElementFactory.CreateClickable(row, () => Click(node), selected ? theme.TealSoft! : System.Windows.Media.Brushes.Transparent,
                selected ? theme.TealSoft! : theme.Raise!);
            line.BorderBrush = selected ? theme.Teal : System.Windows.Media.Brushes.Transparent;
            line.BorderThickness = new Thickness(2, 0, 0, 0);
            if (node.Selectable)
                line.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    // The first click of the pair has already run Click. Only the second press
                    // opens the editor, and only when the host supplies Rename.
                    if (e.ClickCount != 2 || vm.Rename is null) return;
                    renaming = node.Id;
                    Rebuild();
                    e.Handled = true;
                };
            tree.Children.Add(line);
        }
        // While a filter is set, children show regardless of Expanded, so matches inside folded
        // groups stay visible.
        if (node.Expanded || vm.Filter.Length > 0)
            foreach (ProductNode child in node.Children)
                AddNode(child, depth + 1);
    }

    private void Click(ProductNode node)
    {
        // A non-selectable node is a group: clicking it folds or unfolds it and leaves the
        // selection as it is.
        if (!node.Selectable)
        {
            node.Expanded = !node.Expanded;
            Rebuild();
            return;
        }
        vm.SelectedId = node.Id;
        vm.Select?.Invoke(node.Id);
        Rebuild();
    }

    /// <summary>The host returns null on success, otherwise the reason it refused.</summary>
    private void Rename(string id, string name)
    {
        renaming = null;
        // A null reply from the host, or no host delegate, clears the error line.
        error.Text = vm.Rename?.Invoke(id, name) ?? string.Empty;
        Rebuild();
    }
}
