/*
 * Renders a cabinet composer layout as a WPF 3D scene and turns mouse and keyboard input into
 * selection, camera and edit requests. UpdateScene stores the model, layout and optional host
 * boxes, rebuilds the batched board meshes only when a rounded hash of those inputs changes, then
 * redraws the selection highlight and the edit overlay; UpdateSelection redraws only the highlight
 * and overlay. Left drags orbit, right drags pan and the wheel zooms, with camera changes applied
 * at most once per rendered frame. With an edit tool active, a press on a box or an axis handle
 * starts a preview edit that a drag-release or a second click commits, firing one of the
 * subscribed callbacks rather than changing the layout itself. Hit tests map a hit mesh back to
 * its Box3D or handle axis through the boxMeshes and handleMeshes dictionaries that each rebuild
 * refills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Zennevio.Workbench;
using Zennevio.Workbench.Composer;
using UiL = Localization.UiText;

namespace AppCore;

// Fast 3D monitor for the in-work Composer: materializes every composer
// box into one ModelVisual3D and offers click-to-select + orbit.
internal sealed class CabinetViewport : Border
{
    // ---- 自定义事件 ----
    public void AddBoxSelected(Action<string> value)
    {
        // Subscribes to groupSelected, which SelectBox fires with a group id. The loop reads the
        // current delegate, builds the combined list and stores it with CompareExchange only if
        // the field still holds what was read; if another thread changed it meanwhile, the
        // returned value differs and the loop retries from that value, so concurrent subscriptions
        // are not lost.
        Action<string> current = groupSelected;
        Action<string> previous;
        do
        {
            previous = current;
            Action<string> combined = (Action<string>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref groupSelected, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from groupSelected with the same compare-and-retry loop; Delegate.Remove
    /// leaves the list as it is when the handler is not in it and yields null once the last handler
    /// goes.
    /// </summary>
    public void RemoveBoxSelected(Action<string> value)
    {
        Action<string> current = groupSelected;
        Action<string> previous;
        do
        {
            previous = current;
            Action<string> combined = (Action<string>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref groupSelected, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Despite the shared name, this overload subscribes to boxSelected, which SelectBox fires for
    /// a board; the overload is chosen by the handler's parameter types.
    /// </summary>
    public void AddBoxSelected(Action<Box3D> value)
    {
        Action<Box3D> current = boxSelected;
        Action<Box3D> previous;
        do
        {
            previous = current;
            Action<Box3D> combined = (Action<Box3D>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref boxSelected, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from boxSelected.
    /// </summary>
    public void RemoveBoxSelected(Action<Box3D> value)
    {
        Action<Box3D> current = boxSelected;
        Action<Box3D> previous;
        do
        {
            previous = current;
            Action<Box3D> combined = (Action<Box3D>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref boxSelected, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// This overload subscribes to pushPullRequested: the box, the face index 0 to 5 (low X, high
    /// X, low Y, high Y, low Z, high Z) and the same signed distance the preview uses, where
    /// positive moves the face outward.
    /// </summary>
    public void AddBoxSelected(Action<Box3D, int, double> value)
    {
        Action<Box3D, int, double> current = pushPullRequested;
        Action<Box3D, int, double> previous;
        do
        {
            previous = current;
            Action<Box3D, int, double> combined = (Action<Box3D, int, double>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref pushPullRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from pushPullRequested.
    /// </summary>
    public void RemoveBoxSelected(Action<Box3D, int, double> value)
    {
        Action<Box3D, int, double> current = pushPullRequested;
        Action<Box3D, int, double> previous;
        do
        {
            previous = current;
            Action<Box3D, int, double> combined = (Action<Box3D, int, double>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref pushPullRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// This overload subscribes to moveRequested: the box, the X, Y and Z offsets (rounded to
    /// tenths by CommitEdit, passed as entered by ApplyNumericValue) and whether the move should
    /// copy, which is true for the Copy tool or when Ctrl is held.
    /// </summary>
    public void AddBoxSelected(Action<Box3D, double, double, double, bool> value)
    {
        Action<Box3D, double, double, double, bool> current = moveRequested;
        Action<Box3D, double, double, double, bool> previous;
        do
        {
            previous = current;
            Action<Box3D, double, double, double, bool> combined = (Action<Box3D, double, double, double, bool>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref moveRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from moveRequested.
    /// </summary>
    public void RemoveBoxSelected(Action<Box3D, double, double, double, bool> value)
    {
        Action<Box3D, double, double, double, bool> current = moveRequested;
        Action<Box3D, double, double, double, bool> previous;
        do
        {
            previous = current;
            Action<Box3D, double, double, double, bool> combined = (Action<Box3D, double, double, double, bool>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref moveRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// This overload subscribes to rotateRequested, which receives the clicked or last edited box
    /// and the current rotateAxis letter.
    /// </summary>
    public void AddBoxSelected(Action<Box3D, char> value)
    {
        Action<Box3D, char> current = rotateRequested;
        Action<Box3D, char> previous;
        do
        {
            previous = current;
            Action<Box3D, char> combined = (Action<Box3D, char>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref rotateRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from rotateRequested.
    /// </summary>
    public void RemoveBoxSelected(Action<Box3D, char> value)
    {
        Action<Box3D, char> current = rotateRequested;
        Action<Box3D, char> previous;
        do
        {
            previous = current;
            Action<Box3D, char> combined = (Action<Box3D, char>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref rotateRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Subscribes to copyRequested, fired by a plain click with the Copy tool and by a Copy drag
    /// that ends with almost no offset.
    /// </summary>
    public void AddCopyRequested(Action<Box3D> value)
    {
        Action<Box3D> current = copyRequested;
        Action<Box3D> previous;
        do
        {
            previous = current;
            Action<Box3D> combined = (Action<Box3D>)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref copyRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Removes a handler from copyRequested.
    /// </summary>
    public void RemoveCopyRequested(Action<Box3D> value)
    {
        Action<Box3D> current = copyRequested;
        Action<Box3D> previous;
        do
        {
            previous = current;
            Action<Box3D> combined = (Action<Box3D>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref copyRequested, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }
    // ---- 自定义事件 ----

    private readonly Theme theme;

    /// <summary>
    /// Hosts the lights plus four ModelVisual3D layers; hit tests tell the layers apart by
    /// VisualHit rather than by their order.
    /// </summary>
    private readonly Viewport3D viewport;

    private readonly PerspectiveCamera camera;

    /// <summary>
    /// Floor, grid and every board edge line; kept apart from boxVisual so TryHitBox, which only
    /// accepts hits on boxVisual, never lands on an edge line.
    /// </summary>
    private readonly ModelVisual3D backdropVisual;

    /// <summary>
    /// Batched board meshes, one GeometryModel3D per colour, grain and polygon bucket; replaced as
    /// a whole by each BuildScene.
    /// </summary>
    private readonly ModelVisual3D boxVisual;

    /// <summary>
    /// Selection outline and the Push/Pull hover slab, rebuilt by BuildHighlight.
    /// </summary>
    private readonly ModelVisual3D highlightVisual;

    /// <summary>
    /// Edit preview, snap marker, dashed guide and the three axis handles; rebuilt by BuildOverlay,
    /// which also refills handleMeshes.
    /// </summary>
    private readonly ModelVisual3D overlayVisual;

    /// <summary>
    /// Maps each box mesh to the builder that filled it, so a hit on a mesh can be turned back into
    /// a Box3D through BoxAtVertex. Cleared at the start of each BuildScene so meshes from an older
    /// scene never match.
    /// </summary>
    private readonly Dictionary<MeshGeometry3D, BoardMeshBuilder> boxMeshes = new Dictionary<MeshGeometry3D, BoardMeshBuilder>();

    /// <summary>
    /// Maps each handle mesh in overlayVisual to its axis, 0 = X, 1 = Y, 2 = Z; HitHandle reads it.
    /// </summary>
    private readonly Dictionary<MeshGeometry3D, int> handleMeshes = new Dictionary<MeshGeometry3D, int>();

    /// <summary>
    /// Built once from the same colour and grain that BuildScene checks for, so a bucket with that
    /// look reuses this material instead of getting a new one on each rebuild.
    /// </summary>
    private readonly Material greyMaterial;

    private readonly Material floorMaterial;

    private readonly Material gridMaterial;

    private readonly Material edgeMaterial;

    private readonly Material selectionMaterial;

    private readonly Material hoverFaceMaterial;

    private readonly Material previewMaterial;

    private readonly Material snapMaterial;

    private readonly Material axisXMaterial;

    private readonly Material axisYMaterial;

    private readonly Material axisZMaterial;

    /// <summary>
    /// Centre the camera orbits around; BuildScene moves it only when the scene's centre or size
    /// changes by more than 20% of sceneRadius.
    /// </summary>
    private Point3D orbitTarget;

    /// <summary>
    /// Added to orbitTarget by right-drag panning; no scene rebuild resets it.
    /// </summary>
    private Vector3D panOffset;

    /// <summary>
    /// Half the diagonal of the scene bounds, at least 300; it sets the zoom limits, the far plane,
    /// the handle size and the distance used after a view reset.
    /// </summary>
    private double sceneRadius = 1000.0;

    /// <summary>
    /// Camera angles in degrees: yaw turns around the vertical Z axis and pitch is held between -89
    /// and 89 by OnMouseMove.
    /// </summary>
    private double yaw = -32.0;

    private double pitch = 22.0;

    /// <summary>
    /// Camera distance from the target; the wheel keeps it between 0.35 and 12 times sceneRadius.
    /// </summary>
    private double distance = 4000.0;

    /// <summary>
    /// Previous mouse position, so orbit and pan apply only the change since the last move.
    /// </summary>
    private Point lastMouse;

    /// <summary>
    /// Position at the button press; drags measure their total offset from here, and moving more
    /// than 4 pixels away marks the gesture as dragged.
    /// </summary>
    private Point pressPoint;

    private bool orbiting;

    private bool panning;

    private bool dragged;

    /// <summary>
    /// Set from ClickCount on press; a double click selects the board rather than its group.
    /// </summary>
    private bool doubleClick;

    /// <summary>
    /// Set by orbit, pan and zoom so OnRendering updates the camera at most once per frame however
    /// many mouse events arrive.
    /// </summary>
    private bool cameraDirty;

    /// <summary>
    /// When true, boards are coloured by kind through GetFaceColor instead of by material; it is
    /// part of the scene hash.
    /// </summary>
    private bool whiteModel;

    /// <summary>
    /// True while OnLeftButtonUp releases capture, so the LostMouseCapture that the release raises
    /// does not cancel the edit being armed or committed.
    /// </summary>
    private bool releasing;

    /// <summary>
    /// Scene depth along Y from the last UpdateScene, reused by selection updates so layout Y is
    /// flipped the same way.
    /// </summary>
    private double sceneDepth;

    /// <summary>
    /// Hash of the inputs behind the current meshes; hasScene stays false until the first build, so
    /// that build runs whatever the first hash is.
    /// </summary>
    private ulong sceneHash;

    private bool hasScene;

    private ComposerModel model;

    private ComposerLayoutResult layout;

    /// <summary>
    /// When non-empty these boxes replace the per-place carcasses; null or empty draws carcasses,
    /// side panels and kicks from the layout.
    /// </summary>
    private IReadOnlyList<Box3D> hostBoxes;

    /// <summary>
    /// Selected group id; ignored for the outline while selectedBox is set.
    /// </summary>
    private string selectedId;

    private Box3D selectedBox;

    private Button whiteModelButton;

    private EditTool3D activeTool = EditTool3D.Select;

    /// <summary>
    /// Axis letter sent with rotate requests and shown as the active letter button.
    /// </summary>
    private char rotateAxis = 'Z';

    /// <summary>
    /// True from BeginEdit until CancelEdit, while a preview of editBox is shown.
    /// </summary>
    private bool editing;

    /// <summary>
    /// Set when a press and release without a drag leave the edit open; the next left click commits
    /// it, a right click cancels it, and losing capture keeps it.
    /// </summary>
    private bool editArmed;

    private Box3D editBox;

    private Box3D hoverBox;

    /// <summary>
    /// Face index 0 to 5 in low X, high X, low Y, high Y, low Z, high Z order, or -1 when no face
    /// applies; face / 2 is the axis and an odd index is the high side.
    /// </summary>
    private int editFace = -1;

    private int hoverFace = -1;

    /// <summary>
    /// Axis of the handle that started a Move or Copy edit, or the locked axis at its start; -1
    /// lets the drag pick an axis.
    /// </summary>
    private int editAxis = -1;

    /// <summary>
    /// Axis locked with the arrow keys, -1 when free; it overrides editAxis in drags and typed
    /// values and is cleared whenever the tool changes.
    /// </summary>
    private int lockedAxis = -1;

    /// <summary>
    /// Signed face offset of the Push/Pull preview, positive outward.
    /// </summary>
    private double pushDistance;

    /// <summary>
    /// Offset of the Move/Copy preview; only one component is non-zero because every path that sets
    /// it does so along a single axis.
    /// </summary>
    private Vector3D moveOffset;

    /// <summary>
    /// Snapped point on the hovered box and the point on the edited box it lines up with; drawn as
    /// a marker and dashed line, null when the drag is not snapping.
    /// </summary>
    private Point3D? snapPoint;

    private Point3D? anchorPoint;

    /// <summary>
    /// Box and face of the most recent edit; they outlive CancelEdit so a value typed after the
    /// preview ends still applies to them.
    /// </summary>
    private Box3D lastEditBox;

    private int lastEditFace = -1;

    /// <summary>
    /// Digits typed straight into the viewport; while non-empty, mouse moves stop updating the
    /// preview.
    /// </summary>
    private string typedValue = UiL.cvj();

    private readonly Dictionary<EditTool3D, Button> toolButtons = new Dictionary<EditTool3D, Button>();

    private readonly Dictionary<char, Button> axisButtons = new Dictionary<char, Button>();

    private readonly WrapPanel axisPanel;

    private readonly TextBlock hintText;

    private readonly TextBlock toolStatusText;

    private readonly TextBox valueBox;

    private readonly Border inputSurface;

    /// <summary>
    /// Handler lists behind the Add and Remove methods above, invoked with ?. so nothing happens
    /// without subscribers.
    /// </summary>
    private Action<string> groupSelected;

    private Action<Box3D> boxSelected;

    private Action<Box3D, int, double> pushPullRequested;

    private Action<Box3D, double, double, double, bool> moveRequested;

    private Action<Box3D, char> rotateRequested;

    private Action<Box3D> copyRequested;

    public static readonly Color WoodColor = Color.FromRgb(212, 178, 134);

    public static readonly Color BlueColor = Color.FromRgb(166, 192, 212);

    public static readonly Color CreamColor = Color.FromRgb(232, 216, 188);

    public static readonly Color SandColor = Color.FromRgb(216, 196, 166);

    public EditTool3D ActiveTool => activeTool;

    /// <summary>
    /// Only a real change restyles the toggle and, once a scene exists, re-runs UpdateScene;
    /// whiteModel is part of the scene hash, so that run rebuilds the meshes.
    /// </summary>
    public bool WhiteModel
    {
        get
        {
            return whiteModel;
        }
        set
        {
            if (whiteModel != value)
            {
                whiteModel = value;
                RefreshToolButtons();
                if (model != null && layout != null)
                {
                    UpdateScene(model, layout, selectedId, hostBoxes, selectedBox);
                }
            }
        }
    }

    /// <summary>
    /// Number of boxes the last BuildScene drew: host boxes, or carcasses with their side panels
    /// and kicks, plus auto boards and free boards; door and drawer lines are not counted.
    /// </summary>
    public int ModelCount { get; private set; }

    /// <summary>
    /// Applies at most one camera update per rendered frame, however many input events set
    /// cameraDirty since the last one.
    /// </summary>
    private void OnRendering(object sender, EventArgs e)
    {
        if (cameraDirty)
        {
            cameraDirty = false;
            UpdateCamera();
        }
    }

    /// <summary>
    /// The child text and value controls are created before anything else because the SetActiveTool
    /// call at the end reaches inputSurface, the tool buttons and the status text.
    /// </summary>
    public CabinetViewport(Theme theme)
    {
        axisPanel = new WrapPanel
        {
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            Visibility = Visibility.Collapsed
        };
        hintText = new TextBlock
        {
            FontSize = 11.0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
            Visibility = Visibility.Collapsed
        };
        toolStatusText = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
        };
        valueBox = new TextBox
        {
            Width = 78.0,
            Height = 22.0,
            FontSize = 11.5,
            Padding = new Thickness(5.0, 1.0, 5.0, 1.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        this.theme = theme;
        base.Background = theme.Canvas;
        base.Focusable = true;
        WorkbenchChrome.Apply(this, theme);
        viewport = new Viewport3D
        {
            ClipToBounds = true
        };
        // Z is the up axis for the whole scene, matching GetScreenAxes and UpdateCamera; the far
        // plane is set per scene in BuildScene.
        camera = new PerspectiveCamera
        {
            FieldOfView = 40.0,
            NearPlaneDistance = 5.0,
            UpDirection = new Vector3D(0.0, 0.0, 1.0)
        };
        viewport.Camera = camera;
        backdropVisual = new ModelVisual3D();
        boxVisual = new ModelVisual3D();
        highlightVisual = new ModelVisual3D();
        overlayVisual = new ModelVisual3D();
        greyMaterial = BoardMeshBuilder.CreateWoodGrainMaterial(Color.FromRgb(126, 136, 144), UiL.drv(), 255);
        // The floor colour follows the theme brightness read once here; the field is readonly, so
        // a later theme change does not recolour it.
        floorMaterial = BoardMeshBuilder.CreateSolidMaterial(IsDarkTheme() ? Color.FromRgb(36, 40, 46) : Color.FromRgb(226, 230, 234), false);
        gridMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromArgb(40, 135, 145, 158), false);
        edgeMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(28, 32, 38), true);
        selectionMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(59, 130, 246), true);
        hoverFaceMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromArgb(110, 45, 212, 191), true);
        previewMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromArgb(90, 56, 189, 248), true);
        snapMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(236, 72, 153), true);
        axisXMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(239, 68, 68), true);
        axisYMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(34, 197, 94), true);
        axisZMaterial = BoardMeshBuilder.CreateSolidMaterial(Color.FromRgb(59, 130, 246), true);
        Model3DGroup lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(74, 78, 86)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(238, 234, 226), new Vector3D(-0.42, 0.72, -0.82)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(76, 86, 102), new Vector3D(0.68, -0.42, 0.25)));
        viewport.Children.Add(new ModelVisual3D
        {
            Content = lights
        });
        viewport.Children.Add(backdropVisual);
        viewport.Children.Add(boxVisual);
        viewport.Children.Add(highlightVisual);
        viewport.Children.Add(overlayVisual);
        // CompositionTarget.Rendering is a static event, so the handler is attached only while
        // loaded; removing before adding keeps a repeated Loaded from subscribing twice.
        Loaded += (sender, e) =>
        {
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
        };
        Unloaded += (sender, e) => CompositionTarget.Rendering -= OnRendering;
        // A transparent background makes the whole area receive mouse input, including the empty
        // space around the model where orbiting starts.
        inputSurface = new Border
        {
            Background = Brushes.Transparent,
            Child = viewport
        };
        inputSurface.MouseLeftButtonDown += OnLeftButtonDown;
        inputSurface.MouseLeftButtonUp += OnLeftButtonUp;
        inputSurface.MouseRightButtonDown += OnRightButtonDown;
        inputSurface.MouseRightButtonUp += OnRightButtonUp;
        inputSurface.LostMouseCapture += OnLostMouseCapture;
        inputSurface.MouseMove += OnMouseMove;
        inputSurface.MouseWheel += OnMouseWheel;
        // Preview events on the outer control see shortcut and digit keys before child controls
        // such as the toolbar do; both handlers step aside while valueBox has focus.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewTextInput += OnPreviewTextInput;
        DockPanel topBar = new DockPanel
        {
            Margin = new Thickness(10.0, 8.0, 10.0, 0.0),
            VerticalAlignment = VerticalAlignment.Top
        };
        WrapPanel legend = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        legend.Children.Add(BuildLegendItem(WoodColor, UiL.eou()));
        legend.Children.Add(BuildLegendItem(BlueColor, UiL.eov()));
        legend.Children.Add(BuildLegendItem(CreamColor, UiL.eow()));
        legend.Children.Add(BuildLegendItem(SandColor, UiL.eox()));
        DockPanel.SetDock(legend, Dock.Left);
        FrameworkElement toolbar = BuildToolbar();
        toolbar.HorizontalAlignment = HorizontalAlignment.Right;
        topBar.Children.Add(legend);
        topBar.Children.Add(toolbar);
        DockPanel bottomBar = new DockPanel
        {
            Margin = new Thickness(10.0, 0.0, 10.0, 8.0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        UIElement valuePanel = BuildValuePanel();
        DockPanel.SetDock(valuePanel, Dock.Right);
        TextBlock helpText = new TextBlock
        {
            Text = UiL.eoy(),
            Foreground = theme.Dim,
            FontFamily = theme.Sans,
            FontSize = 11.0,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        bottomBar.Children.Add(valuePanel);
        bottomBar.Children.Add(helpText);
        // The bars lie over inputSurface in one Grid cell; the legend and help text are not
        // hit-testable, so clicks on them reach the viewport.
        Grid grid = new Grid();
        grid.Children.Add(inputSurface);
        grid.Children.Add(topBar);
        grid.Children.Add(bottomBar);
        base.Child = grid;
        // Sets the button styles, cursor and status text for the Select tool.
        SetActiveTool(EditTool3D.Select);
    }

    /// <summary>
    /// Local functions share buttonPanel; the axis letter buttons go into axisPanel, which
    /// RefreshToolButtons shows only for the Rotate tool.
    /// </summary>
    private FrameworkElement BuildToolbar()
    {
        Border border = new Border
        {
            Background = theme.Chrome,
            BorderBrush = theme.Line,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(5.0),
            Padding = new Thickness(4.0, 3.0, 4.0, 3.0)
        };
        WrapPanel buttonPanel = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        AddToolButton(EditTool3D.Select, UiL.eoz(), UiL.epa());
        AddToolButton(EditTool3D.PushPull, UiL.epb(), UiL.epc());
        AddToolButton(EditTool3D.Move, UiL.epd(), UiL.epe());
        AddToolButton(EditTool3D.Rotate, UiL.epf(), UiL.epg());
        AddToolButton(EditTool3D.Copy, UiL.eph(), UiL.epi());
        AddLetterButton('Z');
        AddLetterButton('X');
        AddLetterButton('Y');
        buttonPanel.Children.Add(axisPanel);
        whiteModelButton = new Button
        {
            Content = UiL.dxi(),
            ToolTip = UiL.epj(),
            FontFamily = theme.Sans,
            FontSize = 11.5,
            Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
            Margin = new Thickness(6.0, 0.0, 2.0, 0.0),
            BorderThickness = new Thickness(1.0),
            Cursor = Cursors.Hand
        };
        whiteModelButton.Click += ToggleWhiteModel;
        buttonPanel.Children.Add(whiteModelButton);
        border.Child = buttonPanel;
        return border;

        void AddToolButton(EditTool3D tool, string label, string tip)
        {
            Button button = new Button
            {
                Content = label,
                ToolTip = tip,
                FontFamily = theme.Sans,
                FontSize = 11.5,
                Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
                Margin = new Thickness(2.0, 0.0, 2.0, 0.0),
                BorderThickness = new Thickness(1.0),
                Cursor = Cursors.Hand
            };
            // Focus returns keyboard focus to the viewport so shortcut keys keep working after a
            // button click.
            button.Click += (sender, e) =>
            {
                SetActiveTool(tool);
                Focus();
            };
            toolButtons[tool] = button;
            buttonPanel.Children.Add(button);
        }

        void AddLetterButton(char letter)
        {
            Button button = new Button
            {
                Content = letter + UiL.flr(),
                FontFamily = theme.Mono,
                FontSize = 11.0,
                Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
                Margin = new Thickness(1.0, 0.0, 1.0, 0.0),
                BorderThickness = new Thickness(1.0)
            };
            // Only the stored letter and the button styles change; later rotate requests use the
            // new letter.
            button.Click += (sender, e) =>
            {
                rotateAxis = letter;
                RefreshToolButtons();
            };
            axisButtons[letter] = button;
            axisPanel.Children.Add(button);
        }

        void ToggleWhiteModel(object sender, RoutedEventArgs e)
        {
            WhiteModel = !WhiteModel;
            Focus();
        }
    }

    /// <summary>
    /// Styles the hint, status and value fields created in the constructor and stacks them;
    /// valueBox gets its own key handler so Enter or Space applies the number written in it.
    /// </summary>
    private UIElement BuildValuePanel()
    {
        hintText.Foreground = theme.Teal;
        hintText.FontFamily = theme.Sans;
        toolStatusText.Foreground = theme.Muted;
        toolStatusText.FontFamily = theme.Sans;
        valueBox.Background = theme.Background;
        valueBox.Foreground = theme.Text;
        valueBox.BorderBrush = theme.Line;
        valueBox.FontFamily = theme.Mono;
        valueBox.ToolTip = UiL.epk();
        valueBox.PreviewKeyDown += OnValueBoxKeyDown;
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        stackPanel.Children.Add(hintText);
        stackPanel.Children.Add(toolStatusText);
        stackPanel.Children.Add(valueBox);
        return new Border
        {
            Background = theme.Chrome,
            BorderBrush = theme.Line,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(4.0),
            Padding = new Thickness(8.0, 3.0, 6.0, 3.0),
            Child = stackPanel
        };
    }

    /// <summary>
    /// Switching tools always drops any open edit and the axis lock first, then restyles and
    /// redraws the highlight and overlay, which show hover slabs and handles only for the matching
    /// tool. Before the first UpdateScene there is no layout and the highlight redraw is skipped.
    /// </summary>
    public void SetActiveTool(EditTool3D tool)
    {
        CancelEdit();
        activeTool = tool;
        lockedAxis = -1;
        RefreshToolButtons();
        SetHint(null);
        if (layout != null)
        {
            BuildHighlight(layout, selectedId, selectedBox, sceneDepth);
        }
    }

    /// <summary>
    /// Marks the active tool, the current rotate axis and the white-model toggle; the cursor is a
    /// cross for every editing tool.
    /// </summary>
    private void RefreshToolButtons()
    {
        foreach (KeyValuePair<EditTool3D, Button> item in toolButtons)
        {
            bool active = item.Key == activeTool;
            item.Value.Background = (active ? theme.TealSoft : Brushes.Transparent);
            item.Value.BorderBrush = (active ? theme.Teal : theme.LineSoft);
            item.Value.Foreground = (active ? theme.Teal : theme.Text);
            item.Value.FontWeight = (active ? FontWeights.SemiBold : FontWeights.Normal);
        }
        axisPanel.Visibility = ((activeTool == EditTool3D.Rotate) ? Visibility.Visible : Visibility.Collapsed);
        foreach (KeyValuePair<char, Button> item in axisButtons)
        {
            bool active = item.Key == rotateAxis;
            item.Value.Background = (active ? theme.TealSoft : Brushes.Transparent);
            item.Value.BorderBrush = (active ? theme.Teal : theme.LineSoft);
            item.Value.Foreground = (active ? theme.Teal : theme.Text);
        }
        // Guarded because whiteModelButton is assigned inside BuildToolbar rather than where it is
        // declared.
        if (whiteModelButton != null)
        {
            whiteModelButton.Background = (whiteModel ? theme.TealSoft : Brushes.Transparent);
            whiteModelButton.BorderBrush = (whiteModel ? theme.Teal : theme.LineSoft);
            whiteModelButton.Foreground = (whiteModel ? theme.Teal : theme.Text);
            whiteModelButton.FontWeight = (whiteModel ? FontWeights.SemiBold : FontWeights.Normal);
        }
        inputSurface.Cursor = ((ActiveTool == EditTool3D.Select) ? Cursors.Arrow : Cursors.Cross);
    }

    /// <summary>
    /// The status text always follows the active tool; a null or empty hint hides the hint field
    /// instead of showing it blank.
    /// </summary>
    private void SetHint(string hint = null)
    {
        toolStatusText.Text = activeTool switch
        {
            EditTool3D.PushPull => UiL.epl(),
            EditTool3D.Move => UiL.epm(),
            EditTool3D.Rotate => UiL.epn() + rotateAxis + UiL.epo(),
            EditTool3D.Copy => UiL.epp(),
            _ => UiL.epq(),
        };
        if (string.IsNullOrEmpty(hint))
        {
            hintText.Text = UiL.cvj();
            hintText.Visibility = Visibility.Collapsed;
        }
        else
        {
            hintText.Text = hint;
            hintText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// One legend entry: a 10-pixel colour swatch followed by its label.
    /// </summary>
    private UIElement BuildLegendItem(Color color, string label)
    {
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
        };
        stackPanel.Children.Add(new Border
        {
            Width = 10.0,
            Height = 10.0,
            Background = new SolidColorBrush(color),
            BorderBrush = theme.Line,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(2.0),
            Margin = new Thickness(0.0, 0.0, 5.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        });
        stackPanel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = theme.Muted,
            FontFamily = theme.Sans,
            FontSize = 11.0,
            VerticalAlignment = VerticalAlignment.Center
        });
        return stackPanel;
    }

    /// <summary>
    /// Stores the inputs for later redraws and rebuilds the board meshes only when ComputeSceneHash
    /// changes, so pure selection changes stay cheap. The highlight is always redrawn and the
    /// camera is moved at once rather than on the next frame.
    /// </summary>
    public void UpdateScene(ComposerModel model, ComposerLayoutResult layout, string selectedId, IReadOnlyList<Box3D> hostBoxes, Box3D selectedBox = null)
    {
        // Depth is the larger of WallGap plus TotalDepth and the deepest place edge (0 with no
        // places). Example: WallGap 50, TotalDepth 560 and one place with Y 0, Depth 600 give 610.
        // Every layout Y is flipped against this value.
        double depth = Math.Max(model.WallGap + model.TotalDepth, layout.Places.Select((ComposerPlace place) => place.Y + place.Depth).DefaultIfEmpty(0.0).Max());
        sceneDepth = depth;
        this.model = model;
        this.layout = layout;
        this.hostBoxes = hostBoxes;
        this.selectedId = selectedId;
        this.selectedBox = selectedBox;
        ulong hash = ComputeSceneHash(model, layout, hostBoxes, whiteModel);
        if (!hasScene || hash != sceneHash)
        {
            BuildScene(model, layout, hostBoxes, depth);
            sceneHash = hash;
            hasScene = true;
        }
        BuildHighlight(layout, selectedId, selectedBox, depth);
        UpdateCamera();
    }

    /// <summary>
    /// Redraws highlight and overlay only; meshes, hash and sceneDepth from the last UpdateScene
    /// are reused, so the depth used for the outline is the one that scene was built with.
    /// </summary>
    public void UpdateSelection(ComposerLayoutResult layout, string selectedId, Box3D selectedBox = null)
    {
        this.layout = layout;
        this.selectedId = selectedId;
        this.selectedBox = selectedBox;
        BuildHighlight(layout, selectedId, selectedBox, sceneDepth);
    }

    /// <summary>
    /// Rebuilds the box and backdrop visuals from scratch: host boxes or layout places, then auto
    /// boards and free boards, each routed into a bucket builder and given a beveled edge frame.
    /// Buckets then become models registered in boxMeshes for hit testing, the floor and grid are
    /// rebuilt, and the orbit is recentred when the scene moved or resized noticeably.
    /// </summary>
    private void BuildScene(ComposerModel model, ComposerLayoutResult layout, IReadOnlyList<Box3D> hostBoxes, double depth)
    {
        boxMeshes.Clear();
        IReadOnlyDictionary<string, Zennevio.Workbench.Admin.BoardMaterial> materials = BoardMeshBuilder.BuildMaterialLookup();
        Model3DGroup boxGroup = new Model3DGroup();
        BoardMeshBuilder edges = new BoardMeshBuilder();
        BoardMeshBuilder profileEdges = new BoardMeshBuilder();
        // Boards are batched by colour, grain and polygon flag, so each distinct look becomes one
        // GeometryModel3D instead of one per board.
        Dictionary<(Color Color, string Grain, bool Polygon), BoardMeshBuilder> buckets = new Dictionary<(Color, string, bool), BoardMeshBuilder>();
        int count = 0;
        // Host boxes, when given, stand in for the whole per-place drawing below, including side
        // panels, kicks and door lines.
        if (hostBoxes != null && hostBoxes.Count > 0)
        {
            foreach (Box3D item in hostBoxes)
            {
                Box3D box = item;
                // Boxes without a group are tagged with the first place whose outer X range and Z
                // range, widened by 5, contain the box centre, so clicking them selects that
                // group. Example: a centre at X 300, Z 400 inside a place spanning X 0..600 and Z
                // 0..720 takes its GroupId. Only the tag copy changes; geometry and colour still
                // come from item.
                if (string.IsNullOrEmpty(box.GroupId))
                {
                    double centerX = (item.X0 + item.X1) / 2.0;
                    double centerZ = (item.Z0 + item.Z1) / 2.0;
                    ComposerPlace owner = layout.Places.FirstOrDefault((ComposerPlace place) => centerX >= place.OuterX - 5.0 && centerX <= place.OuterRight + 5.0 && centerZ >= place.Z - 5.0 && centerZ <= place.Top + 5.0);
                    if (owner != null)
                    {
                        box = item with
                        {
                            GroupId = owner.GroupId
                        };
                    }
                }
                string grain;
                Color color;
                if (!whiteModel)
                {
                    (color, grain) = BoardMeshBuilder.ResolveBoardColor(item.MaterialId, item.Kind, materials, null);
                }
                else
                {
                    color = BoardMeshBuilder.GetFaceColor(item.Kind, false);
                    grain = UiL.dru();
                }
                IReadOnlyList<Point> outline = item.Outline;
                // With three or more outline points the board is drawn from its outline through
                // AddPolygon with profile edges; anything less falls back to the axis-aligned box.
                if (outline != null && outline.Count >= 3)
                {
                    Bucket(color, grain, true).AddPolygon(box, outline);
                    profileEdges.AddProfileEdges(item, outline, 0.7);
                }
                else
                {
                    Bucket(color, grain, false).AddBox(item.X0, item.Y0, item.Z0, item.X1, item.Y1, item.Z1, box);
                    edges.AddBeveledBox(item.X0, item.Y0, item.Z0, item.X1, item.Y1, item.Z1, 0.65);
                }
                count++;
            }
        }
        else
        {
            foreach (ComposerPlace place in layout.Places)
            {
                // A place without a matching group still draws, named by its group id, and gets no
                // door lines.
                ComposerGroup group = model.Find(place.GroupId);
                Color fillColor;
                // The kind colour is handed to ResolveBoardColor as its last argument; white model
                // mode does not use it.
                switch (place.Kind)
                {
                    case ComposerKind.Base:
                        fillColor = WoodColor;
                        break;
                    case ComposerKind.Wall:
                        fillColor = BlueColor;
                        break;
                    default:
                        fillColor = CreamColor;
                        break;
                }
                Color carcassColor;
                string carcassGrain;
                if (!whiteModel)
                {
                    (carcassColor, carcassGrain) = BoardMeshBuilder.ResolveBoardColor(group?.MaterialId, Box3DKind.Carcass, materials, fillColor);
                }
                else
                {
                    carcassColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Carcass, false);
                    carcassGrain = UiL.dru();
                }
                // FlipY turns layout Y into scene Y as depth - Y - Depth. Example: depth 610,
                // place Y 0 and Depth 560 give y 50, so the carcass spans Y 50..610.
                double y = FlipY(place.Y, place.Depth);
                Box3D carcass = new Box3D(place.X, y, place.Z, place.X + place.Width, y + place.Depth, place.Top, group?.Name ?? place.GroupId, Box3DKind.Carcass, 'Z', null, place.GroupId, UiL.epr(), false, group?.MaterialId);
                Bucket(carcassColor, carcassGrain, false).AddBox(place.X, y, place.Z, place.X + place.Width, y + place.Depth, place.Top, carcass);
                edges.AddBeveledBox(place.X, y, place.Z, place.X + place.Width, y + place.Depth, place.Top, 0.65);
                count++;
                // Side panels fill the gap between the outer and inner X edges: the left one from
                // OuterX to X, the right one from X + Width to OuterRight.
                if (place.PanelLeft > 0.0)
                {
                    Box3D leftPanel = new Box3D(place.OuterX, y, place.Z, place.X, y + place.Depth, place.Top, UiL.eps(), Box3DKind.Carcass, 'Z', null, place.GroupId, UiL.ept(), false, group?.MaterialId);
                    Color panelColor;
                    string panelGrain;
                    if (!whiteModel)
                    {
                        panelColor = SandColor;
                        panelGrain = UiL.drq();
                    }
                    else
                    {
                        panelColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Carcass, false);
                        panelGrain = UiL.dru();
                    }
                    Bucket(panelColor, panelGrain, false).AddBox(leftPanel.X0, leftPanel.Y0, leftPanel.Z0, leftPanel.X1, leftPanel.Y1, leftPanel.Z1, leftPanel);
                    edges.AddBeveledBox(leftPanel.X0, leftPanel.Y0, leftPanel.Z0, leftPanel.X1, leftPanel.Y1, leftPanel.Z1, 0.65);
                    count++;
                }
                if (place.PanelRight > 0.0)
                {
                    Box3D rightPanel = new Box3D(place.X + place.Width, y, place.Z, place.OuterRight, y + place.Depth, place.Top, UiL.epu(), Box3DKind.Carcass, 'Z', null, place.GroupId, UiL.epv(), false, group?.MaterialId);
                    Color panelColor;
                    string panelGrain;
                    if (!whiteModel)
                    {
                        panelColor = SandColor;
                        panelGrain = UiL.drq();
                    }
                    else
                    {
                        panelColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Carcass, false);
                        panelGrain = UiL.dru();
                    }
                    Bucket(panelColor, panelGrain, false).AddBox(rightPanel.X0, rightPanel.Y0, rightPanel.Z0, rightPanel.X1, rightPanel.Y1, rightPanel.Z1, rightPanel);
                    edges.AddBeveledBox(rightPanel.X0, rightPanel.Y0, rightPanel.Z0, rightPanel.X1, rightPanel.Y1, rightPanel.Z1, 0.65);
                    count++;
                }
                // A continuous kick is drawn under every non-wall place. It starts KickSetback
                // behind the carcass's low-Y face and is at most 18 deep, never past the carcass
                // depth. Example: y 50, setback 50, depth 560 give Y 100..118, from Z up to Z +
                // KickHeight.
                if (place.Kind != ComposerKind.Wall && model.ContinuousKick && model.KickHeight > 1.0)
                {
                    double kickFront = y + model.KickSetback;
                    double kickBack = Math.Min(y + place.Depth, kickFront + 18.0);
                    Box3D kick = new Box3D(place.OuterX, kickFront, place.Z, place.OuterRight, kickBack, place.Z + model.KickHeight, UiL.epw(), Box3DKind.Front, 'Z', null, place.GroupId, UiL.egg(), false, null);
                    Color kickColor;
                    string kickGrain;
                    if (!whiteModel)
                    {
                        (kickColor, kickGrain) = BoardMeshBuilder.ResolveBoardColor(group?.DoorMaterialId ?? group?.MaterialId, Box3DKind.Front, materials, null);
                    }
                    else
                    {
                        kickColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Front, false);
                        kickGrain = UiL.dru();
                    }
                    Bucket(kickColor, kickGrain, false).AddBox(kick.X0, kick.Y0, kick.Z0, kick.X1, kick.Y1, kick.Z1, kick);
                    edges.AddBeveledBox(kick.X0, kick.Y0, kick.Z0, kick.X1, kick.Y1, kick.Z1, 0.65);
                    count++;
                }
                // Door and drawer lines are skipped for places without a group or 60 or less wide
                // or high.
                if (group == null || place.Width <= 60.0 || place.Height <= 60.0)
                {
                    continue;
                }
                double lineWidth = 1.0;
                if (group.Door == ComposerDoor.Double)
                {
                    double middle = place.X + place.Width / 2.0;
                    // A double door gets one 1-wide vertical bar 0.8 in front of the low-Y face,
                    // centred in X and inset 4 at top and bottom.
                    edges.AddBox(middle - lineWidth / 2.0, y - 0.8, place.Z + 4.0, middle + lineWidth / 2.0, y, place.Top - 4.0, null);
                }
                else
                {
                    if (group.Door != ComposerDoor.Drawer)
                    {
                        continue;
                    }
                    // Drawer count is Height / 220 clamped to 2..5, with a seam bar between each
                    // pair. Example: height 700 gives 3 drawers and seams at Z + 233.3 and Z +
                    // 466.7; height 300 still gives 2 and one seam at the middle.
                    int drawers = Math.Max(2, Math.Min(5, (int)(place.Height / 220.0)));
                    for (int j = 1; j < drawers; j++)
                    {
                        double seam = place.Z + place.Height * j / drawers;
                        edges.AddBox(place.X + 4.0, y - 0.8, seam - lineWidth / 2.0, place.X + place.Width - 4.0, y, seam + lineWidth / 2.0, null);
                    }
                }
            }
        }
        // Auto boards are drawn in both modes and tagged with their BoardId; ids starting with the
        // prefix from UiL.epx get the grey colour and the same grain greyMaterial was built from.
        foreach (ComposerBoardPlace autoBoard in layout.AutoBoards)
        {
            double y = FlipY(autoBoard.Y, autoBoard.Depth);
            bool isMetal = autoBoard.BoardId.StartsWith(UiL.epx(), StringComparison.Ordinal);
            Box3D board = new Box3D(autoBoard.X, y, autoBoard.Z, autoBoard.X + autoBoard.Width, y + autoBoard.Depth, autoBoard.Z + autoBoard.Height, autoBoard.Side, Box3DKind.Carcass, 'Z', null, null, autoBoard.BoardId, true, null);
            Color boardColor;
            string boardGrain;
            if (!whiteModel)
            {
                if (!isMetal)
                {
                    boardColor = SandColor;
                    boardGrain = UiL.drq();
                }
                else
                {
                    boardColor = Color.FromRgb(126, 136, 144);
                    boardGrain = UiL.drv();
                }
            }
            else
            {
                boardColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Carcass, isMetal);
                boardGrain = UiL.dru();
            }
            Bucket(boardColor, boardGrain, false).AddBox(board.X0, board.Y0, board.Z0, board.X1, board.Y1, board.Z1, board);
            edges.AddBeveledBox(board.X0, board.Y0, board.Z0, board.X1, board.Y1, board.Z1, 0.65);
            count++;
        }
        // Each free board looks up its FreeBoard for name and material; a missing entry falls back
        // to the BoardId as the name.
        foreach (ComposerBoardPlace boardPlace in layout.Boards)
        {
            double y = FlipY(boardPlace.Y, boardPlace.Depth);
            FreeBoard freeBoard = model.FindBoard(boardPlace.BoardId);
            string boardGrain;
            Color boardColor;
            if (!whiteModel)
            {
                (boardColor, boardGrain) = BoardMeshBuilder.ResolveBoardColor(freeBoard?.MaterialId, Box3DKind.Carcass, materials, SandColor);
            }
            else
            {
                boardColor = BoardMeshBuilder.GetFaceColor(Box3DKind.Carcass, false);
                boardGrain = UiL.dru();
            }
            Box3D board = new Box3D(boardPlace.X, y, boardPlace.Z, boardPlace.X + boardPlace.Width, y + boardPlace.Depth, boardPlace.Z + boardPlace.Height, freeBoard?.Name ?? boardPlace.BoardId, Box3DKind.Carcass, 'Z', null, null, boardPlace.BoardId, true, freeBoard?.MaterialId);
            Bucket(boardColor, boardGrain, false).AddBox(board.X0, board.Y0, board.Z0, board.X1, board.Y1, board.Z1, board);
            edges.AddBeveledBox(board.X0, board.Y0, board.Z0, board.X1, board.Y1, board.Z1, 0.65);
            count++;
        }
        // Each bucket becomes one model; only buckets whose builder recorded box ranges are
        // registered in boxMeshes, so geometry without ranges cannot be picked.
        foreach (KeyValuePair<(Color Color, string Grain, bool Polygon), BoardMeshBuilder> bucket in buckets)
        {
            (Color bucketColor, string bucketGrain, bool polygon) = bucket.Key;
            // The bucket with greyMaterial's colour and grain reuses that material unless white
            // model mode is on or it holds polygons; every other bucket gets a newly built
            // material.
            Material material = (!whiteModel && bucketColor == Color.FromRgb(126, 136, 144) && bucketGrain == UiL.drv() && !polygon) ? greyMaterial : BoardMeshBuilder.CreateWoodGrainMaterial(bucketColor, bucketGrain, 255);
            GeometryModel3D geometryModel = bucket.Value.CreateModel(material, polygon);
            if (geometryModel != null)
            {
                boxGroup.Children.Add(geometryModel);
                if (geometryModel.Geometry is MeshGeometry3D mesh && bucket.Value.Ranges.Count > 0)
                {
                    boxMeshes[mesh] = bucket.Value;
                }
            }
        }
        boxVisual.Content = boxGroup;
        Model3DGroup backdrop = new Model3DGroup();
        BoardMeshBuilder floor = new BoardMeshBuilder();
        BoardMeshBuilder gridLines = new BoardMeshBuilder();
        // Floor and grid are sized from the total length (at least 500) and the depth and reach
        // beyond the model on every side.
        double span = Math.Max(500.0, model.TotalLength);
        floor.AddBox(-span * 0.12, -model.TotalDepth * 0.45, -6.0, span * 1.12, depth + 60.0, 0.0, null);
        // Grid lines run every 200 units, starting at the multiple of 200 at or below -0.1 span.
        // Example: span 3000 starts at floor(-1.5) * 200 = -400 and runs to 3300; the Y lines work
        // the same from -0.4 TotalDepth to depth + 40.
        for (double lineX = Math.Floor(-span * 0.1 / 200.0) * 200.0; lineX <= span * 1.1; lineX += 200.0)
        {
            gridLines.AddBox(lineX - 0.6, -model.TotalDepth * 0.4, -0.3, lineX + 0.6, depth + 40.0, 0.3, null);
        }
        for (double lineY = Math.Floor(-model.TotalDepth * 0.4 / 200.0) * 200.0; lineY <= depth + 40.0; lineY += 200.0)
        {
            gridLines.AddBox(-span * 0.1, lineY - 0.6, -0.3, span * 1.1, lineY + 0.6, 0.3, null);
        }
        GeometryModel3D floorModel = floor.CreateModel(floorMaterial, false);
        if (floorModel != null)
        {
            backdrop.Children.Add(floorModel);
        }
        GeometryModel3D gridModel = gridLines.CreateModel(gridMaterial, false);
        if (gridModel != null)
        {
            backdrop.Children.Add(gridModel);
        }
        GeometryModel3D edgeModel = edges.CreateModel(edgeMaterial, false);
        if (edgeModel != null)
        {
            backdrop.Children.Add(edgeModel);
        }
        GeometryModel3D profileModel = profileEdges.CreateModel(edgeMaterial, true);
        if (profileModel != null)
        {
            backdrop.Children.Add(profileModel);
        }
        backdropVisual.Content = backdrop;
        ModelCount = count;
        // Bounds for the camera: X covers 0..TotalLength widened by free boards, Z covers
        // TotalHeight or the highest place top.
        double minX = Math.Min(0.0, layout.Boards.Select((ComposerBoardPlace place) => place.X).DefaultIfEmpty(0.0).Min());
        double maxX = Math.Max(model.TotalLength, layout.Boards.Select((ComposerBoardPlace place) => place.X + place.Width).DefaultIfEmpty(0.0).Max());
        double maxZ = Math.Max(model.TotalHeight, layout.Places.Select((ComposerPlace place) => place.Top).DefaultIfEmpty(0.0).Max());
        Point3D center = new Point3D((minX + maxX) / 2.0, depth / 2.0, maxZ / 2.0);
        // Radius is half the bounding diagonal, at least 300. Example: X 0..3000, depth 600 and Z
        // 2400 give sqrt(9,000,000 + 360,000 + 5,760,000) / 2, about 1944.
        double radius = Math.Max(300.0, Math.Sqrt((maxX - minX) * (maxX - minX) + depth * depth + maxZ * maxZ) / 2.0);
        // The view is reset only when radius or centre changes by more than 20% of the old radius,
        // so small edits keep the user's zoom; a reset places the camera at 3 radii.
        if (Math.Abs(radius - sceneRadius) > sceneRadius * 0.2 || (center - orbitTarget).Length > sceneRadius * 0.2)
        {
            orbitTarget = center;
            sceneRadius = radius;
            distance = sceneRadius * 3.0;
        }
        // A far plane at 60 radii stays well beyond the 12-radius zoom limit.
        camera.FarPlaneDistance = sceneRadius * 60.0;

        // A local function reading the depth argument, not the sceneDepth field.
        double FlipY(double offset, double size)
        {
            return depth - offset - size;
        }

        // Returns the builder for one look, creating it on first use; the polygon flag keeps
        // polygon and box geometry in separate buckets even for the same colour and grain.
        BoardMeshBuilder Bucket(Color color, string grain, bool polygon = false)
        {
            (Color, string, bool) key = (color, grain, polygon);
            if (!buckets.TryGetValue(key, out BoardMeshBuilder builder))
            {
                builder = new BoardMeshBuilder();
                buckets[key] = builder;
            }
            return builder;
        }
    }

    /// <summary>
    /// Draws the selection outline, preferring the explicit box over the group id, plus the
    /// Push/Pull hover face, then always rebuilds the overlay. Group outlines use the place's outer
    /// X range, so side panels fall inside them.
    /// </summary>
    private void BuildHighlight(ComposerLayoutResult layout, string selectedId, Box3D selectedBox, double depth)
    {
        Model3DGroup group = new Model3DGroup();
        BoardMeshBuilder outline = new BoardMeshBuilder();
        if (selectedBox != null)
        {
            outline.AddEdgeBars(selectedBox.X0, selectedBox.Y0, selectedBox.Z0, selectedBox.X1, selectedBox.Y1, selectedBox.Z1, 1.5);
        }
        else if (selectedId != null)
        {
            // The group's place is found in the layout and flipped with the same formula as FlipY
            // in BuildScene.
            ComposerPlace place = layout.Find(selectedId);
            if (place != null)
            {
                double y = depth - place.Y - place.Depth;
                outline.AddEdgeBars(place.OuterX, y, place.Z, place.OuterRight, y + place.Depth, place.Top, 1.8);
            }
        }
        GeometryModel3D outlineModel = outline.CreateModel(selectionMaterial, false);
        if (outlineModel != null)
        {
            group.Children.Add(outlineModel);
        }
        // Hover faces show only for Push/Pull and only between edits; during an edit the overlay
        // preview takes over.
        if (activeTool == EditTool3D.PushPull && hoverBox != null && hoverFace >= 0 && !editing)
        {
            BoardMeshBuilder face = new BoardMeshBuilder();
            AddFaceSlab(face, hoverBox, hoverFace, 2.2);
            GeometryModel3D faceModel = face.CreateModel(hoverFaceMaterial, false);
            if (faceModel != null)
            {
                group.Children.Add(faceModel);
            }
        }
        // An empty group is replaced by null so no empty model stays in the scene.
        highlightVisual.Content = ((group.Children.Count > 0) ? group : null);
        BuildOverlay(selectedBox);
    }

    /// <summary>
    /// Clears handleMeshes first so HitHandle never matches handles from an earlier overlay. During
    /// an edit it draws the translucent preview, its edge bars and, when snapping, a 12-unit cube
    /// at the snap point with a dashed line from the anchor.
    /// </summary>
    private void BuildOverlay(Box3D selectedBox)
    {
        handleMeshes.Clear();
        Model3DGroup group = new Model3DGroup();
        if (editing && editBox != null)
        {
            (double X0, double Y0, double Z0, double X1, double Y1, double Z1) = GetPreviewBounds();
            BoardMeshBuilder preview = new BoardMeshBuilder();
            preview.AddBox(X0, Y0, Z0, X1, Y1, Z1, null);
            GeometryModel3D previewModel = preview.CreateModel(previewMaterial, false);
            if (previewModel != null)
            {
                group.Children.Add(previewModel);
            }
            BoardMeshBuilder previewEdges = new BoardMeshBuilder();
            previewEdges.AddEdgeBars(X0, Y0, Z0, X1, Y1, Z1, 1.4);
            GeometryModel3D previewEdgeModel = previewEdges.CreateModel(selectionMaterial, false);
            if (previewEdgeModel != null)
            {
                group.Children.Add(previewEdgeModel);
            }
            Point3D? snap = snapPoint;
            if (snap.HasValue)
            {
                Point3D snapValue = snap.GetValueOrDefault();
                BoardMeshBuilder marker = new BoardMeshBuilder();
                marker.AddBox(snapValue.X - 6.0, snapValue.Y - 6.0, snapValue.Z - 6.0, snapValue.X + 6.0, snapValue.Y + 6.0, snapValue.Z + 6.0, null);
                Point3D? anchor = anchorPoint;
                if (anchor.HasValue)
                {
                    Point3D anchorValue = anchor.GetValueOrDefault();
                    // Anchor and snap points within 2 units count as aligned and get no line.
                    if ((snapValue - anchorValue).Length > 2.0)
                    {
                        AddDashedLine(marker, anchorValue, snapValue, 2.4);
                    }
                }
                GeometryModel3D markerModel = marker.CreateModel(snapMaterial, false);
                if (markerModel != null)
                {
                    group.Children.Add(markerModel);
                }
            }
        }
        // Move and Copy show three axis handles from the selected box's centre: X and Z reach
        // toward positive, Y toward negative. Length is 0.14 radii clamped to 90..180 and half
        // thickness 4.5% of it, at least 4. Example: radius 1000 gives handles 140 long and 6.3
        // half thick.
        if ((activeTool == EditTool3D.Move || activeTool == EditTool3D.Copy) && selectedBox != null)
        {
            double centerX = (selectedBox.X0 + selectedBox.X1) * 0.5;
            double centerY = (selectedBox.Y0 + selectedBox.Y1) * 0.5;
            double centerZ = (selectedBox.Z0 + selectedBox.Z1) * 0.5;
            double length = Math.Max(90.0, Math.Min(180.0, sceneRadius * 0.14));
            double half = Math.Max(4.0, length * 0.045);
            AddHandle(0, axisXMaterial, centerX, centerY - half, centerZ - half, centerX + length, centerY + half, centerZ + half);
            AddHandle(1, axisYMaterial, centerX - half, centerY - length, centerZ - half, centerX + half, centerY, centerZ + half);
            AddHandle(2, axisZMaterial, centerX - half, centerY - half, centerZ, centerX + half, centerY + half, centerZ + length);
        }
        overlayVisual.Content = ((group.Children.Count > 0) ? group : null);

        // The mesh is registered with its axis only when a model was produced, so handleMeshes
        // holds exactly the drawn handles.
        void AddHandle(int axis, Material material, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            BoardMeshBuilder builder = new BoardMeshBuilder();
            builder.AddBox(x0, y0, z0, x1, y1, z1, null);
            GeometryModel3D handle = builder.CreateModel(material, false);
            if (handle != null && handle.Geometry is MeshGeometry3D mesh)
            {
                group.Children.Add(handle);
                handleMeshes[mesh] = axis;
            }
        }
    }

    /// <summary>
    /// Splits the line into 2 to 40 segments of about 28 units and draws every even-numbered
    /// segment as an axis-aligned box around it, widened by half the thickness on each side.
    /// Example: length 200 gives 7 segments and dashes for segments 0, 2, 4 and 6, the last ending
    /// exactly at to. Lines shorter than 1 draw nothing.
    /// </summary>
    private static void AddDashedLine(BoardMeshBuilder builder, Point3D from, Point3D to, double thickness)
    {
        Vector3D direction = to - from;
        double length = direction.Length;
        if (!(length < 1.0))
        {
            int segments = Math.Max(2, Math.Min(40, (int)(length / 28.0)));
            for (int i = 0; i <= segments; i += 2)
            {
                double start = (double)i / (double)segments;
                double end = Math.Min(1.0, (double)(i + 1) / (double)segments);
                Point3D p = from + direction * start;
                Point3D p2 = from + direction * end;
                double x = Math.Min(p.X, p2.X) - thickness * 0.5;
                double x2 = Math.Max(p.X, p2.X) + thickness * 0.5;
                double y = Math.Min(p.Y, p2.Y) - thickness * 0.5;
                double y2 = Math.Max(p.Y, p2.Y) + thickness * 0.5;
                double z = Math.Min(p.Z, p2.Z) - thickness * 0.5;
                double z2 = Math.Max(p.Z, p2.Z) + thickness * 0.5;
                builder.AddBox(x, y, z, x2, y2, z2, null);
            }
        }
    }

    /// <summary>
    /// Push/Pull moves one face outward by pushDistance but never lets the box shrink below 4 units
    /// on that axis; Move and Copy shift the whole box by moveOffset. Example for face 0 on X
    /// 0..18: push 10 gives X -10..18, while push -30 gives min(14, 30) = 14, so X 14..18.
    /// </summary>
    private (double X0, double Y0, double Z0, double X1, double Y1, double Z1) GetPreviewBounds()
    {
        Box3D box3D = editBox;
        if (activeTool == EditTool3D.PushPull && editFace >= 0)
        {
            return editFace switch
            {
                0 => (Math.Min(box3D.X1 - 4.0, box3D.X0 - pushDistance), box3D.Y0, box3D.Z0, box3D.X1, box3D.Y1, box3D.Z1),
                1 => (box3D.X0, box3D.Y0, box3D.Z0, Math.Max(box3D.X0 + 4.0, box3D.X1 + pushDistance), box3D.Y1, box3D.Z1),
                2 => (box3D.X0, Math.Min(box3D.Y1 - 4.0, box3D.Y0 - pushDistance), box3D.Z0, box3D.X1, box3D.Y1, box3D.Z1),
                3 => (box3D.X0, box3D.Y0, box3D.Z0, box3D.X1, Math.Max(box3D.Y0 + 4.0, box3D.Y1 + pushDistance), box3D.Z1),
                4 => (box3D.X0, box3D.Y0, Math.Min(box3D.Z1 - 4.0, box3D.Z0 - pushDistance), box3D.X1, box3D.Y1, box3D.Z1),
                _ => (box3D.X0, box3D.Y0, box3D.Z0, box3D.X1, box3D.Y1, Math.Max(box3D.Z0 + 4.0, box3D.Z1 + pushDistance)),
            };
        }
        return (box3D.X0 + moveOffset.X, box3D.Y0 + moveOffset.Y, box3D.Z0 + moveOffset.Z, box3D.X1 + moveOffset.X, box3D.Y1 + moveOffset.Y, box3D.Z1 + moveOffset.Z);
    }

    /// <summary>
    /// Draws a thin slab on one face, reaching thickness outside and 0.5 inside, inset 0.8 from the
    /// face's edges on the other two axes.
    /// </summary>
    private static void AddFaceSlab(BoardMeshBuilder builder, Box3D box, int face, double thickness)
    {
        switch (face)
        {
            case 0:
                builder.AddBox(box.X0 - thickness, box.Y0 + 0.8, box.Z0 + 0.8, box.X0 + 0.5, box.Y1 - 0.8, box.Z1 - 0.8, null);
                break;
            case 1:
                builder.AddBox(box.X1 - 0.5, box.Y0 + 0.8, box.Z0 + 0.8, box.X1 + thickness, box.Y1 - 0.8, box.Z1 - 0.8, null);
                break;
            case 2:
                builder.AddBox(box.X0 + 0.8, box.Y0 - thickness, box.Z0 + 0.8, box.X1 - 0.8, box.Y0 + 0.5, box.Z1 - 0.8, null);
                break;
            case 3:
                builder.AddBox(box.X0 + 0.8, box.Y1 - 0.5, box.Z0 + 0.8, box.X1 - 0.8, box.Y1 + thickness, box.Z1 - 0.8, null);
                break;
            case 4:
                builder.AddBox(box.X0 + 0.8, box.Y0 + 0.8, box.Z0 - thickness, box.X1 - 0.8, box.Y1 - 0.8, box.Z0 + 0.5, null);
                break;
            default:
                builder.AddBox(box.X0 + 0.8, box.Y0 + 0.8, box.Z1 - 0.5, box.X1 - 0.8, box.Y1 - 0.8, box.Z1 + thickness, null);
                break;
        }
    }

    /// <summary>
    /// An FNV-1a style hash over every input that shapes the meshes, mixed one whole value at a
    /// time rather than byte by byte. Distances are rounded to tenths first, so 12.34 and 12.3 hash
    /// alike while 12.36 does not; a change below that step keeps the old meshes.
    /// </summary>
    private static ulong ComputeSceneHash(ComposerModel model, ComposerLayoutResult layout, IReadOnlyList<Box3D> hostBoxes, bool whiteModel)
    {
        ulong hash = 14695981039346656037UL;
        MixLong(whiteModel ? 1 : 0);
        MixDouble(model.TotalLength);
        MixDouble(model.TotalHeight);
        MixDouble(model.TotalDepth);
        MixLong(model.ContinuousKick ? 1 : 0);
        MixDouble(model.KickHeight);
        MixDouble(model.WallGap);
        MixDouble(model.KickSetback);
        foreach (ComposerGroup group in model.Groups)
        {
            MixString(group.Id);
            MixString(group.MaterialId);
            MixString(group.DoorMaterialId);
            MixLong((int)group.Door);
        }
        foreach (ComposerPlace place in layout.Places)
        {
            MixString(place.GroupId);
            MixDouble(place.X);
            MixDouble(place.Width);
            MixDouble(place.Y);
            MixDouble(place.Depth);
            MixDouble(place.Z);
            MixDouble(place.Height);
            MixDouble(place.PanelLeft);
            MixDouble(place.PanelRight);
        }
        foreach (ComposerBoardPlace autoBoard in layout.AutoBoards)
        {
            MixString(autoBoard.BoardId);
            MixDouble(autoBoard.X);
            MixDouble(autoBoard.Z);
            MixDouble(autoBoard.Width);
            MixDouble(autoBoard.Depth);
            MixDouble(autoBoard.Height);
        }
        foreach (ComposerBoardPlace board in layout.Boards)
        {
            MixString(board.BoardId);
            MixDouble(board.X);
            MixDouble(board.Y);
            MixDouble(board.Z);
            MixDouble(board.Width);
            MixDouble(board.Depth);
            MixDouble(board.Height);
            // The free board's material is mixed in because BuildScene colours free boards by it.
            MixString(model.FindBoard(board.BoardId)?.MaterialId);
        }
        if (hostBoxes != null)
        {
            MixLong(hostBoxes.Count);
            for (int i = 0; i < hostBoxes.Count; i++)
            {
                Box3D box = hostBoxes[i];
                MixString(box.BoardId);
                MixString(box.GroupId);
                MixString(box.MaterialId);
                MixLong((int)box.Kind);
                MixDouble(box.X0);
                MixDouble(box.Y0);
                MixDouble(box.Z0);
                MixDouble(box.X1);
                MixDouble(box.Y1);
                MixDouble(box.Z1);
            }
        }
        else
        {
            MixLong(-1L);
        }
        return hash;

        // XOR then multiply by the 64-bit FNV prime; ulong arithmetic wraps on overflow and
        // negative longs wrap into large ulongs.
        void MixLong(long value)
        {
            hash ^= (ulong)value;
            hash *= 1099511628211UL;
        }

        // Null and empty strings both mix a single 0, so they hash alike.
        void MixString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                MixLong(0L);
                return;
            }
            for (int i = 0; i < value.Length; i++)
            {
                MixLong(value[i]);
            }
        }

        // Math.Round uses banker's rounding, so 0.25 becomes 2.5 and then 2.
        void MixDouble(double value)
        {
            MixLong((long)Math.Round(value * 10.0));
        }
    }

    /// <summary>
    /// Treats the theme as dark when the background's red channel is below 128, e.g. RGB 30, 30,
    /// 30; the cast needs the background to be a SolidColorBrush.
    /// </summary>
    private bool IsDarkTheme()
    {
        return ((SolidColorBrush)theme.Background).Color.R < 128;
    }

    /// <summary>
    /// Returns world vectors for screen right and up: right = look × Z and up = right × look. A
    /// zero look falls back to +Y and a vertical look to +X as right; orbiting keeps pitch within
    /// 89 degrees, so the look never lines up with Z that way.
    /// </summary>
    private (Vector3D, Vector3D) GetScreenAxes()
    {
        Vector3D lookDirection = camera.LookDirection;
        if (lookDirection.LengthSquared < 1E-09)
        {
            lookDirection = new Vector3D(0.0, 1.0, 0.0);
        }
        lookDirection.Normalize();
        Vector3D right = Vector3D.CrossProduct(lookDirection, new Vector3D(0.0, 0.0, 1.0));
        if (right.Length < 1E-09)
        {
            right = new Vector3D(1.0, 0.0, 0.0);
        }
        right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, lookDirection);
        up.Normalize();
        return (right, up);
    }

    /// <summary>
    /// Places the camera on a sphere of radius distance around orbitTarget + panOffset and points
    /// it back at that target. Example: yaw -32 and pitch 22 give a direction of about (-0.49,
    /// -0.79, 0.37), so the camera sits at lower X and Y and above, looking toward +Y.
    /// </summary>
    private void UpdateCamera()
    {
        cameraDirty = false;
        double yawRadians = yaw * Math.PI / 180.0;
        double pitchRadians = pitch * Math.PI / 180.0;
        Vector3D lookDirection = new Vector3D(Math.Sin(yawRadians) * Math.Cos(pitchRadians), -Math.Cos(yawRadians) * Math.Cos(pitchRadians), Math.Sin(pitchRadians));
        Point3D target = orbitTarget + panOffset;
        camera.Position = target + lookDirection * distance;
        camera.LookDirection = -lookDirection * distance;
    }

    /// <summary>
    /// While an edit runs, or after one once lastEditBox is set, digits and '.' typed into the
    /// viewport build typedValue, and '-' only as its first character; only Push/Pull, Move and
    /// Copy take a value. Other characters pass through untouched. Each accepted character
    /// refreshes the preview through ApplyTypedValue.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (Keyboard.FocusedElement != valueBox && (editing || lastEditBox != null))
        {
            EditTool3D tool = activeTool;
            if (tool == EditTool3D.PushPull || tool == EditTool3D.Move || tool == EditTool3D.Copy)
            {
                string text = e.Text;
                for (int i = 0; i < text.Length; i++)
                {
                    char character = text[i];
                    if (char.IsDigit(character) || character == '.' || (character == '-' && typedValue.Length == 0))
                    {
                        typedValue += character;
                        ApplyTypedValue();
                        e.Handled = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Order matters: typed-value keys (Backspace, Enter, Space) win over committing the preview,
    /// which wins over arrow-key axis locks, which win over the tool letters. Keys typed into
    /// valueBox are left to that box.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement == valueBox)
        {
            return;
        }
        if ((editing || lastEditBox != null) && typedValue.Length > 0)
        {
            if (e.Key == Key.Back)
            {
                typedValue = typedValue.Substring(0, typedValue.Length - 1);
                ApplyTypedValue();
                e.Handled = true;
                return;
            }
            // Enter or Space applies the typed number through ApplyNumericValue, which fires the
            // request and ends any edit; text that does not parse, such as a lone '-', falls
            // through to the commit below.
            if ((e.Key == Key.Return || e.Key == Key.Space) && double.TryParse(typedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                ApplyNumericValue(value);
                typedValue = UiL.cvj();
                e.Handled = true;
                return;
            }
        }
        if (editing && editBox != null && (e.Key == Key.Return || e.Key == Key.Space))
        {
            CommitEdit(true);
            e.Handled = true;
            return;
        }
        EditTool3D tool = activeTool;
        if (tool == EditTool3D.Move || tool == EditTool3D.Copy)
        {
            Key key = e.Key;
            // Right maps to X, Left to Y and Up to Z; pressing the locked axis again frees it.
            // Down is not mapped.
            int? axis = ((key == Key.Right) ? new int?(0) : ((key == Key.Left) ? new int?(1) : ((key != Key.Up) ? ((int?)null) : new int?(2))));
            if (axis.HasValue)
            {
                lockedAxis = ((lockedAxis == axis.Value) ? (-1) : axis.Value);
                SetHint(lockedAxis switch
                {
                    0 => UiL.epy(),
                    1 => UiL.epz(),
                    2 => UiL.eqa(),
                    _ => null,
                });
                e.Handled = true;
                return;
            }
        }
        switch (e.Key)
        {
            case Key.C:
                SetActiveTool(EditTool3D.Copy);
                e.Handled = true;
                break;
            case Key.M:
                SetActiveTool(EditTool3D.Move);
                e.Handled = true;
                break;
            case Key.R:
                SetActiveTool(EditTool3D.Rotate);
                e.Handled = true;
                break;
            case Key.P:
                SetActiveTool(EditTool3D.PushPull);
                e.Handled = true;
                break;
            // Escape first cancels a running edit; only a press without an edit returns to Select.
            case Key.Escape:
                if (editing)
                {
                    CancelEdit();
                }
                else
                {
                    SetActiveTool(EditTool3D.Select);
                }
                e.Handled = true;
                break;
            case Key.V:
                SetActiveTool(EditTool3D.Select);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Mirrors typedValue into valueBox and, when an edit runs and the text parses, sets the
    /// preview amount: Push/Pull uses it as the face distance, while Move and Copy put it on the
    /// locked axis, else the edit's handle axis, else X. Without an edit only the box text changes.
    /// </summary>
    private void ApplyTypedValue()
    {
        valueBox.Text = typedValue;
        if (!editing || editBox == null || !double.TryParse(typedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return;
        }
        if (activeTool == EditTool3D.PushPull)
        {
            pushDistance = value;
            SetHint(UiL.eqb() + value.ToString(UiL.dtx()) + UiL.eqc());
        }
        else if (activeTool == EditTool3D.Move || activeTool == EditTool3D.Copy)
        {
            int axis = ((lockedAxis >= 0) ? lockedAxis : ((editAxis >= 0) ? editAxis : 0));
            moveOffset = axis switch
            {
                0 => new Vector3D(value, 0.0, 0.0),
                1 => new Vector3D(0.0, value, 0.0),
                _ => new Vector3D(0.0, 0.0, value),
            };
            SetHint(UiL.eqd() + AxisName(axis) + UiL.drk() + value.ToString(UiL.dtx()) + UiL.eqc());
        }
        BuildOverlay(selectedBox);
    }

    /// <summary>
    /// Resets every gesture and edit flag and the typed value, hides the hint and releases capture,
    /// but keeps editFace, editAxis and lastEditBox for later typed values. Callers that need the
    /// edit's box or amounts read them before calling this.
    /// </summary>
    private void CancelEdit()
    {
        orbiting = false;
        panning = false;
        dragged = false;
        editing = false;
        editArmed = false;
        editBox = null;
        snapPoint = null;
        anchorPoint = null;
        typedValue = UiL.cvj();
        SetHint(null);
        if (inputSurface.IsMouseCaptured)
        {
            inputSurface.ReleaseMouseCapture();
        }
        BuildOverlay(selectedBox);
    }

    /// <summary>
    /// A click while an edit is armed commits it. Otherwise, with an edit tool and Alt not held, a
    /// handle under the pointer starts an axis-bound edit of the selected box, and a box hit either
    /// fires a rotate request or starts an edit at the hit face. Anything else, including every
    /// click with Select or with Alt, starts an orbit that may end as a selection.
    /// </summary>
    private void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        Point position = e.GetPosition(inputSurface);
        lastMouse = (pressPoint = position);
        dragged = false;
        doubleClick = e.ClickCount >= 2;
        if (editing && editArmed && editBox != null)
        {
            CommitEdit(true);
            e.Handled = true;
            return;
        }
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 && ActiveTool != EditTool3D.Select)
        {
            EditTool3D tool = activeTool;
            // Handles are checked only for Move and Copy and take precedence over the box beneath
            // them.
            int handle = ((tool == EditTool3D.Move || tool == EditTool3D.Copy) ? HitHandle(e.GetPosition(viewport)) : (-1));
            if (handle >= 0 && selectedBox != null)
            {
                BeginEdit(selectedBox, -1, handle);
                inputSurface.CaptureMouse();
                e.Handled = true;
                return;
            }
            if (TryHitBox(e.GetPosition(viewport), null, out var box, out var face, out _))
            {
                if (activeTool == EditTool3D.Rotate)
                {
                    // Rotate acts on the press itself; no edit starts.
                    rotateRequested?.Invoke(box, rotateAxis);
                    e.Handled = true;
                }
                else
                {
                    // A locked axis becomes the edit axis, so the drag cannot switch axes and a
                    // Copy click arms instead of copying at once.
                    BeginEdit(box, face, lockedAxis);
                    inputSurface.CaptureMouse();
                    e.Handled = true;
                }
                return;
            }
        }
        orbiting = true;
        inputSurface.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Starts a fresh preview with zero offsets and clears snap and typed state; the box and face
    /// are also kept as the last edit target. face is -1 for edits started from a handle.
    /// </summary>
    private void BeginEdit(Box3D box, int face, int axis)
    {
        editing = true;
        editArmed = false;
        editBox = box;
        editFace = face;
        editAxis = axis;
        pushDistance = 0.0;
        moveOffset = default(Vector3D);
        snapPoint = null;
        anchorPoint = null;
        typedValue = UiL.cvj();
        lastEditBox = box;
        lastEditFace = face;
        valueBox.Text = UiL.ebr();
        string hint = ((activeTool != EditTool3D.PushPull) ? (UiL.eqf() + box.Name + UiL.eqg()) : (UiL.eqh() + box.Name + UiL.eqi() + FaceName(face) + UiL.eqj()));
        SetHint(hint);
    }

    /// <summary>
    /// An edit released without dragging either copies at once (Copy tool, no axis) or becomes
    /// armed, with capture released, waiting for a second click or a typed value; a dragged edit
    /// commits unconfirmed. An orbit released without dragging selects the box under the pointer.
    /// </summary>
    private void OnLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (editing && !editArmed)
        {
            bool wasDragged = dragged;
            // releasing stays set while capture is released, so OnLostMouseCapture does not cancel
            // the edit being armed or committed.
            releasing = true;
            try
            {
                if (!wasDragged)
                {
                    if (activeTool == EditTool3D.Copy && editAxis < 0)
                    {
                        Box3D box = editBox;
                        if (inputSurface.IsMouseCaptured)
                        {
                            inputSurface.ReleaseMouseCapture();
                        }
                        CancelEdit();
                        copyRequested?.Invoke(box);
                    }
                    else
                    {
                        editArmed = true;
                        if (inputSurface.IsMouseCaptured)
                        {
                            inputSurface.ReleaseMouseCapture();
                        }
                        BuildOverlay(selectedBox);
                    }
                }
                else
                {
                    if (inputSurface.IsMouseCaptured)
                    {
                        inputSurface.ReleaseMouseCapture();
                    }
                    CommitEdit(false);
                }
            }
            finally
            {
                releasing = false;
            }
            e.Handled = true;
        }
        else if (orbiting)
        {
            orbiting = false;
            bool wasDragged = dragged;
            inputSurface.ReleaseMouseCapture();
            if (!wasDragged)
            {
                SelectAt(e.GetPosition(viewport), doubleClick);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reads the edit's box and amounts before CancelEdit clears them, then fires one request.
    /// Changes below 0.5 select the box instead, except that an unconfirmed Copy (a drag release)
    /// with no real offset asks for a plain copy. copy is true for the Copy tool or when Ctrl is
    /// held at commit.
    /// </summary>
    private void CommitEdit(bool confirmed)
    {
        Box3D box = editBox;
        int face = editFace;
        // Example: pushDistance 12.46 becomes 12.5 and is sent; 0.44 becomes 0.4 and only selects.
        double amount = Math.Round(pushDistance, 1);
        Vector3D offset = moveOffset;
        bool copy = activeTool == EditTool3D.Copy || (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        CancelEdit();
        if (box == null)
        {
            return;
        }
        if (activeTool == EditTool3D.PushPull)
        {
            if (Math.Abs(amount) >= 0.5)
            {
                pushPullRequested?.Invoke(box, face, amount);
            }
            else
            {
                SelectBox(box, false);
            }
        }
        else if (activeTool == EditTool3D.Move || activeTool == EditTool3D.Copy)
        {
            if (offset.Length >= 0.5)
            {
                // Offsets are rounded to tenths, so 399.96 is sent as 400.0.
                moveRequested?.Invoke(box, Math.Round(offset.X, 1), Math.Round(offset.Y, 1), Math.Round(offset.Z, 1), copy);
            }
            else if (activeTool == EditTool3D.Copy && !confirmed)
            {
                copyRequested?.Invoke(box);
            }
            else
            {
                SelectBox(box, false);
            }
        }
    }

    /// <summary>
    /// Marks a drag once the pointer leaves a 4-pixel radius around the press, then feeds, in
    /// priority order, the edit preview, orbit or pan, or the Push/Pull hover face.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        Point position = e.GetPosition(inputSurface);
        if ((position - pressPoint).Length > 4.0)
        {
            dragged = true;
        }
        if (editing && editBox != null)
        {
            UpdateDrag(e.GetPosition(viewport), position);
            return;
        }
        if (orbiting || panning)
        {
            Vector delta = position - lastMouse;
            lastMouse = position;
            if (orbiting)
            {
                // 0.4 degrees per pixel; pitch stops at 89 either way so the look never becomes
                // parallel to the Z up axis.
                yaw -= delta.X * 0.4;
                pitch = Math.Max(-89.0, Math.Min(89.0, pitch + delta.Y * 0.4));
            }
            else if (panning)
            {
                var (right, up) = GetScreenAxes();
                // Pan speed grows with distance: one pixel moves distance / 800 units, e.g. 5 at
                // distance 4000.
                double scale = distance / 800.0;
                panOffset += right * (-delta.X * scale) + up * (delta.Y * scale);
            }
            cameraDirty = true;
        }
        else if (activeTool == EditTool3D.PushPull && layout != null)
        {
            Box3D box;
            int face;
            if (!TryHitBox(e.GetPosition(viewport), null, out box, out face, out _))
            {
                box = null;
                face = -1;
            }
            // Redraws only when the hovered box or face changes, not on every move.
            if (box != hoverBox || face != hoverFace)
            {
                hoverBox = box;
                hoverFace = face;
                BuildHighlight(layout, selectedId, selectedBox, sceneDepth);
            }
        }
    }

    /// <summary>
    /// Over another box the preview snaps, aligning the edited face or axis with that box's nearest
    /// face; off any box it converts the screen drag into world units along the face normal or
    /// axis. A typed value in progress freezes the preview.
    /// </summary>
    private void UpdateDrag(Point viewportPoint, Point surfacePoint)
    {
        Box3D box = editBox;
        if (typedValue.Length > 0)
        {
            return;
        }
        // The edited box is excluded so the hit finds what lies behind or beside it.
        if (TryHitBox(viewportPoint, box, out var hitBox, out _, out var hitPoint))
        {
            if (activeTool == EditTool3D.PushPull && editFace >= 0)
            {
                // The distance is the snapped coordinate minus the face coordinate, sign-flipped
                // for low faces so outward is positive. Example: face 1 at X 600 over a box whose
                // near X face is 900 gives 300; face 0 at X 0 toward a face at -200 gives (-200 -
                // 0) * -1 = 200.
                double target = SnapToFace(hitBox, editFace / 2, hitPoint, out var snapped);
                double current = FaceCoordinate(box, editFace);
                double sign = ((editFace % 2 == 1) ? 1.0 : (-1.0));
                pushDistance = Math.Round((target - current) * sign, 1);
                snapPoint = snapped;
                anchorPoint = FaceAnchor(box, editFace, pushDistance);
                valueBox.Text = pushDistance.ToString(UiL.dtx(), CultureInfo.InvariantCulture);
                SetHint(UiL.eqk() + hitBox.Name + UiL.eql() + FaceAxisName(editFace) + UiL.eqm() + target.ToString(UiL.dtx()) + UiL.eqn() + pushDistance.ToString(UiL.eqo()) + UiL.epo());
                BuildOverlay(selectedBox);
                return;
            }
            if (activeTool == EditTool3D.Move || activeTool == EditTool3D.Copy)
            {
                // Axis order: the locked axis, else the handle axis, else one picked from the drag
                // direction.
                int axis = ((lockedAxis >= 0) ? lockedAxis : ((editAxis >= 0) ? editAxis : PickAxis(surfacePoint - pressPoint)));
                double target = SnapToFace(hitBox, axis, hitPoint, out var snapped);
                // Aligns the moving box's nearer face with the target. Example: a box at X 0..600
                // dragged over a box at X 1000..1600 with hit X 1100 gives target 1000, nearer
                // face 600 and offset 400, so the faces touch.
                double current = NearestFaceCoordinate(box, axis, target);
                double offset = Math.Round(target - current, 1);
                moveOffset = axis switch
                {
                    0 => new Vector3D(offset, 0.0, 0.0),
                    1 => new Vector3D(0.0, offset, 0.0),
                    _ => new Vector3D(0.0, 0.0, offset),
                };
                snapPoint = snapped;
                anchorPoint = new Point3D((box.X0 + box.X1) * 0.5 + moveOffset.X, (box.Y0 + box.Y1) * 0.5 + moveOffset.Y, (box.Z0 + box.Z1) * 0.5 + moveOffset.Z);
                valueBox.Text = offset.ToString(UiL.dtx(), CultureInfo.InvariantCulture);
                SetHint(UiL.eqp() + hitBox.Name + UiL.eql() + AxisName(axis) + UiL.eqm() + target.ToString(UiL.dtx()) + UiL.epo());
                BuildOverlay(selectedBox);
                return;
            }
        }
        snapPoint = null;
        anchorPoint = null;
        Vector delta = surfacePoint - pressPoint;
        var (right, up) = GetScreenAxes();
        // Unsnapped drags scale pixels by distance / 520. The world direction is projected onto
        // the screen axes, screen Y negated because it grows downward, and the drag is measured
        // along that projection; when the direction points almost straight at the camera, the
        // vertical drag is used instead. Example: distance 2600 gives 5 units per pixel, so 40
        // pixels along the face's screen direction push 200.
        double scale = distance / 520.0;
        if (activeTool == EditTool3D.PushPull && editFace >= 0)
        {
            Vector3D normal = FaceNormal(editFace);
            double screenX = Vector3D.DotProduct(normal, right);
            double screenY = -Vector3D.DotProduct(normal, up);
            double lengthSquared = screenX * screenX + screenY * screenY;
            double amount = ((lengthSquared > 0.0001) ? ((delta.X * screenX + delta.Y * screenY) / Math.Sqrt(lengthSquared) * scale) : (-delta.Y * scale));
            // Shift keeps tenths; without it the distance rounds to whole units.
            pushDistance = (((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? Math.Round(amount, 1) : Math.Round(amount));
            valueBox.Text = pushDistance.ToString(UiL.dtx(), CultureInfo.InvariantCulture);
            SetHint(UiL.eqq() + FaceName(editFace) + UiL.eqr() + pushDistance.ToString(UiL.eqo()) + UiL.eqs());
        }
        else
        {
            int axis = ((lockedAxis >= 0) ? lockedAxis : ((editAxis >= 0) ? editAxis : PickAxis(delta)));
            Vector3D direction = axis switch
            {
                0 => new Vector3D(1.0, 0.0, 0.0),
                1 => new Vector3D(0.0, 1.0, 0.0),
                _ => new Vector3D(0.0, 0.0, 1.0),
            };
            double screenX = Vector3D.DotProduct(direction, right);
            double screenY = -Vector3D.DotProduct(direction, up);
            double lengthSquared = screenX * screenX + screenY * screenY;
            double amount = ((lengthSquared > 0.0001) ? ((delta.X * screenX + delta.Y * screenY) / Math.Sqrt(lengthSquared) * scale) : (-delta.Y * scale));
            double rounded = (((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? Math.Round(amount, 1) : Math.Round(amount));
            moveOffset = direction * rounded;
            valueBox.Text = rounded.ToString(UiL.dtx(), CultureInfo.InvariantCulture);
            SetHint(AxisName(axis) + UiL.eqt() + rounded.ToString(UiL.eqo()) + UiL.equ());
        }
        BuildOverlay(selectedBox);
    }

    /// <summary>
    /// Mostly vertical drags, with |dy| above 1.3 |dx|, pick Z; otherwise X or Y, whichever world
    /// axis lines up better with screen right, ties going to X. Example: a drag of (10, 20) picks Z
    /// because 20 &gt; 13.
    /// </summary>
    private int PickAxis(Vector delta)
    {
        if (Math.Abs(delta.Y) > Math.Abs(delta.X) * 1.3)
        {
            return 2;
        }
        var (right, _) = GetScreenAxes();
        double alongX = Math.Abs(Vector3D.DotProduct(new Vector3D(1.0, 0.0, 0.0), right));
        double alongY = Math.Abs(Vector3D.DotProduct(new Vector3D(0.0, 1.0, 0.0), right));
        if (!(alongX >= alongY))
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Returns the nearer of the box's low and high coordinates on the axis, ties going to low;
    /// snapped is the hit point moved onto that face with each other coordinate pulled to a box
    /// edge within 22 units. Example on X for a box at X 1000..1600, Y 0..600: hit (1100, 590, z)
    /// gives face 1000 and snapped Y 600.
    /// </summary>
    private static double SnapToFace(Box3D box, int axis, Point3D hitPoint, out Point3D snapped)
    {
        double low;
        double high;
        double hit;
        switch (axis)
        {
            case 0:
                low = box.X0;
                break;
            case 1:
                low = box.Y0;
                break;
            default:
                low = box.Z0;
                break;
        }
        switch (axis)
        {
            case 0:
                high = box.X1;
                break;
            case 1:
                high = box.Y1;
                break;
            default:
                high = box.Z1;
                break;
        }
        switch (axis)
        {
            case 0:
                hit = hitPoint.X;
                break;
            case 1:
                hit = hitPoint.Y;
                break;
            default:
                hit = hitPoint.Z;
                break;
        }
        double face = ((Math.Abs(hit - low) <= Math.Abs(hit - high)) ? low : high);
        double x = ((Math.Abs(hitPoint.X - box.X0) < 22.0) ? box.X0 : ((Math.Abs(hitPoint.X - box.X1) < 22.0) ? box.X1 : hitPoint.X));
        double y = ((Math.Abs(hitPoint.Y - box.Y0) < 22.0) ? box.Y0 : ((Math.Abs(hitPoint.Y - box.Y1) < 22.0) ? box.Y1 : hitPoint.Y));
        double z = ((Math.Abs(hitPoint.Z - box.Z0) < 22.0) ? box.Z0 : ((Math.Abs(hitPoint.Z - box.Z1) < 22.0) ? box.Z1 : hitPoint.Z));
        snapped = axis switch
        {
            0 => new Point3D(face, y, z),
            1 => new Point3D(x, face, z),
            _ => new Point3D(x, y, face),
        };
        return face;
    }

    /// <summary>
    /// The box's low or high coordinate on the axis, whichever is nearer target, ties going to low.
    /// </summary>
    private static double NearestFaceCoordinate(Box3D box, int axis, double target)
    {
        double low;
        double high;
        switch (axis)
        {
            case 0:
                low = box.X0;
                break;
            case 1:
                low = box.Y0;
                break;
            default:
                low = box.Z0;
                break;
        }
        switch (axis)
        {
            case 0:
                high = box.X1;
                break;
            case 1:
                high = box.Y1;
                break;
            default:
                high = box.Z1;
                break;
        }
        if (!(Math.Abs(target - low) <= Math.Abs(target - high)))
        {
            return high;
        }
        return low;
    }

    /// <summary>
    /// Coordinate of one face, in the 0..5 order shared with FaceNormal, FaceAnchor and
    /// AddFaceSlab.
    /// </summary>
    private static double FaceCoordinate(Box3D box, int face)
    {
        return face switch
        {
            0 => box.X0,
            1 => box.X1,
            2 => box.Y0,
            3 => box.Y1,
            4 => box.Z0,
            _ => box.Z1,
        };
    }

    /// <summary>
    /// Centre of the face after moving it outward by amount, used as the dashed-line anchor.
    /// Example: face 1 of X 0..600 with amount 300 gives X 900 at the box's Y and Z centre.
    /// </summary>
    private static Point3D FaceAnchor(Box3D box, int face, double amount)
    {
        double centerX = (box.X0 + box.X1) * 0.5;
        double centerY = (box.Y0 + box.Y1) * 0.5;
        double centerZ = (box.Z0 + box.Z1) * 0.5;
        switch (face)
        {
            case 0:
                return new Point3D(box.X0 - amount, centerY, centerZ);
            case 1:
                return new Point3D(box.X1 + amount, centerY, centerZ);
            case 2:
                return new Point3D(centerX, box.Y0 - amount, centerZ);
            case 3:
                return new Point3D(centerX, box.Y1 + amount, centerZ);
            case 4:
                return new Point3D(centerX, centerY, box.Z0 - amount);
            default:
                return new Point3D(centerX, centerY, box.Z1 + amount);
        }
    }

    /// <summary>
    /// Display name per face index; any value outside 0..4 takes the last name.
    /// </summary>
    private static string FaceName(int face)
    {
        return face switch
        {
            0 => UiL.eqv(),
            1 => UiL.eqw(),
            2 => UiL.eqx(),
            3 => UiL.eqy(),
            4 => UiL.eqz(),
            _ => UiL.era(),
        };
    }

    /// <summary>
    /// Axis label for face / 2, using the same labels as AxisName.
    /// </summary>
    private static string FaceAxisName(int face)
    {
        return (face / 2) switch
        {
            0 => UiL.dkv(),
            1 => UiL.eqe(),
            _ => UiL.dkz(),
        };
    }

    private static string AxisName(int axis)
    {
        return axis switch
        {
            0 => UiL.dkv(),
            1 => UiL.eqe(),
            _ => UiL.dkz(),
        };
    }

    /// <summary>
    /// Fires a request straight from a number. The target is the running edit's box, else the last
    /// edited box, else the selection; face, axis and copy are read before CancelEdit. Push/Pull
    /// and Move ignore magnitudes below 0.1, Push/Pull also needs a face, and Rotate ignores the
    /// value and rotates about rotateAxis. Example: 250 with Y locked sends (0, 250, 0).
    /// </summary>
    private void ApplyNumericValue(double value)
    {
        Box3D box = (editing ? editBox : null) ?? lastEditBox ?? selectedBox;
        if (box == null)
        {
            return;
        }
        int face = (editing ? editFace : lastEditFace);
        bool copy = activeTool == EditTool3D.Copy || (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        int axis = ((lockedAxis >= 0) ? lockedAxis : ((editAxis >= 0) ? editAxis : 0));
        CancelEdit();
        if (activeTool == EditTool3D.PushPull && face >= 0 && Math.Abs(value) >= 0.1)
        {
            pushPullRequested?.Invoke(box, face, value);
            return;
        }
        if ((activeTool == EditTool3D.Move || activeTool == EditTool3D.Copy) && Math.Abs(value) >= 0.1)
        {
            moveRequested?.Invoke(box, (axis == 0) ? value : 0.0, (axis == 1) ? value : 0.0, (axis == 2) ? value : 0.0, copy);
        }
        else if (activeTool == EditTool3D.Rotate)
        {
            rotateRequested?.Invoke(box, rotateAxis);
        }
    }

    /// <summary>
    /// Outward unit normal of each face.
    /// </summary>
    private static Vector3D FaceNormal(int face)
    {
        return face switch
        {
            0 => new Vector3D(-1.0, 0.0, 0.0),
            1 => new Vector3D(1.0, 0.0, 0.0),
            2 => new Vector3D(0.0, -1.0, 0.0),
            3 => new Vector3D(0.0, 1.0, 0.0),
            4 => new Vector3D(0.0, 0.0, -1.0),
            _ => new Vector3D(0.0, 0.0, 1.0),
        };
    }

    /// <summary>
    /// Returns the axis of the first handle mesh hit on the overlay, or -1; the hit test is skipped
    /// when no handles are drawn.
    /// </summary>
    private int HitHandle(Point point)
    {
        if (handleMeshes.Count == 0)
        {
            return -1;
        }
        int result = -1;
        VisualTreeHelper.HitTest(viewport, null, delegate (HitTestResult hit)
        {
            if (hit is RayMeshGeometry3DHitTestResult meshResult && meshResult.VisualHit == overlayVisual && meshResult.MeshHit != null && handleMeshes.TryGetValue(meshResult.MeshHit, out var axis))
            {
                result = axis;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(point));
        return result;
    }

    /// <summary>
    /// Hit-tests the box layer only and takes the first reported triangle whose first vertex maps,
    /// through its bucket's builder, to a box other than exclude. The face is then chosen from the
    /// hit point's distance to the six box planes.
    /// </summary>
    private bool TryHitBox(Point point, Box3D exclude, out Box3D box, out int face, out Point3D hitPoint)
    {
        Box3D found = null;
        Point3D foundPoint = default(Point3D);
        VisualTreeHelper.HitTest(viewport, null, delegate (HitTestResult hit)
        {
            if (hit is RayMeshGeometry3DHitTestResult meshResult && meshResult.VisualHit == boxVisual && meshResult.MeshHit != null && boxMeshes.TryGetValue(meshResult.MeshHit, out var builder))
            {
                Box3D candidate = builder.BoxAtVertex(meshResult.VertexIndex1);
                if (candidate != null && (exclude == null || candidate != exclude))
                {
                    found = candidate;
                    foundPoint = meshResult.PointHit;
                    return HitTestResultBehavior.Stop;
                }
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(point));
        if (found == null)
        {
            box = null;
            face = -1;
            hitPoint = default(Point3D);
            return false;
        }
        box = found;
        hitPoint = foundPoint;
        face = NearestFace(found, foundPoint);
        return true;
    }

    /// <summary>
    /// Index of the box plane closest to the point, ties keeping the lower index. Example: hit
    /// (599.6, 300, 400) on a box X 0..600, Y 0..600, Z 0..720 gives distances 599.6, 0.4, 300,
    /// 300, 400, 320 and so face 1.
    /// </summary>
    private static int NearestFace(Box3D box, Point3D point)
    {
        double[] distances = new double[6]
        {
            Math.Abs(point.X - box.X0),
            Math.Abs(point.X - box.X1),
            Math.Abs(point.Y - box.Y0),
            Math.Abs(point.Y - box.Y1),
            Math.Abs(point.Z - box.Z0),
            Math.Abs(point.Z - box.Z1)
        };
        int nearest = 0;
        for (int i = 1; i < 6; i++)
        {
            if (distances[i] < distances[nearest])
            {
                nearest = i;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Nothing happens when no box is under the point, so clicking empty space keeps the current
    /// selection.
    /// </summary>
    private void SelectAt(Point point, bool preferBoard)
    {
        if (TryHitBox(point, null, out var box, out _, out _))
        {
            SelectBox(box, preferBoard);
        }
    }

    /// <summary>
    /// A double-clicked box with a board id is reported as a board, otherwise by its group,
    /// otherwise as a free board; a box with none of these raises nothing.
    /// </summary>
    private void SelectBox(Box3D box, bool preferBoard)
    {
        if (preferBoard && !string.IsNullOrEmpty(box.BoardId))
        {
            boxSelected?.Invoke(box);
        }
        else if (!string.IsNullOrEmpty(box.GroupId))
        {
            groupSelected?.Invoke(box.GroupId);
        }
        else if (box.IsFreeBoard && !string.IsNullOrEmpty(box.BoardId))
        {
            boxSelected?.Invoke(box);
        }
    }

    /// <summary>
    /// A right click cancels an armed edit; otherwise it starts panning under capture.
    /// </summary>
    private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (editing && editArmed)
        {
            CancelEdit();
            e.Handled = true;
            return;
        }
        panning = true;
        lastMouse = e.GetPosition(inputSurface);
        inputSurface.CaptureMouse();
        e.Handled = true;
    }

    private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        panning = false;
        inputSurface.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Capture loss during OnLeftButtonUp is expected and ignored. An armed edit released capture
    /// on purpose, so only the gestures stop; in every other state losing capture cancels the edit.
    /// </summary>
    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (releasing)
        {
            return;
        }
        if (!editArmed)
        {
            CancelEdit();
            return;
        }
        orbiting = false;
        panning = false;
    }

    /// <summary>
    /// Zooms 12% in or 14% out per wheel event, clamped to 0.35..12 radii. Example: radius 1000 and
    /// distance 3000 give 2640 on a wheel-up.
    /// </summary>
    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        distance = Math.Max(sceneRadius * 0.35, Math.Min(sceneRadius * 12.0, distance * ((e.Delta > 0) ? 0.88 : 1.14)));
        cameraDirty = true;
        e.Handled = true;
    }

    /// <summary>
    /// Enter or Space applies the box's number like typed digits and returns focus to the viewport;
    /// text that does not parse commits the running edit as previewed.
    /// </summary>
    private void OnValueBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Space)
        {
            return;
        }
        if (double.TryParse(valueBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            ApplyNumericValue(value);
            e.Handled = true;
            Focus();
            return;
        }
        if (editing && editBox != null)
        {
            CommitEdit(true);
            e.Handled = true;
            Focus();
        }
    }
}
