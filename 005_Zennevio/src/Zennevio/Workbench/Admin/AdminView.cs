using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AppCore;
using AboutPanel;
using Localization;

namespace Zennevio.Workbench.Admin;

/// <summary>
/// Settings management view: a sidebar of pages over the settings draft, with apply, import,
/// export, cancel and save commands at the bottom.
/// </summary>
public sealed partial class AdminView : Border
{
    /// <summary>
    /// Shared by the view and every page through the page context, so all of them use the same
    /// brushes and fonts.
    /// </summary>
    private readonly Theme _theme;
    private readonly AdminHost _host;
    private readonly string _settingsPath;
    private readonly ModuleStore _store;
    private readonly List<AdminPage> _pages = new();
    private readonly StackPanel _sidebar = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Border _content = new();
    private readonly TextBlock _pageTitle;
    private readonly TextBlock _status;
    /// <summary>
    /// Replaced wholesale by reload and import, and never edited in place here; pages read it
    /// through GetDraft so they always see the current instance.
    /// </summary>
    private AdminSettings _draft;
    private int _pageIndex;

    /// <summary>
    /// Static and fixed, so it does not follow the library-only mode; PageTitles may not line up
    /// index for index with the pages actually built.
    /// </summary>
    private static readonly IReadOnlyList<string> _titles = new[]
    {
        UiText.dmb(), UiText.dmc(), UiText.fil(), UiText.cvl(),
        UiText.fim(), UiText.fin(), UiText.fio(), UiText.fip(),
        UiText.fiq(), UiText.fir()
    };

    /// <summary>Raised when the settings are saved to file.</summary>
    public event Action<AdminSettings>? Saved;

    /// <summary>Raised when the user cancels.</summary>
    public event Action? Cancelled;

    /// <inheritdoc cref="AdminView" />
    public AdminView(AdminHost? host = null, string? settingsPath = null,
        string? moduleRoot = null, Theme? theme = null, bool libraryOnly = false)
    {
        _theme = theme ?? Theme.Current;
        _host = host ?? new AdminHost();
        _settingsPath = string.IsNullOrWhiteSpace(settingsPath) ? AdminSettings.DefaultPath : settingsPath;
        _store = new ModuleStore(moduleRoot);
        // Load reports problems through LoadError rather than by throwing, so the view still opens
        // on an unreadable file and shows the warning in the status line.
        AdminSettings loaded = AdminSettings.Load(_settingsPath);
        LoadError = loaded.LoadError;
        _draft = loaded;

        Background = _theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, _theme);
        _pageTitle = ElementFactory.CreateText(_theme, UiText.cvj(), _theme.Text, 13.5, false, true);
        _status = ElementFactory.CreateText(_theme, UiText.cvj(), _theme.Muted, 12, false, false);
        // The callbacks are delegates rather than values, so a page that calls GetDraft after a
        // reload or import gets the new draft and not the one captured here.
        PageContext context = new PageContext(_theme, _host, GetDraft, SetStatus, ReloadSettings);
        // In library-only mode only the template and module pages are built, so index 0 is the
        // templates page and Commands is null.
        if (!libraryOnly)
        {
            _pages.Add(new GeneralSettingsPage(context));
            _pages.Add(new AliasSettingsPage(context));
            _pages.Add(new QuickDrawPage(context));
        }
        _pages.Add(new TemplateLibraryTab(context));
        _pages.Add(new ModulesPage(context, _store));
        if (!libraryOnly)
        {
            _pages.Add(new HardwareSettingsPage(context));
            _pages.Add(new MaterialsPage(context));
            _pages.Add(new DrawingPage(context));
            _pages.Add(new AboutView(context, GetSettingsPath, GetModuleRoot, GetLoadError));
            _pages.Add(new ElevationPage(context));
        }

