// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Windows and Autodesk.Windows), written for running the add-in off AutoCAD.
// Off AutoCAD nothing is shown: palettes and ribbon items only keep what is set on them.

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle { get; protected set; }
        public bool Visible { get; set; }
    }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    public class PaletteSet : Window
    {
        private readonly List<(string Name, System.Windows.Media.Visual Control)> _palettes = new();

        /// <summary>
        /// Both arguments are dropped in this stub, so no name or GUID can be read back, unlike
        /// AutoCAD, where the name becomes the palette set's title and the GUID keys its saved
        /// position and size.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool RolledUp { get; set; }
        public void AddVisual(string name, System.Windows.Media.Visual control) => _palettes.Add((name, control));
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>A command-line host has no ribbon.</summary>
        public static RibbonControl? Ribbon => null;
    }

    public class RibbonControl
    {
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsContextualTab { get; set; }
        public IList<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; } = "";
        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    [Flags]
    public enum RibbonItemResizeStyles { NoResize = 0 }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object? ToolTip { get; set; }
        public RibbonItemSize Size { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
        public System.Windows.Media.ImageSource? Image { get; set; }
        public System.Windows.Media.ImageSource? LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public object? CommandParameter { get; set; }
        public System.Windows.Input.ICommand? CommandHandler { get; set; }
    }

    public class RibbonSeparator : RibbonItem { }

    public class RibbonCombo : RibbonItem
    {
        private object? _current;
        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();
        public event EventHandler<RibbonPropertyChangedEventArgs>? CurrentChanged;

        public object? Current
        {
            get => _current;
            set
            {
                _current = value;
                CurrentChanged?.Invoke(this, new RibbonPropertyChangedEventArgs(value));
            }
        }
    }

    public class RibbonPropertyChangedEventArgs : EventArgs
    {
        internal RibbonPropertyChangedEventArgs(object? newValue) { NewValue = newValue; }
        public object? NewValue { get; }
    }
}
