/*
 * Builds a narrow vertical rail with one clickable button per item in the rail model. A
 * `ScrollViewer` holds the buttons, and a bar beneath it shows an up-arrow while more content lies
 * below. `Render` discards every button and rebuilds the list from `RailVm.Items` whenever the
 * model raises any property change. Clicking a button sets the model's `ActiveId` and then calls
 * its `Run` action with the feature id. The control listens to the model only while loaded: it
 * unsubscribes on `Unloaded`, and on `Loaded` it subscribes again and renders.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AppCore;
using Zennevio.Workbench;

namespace Zennevio.Workbench;

/// <summary>Slim left activity rail: 42px buttons with icon + alias + name, group dividers,
/// active = 2px teal left stripe + teal bg, scroll-fade arrow at the bottom when items overflow.
/// Colours are theme-driven.</summary>
public sealed class QuickDrawRail : Border
{
    private readonly RailVm vm;
    private readonly Theme theme;
    private readonly StackPanel buttons = new() { Margin = new Thickness(0, 6, 0, 6) };
    private readonly Border fadeBar;
    /// <summary>
    /// The handler is kept in a field so that the same delegate instance can be removed on
    /// `Unloaded`.
    /// </summary>
    private readonly PropertyChangedEventHandler onVmChanged;
    /// <summary>
    /// Starts true because the constructor subscribes before the first `Loaded`, so that event
    /// neither adds the handler twice nor renders again.
    /// </summary>
    private bool subscribed;

    public QuickDrawRail(RailVm vm, Theme? theme = null)
    {
        this.vm = vm;
        this.theme = theme ?? Theme.Current;
        Background = this.theme.Panel;
        BorderBrush = this.theme.Line;
        BorderThickness = new Thickness(0, 0, 1, 0);
        Width = 52;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, this.theme);

        var host = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = buttons };
        fadeBar = new Border
        {
            Background = this.theme.Chrome,
            BorderBrush = this.theme.LineSoft,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = 14,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new Path
            {
                Data = Geometry.Parse("M1,4 L4,1 L7,4"),
                Stroke = this.theme.Dim, StrokeThickness = 1.3, Width = 8, Height = 5,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The fade state is checked again after every scroll change and every layout pass,
        // including passes that follow a rebuild.
        host.ScrollChanged += (_, _) => UpdateFade(host);
        host.LayoutUpdated += (_, _) => UpdateFade(host);

        var dock = new DockPanel();
        // The fade bar is added before the scroll host, so the host, as the last child, fills the
        // space above it.
        DockPanel.SetDock(fadeBar, Dock.Bottom);
        dock.Children.Add(fadeBar);
        dock.Children.Add(host);
        Child = dock;

        onVmChanged = (_, _) => Render();
        vm.PropertyChanged += onVmChanged;
        subscribed = true;
        // Resubscribing also renders, which picks up any model change made while the control was
        // unloaded.
        Loaded += (_, _) => { if (!subscribed) { vm.PropertyChanged += onVmChanged; subscribed = true; Render(); } };
        Unloaded += (_, _) => { if (subscribed) { vm.PropertyChanged -= onVmChanged; subscribed = false; } };
        Render();
    }

    /// <summary>
    /// Shows the bar only when content overflows by more than 2px and the view is more than 2px
    /// above the bottom. With `ScrollableHeight` 100, an offset of 50 shows it and 98.5 hides it.
    /// </summary>
    private void UpdateFade(ScrollViewer sv) =>
        fadeBar.Visibility = sv.ScrollableHeight > 2 && sv.VerticalOffset < sv.ScrollableHeight - 2
            ? Visibility.Visible : Visibility.Collapsed;

    private void Render()
    {
        // Every call rebuilds all buttons and dividers from scratch.
        buttons.Children.Clear();
        string? prevGroup = null;
        foreach (var it in vm.Items)
        {
            // No divider appears before the first item. One is added each time an item's group
            // differs from the item before it, so groups A, A, B, A get dividers before B and
            // before the last A.
            if (prevGroup != null && it.Group != prevGroup)
                buttons.Children.Add(new Border { Height = 1, Width = 28, Background = theme.Line,
                    Margin = new Thickness(0, 4, 0, 4) });
            prevGroup = it.Group;

            var active = it.FeatureId == vm.ActiveId;
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new Path
            {
                Data = Geometry.Parse(IconFor(it.FeatureId)),
                Stroke = active ? theme.Teal : theme.Muted,
                StrokeThickness = 1.25, Width = 13, Height = 13, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2),
            });
            content.Children.Add(new TextBlock
            {
                Text = it.Alias, FontFamily = theme.Mono, FontSize = 9.5, FontWeight = FontWeights.SemiBold,
                Foreground = active ? theme.Teal : theme.Muted, HorizontalAlignment = HorizontalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = it.Name, FontFamily = theme.Sans, FontSize = 9,
                Foreground = active ? theme.Teal : theme.Dim, HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Only the active button gets the 2px left stripe; inactive buttons have zero
            // thickness.
            var iconBox = new Border
            {
                Width = 42, Height = 44, CornerRadius = new CornerRadius(3),
                Child = content, BorderBrush = active ? theme.Teal : Brushes.Transparent,
                BorderThickness = new Thickness(active ? 2 : 0, 0, 0, 0),
            };
            // The click lambda captures this copy of the item's id.
            var id = it.FeatureId;
            // The ` - stage` suffix is appended only when `Stage` is not empty.
            var tip = it.Name + " (alias " + it.Alias + ") - internal " + it.Internal
                    + (it.Stage.Length > 0 ? " - " + it.Stage : "");
            var b = ElementFactory.CreateClickable(iconBox, () => Activate(id),
                active ? theme.TealSoft : Brushes.Transparent,
                active ? theme.TealSoft : theme.Raise, tip);
            b.Margin = new Thickness(0, 1, 0, 1);
            b.HorizontalAlignment = HorizontalAlignment.Center;
            b.CornerRadius = new CornerRadius(3);
            buttons.Children.Add(b);
        }
    }

    private static string IconFor(string id) => FeatureCatalog.DrawingGeometry(id);

    private void Activate(string id)
    {
        // `ActiveId` is set before `Run` is invoked, so code reached from `Run` reads the new
        // value.
        vm.ActiveId = id;
        vm.Run?.Invoke(id);
    }
}
