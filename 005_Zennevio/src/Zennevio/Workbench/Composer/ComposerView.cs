using System;
using System.Collections.Generic;
using System.Reflection;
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
    private readonly StackPanel _panel = new() { Margin = new Thickness(0, 12, 0, 0) };
    // Count, kind and door that the next QuickGenerate uses.
    private int _quickCount = 1;
    private readonly ComposerGroup _quick = new();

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
        views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        views.Children.Add(_canvas);
        var right = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = _viewport };
        Grid.SetColumn(right, 1);
        views.Children.Add(right);
        var side = new Border { BorderBrush = _theme.Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Child = InputFactory.CreateScrollViewer(_panel) };
        Grid.SetColumn(side, 2);
        views.Children.Add(side);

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

    /// <summary>
    /// Lays the model out again and redraws both views and, unless an edit is being typed in it,
    /// the side panel.
    /// </summary>
    private void Refresh(bool panel = true)
    {
        _layout = ComposerLayout.Compute(Model);
        // A selection that no longer exists after an edit is dropped.
        if (_selectedGroup is not null && Model.Find(_selectedGroup) is null) _selectedGroup = null;
        if (_selectedBoard is not null && Model.FindBoard(_selectedBoard) is null) _selectedBoard = null;
        _canvas.SetLayoutWithSelection(Model, _layout, _selectedGroup!, _selectedBoard!);
        IReadOnlyList<Box3D> boxes = _host.Preview3D?.Invoke(Model) ?? Array.Empty<Box3D>();
        // A selected board of a cabinet is taken again as the host now shows it, so the outline and
        // the panel give its size after an edit.
        if (_selectedBox is { IsFreeBoard: false } old)
            _selectedBox = boxes.FirstOrDefault(b => b.GroupId == old.GroupId && b.BoardId == old.BoardId) ?? old;
        _viewport.UpdateScene(Model, _layout, _selectedGroup ?? _selectedBoard!, boxes, _selectedBox!);
        ShowMessage(_layout.Summary, _layout.Ok);
        if (panel) BuildPanel();
    }

    private void UpdateSelection()
    {
        _canvas.SetLayoutWithSelection(Model, _layout, _selectedGroup!, _selectedBoard!);
        _viewport.UpdateSelection(_layout, _selectedGroup ?? _selectedBoard!, _selectedBox!);
        BuildPanel();
    }

    /// <summary>
    /// Runs an edit on a copy of the model and takes the copy when ComposerLayout accepts it. An edit
    /// that breaks a working layout is refused with its first error; while the layout is already
    /// broken, edits are taken so that it can be mended step by step.
    /// </summary>
    private void Edit(Action<ComposerModel> edit, bool panel = true)
    {
        ComposerModel copy = Model.Clone();
        edit(copy);
        ComposerLayoutResult check = ComposerLayout.Compute(copy);
        if (!check.Ok && _layout.Ok)
        {
            ShowMessage(check.Errors[0], false);
            return;
        }
        Model = copy;
        Refresh(panel);
    }

    /// <summary>
    /// The side panel: the run, then the selected cabinet, the selected free board and the
    /// selected board of a cabinet.
    /// </summary>
    private void BuildPanel()
    {
        _panel.Children.Clear();
        StackPanel run = Section(UiText.ComposerRun());
        Fields(run, Model, a => Edit(a, false),
            (UiText.ComposerTotalLength(), nameof(ComposerModel.TotalLength)),
            (UiText.ComposerTotalHeight(), nameof(ComposerModel.TotalHeight)),
            (UiText.ComposerTotalDepth(), nameof(ComposerModel.TotalDepth)),
            (UiText.ComposerWallGap(), nameof(ComposerModel.WallGap)),
            (UiText.ComposerBaseHeight(), nameof(ComposerModel.BaseHeight)),
            (UiText.ComposerKickHeight(), nameof(ComposerModel.KickHeight)),
            (UiText.ComposerKickSetback(), nameof(ComposerModel.KickSetback)),
            (UiText.ComposerWallBottom(), nameof(ComposerModel.WallBottom)),
            (UiText.ComposerTopLine(), nameof(ComposerModel.TopLine)),
            (UiText.ComposerWallDepth(), nameof(ComposerModel.WallDepth)),
            (UiText.ComposerPanelThickness(), nameof(ComposerModel.PanelThickness)),
            (UiText.ComposerWallPresetLabel(), nameof(ComposerModel.WallPreset)),
            (UiText.ComposerCountertop(), nameof(ComposerModel.CountertopEnabled)),
            (UiText.ComposerCountertopThickness(), nameof(ComposerModel.CountertopThickness)),
            (UiText.ComposerCountertopOverhang(), nameof(ComposerModel.CountertopOverhang)),
            (UiText.ComposerWallBottomPanel(), nameof(ComposerModel.WallBottomPanelEnabled)),
            (UiText.ComposerWallBottomPanelThickness(), nameof(ComposerModel.WallBottomPanelThickness)),
            (UiText.ComposerLeftTrim(), nameof(ComposerModel.LeftTrim)),
            (UiText.ComposerRightTrim(), nameof(ComposerModel.RightTrim)),
            (UiText.ComposerLeftClosure(), nameof(ComposerModel.LeftClosure)),
            (UiText.ComposerRightClosure(), nameof(ComposerModel.RightClosure)),
            (UiText.ComposerTopClosure(), nameof(ComposerModel.TopClosure)),
            (UiText.ComposerBottomClosure(), nameof(ComposerModel.BottomClosure)));
        run.Children.Add(Row(UiText.ComposerQuickCount(),
            InputFactory.CreateIntBox(_theme, _quickCount, v => _quickCount = v, null, 1, 40)));
        Fields(run, _quick, a => a(_quick),
            (UiText.ComposerKindLabel(), nameof(ComposerGroup.Kind)), (UiText.ComposerDoorLabel(), nameof(ComposerGroup.Door)));
        // QuickGenerate lays new cabinets on a clone of the copy; only its groups differ from the copy.
        Buttons(run,
            (UiText.ComposerQuickGenerate(),
                () => Edit(m => m.Groups = ComposerEdit.QuickGenerate(m, _quickCount, _quick.Door, _quick.Kind).Groups)),
            (UiText.ComposerAddBoard(), () => Edit(m => ComposerEdit.AddBoard(m))));

        if (_selectedGroup is { } id && Model.Find(id) is { } group)
        {
            StackPanel cabinet = Section(UiText.ComposerCabinet());
            Fields(cabinet, group, a => Edit(m => a(m.Find(id)!), false),
                (UiText.ComposerKindLabel(), nameof(ComposerGroup.Kind)),
                (UiText.ComposerDoorLabel(), nameof(ComposerGroup.Door)),
                (UiText.ComposerWidthModeLabel(), nameof(ComposerGroup.WidthMode)),
                (UiText.ComposerWidthValue(), nameof(ComposerGroup.WidthValue)),
                (UiText.ComposerWallAlignLabel(), nameof(ComposerGroup.WallAlign)));
            Buttons(cabinet,
                (UiText.ComposerInsertLeft(), () => Edit(m => ComposerEdit.Insert(m, id, false))),
                (UiText.ComposerInsertRight(), () => Edit(m => ComposerEdit.Insert(m, id, true))),
                (UiText.ComposerDuplicate(), () => Edit(m => ComposerEdit.Duplicate(m, id))),
                (UiText.ComposerRemove(), () => Edit(m => ComposerEdit.Remove(m, id))),
                (UiText.ComposerSplitToStack(), () => Edit(m => ComposerEdit.SplitToStack(m, id, false))),
                (UiText.ComposerSplitWithDrawer(), () => Edit(m => ComposerEdit.SplitToStack(m, id, true))));
            if (_host.SetGroupMaterial is { } setGroupMaterial)
            {
                // The typed materials are held in a copy of the group until the host takes them.
                ComposerGroup typed = group.Clone();
                Fields(cabinet, typed, a => a(typed), (UiText.ComposerMaterial(), nameof(ComposerGroup.MaterialId)),
                    (UiText.ComposerDoorMaterial(), nameof(ComposerGroup.DoorMaterialId)));
                Buttons(cabinet, (UiText.ComposerSetMaterial(),
                    () => RunHost(setGroupMaterial(Model, id, typed.MaterialId ?? string.Empty, typed.DoorMaterialId ?? string.Empty))));
            }
        }

        if (_selectedBoard is { } boardId && Model.FindBoard(boardId) is { } board)
        {
            StackPanel free = Section(UiText.ComposerFreeBoard());
            Fields(free, board, a => Edit(m => a(m.FindBoard(boardId)!), false),
                (UiText.ComposerWidth(), nameof(FreeBoard.Width)),
                (UiText.ComposerHeight(), nameof(FreeBoard.Height)),
                (UiText.ComposerDepth(), nameof(FreeBoard.Depth)),
                (UiText.ComposerJoint(), nameof(FreeBoard.Joint)),
                (UiText.ComposerMaterial(), nameof(FreeBoard.MaterialId)));
            Buttons(free, (UiText.ComposerRemoveBoard(), () => Edit(m => ComposerEdit.RemoveBoard(m, boardId))));
        }

        // A board of a cabinet, picked in 3D, is sized and given a material by the host.
        if (_selectedBox is { GroupId: { } pieceGroup, BoardId: { } pieceId } box && !IsFreeBoard(box)
            && (_host.EditBoardPiece is not null || _host.SetBoardMaterial is not null))
        {
            StackPanel piece = Section(box.Name);
            // The typed size and material are held in a board until the host takes them.
            var typed = new FreeBoard
            {
                Width = box.X1 - box.X0, Height = box.Z1 - box.Z0, Depth = box.Y1 - box.Y0, MaterialId = box.MaterialId,
            };
            if (_host.EditBoardPiece is { } editBoardPiece)
            {
                Fields(piece, typed, a => a(typed), (UiText.ComposerWidth(), nameof(FreeBoard.Width)),
                    (UiText.ComposerHeight(), nameof(FreeBoard.Height)), (UiText.ComposerDepth(), nameof(FreeBoard.Depth)));
                Buttons(piece, (UiText.ComposerSetSize(),
                    () => RunHost(editBoardPiece(Model, pieceGroup, pieceId, typed.Width, typed.Height, typed.Depth))));
            }
            if (_host.SetBoardMaterial is { } setBoardMaterial)
            {
                Fields(piece, typed, a => a(typed), (UiText.ComposerMaterial(), nameof(FreeBoard.MaterialId)));
                Buttons(piece, (UiText.ComposerSetMaterial(),
                    () => RunHost(setBoardMaterial(Model, pieceGroup, pieceId, typed.MaterialId ?? string.Empty))));
            }
        }
    }

    private StackPanel Section(string title)
    {
        _panel.Children.Add(InputFactory.CreateSectionCard(_theme, title, string.Empty, out StackPanel body));
        return body;
    }

    private FrameworkElement Row(string label, UIElement control) =>
        InputFactory.CreateFormRow(_theme, label, control, string.Empty, string.Empty, 110, 130);

    /// <summary>
    /// One row a property of the target, its control chosen by the property's type; enums go
    /// through the ComposerText lists and parsers. A change is handed to apply as a setter.
    /// </summary>
    private void Fields<T>(StackPanel body, T shown, Action<Action<T>> apply, params (string Label, string Name)[] rows)
    {
        foreach (var (label, name) in rows)
        {
            PropertyInfo property = typeof(T).GetProperty(name)!;
            Action<object> set = v => apply(t => property.SetValue(t, v));
            object? value = property.GetValue(shown);
            body.Children.Add(Row(label, value switch
            {
                bool on => WorkbenchWidgets.CreateToggle(_theme, on, false, v => set(v)),
                double d => InputFactory.CreateDoubleBox(_theme, d, v => set(v), null, 0, double.MaxValue),
                ComposerKind k => Pick(ComposerText.Kinds, ComposerText.Name(k), s => set(ComposerText.Kind(s))),
                ComposerDoor d => Pick(ComposerText.Doors, ComposerText.Name(d), s => set(ComposerText.Door(s))),
                ComposerWidthMode w => Pick(ComposerText.WidthModes, ComposerText.Name(w), s => set(ComposerText.WidthMode(s))),
                ComposerWallAlign w => Pick(ComposerText.WallAligns, ComposerText.Name(w), s => set(ComposerText.WallAlign(s))),
                ComposerWallPreset w => Pick(ComposerText.WallPresets, ComposerText.Name(w), s => set(ComposerText.WallPreset(s))),
                FreeBoardJoint j => Pick(ComposerText.Joints, ComposerText.Name(j), s => set(ComposerText.Joint(s))),
                _ => InputFactory.CreateTextBox(_theme, value as string ?? string.Empty, v => set(v), false),
            }));
        }
    }

    private FrameworkElement Pick(string[] labels, string selected, Action<string> onChange) =>
        WorkbenchWidgets.CreateDropdown(_theme, labels, selected, false, onChange, 130);

    private void Buttons(StackPanel body, params (string Label, Action Click)[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (label, click) in buttons)
        {
            Border button = ElementFactory.CreateButton(_theme, label, ElementFactory.ButtonKind.Plain, click);
            button.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(button);
        }
        body.Children.Add(row);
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
