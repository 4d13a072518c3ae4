using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AppCore;
using Localization;

namespace Zennevio.Workbench;

/// <summary>
/// The stats line under the inspector: products, boards, holes, plain lines, undo steps, the last
/// update time and the snap mode, with the auto-recognize switch on the right. The line turns
/// amber while the kernel is off.
/// </summary>
public sealed class StatusStrip : Border
{
    private readonly StatusVm vm;
    private readonly Theme theme;

    public StatusStrip(StatusVm vm, Theme? theme = null)
    {
        this.vm = vm;
        this.theme = theme ?? Theme.Current;
        Background = this.theme.Chrome;
        BorderBrush = this.theme.Line;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(8, 4, 8, 4);
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, this.theme);
        Loaded += (_, _) => { vm.PropertyChanged += OnChanged; Rebuild(); };
        Unloaded += (_, _) => vm.PropertyChanged -= OnChanged;
        Rebuild();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        var row = new DockPanel { LastChildFill = true };
        FrameworkElement toggle = WorkbenchWidgets.CreateToggle(theme, vm.AutoRecognize, false, on => vm.SetAutoRecognize(on));
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        // Each figure has its label; a negative figure (the host's "not counted") is left out.
        var figures = new (string Label, double Value)[]
        {
            (UiText.StatusProducts(), vm.Products), (UiText.StatusBoards(), vm.Boards), (UiText.StatusHoles(), vm.Holes),
            (UiText.StatusPlainLines(), vm.PlainLines), (UiText.StatusUndoSteps(), vm.UndoSteps), (UiText.StatusLastUpdateMs(), vm.LastUpdateMs),
        };
        string stats = string.Join(UiText.dna(), figures.Where(f => f.Value >= 0)
            .Select(f => f.Label + f.Value.ToString("0", CultureInfo.InvariantCulture))
            .Append(UiText.StatusSnap() + vm.Snap));
        row.Children.Add(ElementFactory.CreateText(theme, stats, vm.KernelOn ? theme.Muted! : theme.Amber!, 11.5, true, false));
        Child = row;
    }
}
