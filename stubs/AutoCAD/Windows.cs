// Stand-in for AutoCAD's palette, ribbon and command-table APIs (Autodesk.AutoCAD.Windows, Autodesk.Windows, Autodesk.AutoCAD.Internal): property bags, no UI.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        Left = 4096,
        Right = 8192,
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowAutoHideButton = 2,
        ShowPropertiesMenu = 4,
        ShowCloseButton = 8,
    }

    /// <summary>The application main window; it has no native handle here.</summary>
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    /// <summary>Holds the palettes and settings it is handed.</summary>
    public class PaletteSet
    {
        internal readonly List<(string Name, Visual Control)> Palettes = new();

        /// <summary>
        /// toolId is ignored; AutoCAD uses it to save and restore the palette set's size and
        /// position between sessions.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { Name = name; }
        internal string Name { get; }
        public DockSides Dock { internal get; set; }
        public PaletteSetStyles Style { internal get; set; }
        public System.Drawing.Size MinimumSize { internal get; set; }
        public System.Drawing.Size Size { internal get; set; }
        public bool AutoRollUp { internal get; set; }
        public bool Visible { get; set; }
        public void AddVisual(string name, Visual control) => Palettes.Add((name, control));
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// Does nothing; AutoCAD removes the command from the named group.
        /// </summary>
        public static void RemoveCommand(string cmdGroupName, string cmdGlobalName) { }
    }
}

namespace Autodesk.Windows
{
    /// <summary>The ribbon is a bag of tabs from the start; ItemInitialized is never raised.</summary>
    public static class ComponentManager
    {
        /// <summary>
        /// AutoCAD's Ribbon is null until the ribbon is built; here it exists at once.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new();
        public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;
    }

    public class RibbonItemEventArgs : EventArgs { }

    public enum RibbonItemSize
    {
        Standard = 0,
        Large = 1,
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
    }

    public class RibbonTab
    {
        public RibbonTab() { }
        public ObservableCollection<RibbonPanel> Panels { get; } = new();
        public string Id { get; set; } = "";
        public string Title { internal get; set; } = "";
    }

    public class RibbonPanel
    {
        public RibbonPanel() { }
        public RibbonPanelSource Source { internal get; set; } = null!;
    }

    public class RibbonPanelSource
    {
        public RibbonPanelSource() { }
        public ObservableCollection<RibbonItem> Items { get; } = new();
        public string Title { internal get; set; } = "";
    }

    public class RibbonItem
    {
        public ImageSource Image { internal get; set; } = null!;
        public ImageSource LargeImage { internal get; set; } = null!;
        public RibbonItemSize Size { internal get; set; }
        public bool IsEnabled { internal get; set; } = true;
        public bool ShowImage { internal get; set; }
        public bool ShowText { internal get; set; }
        public object ToolTip { internal get; set; } = null!;
        public string Text { internal get; set; } = "";
    }

    public class RibbonButton : RibbonItem
    {
        public RibbonButton() { }
        public ICommand CommandHandler { internal get; set; } = null!;
        public Orientation Orientation { internal get; set; }
        public object CommandParameter { get; set; } = null!;
    }

    public class RibbonRowBreak : RibbonItem
    {
        public RibbonRowBreak() { }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonRowPanel() { }
        public ObservableCollection<RibbonItem> Items { get; } = new();
    }
}