        // The frame must exist before ShowPage, which writes into _content, _sidebar and
        // _pageTitle.
        Child = CreateFrame();
        ShowPage(0);
        // Runs after ShowPage so the load warning is what the status line shows at startup.
        if (LoadError.Length > 0)
            SetStatus(LoadError, false);
    }

    /// <summary>Sidebar page titles, in display order.</summary>
    public static IReadOnlyList<string> PageTitles => _titles;

    /// <summary>Sidebar page keys in display order.</summary>
    public IReadOnlyList<string> PageKeys => _pages.Select(static p => p.Key).ToList();

    /// <summary>Current page index.</summary>
    public int PageIndex => _pageIndex;

    /// <summary>Current page title.</summary>
    public string PageTitle => _pages[_pageIndex].Title;

    /// <summary>The settings draft being edited.</summary>
    public AdminSettings Draft => _draft;

    /// <summary>Loading warnings (empty when nothing abnormal).</summary>
    public string LoadError { get; private set; }

    /// <summary>Settings file path.</summary>
    public string SettingsPath => _settingsPath;

    /// <summary>Module library storage.</summary>
    public ModuleStore Store => _store;

    /// <summary>Bottom status text (save results / validation errors).</summary>
    public string StatusText => _status.Text;

    /// <summary>Whether the status reads as success rather than a warning.</summary>
    public bool StatusOk { get; private set; } = true;

    /// <summary>Modules page view model.</summary>
    public ModuleLibraryVm Modules =>
        ((ModulesPage)_pages.First(static p => p is ModulesPage)).Vm;

    /// <summary>Templates page view model.</summary>
    public TemplateLibraryVm Templates =>
        ((TemplateLibraryTab)_pages.First(static p => p is TemplateLibraryTab)).Vm;

    /// <summary>Shows the page at the given index (clamped to the page range).</summary>
    public void ShowPage(int index)
    {
        // Clamps to the range, so -5 gives 0 and 99 gives the last page; an empty list would give
        // -1, but the constructor always adds at least two pages.
        _pageIndex = Math.Max(0, Math.Min(index, _pages.Count - 1));
        // The sidebar is rebuilt on every switch so only the new page gets the highlight and the
        // 2-pixel accent bar.
        BuildSidebar();
        _pageTitle.Text = $"{UiText.fhr()}{_pages[_pageIndex].Title}";
        // A page that fails to build shows its error in the content area, so the window stays
        // usable and the other pages are still reachable.
        try
        {
            _content.Child = _pages[_pageIndex].BuildView();
        }
        catch (Exception ex)
        {
            _content.Child = new TextBlock
            {
                Text = UiText.fhs() + ex.Message,
                Foreground = _theme.Amber,
                FontFamily = _theme.Sans,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22)
            };
        }
    }

    /// <summary>Shows the page with the given key or title.</summary>
    public void ShowPage(string key)
    {
        // Matches either the key or the localized title; an unknown value does nothing and leaves
        // the page unchanged.
        int index = _pages.FindIndex(p => p.Key == key || p.Title == key);
        if (index >= 0) ShowPage(index);
    }

    private void SetStatus(string message, bool ok)
    {
        _status.Text = message;
        _status.Foreground = ok ? _theme.Teal : _theme.Amber;
        // An empty message clears the tooltip so no blank tooltip pops up; long messages can be
        // read in full here when the status text is cut off.
        _status.ToolTip = message.Length > 0 ? message : null;
        // StatusOk is set together with the text so callers can read the outcome of the last
        // action from outside the view.
        StatusOk = ok;
    }

    private UIElement CreateFrame()
    {
        var root = new Grid();
        // Rows are title bar 44, content, command bar 54; columns are a 170-wide sidebar and the
        // content area.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var titleBar = new DockPanel { Margin = new Thickness(16, 0, 16, 0) };
        var path = ElementFactory.CreateText(_theme, UiText.fht(), _theme.Muted, 12, false, false);
        // The docked-right path text is added before the title so the title fills the rest of the
        // bar.
        DockPanel.SetDock(path, Dock.Right);
        titleBar.Children.Add(path);
        titleBar.Children.Add(_pageTitle);
        var titleBorder = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = titleBar };
        Grid.SetColumnSpan(titleBorder, 2);
        root.Children.Add(titleBorder);

        var navigation = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = _sidebar };
        Grid.SetRow(navigation, 1);
        root.Children.Add(navigation);
        Grid.SetRow(_content, 1);
        Grid.SetColumn(_content, 1);
        root.Children.Add(_content);

        // The status is added last so, with LastChildFill, it takes the space between the left and
        // right button groups.
        var commandBar = new DockPanel { Margin = new Thickness(16, 0, 8, 0), LastChildFill = true };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(ElementFactory.CreateButton(_theme, UiText.fhu(), ElementFactory.ButtonKind.Primary, ResetPage, UiText.fhv()));
        left.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmv(), ElementFactory.ButtonKind.Neutral, ImportFile, UiText.fhw()));
        left.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmw(), ElementFactory.ButtonKind.Neutral, ExportFile, UiText.fhx()));
        DockPanel.SetDock(left, Dock.Left);
        commandBar.Children.Add(left);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmx(), ElementFactory.ButtonKind.Neutral, Cancel, null));
        // Primary action (save) is the accent-colored button.
        right.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmy(), ElementFactory.ButtonKind.Accent, OnSaveClicked, null));
        DockPanel.SetDock(right, Dock.Right);
        commandBar.Children.Add(right);
        _status.Margin = new Thickness(12, 0, 12, 0);
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        commandBar.Children.Add(_status);
        var commandBorder = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = commandBar };
        Grid.SetRow(commandBorder, 2);
        Grid.SetColumnSpan(commandBorder, 2);
        root.Children.Add(commandBorder);
        return root;
    }

    private void BuildSidebar()
    {
        _sidebar.Children.Clear();
        for (int i = 0; i < _pages.Count; i++)
        {
            // The index is copied so each click handler captures its own value and not the shared
            // loop variable.
            int target = i;
            bool active = i == _pageIndex;
            TextBlock label = ElementFactory.CreateText(_theme, _pages[i].Title, active ? _theme.Text : _theme.Muted, 12.5, false, false);
            label.Margin = new Thickness(16, 7, 16, 7);
            Border item = ElementFactory.CreateClickable(label, () =>
            {
                // Clicking the page already shown does nothing, so its view is not rebuilt and
                // page edits are not lost.
                if (target != _pageIndex) ShowPage(target);
            }, active ? _theme.TealSoft : Brushes.Transparent, active ? _theme.TealSoft : _theme.Raise, null);
            item.BorderBrush = _theme.Teal;
            item.BorderThickness = new Thickness(active ? 2 : 0, 0, 0, 0);
            _sidebar.Children.Add(item);
        }
    }

    /// <summary>The alias settings page, when present.</summary>
    private AliasSettingsPage? Commands =>
        _pages.OfType<AliasSettingsPage>().FirstOrDefault();

    /// <summary>Validates and saves the draft, then notifies the host and <see cref="Saved"/> subscribers.</summary>
    /// <returns>Whether saving succeeded.</returns>
    public bool Save()
    {
        // Validation of the whole draft comes first; nothing is written while any error remains.
        IReadOnlyList<string> errors = _draft.Validate();
        if (errors.Count > 0)
        {
            // With several errors only the first is shown, together with the count, for example
            // "3" then the joining text then the first error.
            string first = errors.Count == 1 ? errors[0] : $"{errors.Count}{UiText.fih()}{errors[0]}{UiText.fii()}";
            SetStatus(first, false);
            return false;
        }

        // Alias settings are kept apart from the draft and checked separately; on failure their
        // page is brought to the front so the error can be seen where it occurs.
        AliasSettingsPage? aliasPage = Commands;
        if (aliasPage is not null && !aliasPage.TryValidate(out string error))
        {
            ShowPage(_pages.IndexOf(aliasPage));
            SetStatus(error, false);
            return false;
        }

        AliasSettings? aliasSettings = null;
        try
        {
            // The settings file is written before the alias draft. If the alias save throws, the
            // settings file has already been written, yet the result is still reported as failed.
            _draft.Save(_settingsPath);
            if (aliasPage is not null)
                aliasSettings = aliasPage.SaveDraft();
        }
        catch (Exception ex)
        {
            SetStatus(UiText.dni() + ex.Message, false);
            return false;
        }

        SetStatus(UiText.fij(), true);
        try
        {
            _host.Saved?.Invoke(_draft);
            if (aliasSettings is not null)
                _host.CommandsSaved?.Invoke(aliasSettings);
        }
        catch (Exception ex)
        {
            // The file save has succeeded; a failing notification must not be reported as a failed save.
            SetStatus(UiText.fik() + ex.Message, false);
        }
        // The view's own Saved event runs even when a host callback failed, so the window still
        // closes after a successful file save.
        Saved?.Invoke(_draft);
        return true;
    }
}

