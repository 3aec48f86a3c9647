// Stand-in for AutoCAD's ribbon API (Autodesk.Windows): plain data. AutoCAD can't run here, and
// ComponentManager.Ribbon stays null until a host makes a ribbon.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl? Ribbon { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard = 0,
        Large = 1,
    }

    public sealed class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public sealed class RibbonTab
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public bool IsVisible { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public string? Id { get; set; }
        public RibbonPanelSource? Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    /// <summary>
    /// Properties here are plain and raise no change events; the AutoCAD ribbon item notifies its
    /// bound controls when one changes.
    /// </summary>
    public class RibbonItem
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object? ToolTip { get; set; }
    }

    public sealed class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        public ICommand? CommandHandler { get; set; }
    }

    public sealed class RibbonToolTip
    {
        public string? Title { get; set; }
        public object? Content { get; set; }
    }
}
