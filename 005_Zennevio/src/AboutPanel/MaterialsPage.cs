/*
 * Builds the board-materials page over `Ctx.Draft.Materials`: add buttons for each usage, then a
 * table grouped by usage with editable name, thickness, colour, grain, CAD index, usage, default
 * marker and remove button. Changes to the list or to usage or default status change the board
 * list and then call `Refresh`. `Refresh` rebuilds the whole tree into the single `panel` border
 * that `BuildView` returned, so the page element stays the same while its content is replaced.
 * Plain field edits write to the board object directly without a rebuild. The `selected` field
 * carries the two-click remove confirmation across rebuilds.
 */
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AboutPanel;

internal sealed class MaterialsPage : AdminPage
{
    public MaterialsPage(PageContext ctx) : base(ctx)
    {
    }

    public override string Key => "board";
    public override string Title => UiText.Board();

    /// <summary>
    /// Holds the board whose remove button has been clicked once. The next rebuild shows the
    /// confirm label on that board, and a second click on it removes it.
    /// </summary>
    private BoardMaterial? selected;
    private readonly Border panel = new();
    /// <summary>
    /// There are eight column widths, matching the eight header labels and the eight columns each
    /// `BoardLine` fills.
    /// </summary>
    private static readonly double[] Cols = { -1.5, 68, -1.1, 166, 70, 168, 82, 52 };
    //Usage shows its display name, never the stored member name.
    private static readonly string[] Roles = { UiText.CabinetStructure(), UiText.Doors(), UiText.Backs() };
    /// <summary>
    /// `b.GrainStyle` stores one of these display strings itself, and the picker matches it by
    /// string equality.
    /// </summary>
    private static readonly string[] Grains = { UiText.GrainVertical(), UiText.GrainHorizontal(), UiText.GrainNone() };

    public override FrameworkElement BuildView()
    {
        // `panel` is filled before it is returned, so the first view is never empty.
        Refresh();
        return panel;
    }

    public override bool ResetToDefaults()
    {
        Ctx.Draft.Materials = new MaterialLibrary();
        return true;
    }

    //Usage's display name (usage, not the enum member, is what designers see).
    public static string UsageName(MaterialUsage u) => Roles[(int)u];

    /// <summary>
    /// Groups boards by usage in enum order, writing a count line before each group and skipping
    /// groups with no boards. The new tree replaces `panel.Child`.
    /// </summary>
    private void Refresh()
    {
        MaterialLibrary mats = Ctx.Draft.Materials;
        DockPanel root = new() { LastChildFill = true };

        FrameworkElement head = InputFactory.CreateNoteBlock(Th, UiText.Board(), UiText.BoardLibrary());
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        WrapPanel roleAdds = InputFactory.CreateWrapPanel(new UIElement[]
        {
            InputFactory.CreateButtonBorder(Th, UiText.AddCabinetBoard(), () => Add(MaterialUsage.Cabinet), ElementFactory.ButtonKind.Primary, null),
            InputFactory.CreateButtonBorder(Th, UiText.AddDoorBoard(), () => Add(MaterialUsage.Door), ElementFactory.ButtonKind.Teal, null),
            InputFactory.CreateButtonBorder(Th, UiText.AddBackBoard(), () => Add(MaterialUsage.Back), ElementFactory.ButtonKind.Teal, null),
        });
        roleAdds.Margin = new(22, 4, 22, 8);
        DockPanel.SetDock(roleAdds, Dock.Top);
        root.Children.Add(roleAdds);

        DockPanel group = new() { LastChildFill = true };
        Border headBar = InputFactory.CreateTableHeader(Th, Cols, new[] { UiText.Name(), UiText.Thickness(), UiText.BoardColor(), UiText.Grain(),
                                    UiText.CadIndex(), UiText.LyrPurpose(), UiText.NoLineWeight(), UiText.Blank() });
        DockPanel.SetDock(headBar, Dock.Top);
        group.Children.Add(headBar);

        StackPanel rows = new();
        //fixed role order, empty roles omitted (a count line separates them)
        foreach (MaterialUsage role in Enum.GetValues<MaterialUsage>())
        {
            List<BoardMaterial> inRole = mats.Boards.Where(b => b.Usage == role).ToList();
            if (inRole.Count == 0) continue;
            TextBlock count = ElementFactory.CreateText(Th, UsageName(role) + UiText.CountSeparator() + inRole.Count, Th.Dim, 11, false, false);
            count.Margin = new(12, 8, 12, 2);
            rows.Children.Add(count);
            foreach (BoardMaterial b in inRole) rows.Children.Add(BoardLine(b));
        }
        // An empty library gets a single hint line in place of rows.
        if (mats.Boards.Count == 0)
            rows.Children.Add(InputFactory.CreateTextBlock(Th, UiText.NoBoardsYet(), Th.Dim, 12.5, new Thickness(12, 12, 12, 0)));

        group.Children.Add(InputFactory.CreateScrollViewer(rows));
        root.Children.Add(new Border
        {
            BorderBrush = Th.LineSoft, BorderThickness = new(1), CornerRadius = new(4),
            Background = Th.Chrome, Margin = new(22, 0, 22, 14), Child = group,
        });
        panel.Child = root;
    }

