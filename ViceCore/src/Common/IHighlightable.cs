/*
 * UI capabilities: highlight and selection state, a flag that can block selection, and hover
 * reports with a WPF point and delta.
 */
namespace Vice.Core.Common
{
    public interface IHighlightable
    {
        bool IsHighlighted { get; set; }
    }
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
    public interface ISelectionBlocking
    {
        bool AllowSelection { get; }
    }
    public interface IHoverTracking
    {
        void NotifyHover(System.Windows.Point point, System.Windows.Vector delta);
    }
}