/// <summary>
/// Window hosting an <see cref="AdminView"/>; it closes after a save, on cancel or on Escape.
/// </summary>
public sealed class AdminWindow : Window
{
    private readonly AdminView _view;

    /// <inheritdoc cref="AdminWindow" />
    public AdminWindow(AdminHost? host = null, string? settingsPath = null,
        string? moduleRoot = null, Theme? theme = null, bool libraryOnly = false)
    {
        Theme t = theme ?? Theme.Current;
        Title = libraryOnly ? UiText.fit() : UiText.fis();
        Icon = LogoLoader.LogoIcon;
        // Defaults to 1180×760, shrinking on small screens; the minimums are capped by the screen too.
        double screenWidth = SystemParameters.WorkArea.Width;
        double screenHeight = SystemParameters.WorkArea.Height;
        // A 1000×700 work area gives width min(1180, max(760, 920)) = 920 and height min(760,
        // max(440, 644)) = 644.
        Width = Math.Min(1180, Math.Max(760, screenWidth * 0.92));
        Height = Math.Min(760, Math.Max(440, screenHeight * 0.92));
        // The minimums are tied to 85% of the work area so a small screen never gets a minimum
        // size it cannot fit.
        MinWidth = Math.Min(760, screenWidth * 0.85);
        MinHeight = Math.Min(440, screenHeight * 0.85);
        Background = t.Panel;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _view = new AdminView(host, settingsPath, moduleRoot, t, libraryOnly);
        _view.Saved += OnViewSaved;
        _view.Cancelled += Close;
        // Escape closes the window.
        PreviewKeyDown += OnPreviewKeyDown;
        Content = _view;
    }