    private UIElement BoardLine(BoardMaterial b)
    {
        MaterialLibrary mats = Ctx.Draft.Materials;
        Grid g = InputFactory.CreateColumnGrid(Cols);
        g.MinHeight = 30;

        // The amber border for an empty name is set only when the row is built, so it stays until
        // the next `Refresh`.
        TextBox name = InputFactory.CreateTextBox(Th, b.Name, v => b.Name = v, false);
        name.Margin = new(0, 0, 10, 0);
        if (b.Name.Length == 0) name.BorderBrush = Th.AmberLine;
        InputFactory.AddToColumn(g, 0, name);

        // Thickness is bounded to 1–100 with no default to compare against.
        TextBox thickness = InputFactory.CreateDoubleBox(Th, b.Thickness, v => b.Thickness = v, null, 1, 100);
        thickness.Margin = new(0, 0, 10, 0);
        InputFactory.AddToColumn(g, 1, thickness);

        DockPanel color = new() { Margin = new(0, 0, 10, 0) };
        //the swatch stays wired while the field is empty, so editing the
        //field live is what makes it appear
        Border swatch = InputFactory.CreateColorSwatch(InputFactory.ParseHexBrush(b.Color) ?? System.Windows.Media.Brushes.Transparent, Th, 14);
        // If the stored colour text does not parse as a hex brush, the swatch is collapsed, so an
        // empty colour shows only the text box.
        swatch.Visibility = InputFactory.ParseHexBrush(b.Color) == null ? Visibility.Collapsed : Visibility.Visible;
        DockPanel.SetDock(swatch, Dock.Left);
        color.Children.Add(swatch);
        TextBox colorBox = InputFactory.CreateTextBox(Th, b.Color, v =>
        {
            b.Color = v;
            System.Windows.Media.Brush? updated = InputFactory.ParseHexBrush(v);
            swatch.Visibility = updated == null ? Visibility.Collapsed : Visibility.Visible;
            if (updated != null) swatch.Background = updated;
        }, false);
        color.Children.Add(colorBox);
        InputFactory.AddToColumn(g, 2, color);

        // If the stored grain matches no option, the index is -1 and the picker shows the first
        // option, but `b.GrainStyle` stays unchanged until a segment is clicked.
        int grain = Array.IndexOf(Grains, b.GrainStyle);
        FrameworkElement grainPicker = InputFactory.CreateSegmentPicker(Th, Grains, grain < 0 ? 0 : grain, i => b.GrainStyle = Grains[i]);
        grainPicker.Margin = new(0, 0, 8, 0);
        InputFactory.AddToColumn(g, 3, grainPicker);

        // The value is edited as a double, bounded to 0–255 and rounded on write, so 7.6 is stored
        // as 8.
        TextBox cad = InputFactory.CreateDoubleBox(Th, b.CadColorIndex, v => b.CadColorIndex = (int)Math.Round(v), null, 0, 255);
        cad.Margin = new(0, 0, 8, 0);
        cad.ToolTip = UiText.CadBoardColor();
        InputFactory.AddToColumn(g, 4, cad);
        // The picker index and `(int)b.Usage` convert directly into each other, so the order of
        // `Roles` must match the order of the `MaterialUsage` values; `UsageName` relies on the
        // same indexing.
        InputFactory.AddToColumn(g, 5, InputFactory.CreateSegmentPicker(Th, Roles,
                                  (int)b.Usage,
                                  i =>
                                  {
                                      // The board loses its default flag before moving.
                                      // `EnsureOneDefault` then runs for every usage group,
                                      // covering both the group it left and the group it joined,
                                      // and `Refresh` moves the row into its new group.
                                      b.Usage = (MaterialUsage)i;
                                      b.IsDefault = false;
                                      foreach (MaterialUsage role in Enum.GetValues<MaterialUsage>())
                                          AdminSettings.EnsureOneDefault(mats.Boards.Where(x => x.Usage == role).ToList());
                                      Ctx.ShowMessage(UiText.BoardRoleSet() + b.Name + UiText.RoleLabelant() + UsageName(b.Usage) + UiText.ChangeSaved(), true);
                                      Refresh();
                                  }));

        // The current default shows a chip; any other board shows a button that makes it the
        // default.
        Border mark = b.IsDefault
            ? InputFactory.CreateChipBorder(Th, UiText.NoLineWeight(), ChipKind.Teal)
            : InputFactory.CreateButtonBorder(Th, UiText.DefaultMark(), () => MarkDefault(b), ElementFactory.ButtonKind.Teal, null);
        mark.HorizontalAlignment = HorizontalAlignment.Left;
        InputFactory.AddToColumn(g, 6, mark);

        // The label switches to the confirm text only for the board held in `selected`.
        Border remove = InputFactory.CreateButtonBorder(Th, ReferenceEquals(selected, b) ? UiText.ConfirmRemove() : UiText.Remove(), () => Remove(b), ElementFactory.ButtonKind.Ember, null);
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        InputFactory.AddToColumn(g, 7, remove);

        return InputFactory.CreatePaddedBorder(Th, g);
    }

