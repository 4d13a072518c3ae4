using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppCore;
using Localization;

namespace Zennevio.Workbench.Composer;

/// <summary>
/// 구성 편집기: 왼쪽 입면(ComposerCanvas), 오른쪽 3D 미리보기(CabinetViewport).
/// 경계 끌기와 자유 판 편집은 ComposerEdit로, 함 단위 편집은 ComposerHost 콜백으로 처리한다.
/// </summary>
public sealed class ComposerView : Border
{
    private readonly ComposerHost _host;
    private readonly Theme _theme;
    private readonly ComposerCanvas _canvas;
    private readonly CabinetViewport _viewport;
    private readonly TextBlock _status;
    private ComposerLayoutResult _layout = new();
    private string? _selectedGroup;
    private string? _selectedBoard;
    private Box3D? _selectedBox;

    public ComposerView(ComposerModel model, ComposerHost host, Theme theme)
    {
        // The view edits its own copy; the caller's model is left as it was until Apply.
        Model = model.Clone();
        _host = host;
        _theme = theme;
        Background = _theme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchWidgets.ApplyChrome(this, _theme);

        _canvas = new ComposerCanvas(_theme);
        _canvas.GroupSelected += SelectGroup;
        _canvas.BoardSelected += SelectBoard;
        _canvas.BoundaryDragged += MoveBoundary;
        // A double click on a group opens the host's parameter editor for it; the first click of
        // the pair has already selected the group.
        _canvas.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2 || _selectedGroup is null || _host.EditGroupParams is null) return;
            RunHost(_host.EditGroupParams(Model, _selectedGroup));
            e.Handled = true;
        };

        _viewport = new CabinetViewport(_theme);
        _viewport.AddBoxSelected((Action<string>)SelectGroup);
        _viewport.AddBoxSelected((Action<Box3D>)SelectBox);
        _viewport.AddBoxSelected((Action<Box3D, int, double>)PushPull);
        _viewport.AddBoxSelected((Action<Box3D, double, double, double, bool>)MoveBox);
        _viewport.AddBoxSelected((Action<Box3D, char>)RotateBox);
        _viewport.AddCopyRequested(CopyBox);

        _status = ElementFactory.CreateText(_theme, UiText.cvj(), _theme.Muted, 12, false, false);

        var views = new Grid();
        views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        views.Children.Add(_canvas);
        var right = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = _viewport };
        Grid.SetColumn(right, 1);
        views.Children.Add(right);

        var commandBar = new DockPanel { Margin = new Thickness(16, 0, 8, 0), LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmx(), ElementFactory.ButtonKind.Plain, Cancel, null));
        if (_host.InsertToDrawing is not null)
            buttons.Children.Add(ElementFactory.CreateButton(_theme, UiText.fag(), ElementFactory.ButtonKind.Plain, InsertToDrawing, null));
        buttons.Children.Add(ElementFactory.CreateButton(_theme, UiText.dmy(), ElementFactory.ButtonKind.Primary, Apply, null));
        DockPanel.SetDock(buttons, Dock.Right);
        commandBar.Children.Add(buttons);
        commandBar.Children.Add(_status);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
        root.Children.Add(views);
        var commandBorder = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = commandBar };
        Grid.SetRow(commandBorder, 1);
        root.Children.Add(commandBorder);
        Child = root;

        Refresh();
    }

    /// <summary>The model as edited; after a successful Apply, the model the host returned.</summary>
    public ComposerModel Model { get; private set; }

    /// <summary>Whether the host accepted an Apply or an insert while the view was open.</summary>
    public bool Applied { get; private set; }

    /// <summary>Raised when the view wants its window closed; true after a successful Apply.</summary>
    public event Action<bool>? CloseRequested;

    public void Cancel() => CloseRequested?.Invoke(Applied);

    private void Apply()
    {
        var result = _host.Apply(Model);
        ShowMessage(result.Message, result.Ok);
        if (!result.Ok) return;
        Applied = true;
        if (result.Model is not null) Model = result.Model;
        CloseRequested?.Invoke(true);
    }

    private void InsertToDrawing()
    {
        var result = _host.InsertToDrawing!(Model);
        if (result.Ok) Applied = true;
        RunHost(result);
    }

    /// <summary>Shows a host result and takes over the model it returns, if any.</summary>
    private void RunHost((bool Ok, string Message, ComposerModel Model) result)
    {
        if (result.Ok && result.Model is not null)
        {
            Model = result.Model;
            Refresh();
        }
        ShowMessage(result.Message, result.Ok);
    }

    private void ShowMessage(string message, bool ok)
    {
        if (string.IsNullOrEmpty(message)) return;
        _status.Text = message;
        _status.Foreground = ok ? _theme.Teal : _theme.Amber;
    }

    /// <summary>Lays the model out again and redraws both views.</summary>
    private void Refresh()
    {
        _layout = ComposerLayout.Compute(Model);
        // A selection that no longer exists after an edit is dropped.
        if (_selectedGroup is not null && Model.Find(_selectedGroup) is null) _selectedGroup = null;
        if (_selectedBoard is not null && Model.FindBoard(_selectedBoard) is null) _selectedBoard = null;
        _canvas.SetLayoutWithSelection(Model, _layout, _selectedGroup!, _selectedBoard!);
        IReadOnlyList<Box3D> boxes = _host.Preview3D?.Invoke(Model) ?? Array.Empty<Box3D>();
        _viewport.UpdateScene(Model, _layout, _selectedGroup ?? _selectedBoard!, boxes, _selectedBox!);
        ShowMessage(_layout.Summary, _layout.Ok);
    }

    private void UpdateSelection()
    {
        _canvas.SetLayoutWithSelection(Model, _layout, _selectedGroup!, _selectedBoard!);
        _viewport.UpdateSelection(_layout, _selectedGroup ?? _selectedBoard!, _selectedBox!);
    }

    private void SelectGroup(string id)
    {
        _selectedGroup = id;
        _selectedBoard = null;
        _selectedBox = null;
        UpdateSelection();
    }

    private void SelectBoard(string id)
    {
        _selectedGroup = null;
        _selectedBoard = id;
        _selectedBox = null;
        UpdateSelection();
    }

    /// <summary>A free board selects itself; a board of a group selects its group; either way the box is outlined.</summary>
    private void SelectBox(Box3D box)
    {
        bool free = IsFreeBoard(box);
        _selectedGroup = free ? null : box.GroupId;
        _selectedBoard = free ? box.BoardId : null;
        _selectedBox = box;
        UpdateSelection();
    }

    private void MoveBoundary(ComposerBoundary boundary, double delta)
    {
        ComposerEditResult result = ComposerEdit.MoveBoundary(Model, boundary.LeftId, boundary.RightId, delta);
        if (result.Ok && result.Model is not null) Model = result.Model;
        Refresh();
        ShowMessage(result.Message, result.Ok);
    }

    private void PushPull(Box3D box, int face, double distance)
    {
        if (box.GroupId is null || _host.EditBoardFace is null) return;
        RunHost(_host.EditBoardFace(Model, box.GroupId, box.BoardId ?? string.Empty, face, distance));
    }

    /// <summary>
    /// Free boards move in the model itself; the viewport's depth axis runs against the model's
    /// front offset. Boards of a group go to the host as (along, height, depth).
    /// </summary>
    private void MoveBox(Box3D box, double dx, double dy, double dz, bool copy)
    {
        if (IsFreeBoard(box))
        {
            string id = box.BoardId!;
            if (copy && ComposerEdit.DuplicateBoard(Model, id) is { } duplicate) id = duplicate.Id;
            ComposerEdit.MoveBoard(Model, id, dx, -dy, dz);
            Refresh();
            return;
        }
        if (box.GroupId is null || _host.MoveBoardPiece is null) return;
        RunHost(_host.MoveBoardPiece(Model, box.GroupId, box.BoardId ?? string.Empty, dx, dz, dy));
    }

    private void RotateBox(Box3D box, char axis)
    {
        if (!IsFreeBoard(box)) return;
        ComposerEdit.RotateBoardAxis(Model, box.BoardId!, axis);
        Refresh();
    }

    private void CopyBox(Box3D box)
    {
        if (!IsFreeBoard(box)) return;
        ComposerEdit.DuplicateBoard(Model, box.BoardId!);
        Refresh();
    }

    private bool IsFreeBoard(Box3D box) =>
        box.IsFreeBoard && box.BoardId is not null && Model.FindBoard(box.BoardId) is not null;
}
