/*
 * Builds an admin page for browsing a module library in three columns: a category tree with
 * team-share settings, a searchable card grid with a command toolbar, and a details pane for the
 * selected module. Nearly every state change, such as a category or card click, a command result,
 * the compact toggle or a rescan, calls Render, which throws away the whole view and rebuilds it
 * from the view model and this page's own fields. Commands run on ModuleLibraryVm, and the
 * CommitResult they return goes through ApplyResult, which reports it and then re-renders.
 * BuildView must run first, because it reloads the view model and fills root, the element handed
 * to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppCore;
using Localization;
using Zennevio.Workbench;
using Zennevio.Workbench.Admin;

namespace AboutPanel;

internal sealed class ModulesPage : AdminPage
{
    /// <summary>
    /// The same store the view model wraps; the page also reads it directly for thumbnails, deleted
    /// entries and background scans.
    /// </summary>
    private readonly ModuleStore store;
    private readonly ModuleLibraryVm vm;
    /// <summary>
    /// Stays the same object for the page's lifetime; Render only swaps its Child, so the element
    /// returned by BuildView stays valid in the host.
    /// </summary>
    private readonly Border root = new Border();
    /// <summary>
    /// Holds the id of the item armed by the first delete click. It is cleared whenever a card or
    /// category is clicked, so arming never carries over to another item.
    /// </summary>
    private string pendingDeleteId;
    /// <summary>
    /// Survives every Render because the rebuilt search box is seeded from it; it holds the trimmed
    /// box text.
    /// </summary>
    private string searchText = UiText.cvj();
    /// <summary>
    /// Switches cards between 148-wide with a 72-high thumbnail and 176-wide with a 90-high
    /// thumbnail, and hides the updated line in compact mode.
    /// </summary>
    private bool compact;
    /// <summary>
    /// Blocks a second rescan while one is running and picks the label of the rescan button.
    /// </summary>
    private bool scanning;
    public ModulesPage(PageContext context, ModuleStore moduleStore) : base(context)
    {
        store = moduleStore;
        vm = new ModuleLibraryVm(moduleStore, context.Host);
    }
    public override string Key => UiText.fiw();
    public override string Title => UiText.fim();
    public ModuleLibraryVm Vm => vm;
    public override FrameworkElement BuildView()
    {
        // Reloading before the first Render makes the lists reflect the store as it is when the
        // page opens.
        vm.Reload();
        Render();
        return root;
    }
    public override bool ResetToDefaults()
    {
        // This replaces the draft's module settings with a fresh default object on every call and
        // always returns true. Any share path typed into the draft is discarded when this runs.
        Ctx.Draft.Modules = new ModuleSettings();
        return true;
    }
    private void Render()
    {
        var outer = new DockPanel { LastChildFill = true };
        var hdr = InputFactory.CreateNoteBlock(Th, UiText.fim(), UiText.fvc());
        DockPanel.SetDock(hdr, Dock.Top);
        outer.Children.Add(hdr);
        var body = new Grid { Margin = new Thickness(22, 4, 22, 14) };
        // Five columns: a fixed 196 category pane, a 12 gap, the list pane, a 12 gap and a fixed
        // 290 details pane. Only -1 fails the width > 0 test, so the list column is the one star
        // column and takes all leftover width.
        foreach (var width in new[] { 196.0, 12, -1, 12, 290.0 })
        {
            body.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star)
            });
        }
        // The category pane keeps the default column 0, so it needs no SetColumn call.
        body.Children.Add(BuildCategoryPane());
        var mid = BuildListPane();
        Grid.SetColumn(mid, 2);
        body.Children.Add(mid);
        var side = BuildDetailsPane();
        Grid.SetColumn(side, 4);
        body.Children.Add(side);
        outer.Children.Add(body);
        // Replacing the child drops every control from the previous render, including any closures
        // bound to old objects.
        root.Child = outer;
    }
    private Border CreateFrame(UIElement content) => new()
    {
        BorderBrush = Th.LineSoft,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Background = Th.Chrome,
        Child = content
    };
    private FrameworkElement BuildCategoryPane()
    {
        var outer = new DockPanel { LastChildFill = true };
        var stack = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
        stack.Children.Add(ElementFactory.CreateText(Th, UiText.fvd(), Th.Dim, 11, false, false));
        // The closures below capture the Modules object that exists at render time. After
        // ResetToDefaults swaps in a new object, they keep writing to the old one until the next
        // Render rebuilds them.
        var settings = Ctx.Draft.Modules;
        // Typing writes straight into the draft; the browse and clear buttons set both the draft
        // value and the box text so the two stay in step.
        var share = InputFactory.CreateTextBox(Th, settings.TeamSharePath, v => settings.TeamSharePath = v, false);
        share.Margin = new Thickness(0, 4, 0, 4);
        share.ToolTip = UiText.fve();
        stack.Children.Add(share);
        stack.Children.Add(InputFactory.CreateWrapPanel(new UIElement[]
        {
            InputFactory.CreateButtonBorder(Th, UiText.fvf(), () =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = UiText.gdm() };
                // ShowDialog returns a nullable bool, so only an explicit true accepts the chosen
                // folder; cancel or close leaves the path unchanged.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                settings.TeamSharePath = dialog.FolderName;
                share.Text = dialog.FolderName;
            }, ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, UiText.fvg(), () =>
            {
                settings.TeamSharePath = UiText.cvj();
                share.Text = UiText.cvj();
            }, ElementFactory.ButtonKind.Default, null)
        }));
        // The warning appears only when the last listing skipped entries; its tooltip joins every
        // skipped entry into one string.
        if (vm.Skipped.Count > 0)
        {
            var warn = InputFactory.CreateTextBlock(Th, UiText.fvh() + vm.Skipped.Count + UiText.fvi(), Th.Amber, 11.5, new Thickness(0, 8, 0, 0));
            warn.ToolTip = string.Join(UiText.ewp(), vm.Skipped);
            stack.Children.Add(warn);
        }
        var footer = new Border
        {
            BorderBrush = Th.LineSoft,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = stack
        };
        // The footer is docked and added before the tree, so with LastChildFill the tree's scroll
        // viewer, added last, gets the remaining height.
        DockPanel.SetDock(footer, Dock.Bottom);
        outer.Children.Add(footer);
        var tree = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        // The first row uses one text as both path and label, sits at depth 0 and shows the total
        // item count. Tree nodes are shifted one level deeper, so a node of depth 0 is indented
        // like a child of this row.
        tree.Children.Add(CreateCategoryRow(UiText.fdv(), UiText.fdv(), 0, vm.Items.Count));
        foreach (var node in vm.Tree) tree.Children.Add(CreateCategoryRow(node.Path, node.Label, node.Depth + 1, node.Count));
        outer.Children.Add(InputFactory.CreateScrollViewer(tree));
        return CreateFrame(outer);
    }
    private UIElement CreateCategoryRow(string path, string label, int depth, int itemCount)
    {
        // The row is highlighted only when the view model's category equals this path exactly.
        var active = vm.Category == path;
        // Indent is 8 plus 14 per level: depth 0 gives 8, depth 1 gives 22, depth 2 gives 36.
        var row = new DockPanel { Margin = new Thickness(8 + depth * 14, 4, 10, 4) };
        var count = ElementFactory.CreateText(Th, itemCount.ToString(CultureInfo.InvariantCulture), Th.Dim, 11.5, true, false);
        DockPanel.SetDock(count, Dock.Right);
        row.Children.Add(count);
        // The prefix is added only from depth 2 on, so top-level nodes and the first row show the
        // bare label.
        row.Children.Add(ElementFactory.CreateText(Th, (depth > 1 ? UiText.fvj() : UiText.cvj()) + label, active ? Th.Text : Th.Muted, 12.5, false, false));
        var chip = ElementFactory.CreateClickable(row, () =>
        {
            vm.Category = path;
            pendingDeleteId = null;
            Render();
        }, active ? Th.TealSoft : System.Windows.Media.Brushes.Transparent, active ? Th.TealSoft : Th.Raise, null);
        chip.BorderBrush = Th.Teal;
        // Only the active row gets a 2-wide teal left edge as a marker; the others have no border
        // width.
        chip.BorderThickness = new Thickness(active ? 2 : 0, 0, 0, 0);
        return chip;
    }
    private FrameworkElement BuildListPane()
    {
        var outer = new DockPanel { LastChildFill = true };
        // Toolbar commands that return a CommitResult go through ApplyResult; the rest are page
        // methods that show their own messages and re-render as needed.
        var toolbar = InputFactory.CreateWrapPanel(new UIElement[]
        {
            InputFactory.CreateButtonBorder(Th, UiText.fvk(), () => ApplyResult(vm.SaveFromDrawing()), ElementFactory.ButtonKind.Primary, UiText.fvl()),
            InputFactory.CreateButtonBorder(Th, UiText.fvm(), NewStyleModule, ElementFactory.ButtonKind.Default, UiText.fvn()),
            InputFactory.CreateButtonBorder(Th, UiText.fvo(), () => ApplyResult(vm.Insert()), ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, UiText.fvp(), () => ApplyResult(vm.SyncSystemModules()), ElementFactory.ButtonKind.Default, UiText.fvq()),
            InputFactory.CreateButtonBorder(Th, UiText.fvr(), ShowDeletedMenu, ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, UiText.dmv(), ImportFiles, ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, UiText.dmw(), ExportSelected, ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, compact ? UiText.fvt() : UiText.fvs(), () =>
            {
                compact = !compact;
                Render();
            }, ElementFactory.ButtonKind.Default, null),
            InputFactory.CreateButtonBorder(Th, scanning ? UiText.fvv() : UiText.fvu(), RescanLibrary, ElementFactory.ButtonKind.Default, null)
        });
        toolbar.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(toolbar, Dock.Top);
        outer.Children.Add(toolbar);
        var search = ElementFactory.CreateTextBox(Th, searchText, false, false);
        search.MinHeight = 26;
        // The watermark shares the Grid cell with the box and ignores hit testing, so clicks pass
        // through to the text box underneath.
        var watermark = new TextBlock
        {
            Text = UiText.fvw(),
            Foreground = Th.Dim,
            FontFamily = Th.Sans,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = searchText.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        // Typing rebuilds only the card list, not the whole page, so the search box keeps its
        // focus and caret between keystrokes.
        search.TextChanged += (_, _) =>
        {
            searchText = search.Text.Trim();
            watermark.Visibility = searchText.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshCards(outer);
        };
        var searchHost = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        searchHost.Children.Add(search);
        searchHost.Children.Add(watermark);
        DockPanel.SetDock(searchHost, Dock.Top);
        outer.Children.Add(searchHost);
        outer.Children.Add(BuildCardList());
        return outer;
    }
    /// <summary>
    /// The pane holds toolbar, search host and card list in that order, so the last child is the
    /// card list. With more than two children the list exists and can be replaced in place.
    /// </summary>
    private void RefreshCards(DockPanel pane)
    {
        if (pane.Children.Count > 2) pane.Children[pane.Children.Count - 1] = BuildCardList();
    }
    private FrameworkElement BuildCardList()
    {
        // With search text, an item matches when its name, category or description contains the
        // text, ignoring case; with none, the view model's visible list is used as is.
        var visible = string.IsNullOrEmpty(searchText) ? vm.Visible : vm.Visible.Where(item =>
            item.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            item.Category.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            item.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
        var cards = new WrapPanel { Margin = new Thickness(0) };
        foreach (var item in visible) cards.Children.Add(CreateCard(item));
        // The empty-state text is picked in order: a view model error, shown in amber, then an
        // empty library, then an empty category, and finally a no-match note that quotes the
        // search text.
        if (visible.Count == 0)
        {
            var text = vm.Error.Length > 0
                ? vm.Error
                : vm.Items.Count == 0
                    ? UiText.fwa()
                    : string.IsNullOrEmpty(searchText) ? UiText.fvz() : UiText.fvx() + searchText + UiText.fvy();
            cards.Children.Add(InputFactory.CreateTextBlock(Th, text, vm.Error.Length > 0 ? Th.Amber : Th.Dim, 12.5, new Thickness(4, 8, 4, 0)));
        }
        return InputFactory.CreateScrollViewer(cards);
    }
    /// <summary>
    /// The first check drops a second request while a scan runs. Without a WPF Application the
    /// method reloads synchronously and reports the item count, with no background task.
    /// </summary>
    private async void RescanLibrary()
    {
        if (scanning) return;
        if (Application.Current == null)
        {
            vm.Reload();
            Ctx.ShowMessage(vm.Items.Count + UiText.fxl(), true);
            Render();
            return;
        }
        // The flag is set and the page rendered before awaiting, so the button shows its scanning
        // label while the scan runs.
        scanning = true;
        Render();
        try
        {
            // ScanStore runs on the thread pool. The await resumes on the captured UI context, so
            // the reload and message that follow run on the UI thread.
            var skipped = await Task.Run(ScanStore);
            vm.Reload();
            // The message adds the skipped count only when the scan skipped at least one entry.
            Ctx.ShowMessage(skipped > 0
                ? vm.Items.Count + UiText.gdo() + skipped + UiText.gdp()
                : vm.Items.Count + UiText.fxl(), true);
        }
        catch (Exception error)
        {
            Ctx.ShowMessage(UiText.gdq() + error.Message, false);
        }
        finally
        {
            // Runs after success or failure, so the flag is always cleared and the button label
            // restored.
            scanning = false;
            Render();
        }
    }
    private UIElement CreateCard(ModuleItem item)
    {
        // A card counts as selected when its item id equals the view model's selected id.
        var selected = item.Id == vm.SelectedId;
        var cardWidth = compact ? 148.0 : 176.0;
        var thumbHeight = compact ? 72.0 : 90.0;
        var stack = new StackPanel();
        stack.Children.Add(CreateThumbnail(item, thumbHeight));
        var name = ElementFactory.CreateText(Th, item.Name, Th.Text, 12.5, false, true);
        name.Margin = new Thickness(10, 7, 10, 0);
        name.ToolTip = item.Name;
        stack.Children.Add(name);
        var meta = ElementFactory.CreateText(Th, (item.IsSystem ? UiText.fwc() : UiText.fwb()) + item.Category, item.IsSystem ? Th.Teal : Th.Dim, 11, false, false);
        meta.Margin = new Thickness(10, 1, 10, 0);
        stack.Children.Add(meta);
        var sub = ElementFactory.CreateText(Th, UiText.fwd() + item.Version + UiText.dna() + item.SizeText, Th.Muted, 11, true, false);
        // In compact mode this line carries the 7 bottom margin, because the updated line that
        // would carry it is left out.
        sub.Margin = new Thickness(10, 3, 10, compact ? 7 : 0);
        stack.Children.Add(sub);
        if (!compact)
        {
            var updated = ElementFactory.CreateText(Th, UiText.fwe() + item.UpdatedText, Th.Dim, 11, false, false);
            updated.Margin = new Thickness(10, 1, 10, 8);
            stack.Children.Add(updated);
        }
        // Clicking a card selects it and disarms any pending delete; its tooltip is the
        // description, or none when the description is empty.
        var card = ElementFactory.CreateClickable(stack, () =>
        {
            vm.Select(item.Id);
            pendingDeleteId = null;
            Render();
        }, selected ? Th.TealSoft : Th.Chrome, selected ? Th.TealSoft : Th.Raise, item.Description.Length > 0 ? item.Description : null);
        card.Width = cardWidth;
        card.Margin = new Thickness(0, 0, 10, 10);
        card.BorderBrush = selected ? Th.Teal : Th.LineSoft;
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(4);
        return card;
    }
    /// <summary>
    /// Uses the stored base64 thumbnail when one decodes. Otherwise it draws a schematic outline
    /// scaled from the item's dimensions and shaped by text found in its category.
    /// </summary>
    private UIElement CreateThumbnail(ModuleItem item, double thumbHeight)
    {
        var canvas = new Grid { Height = thumbHeight, Background = Th.Canvas };
        var thumb = store.ReadThumbnail(item.Id);
        if (!string.IsNullOrWhiteSpace(thumb))
        {
            try
            {
                // OnLoad caching reads the whole stream during EndInit, so disposing the stream
                // afterwards leaves the bitmap usable; Freeze makes it immutable.
                using var stream = new MemoryStream(Convert.FromBase64String(thumb));
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                canvas.Children.Add(new Image { Source = bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(6) });
                return new Border
                {
                    CornerRadius = new CornerRadius(3, 3, 0, 0),
                    Child = canvas,
                    ClipToBounds = true
                };
            }
            catch
            {
            }
        }
        // Dimensions of 50 or less are treated as missing and replaced with 800 by 720.
        var oriWidth = item.Width > 50 ? item.Width : 800.0;
        var oriHeight = item.Height > 50 ? item.Height : 720.0;
        // Fits the outline into 92 wide and 18 less than the thumbnail height. For 800 by 720 at
        // height 90: min(0.115, 72/720 = 0.1) is 0.1, giving 80 by 72; in compact mode at 72 the
        // scale is 54/720 = 0.075, giving 60 by 54.
        var scale = Math.Min(92 / oriWidth, (thumbHeight - 18) / oriHeight);
        // Minimum sizes of 28 by 22 keep very small or extreme shapes visible.
        var width = Math.Max(28.0, oriWidth * scale);
        var height = Math.Max(22.0, oriHeight * scale);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The first figure is the unfilled, closed rectangle outline; later figures are open
            // single strokes drawn inside it.
            ctx.BeginFigure(new System.Windows.Point(0, 0), false, true);
            ctx.LineTo(new System.Windows.Point(width, 0), true, false);
            ctx.LineTo(new System.Windows.Point(width, height), true, false);
            ctx.LineTo(new System.Windows.Point(0, height), true, false);
            // When the category contains this text no base line is drawn. Otherwise, on outlines
            // taller than 28, a line sits toe above the bottom, with toe = min(14% of height, 7):
            // at height 72 that is 7, so the line is at 65.
            var showToe = item.Category.Contains(UiText.eov());
            if (!showToe && height > 28)
            {
                var toe = Math.Min(height * 0.14, 7.0);
                ctx.BeginFigure(new System.Windows.Point(0, height - toe), false, false);
                ctx.LineTo(new System.Windows.Point(width, height - toe), true, false);
            }
            // Categories containing this text get two lines at one third and two thirds of the
            // height; this branch also needs a height over 28.
            if (item.Category.Contains(UiText.fwf()) && height > 28)
            {
                for (var i = 1; i <= 2; i++)
                {
                    var y = height * i / 3;
                    ctx.BeginFigure(new System.Windows.Point(2, y), false, false);
                    ctx.LineTo(new System.Windows.Point(width - 2, y), true, false);
                }
            }
            else if (oriWidth > 550)
            {
                // Wide items, over 550 in original units, get a centre stroke from 4% of the
                // height down to just above the base line. At height 72 with a base line: y1 =
                // 2.88 and y2 = 72 - 7 - 1 = 64.
                var y1 = height * 0.04;
                var y2 = showToe ? height - 2 : height - Math.Min(height * 0.14, 7.0) - 1;
                ctx.BeginFigure(new System.Windows.Point(width / 2, y1), false, false);
                ctx.LineTo(new System.Windows.Point(width / 2, y2), true, false);
                // Two short strokes 4 either side of centre span 35% to 55% of the centre stroke's
                // length.
                ctx.BeginFigure(new System.Windows.Point(width / 2 - 4, y1 + (y2 - y1) * 0.35), false, false);
                ctx.LineTo(new System.Windows.Point(width / 2 - 4, y1 + (y2 - y1) * 0.55), true, false);
                ctx.BeginFigure(new System.Windows.Point(width / 2 + 4, y1 + (y2 - y1) * 0.35), false, false);
                ctx.LineTo(new System.Windows.Point(width / 2 + 4, y1 + (y2 - y1) * 0.55), true, false);
            }
            else
            {
                // Narrower items that match neither case get one horizontal line at 36% of the
                // height.
                ctx.BeginFigure(new System.Windows.Point(2, height * 0.36), false, false);
                ctx.LineTo(new System.Windows.Point(width - 2, height * 0.36), true, false);
            }
        }
        geo.Freeze();
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geo,
            Stroke = Th.Teal,
            StrokeThickness = 1.2,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return new Border
        {
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            Child = canvas,
            ClipToBounds = true
        };
    }
    /// <summary>
    /// Shows a placeholder when nothing is selected. Otherwise it shows metadata, rename and move
    /// rows, detail rows and action buttons, all read from the selected item at render time.
    /// </summary>
    private FrameworkElement BuildDetailsPane()
    {
        var stack = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        var item = vm.Selected;
        if (item is null)
        {
            stack.Children.Add(InputFactory.CreateTextBlock(Th, UiText.fwg(), Th.Dim, 12.5, null));
            return CreateFrame(InputFactory.CreateScrollViewer(stack));
        }
        stack.Children.Add(ElementFactory.CreateText(Th, item.Name, Th.Text, 14, false, true));
        var meta = ElementFactory.CreateText(Th,
            (item.IsSystem ? UiText.fwi() : UiText.fwh()) + UiText.dna() + item.Category + UiText.fwj() + item.Version,
            item.IsSystem ? Th.Teal : Th.Muted, 11.5, false, false);
        meta.Margin = new Thickness(0, 2, 0, 10);
        stack.Children.Add(meta);
        stack.Children.Add(CreateFieldLabel(UiText.fwk()));
        stack.Children.Add(ElementFactory.CreateText(Th, item.IsSystem ? UiText.fwm() : UiText.fwl(), Th.Text, 12, false, false));
        stack.Children.Add(CreateFieldLabel(UiText.exp()));
        var name = ElementFactory.CreateTextBox(Th, item.Name, false, false);
        // Rename and move read the box text at click time, so edits take effect only when the
        // row's button is pressed.
        stack.Children.Add(CreateEditRow(name, UiText.fwn(), () => ApplyResult(vm.Rename(name.Text))));
        stack.Children.Add(CreateFieldLabel(UiText.fwo()));
        var category = ElementFactory.CreateTextBox(Th, item.Category, false, false);
        stack.Children.Add(CreateEditRow(category, UiText.fwp(), () => ApplyResult(vm.MoveTo(category.Text))));
        var info = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
        AddDetailRow(info, UiText.fpj(), UiText.fwd() + item.Version.ToString(CultureInfo.InvariantCulture));
        AddDetailRow(info, UiText.efi(), item.SizeText);
        // A default Created value shows placeholder text instead of a formatted time.
        AddDetailRow(info, UiText.fwq(), item.Created == default ? UiText.exe() : item.Created.ToString(UiText.fiv(), CultureInfo.InvariantCulture));
        AddDetailRow(info, UiText.fwr(), item.UpdatedText);
        if (item.Author.Length > 0)
        {
            AddDetailRow(info, UiText.fws(), item.Author);
        }
        if (item.PayloadKind.Length > 0)
        {
            AddDetailRow(info, UiText.fwt(), item.PayloadKind);
        }
        // The history count is read from the store on every render of this pane.
        AddDetailRow(info, UiText.fwu(), vm.Store.History(item.Id).Count.ToString(CultureInfo.InvariantCulture) + UiText.ekl());
        stack.Children.Add(info);
        if (item.Description.Length > 0) stack.Children.Add(InputFactory.CreateTextBlock(Th, item.Description, Th.Muted, 12, null));
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The payload kind changes only the label of the insert button; both labels run the same
        // insert command.
        var isDynamic = item.PayloadKind == UiText.fei();
        var primary = new List<FrameworkElement>
        {
            InputFactory.CreateButtonBorder(Th, isDynamic ? UiText.fww() : UiText.fwv(), () => ApplyResult(vm.Insert()), ElementFactory.ButtonKind.Primary, null)
        };
        // New version is offered only for non-system items, and publish only when the host allows
        // editing system modules.
        if (!item.IsSystem)
        {
            primary.Add(InputFactory.CreateButtonBorder(Th, UiText.fwx(), () => ApplyResult(vm.NewVersionFromDrawing()), ElementFactory.ButtonKind.Default, UiText.fwy()));
        }
        primary.Add(InputFactory.CreateButtonBorder(Th, UiText.dmw(), ExportSelected, ElementFactory.ButtonKind.Default, null));
        if (Ctx.Host.CanEditSystemModules)
        {
            primary.Add(InputFactory.CreateButtonBorder(Th, UiText.fwz(), () => ApplyResult(vm.PublishSelectedAsSystem()), ElementFactory.ButtonKind.Default, UiText.fxa()));
        }
        // Delete appears for non-system items, or for any item when the host allows system edits;
        // its label changes while this item is armed.
        if (!item.IsSystem || Ctx.Host.CanEditSystemModules)
        {
            primary.Add(InputFactory.CreateButtonBorder(Th, pendingDeleteId == item.Id ? UiText.fxb() : UiText.exy(), DeleteSelected, ElementFactory.ButtonKind.Danger, null));
        }
        foreach (var button in primary)
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            actions.Children.Add(button);
        }
        stack.Children.Add(actions);
        // The open-folder button appears only when the file path yields a non-empty directory. If
        // the host's OpenFolder delegate is null, clicking does nothing.
        if (!string.IsNullOrEmpty(item.FilePath))
        {
            var folder = Path.GetDirectoryName(item.FilePath) ?? UiText.cvj();
            if (folder.Length > 0)
            {
                var path = InputFactory.CreateButtonBorder(Th, UiText.fxc(), () => Ctx.Host.OpenFolder?.Invoke(folder), ElementFactory.ButtonKind.Default, item.FilePath);
                path.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                path.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(path);
            }
        }
        return CreateFrame(InputFactory.CreateScrollViewer(stack));
    }
    private TextBlock CreateFieldLabel(string text)
    {
        var block = ElementFactory.CreateText(Th, text, Th.Dim, 11, false, false);
        block.Margin = new Thickness(0, 4, 0, 3);
        return block;
    }
    /// <summary>
    /// The button is docked right and added before the box, so the text box fills the rest of the
    /// row.
    /// </summary>
    private UIElement CreateEditRow(System.Windows.Controls.TextBox box, string buttonText, Action onClick)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var button = InputFactory.CreateButtonBorder(Th, buttonText, onClick, ElementFactory.ButtonKind.Default, null);
        button.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        box.MinHeight = 24;
        row.Children.Add(box);
        return row;
    }
    /// <summary>
    /// The value is docked right with its full text as tooltip, and the label fills the remaining
    /// space on the left.
    /// </summary>
    private void AddDetailRow(StackPanel panel, string label, string value)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var valueText = ElementFactory.CreateText(Th, value, Th.Text, 12, true, false);
        valueText.ToolTip = value;
        valueText.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(valueText, Dock.Right);
        row.Children.Add(valueText);
        row.Children.Add(ElementFactory.CreateText(Th, label, Th.Muted, 12, false, false));
        panel.Children.Add(row);
    }
    /// <summary>
    /// Each deleted entry is split on '.', showing part 2 as the name and parsing part 0 with an
    /// exact format as a UTC time shown in local time. An entry with fewer than three parts or a
    /// bad timestamp throws, and the outer catch then shows the error and opens no menu.
    /// </summary>
    private void ShowDeletedMenu()
    {
        try
        {
            var menu = new ContextMenu();
            foreach (var entry in store.DeletedEntries())
            {
                var parts = entry.Split('.');
                var menuItem = new MenuItem
                {
                    Header = UiText.fxd() + parts[2] + UiText.fxe() + DateTime.ParseExact(parts[0], UiText.fjd(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToLocalTime().ToString(UiText.fxf())
                };
                // A restore reloads the view model, selects the returned id, notifies the host
                // through ModulesChanged, re-renders and reports the id; failures show only the
                // error message.
                menuItem.Click += (_, _) =>
                {
                    try
                    {
                        var id = store.RestoreDeleted(entry);
                        vm.Reload();
                        vm.Select(id);
                        Ctx.Host.ModulesChanged?.Invoke();
                        Render();
                        Ctx.ShowMessage(UiText.gdn() + id, true);
                    }
                    catch (Exception error)
                    {
                        Ctx.ShowMessage(error.Message, false);
                    }
                };
                menu.Items.Add(menuItem);
            }
            // With nothing to restore an information message replaces the menu.
            if (menu.Items.Count == 0)
            {
                Ctx.ShowMessage(UiText.fxg(), true);
                return;
            }
            menu.PlacementTarget = root;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
        catch (Exception ex) { Ctx.ShowMessage(ex.Message, false); }
    }
    /// <summary>
    /// Deletion takes two clicks on the same item. The first click arms it and re-renders so the
    /// button shows its confirm label, and the second click clears the arm and deletes.
    /// </summary>
    private void DeleteSelected()
    {
        var item = vm.Selected;
        if (item is null)
        {
            Ctx.ShowMessage(UiText.fed(), false);
            return;
        }
        if (pendingDeleteId != item.Id)
        {
            pendingDeleteId = item.Id;
            Ctx.ShowMessage(UiText.fxh() + item.Name + UiText.dza(), false);
            Render();
            return;
        }
        pendingDeleteId = null;
        ApplyResult(vm.Delete());
    }
    /// <summary>
    /// Every command result is shown to the user before a full re-render picks up the view model's
    /// new state.
    /// </summary>
    private void ApplyResult(CommitResult result)
    {
        Ctx.ShowResult(result);
        Render();
    }
    /// <summary>
    /// Imports every chosen file in order, and result ends up holding the last file's outcome. A
    /// single file reports its own result; otherwise a count summary is built.
    /// </summary>
    private void ImportFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = UiText.fxi(),
            Title = UiText.fxj(),
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        var success = 0;
        var result = new CommitResult(false, UiText.cvj());
        foreach (var file in dialog.FileNames)
        {
            result = vm.Import(file);
            if (result.Ok) success++;
        }
        // The summary succeeds only if every file imported. It appends a failure message only when
        // the last file failed: with 3 files where the second fails, it reads 2 of 3 with no
        // detail.
        if (dialog.FileNames.Length != 1)
        {
            var allOk = success == dialog.FileNames.Length;
            result = new CommitResult(allOk, UiText.fxk() + success + UiText.dtf() + dialog.FileNames.Length + UiText.fxl()
                + (result.Ok ? UiText.cvj() : UiText.fxm() + result.Message));
        }
        ApplyResult(result);
    }
    private void ExportSelected()
    {
        var item = vm.Selected;
        if (item is null)
        {
            Ctx.ShowMessage(UiText.fed(), false);
            return;
        }
        // The default file name is the item's name with an extension appended.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = UiText.fxi(),
            FileName = item.Name + UiText.fjg(),
            Title = UiText.fxn()
        };
        if (dialog.ShowDialog() != true) return;
        ApplyResult(vm.Export(dialog.FileName));
    }
    private void NewStyleModule()
    {
        // Material choices are the distinct, non-blank board names from the draft; when there are
        // none, one fallback entry keeps the choice field from being empty.
        var materials = Ctx.Draft.Materials.Boards.Select(board => board.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().ToList();
        if (materials.Count == 0) materials.Add(UiText.foq());
        var sections = new[]
        {
            new QuickSection
            {
                Title = UiText.fxo(),
                Fields = new[]
                {
                    new QuickField { Key = UiText.fxp(), Label = UiText.fxq(), Kind = QuickFieldKind.Choice, Value = UiText.fjw(), Choices = new[] { UiText.fjw(), UiText.fjx(), UiText.fel() } },
                    new QuickField { Key = UiText.fxr(), Label = UiText.fxs(), Kind = QuickFieldKind.Text, Value = UiText.fxt(), Required = true },
                    new QuickField { Key = UiText.fxu(), Label = UiText.fxv(), Kind = QuickFieldKind.Text, Value = UiText.cvj() }
                }
            },
            new QuickSection
            {
                Title = UiText.fxw(),
                Fields = new[]
                {
                    new QuickField { Key = UiText.fxx(), Label = UiText.fxy(), Kind = QuickFieldKind.Choice, Value = UiText.dqa(), Choices = new[] { UiText.dqa(), UiText.dqb(), UiText.dqc() } },
                    new QuickField { Key = UiText.fxz(), Label = UiText.fya(), Unit = UiText.doz(), Kind = QuickFieldKind.Double, Value = UiText.dnv(), Min = 12, Max = 40 },
                    new QuickField { Key = UiText.fyb(), Label = UiText.fyc(), Unit = UiText.doz(), Kind = QuickFieldKind.Double, Value = UiText.ece(), Min = 0, Max = 10 },
                    new QuickField { Key = UiText.fyd(), Label = UiText.fye(), Kind = QuickFieldKind.Bool, Value = UiText.eoi() },
                    new QuickField { Key = UiText.dat(), Label = UiText.fyf(), Kind = QuickFieldKind.Bool, Value = UiText.eoi() },
                    new QuickField { Key = UiText.fyg(), Label = UiText.fyh(), Kind = QuickFieldKind.Choice, Value = materials[0], Choices = materials.ToArray() }
                }
            },
            new QuickSection
            {
                Title = UiText.fyi(),
                Fields = new[]
                {
                    new QuickField { Key = UiText.fyj(), Label = UiText.fjx(), Kind = QuickFieldKind.Choice, Value = UiText.fyk(), Choices = new[] { UiText.fyk(), UiText.fyl(), UiText.fym() } },
                    new QuickField { Key = UiText.fyn(), Label = UiText.fel(), Kind = QuickFieldKind.Choice, Value = UiText.fiu(), Choices = new[] { UiText.fiu(), UiText.fyo(), UiText.fyp(), UiText.fyq() } },
                    new QuickField { Key = UiText.fyr(), Label = UiText.fys(), Kind = QuickFieldKind.Int, Value = UiText.dqf(), Min = 1, Max = 12 },
                    new QuickField { Key = UiText.fyt(), Label = UiText.fyu(), Unit = UiText.doz(), Kind = QuickFieldKind.Double, Value = UiText.fyv(), Min = 80, Max = 500 }
                }
            }
        };
        // The dialog is 540 by 640. Cancel or close leaves the library untouched.
        var dialog = new QuickSettingsWindow(UiText.fyw(), UiText.fyx(), sections, UiText.fyy(), 540, 640, null);
        if (dialog.ShowDialog() != true) return;
        var category = dialog.GetString(UiText.fxp());
        // The category choice picks the module kind, and any value other than the two checked ones
        // becomes DoorStyle.
        var kind = category == UiText.fjx() ? ModuleKind.HandlelessStyle : category == UiText.fel() ? ModuleKind.Internal : ModuleKind.DoorStyle;
        var name = dialog.GetString(UiText.fxu()).Trim();
        // A blank name falls back to the chosen category text.
        if (name.Length == 0) name = category;
        var payload = new ModuleStylePayload
        {
            Kind = kind,
            Overlay = dialog.GetString(UiText.fxx()),
            DoorThickness = dialog.GetDouble(UiText.fxz(), 18),
            DoorSideGap = dialog.GetDouble(UiText.fyb(), 1.5),
            DoorMidGap = dialog.GetDouble(UiText.fyb(), 1.5),
            Haitang = dialog.GetBool(UiText.fyd()),
            HandleEnabled = dialog.GetBool(UiText.dat()),
            MaterialName = dialog.GetString(UiText.fyg()),
            HandlelessStyleNo = dialog.GetString(UiText.fyj()).Contains(UiText.dqf()) ? 2 : dialog.GetString(UiText.fyj()).Contains(UiText.doj()) ? 3 : 1,
            InternalKind = dialog.GetString(UiText.fyn()),
            Count = Math.Max(1, dialog.GetInt(UiText.fyr(), 2)),
            UnitHeight = dialog.GetDouble(UiText.fyt(), 180)
        };
        // The payload travels as JSON, together with a one-line summary whose format depends on
        // the kind: door details, a handleless style number, or an internal kind with a count.
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var summary = kind == ModuleKind.DoorStyle
            ? payload.Overlay + UiText.dna() + payload.DoorThickness.ToString(UiText.dtx()) + UiText.doz() + (payload.Haitang ? UiText.fyz() : UiText.cvj()) + (payload.HandleEnabled ? UiText.fzb() : UiText.fza()) + UiText.dna() + payload.MaterialName
            : kind == ModuleKind.HandlelessStyle ? UiText.fzc() + payload.HandlelessStyleNo : payload.InternalKind + UiText.dri() + payload.Count;
        ApplyResult(vm.CreateStyleModule(kind, dialog.GetString(UiText.fxr()), name, json, summary));
    }
    /// <summary>
    /// Runs on a worker thread from RescanLibrary. It lists the store again so that Skipped
    /// reflects this scan, then returns how many entries were skipped.
    /// </summary>
    private int ScanStore()
    {
        store.List(null);
        return store.Skipped.Count;
    }
}