    private void Add(MaterialUsage role)
    {
        MaterialLibrary mats = Ctx.Draft.Materials;
        string baseName = UiText.ProposedBoard() + UsageName(role);
        string name = baseName;
        // Finds a name not used by any board, ignoring case. If the base name is taken, the alias
        // text plus 2, then 3, and so on is appended until a free name is found.
        for (int i = 2; mats.Boards.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
            name = baseName + UiText.Alias() + i;
        // Back boards start at 9 thick and other boards at 18. The board becomes its usage's
        // default only if that usage had no boards, which is checked before the add.
        mats.Boards.Add(
            new()
            {
                Name = name, Usage = role,
                Thickness = role == MaterialUsage.Back ? 9 : 18,
                IsDefault = !mats.Boards.Any(b => b.Usage == role), //a role keeps one default
            });
        Ctx.ShowMessage(UiText.BoardAdded() + name + UiText.AddedToDraft(), true);
        Refresh();
    }

    //Role default for this board's usage.
    private void MarkDefault(BoardMaterial b)
    {
        MaterialLibrary mats = Ctx.Draft.Materials;
        // The default is chosen only among boards that share this board's usage; other usage
        // groups keep their defaults.
        AdminSettings.SetDefault(mats.Boards.Where(x => x.Usage == b.Usage), b);
        Ctx.ShowMessage(UiText.BoardRoleSet() + b.Name + UiText.In() + UsageName(b.Usage) + UiText.DefaultSaved(), true);
        Refresh();
    }

    private void Remove(BoardMaterial b)
    {
        MaterialLibrary mats = Ctx.Draft.Materials;
        // The first click on a board only arms it and rebuilds the page. Clicking a different
        // board re-arms the page for that board instead.
        if (!ReferenceEquals(selected, b)) { selected = b; Ctx.ShowMessage(UiText.ClickRemoveAgain() + b.Name + UiText.ClickRemoveSuffix(), false); Refresh(); return; }
        selected = null;
        mats.Boards.Remove(b);
        // After the board is removed, its former usage group is re-checked for a default, and that
        // group may now be empty.
        AdminSettings.EnsureOneDefault(mats.Boards.Where(x => x.Usage == b.Usage).ToList());
        Ctx.ShowMessage(UiText.BoardRemoved() + b.Name + UiText.RemovedSuffix(), true);
        Refresh();
    }
}