    /// <summary>The admin view inside.</summary>
    public AdminView View => _view;

    /// <summary>Raised with the saved settings after the view saved; the window then closes.</summary>
    public event Action<AdminSettings>? Saved;

    private void OnViewSaved(AdminSettings settings)
    {
        // Subscribers get the settings before Close, while the window and its view are still
        // alive.
        Saved?.Invoke(settings);
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}

/// <summary>
/// Style parameters of a module: doors and their gaps, handles, handleless grooves and drawer sets.
/// </summary>
public sealed class ModuleStylePayload
{
    /// <summary>Module type.</summary>
    public ModuleKind Kind { get; set; }
    /// <summary>Door overlay relation.</summary>
    public string Overlay { get; set; } = UiText.dqa();
    /// <summary>Door thickness.</summary>
    public double DoorThickness { get; set; } = 18;
    /// <summary>Side door gap.</summary>
    public double DoorSideGap { get; set; } = 1.5;
    /// <summary>Top/bottom door gap.</summary>
    public double DoorTopBottomGap { get; set; } = 1.5;
    /// <summary>Gap between doors in the same group.</summary>
    public double DoorMidGap { get; set; } = 2;
    /// <summary>Stile/rail fillet.</summary>
    public bool Haitang { get; set; }
    /// <summary>Whether handle allocation is <b>enabled</b> (false = handleless).</summary>
    public bool HandleEnabled { get; set; }
    /// <summary>Material preset name.</summary>
    public string MaterialName { get; set; } = UiText.cvj();

    /// <summary>Handleless groove style number.</summary>
    public int HandlelessStyleNo { get; set; } = 1;
    /// <summary>Groove cutter diameter.</summary>
    public double HandlelessBevel { get; set; } = 14;
    /// <summary>Handleless reveal height.</summary>
    public double HandlelessReveal { get; set; } = 25;
    /// <summary>Minimum flat length before the groove.</summary>
    public double HandlelessFlat { get; set; } = 10;

    /// <summary>Drawer internal type.</summary>
    public string InternalKind { get; set; } = UiText.fiu();
    /// <summary>Number of drawers.</summary>
    public int Count { get; set; } = 2;
    /// <summary>Single-drawer height.</summary>
    public double UnitHeight { get; set; } = 180;
    /// <summary>Drawer rail depth.</summary>
    public double RailDepth { get; set; } = 450;
}
