/*
 * Shows a list of Box3D boxes as an orbiting 3D scene built from WPF's Viewport3D, with a toolbar
 * of view presets and display toggles above it. The camera circles a target at the middle of the
 * boxes' bounding box. UpdateCamera turns yaw, pitch, distance and pan offset into a camera
 * position. Mouse drags and wheel steps only mark the camera dirty, and the next Rendering frame
 * applies the change once. BuildModel batches boxes into shared mesh builders and reruns whenever
 * a toggle flips or RefreshModel supplies new boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using AppCore;
using Zennevio.Workbench.Admin;

namespace Zennevio.Workbench;

/// <summary>
/// Kecil + WPF nativ (bukan HelixToolkit / OpenTK): Viewport3D.
/// </summary>
public sealed class Viewer3DView : Border
{
    private readonly Theme activeTheme;
    private readonly Viewport3D viewport;
    private readonly PerspectiveCamera camera;
    /// <summary>
    /// Fronts and bodies go into separate groups so fronts can be hidden, made translucent or drawn
    /// without edge lines on their own.
    /// </summary>
    private readonly Model3DGroup frontGroup;
    private readonly Model3DGroup bodyGroup;
    private readonly ModelVisual3D gridVisual;
    private readonly ModelVisual3D frontVisual;
    private readonly ModelVisual3D bodyVisual;
    private readonly Material edgeMaterial;
    private readonly Material ghostMaterial;
    private Button transparentFrontsButton;
    private Button hideFrontsButton;
    private Button kindColorsButton;
    /// <summary>
    /// Center of the boxes' bounding box; the camera orbits this point plus panOffset.
    /// </summary>
    private Point3D target;
    /// <summary>
    /// Half the bounding-box diagonal, at least 200, or 500 when there are no boxes; it scales
    /// distance, zoom limits and the far plane.
    /// </summary>
    private double radius;
    /// <summary>
    /// Angles are in degrees, and drags clamp pitch to ±89; distance is the camera's range from the
    /// orbit center.
    /// </summary>
    private double yaw = -35, pitch = 25, distance;
    private Vector3D panOffset;
    private Point lastMouse;
    private bool rotating;
    private bool panning;
    private bool frontsTransparent;
    private bool frontsHidden;
    private bool colorByKind;
    /// <summary>
    /// Set by input handlers and cleared when OnRendering or UpdateCamera applies the camera.
    /// </summary>
    private bool cameraDirty;
    private IReadOnlyList<Box3D> boxes;
    private int modelCount;

    /// <summary>Jumlah kotak geometri yang dirakit.</summary>
    public int ModelCount => modelCount;

    public Viewer3DView(string title, IReadOnlyList<Box3D> boxes, Theme theme = null)
    {
        viewport = new() { ClipToBounds = true };
        // Z is the vertical axis: UpdateCamera's pitch raises the camera along Z, and the grid
        // lies flat under the lowest box in Z.
        camera = new() { FieldOfView = 40, UpDirection = new(0, 0, 1) };
        frontGroup = new();
        bodyGroup = new();
        gridVisual = new();
        frontVisual = new();
        bodyVisual = new();
        activeTheme = theme ?? Theme.Current;
        this.boxes = boxes;
        Background = activeTheme.Panel;
        ElementFactory.ApplyCrispRendering(this);
        WorkbenchChrome.Apply(this, activeTheme);
        edgeMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(28, 32, 38), true);
        ghostMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromArgb(95, 214, 178, 128), false);
        // Must run before distance and the far plane are set, because both read radius.
        ComputeBounds();
        // With a radius of 1000 the camera starts 4150 units from the target.
        distance = radius * 4.15;
        camera.NearPlaneDistance = 5;
        // The far plane at 50× radius stays beyond the largest wheel zoom of 20× radius.
        camera.FarPlaneDistance = radius * 50;
        viewport.Camera = camera;
        Model3DGroup lights = new();
        lights.Children.Add(new AmbientLight(Color.FromRgb(74, 78, 86)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(238, 234, 226), new(-0.42, 0.72, -0.82)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(76, 86, 102), new(0.68, -0.42, 0.25)));
        viewport.Children.Add(new ModelVisual3D() { Content = lights });
        viewport.Children.Add(gridVisual);
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a reload from subscribing twice.
            // Delegates for the same method on the same instance compare equal, so the removal
            // matches.
            CompositionTarget.Rendering -= new EventHandler(OnRendering);
            CompositionTarget.Rendering += new EventHandler(OnRendering);
        };
        // Rendering is a static event, so the handler is detached while the view is out of the
        // tree.
        Unloaded += (_, _) => CompositionTarget.Rendering -= new EventHandler(OnRendering);
        // The groups are built here and later refilled in place, so the visuals below keep
        // pointing at the same group objects.
        BuildModel();
        BuildGrid();
        bodyVisual.Content = bodyGroup;
        frontVisual.Content = frontGroup;
        viewport.Children.Add(bodyVisual);
        viewport.Children.Add(frontVisual);
        // Applied directly because no Rendering handler is attached until Loaded.
        UpdateCamera();
        WrapPanel toolbar = new() { Margin = new(10, 8, 10, 6) };
        toolbar.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = activeTheme.Text,
            FontFamily = activeTheme.Sans,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 14, 0),
        });
        AddToolbarButton(Localization.UiText.dxc(), new Action(ShowIsometric));
        AddToolbarButton(Localization.UiText.dxd(), new Action(ShowFront));
        AddToolbarButton(Localization.UiText.dxe(), new Action(ShowSide));
        AddToolbarButton(Localization.UiText.dxf(), new Action(ShowTop));
        // These three buttons are kept so UpdateToggleButtons can restyle them; it runs only after
        // all are assigned, since ApplyToggleStyle skips null buttons.
        transparentFrontsButton = AddToolbarButton(Localization.UiText.dxg(), new Action(ToggleTransparentFronts));
        hideFrontsButton = AddToolbarButton(Localization.UiText.dxh(), new Action(ToggleHideFronts));
        kindColorsButton = AddToolbarButton(Localization.UiText.dxi(), new Action(ToggleKindColors));
        UpdateToggleButtons();
        toolbar.Children.Add(new TextBlock
        {
            Text = Localization.UiText.dxj(),
            Foreground = activeTheme.Muted,
            FontFamily = activeTheme.Sans,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(8, 0, 0, 0),
        });
        // The mouse handlers sit on this border, and its Canvas background makes empty viewport
        // area hit-testable too.
        Border viewportBorder = new()
        {
            Background = activeTheme.Canvas,
            Child = viewport,
        };
        viewportBorder.MouseLeftButtonDown += new MouseButtonEventHandler(OnViewportLeftDown);
        viewportBorder.MouseRightButtonDown += new MouseButtonEventHandler(OnViewportRightDown);
        viewportBorder.MouseLeftButtonUp += new MouseButtonEventHandler(OnViewportLeftUp);
        viewportBorder.MouseRightButtonUp += new MouseButtonEventHandler(OnViewportRightUp);
        viewportBorder.LostMouseCapture += new MouseEventHandler(OnLostMouseCapture);
        viewportBorder.MouseMove += new MouseEventHandler(OnViewportMouseMove);
        viewportBorder.MouseWheel += new MouseWheelEventHandler(OnMouseWheel);
        DockPanel dockPanel = new();
        DockPanel.SetDock(toolbar, Dock.Top);
        dockPanel.Children.Add(toolbar);
        dockPanel.Children.Add(viewportBorder);
        Child = dockPanel;

        Button AddToolbarButton(string text, Action action)
        {
            Button button = new()
            {
                Content = text,
                Margin = new(0, 0, 6, 0),
                Padding = new(10, 3, 10, 3),
                FontFamily = activeTheme.Sans,
                FontSize = 12,
            };
            button.Click += (_, _) => action();
            toolbar.Children.Add(button);
            return button;
        }

        // Capturing the mouse keeps move events arriving while the drag leaves the border.
        void OnViewportLeftDown(object sender, MouseButtonEventArgs e)
        {
            rotating = true;
            lastMouse = e.GetPosition(viewportBorder);
            viewportBorder.CaptureMouse();
        }

        void OnViewportRightDown(object sender, MouseButtonEventArgs e)
        {
            panning = true;
            lastMouse = e.GetPosition(viewportBorder);
            viewportBorder.CaptureMouse();
        }

        void OnViewportLeftUp(object sender, MouseButtonEventArgs e)
        {
            rotating = false;
            viewportBorder.ReleaseMouseCapture();
        }

        void OnViewportRightUp(object sender, MouseButtonEventArgs e)
        {
            panning = false;
            viewportBorder.ReleaseMouseCapture();
        }

        void OnViewportMouseMove(object sender, MouseEventArgs e)
        {
            if (!rotating && !panning)
            {
                return;
            }

            // The delta is measured from the previous move event, so each step is incremental.
            var position = e.GetPosition(viewportBorder);
            var delta = position - lastMouse;
            lastMouse = position;
            if (rotating)
            {
                // 0.4 degrees per pixel. Pitch stays within ±89 so the look direction never lines
                // up with the Z up direction.
                yaw -= delta.X * 0.4;
                pitch = Math.Max(-89, Math.Min(89, pitch + delta.Y * 0.4));
            }
            else
            {
                var (right, up) = GetPanAxes();
                // Pan speed grows with zoom: at distance 4000 one pixel moves the center 5 units.
                // Dragging right shifts the center left, so the scene follows the cursor.
                var scale = distance / 800;
                panOffset += right * (-delta.X * scale) + up * (delta.Y * scale);
            }

            // Many move events within one frame add up into a single camera update.
            InvalidateCamera();
        }
    }

    private void UpdateToggleButtons()
    {
        ApplyToggleStyle(transparentFrontsButton, frontsTransparent);
        ApplyToggleStyle(hideFrontsButton, frontsHidden);
        ApplyToggleStyle(kindColorsButton, colorByKind);
    }

    /// <summary>
    /// Ganti model yang ditampilkan TANPA menutup jendelanya.
    /// </summary>
    public void RefreshModel(IReadOnlyList<Box3D> updated)
    {
        // Keeps the zoom ratio across a model change: distance 4150 over radius 1000 gives 4.15,
        // so a new radius of 2000 puts the camera at 8300. Pan offset and angles are kept.
        var zoomFactor = distance / radius;
        boxes = updated;
        ComputeBounds();
        distance = radius * zoomFactor;
        camera.FarPlaneDistance = radius * 50;
        BuildModel();
        BuildGrid();
        InvalidateCamera();
    }

    private void ComputeBounds()
    {
        // An empty list puts the target at the origin with a fixed radius, so zoom and far-plane
        // math still have a positive value.
        if (boxes.Count <= 0)
        {
            target = default;
            radius = 500;
            return;
        }
        var minX = boxes.Min(box => box.X0);
        var maxX = boxes.Max(box => box.X1);
        var minY = boxes.Min(box => box.Y0);
        var maxY = boxes.Max(box => box.Y1);
        var minZ = boxes.Min(box => box.Z0);
        var maxZ = boxes.Max(box => box.Z1);
        target = new((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        // Extents 600, 0, 800 give a diagonal of 1000 and a radius of 500. Extents 100, 100, 0
        // give about 70.7, which is raised to 200.
        radius = Math.Max(200, Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ)) / 2);
    }

    /// <summary>
    /// Presets also drop any pan and apply the camera at once instead of waiting for a frame.
    /// </summary>
    private void SetView(double newYaw, double newPitch)
    {
        yaw = newYaw;
        pitch = newPitch;
        panOffset = default;
        UpdateCamera();
    }

    private (Vector3D, Vector3D) GetPanAxes()
    {
        var lookDirection = camera.LookDirection;
        lookDirection.Normalize();
        // Right is look × Z. When looking straight up or down that product is nearly zero, so X is
        // used instead. Up is right × look, which completes an on-screen basis.
        var right = Vector3D.CrossProduct(lookDirection, new(0, 0, 1));
        if (right.Length < 1E-09)
        {
            right = new(1, 0, 0);
        }

        right.Normalize();
        var up = Vector3D.CrossProduct(right, lookDirection);
        up.Normalize();
        return (right, up);
    }

    private void InvalidateCamera()
    {
        cameraDirty = true;
    }

    private void UpdateCamera()
    {
        cameraDirty = false;
        var yawRadians = yaw * Math.PI / 180;
        var pitchRadians = pitch * Math.PI / 180;
        // A unit vector from the center toward the camera. Yaw 0, pitch 0 gives (0, -1, 0), so the
        // camera sits on negative Y. Yaw -90 gives (-1, 0, 0). Positive pitch lifts it along Z.
        Vector3D offset = new(Math.Sin(yawRadians) * Math.Cos(pitchRadians), -Math.Cos(yawRadians) * Math.Cos(pitchRadians), Math.Sin(pitchRadians));
        var center = target + panOffset;
        camera.Position = center + offset * distance;
        // The look direction points back at the center, which stays the orbit point however far
        // the camera is.
        camera.LookDirection = -offset * distance;
    }

    private void BuildGrid()
    {
        Model3DGroup grid = new();
        // Grid lines cover the boxes' X/Y extent padded by 240 on each side, or ±500 when empty,
        // and lie 0.5 below the lowest box bottom.
        var minX = (boxes.Count <= 0) ? (-500) : boxes.Min(box => box.X0) - 240;
        var maxX = (boxes.Count <= 0) ? 500 : (boxes.Max(box => box.X1) + 240);
        var minY = (boxes.Count <= 0) ? (-500) : boxes.Min(box => box.Y0) - 240;
        var maxY = (boxes.Count <= 0) ? 500 : (boxes.Max(box => box.Y1) + 240);
        var gridZ = (boxes.Count <= 0 ? 0 : boxes.Min(box => box.Z0)) - 0.5;
        const double gridStep = 200;
        BoardMeshBuilder builder = new();
        // Starts on a multiple of the step, so lines stay at fixed world positions: a minX of -130
        // starts the grid at -200.
        var x = Math.Floor(minX / gridStep) * gridStep;
        while (x <= maxX)
        {
            builder.qd(x - 0.6, minY, gridZ, x + 0.6, maxY, gridZ + 0.6, null);
            x += gridStep;
        }

        var y = Math.Floor(minY / gridStep) * gridStep;
        while (y <= maxY)
        {
            builder.qd(minX, y - 0.6, gridZ, maxX, y + 0.6, gridZ + 0.6, null);
            y += gridStep;
        }

        // The grid uses one translucent gray mesh and is added only when a model is returned.
        var geometryModel3D = builder.CreateModel(BoardMeshBuilder.CreateSolidMaterial(Color.FromArgb(45, 130, 140, 152), false), false);
        if (geometryModel3D != null)
        {
            grid.Children.Add(geometryModel3D);
        }

        gridVisual.Content = grid;
    }

    private void BuildModel()
    {
        frontGroup.Children.Clear();
        bodyGroup.Children.Clear();
        var materials = BoardMeshBuilder.BuildMaterialLookup();
        // One builder per (color, grain, front, outlined) key, so boxes that look alike become a
        // single GeometryModel3D.
        Dictionary<(Color, string, bool, bool), BoardMeshBuilder> groups = [];
        BoardMeshBuilder bodyEdges = new();
        BoardMeshBuilder frontEdges = new();
        BoardMeshBuilder bodyOutlineEdges = new();
        BoardMeshBuilder frontOutlineEdges = new();
        var count = 0;
        foreach (var box in boxes)
        {
            var isFront = box.Kind == Box3DKind.Front;
            // Hidden fronts are skipped before counting, so ModelCount covers only boxes actually
            // drawn.
            if (isFront && frontsHidden)
            {
                continue;
            }

            count++;
            Color item;
            string grain;
            // Colors come either from the material lookup by material id and kind, or from a fixed
            // color per kind with one shared grain label.
            if (!colorByKind)
            {
                (item, grain) = BoardMeshBuilder.ResolveBoardColor(box.MaterialId, box.Kind, materials, null);
            }
            else
            {
                var color = BoardMeshBuilder.GetFaceColor(box.Kind, false);
                grain = Localization.UiText.dru();
                item = color;
            }

            var outline = box.Outline;
            // A box with an outline of at least three points is drawn from that polygon with
            // profile edges. Any other box is drawn from its X/Y/Z bounds with beveled edge lines.
            if (outline != null && outline.Count >= 3)
            {
                GetGroup(item, grain, isFront, true).AddPolygon(box, outline);
                (isFront ? frontOutlineEdges : bodyOutlineEdges).AddProfileEdges(box, outline, 0.7);
            }
            else
            {
                GetGroup(item, grain, isFront, false).qd(box.X0, box.Y0, box.Z0, box.X1, box.Y1, box.Z1, box);
                (isFront ? frontEdges : bodyEdges).AddBeveledBox(box.X0, box.Y0, box.Z0, box.X1, box.Y1, box.Z1, 0.65);
            }
        }

        modelCount = count;
        foreach (var (key, group) in groups)
        {
            var (color, grain, isFront, drawOutline) = key;
            // Translucent fronts use alpha 95, and everything else stays fully opaque at 255.
            var material = isFront && frontsTransparent ? BoardMeshBuilder.CreateWoodGrainMaterial(color, grain, 95) : BoardMeshBuilder.CreateWoodGrainMaterial(color, grain, 255);
            // The flag passed on is set for outlined groups and for translucent fronts.
            var geometryModel3D = group.CreateModel(material, drawOutline || isFront && frontsTransparent);
            if (geometryModel3D != null)
            {
                (isFront ? frontGroup : bodyGroup).Children.Add(geometryModel3D);
            }
        }

        var geometryModel3D2 = bodyEdges.CreateModel(edgeMaterial, false);
        if (geometryModel3D2 != null)
        {
            bodyGroup.Children.Add(geometryModel3D2);
        }

        var geometryModel3D3 = bodyOutlineEdges.CreateModel(edgeMaterial, true);
        if (geometryModel3D3 != null)
        {
            bodyGroup.Children.Add(geometryModel3D3);
        }

        // Translucent fronts get no edge lines, so the front edge models are skipped.
        if (frontsTransparent)
        {
            return;
        }

        var geometryModel3D4 = frontEdges.CreateModel(edgeMaterial, false);
        if (geometryModel3D4 != null)
        {
            frontGroup.Children.Add(geometryModel3D4);
        }

        var geometryModel3D5 = frontOutlineEdges.CreateModel(edgeMaterial, true);
        if (geometryModel3D5 != null)
        {
            frontGroup.Children.Add(geometryModel3D5);
        }

        // Creates a builder the first time a key is seen and reuses it for every later box with
        // that key.
        BoardMeshBuilder GetGroup(Color color, string grain, bool front, bool outlined)
        {
            var key = (color, grain, front, outlined);
            if (!groups.TryGetValue(key, out var builder))
            {
                builder = new BoardMeshBuilder();
                groups[key] = builder;
            }

            return builder;
        }
    }

    private void OnRendering(object sender, EventArgs e)
    {
        // Runs every frame but rebuilds the camera only when input has marked it dirty.
        if (!cameraDirty)
        {
            return;
        }

        cameraDirty = false;
        UpdateCamera();
    }

    private void ShowIsometric()
    {
        SetView(-35, 25);
    }

    private void ShowFront()
    {
        SetView(0, 0);
    }

    private void ShowSide()
    {
        SetView(-90, 0);
    }

    /// <summary>
    /// Top uses 89 rather than 90, keeping the look direction off the Z up direction.
    /// </summary>
    private void ShowTop()
    {
        SetView(0, 89);
    }

    /// <summary>
    /// Each toggle restyles the buttons and rebuilds the geometry; the camera is left as it is.
    /// </summary>
    private void ToggleTransparentFronts()
    {
        frontsTransparent = !frontsTransparent;
        UpdateToggleButtons();
        BuildModel();
    }

    private void ToggleHideFronts()
    {
        frontsHidden = !frontsHidden;
        UpdateToggleButtons();
        BuildModel();
    }

    private void ToggleKindColors()
    {
        colorByKind = !colorByKind;
        UpdateToggleButtons();
        BuildModel();
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // If capture is lost without a button-up, both drags end, so later moves do nothing.
        rotating = (panning = false);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each notch zooms in by ×0.88 or out by ×1.14, clamped to 0.35–20× radius: with radius
        // 500 the range is 175 to 10000.
        distance = Math.Max(radius * 0.35, Math.Min(radius * 20, distance * ((e.Delta > 0) ? 0.88 : 1.14)));
        InvalidateCamera();
    }

    /// <summary>
    /// Active toggles get the teal colors and semibold text, and inactive ones get the normal
    /// chrome colors.
    /// </summary>
    private void ApplyToggleStyle(Button? button, bool active)
    {
        if (button == null)
        {
            return;
        }

        button.Background = (active ? activeTheme.TealSoft : activeTheme.Chrome);
        button.BorderBrush = (active ? activeTheme.Teal : activeTheme.Line);
        button.Foreground = (active ? activeTheme.Teal : activeTheme.Text);
        button.FontWeight = (active ? FontWeights.SemiBold : FontWeights.Normal);
    }
}
