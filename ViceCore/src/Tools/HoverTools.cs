/*
 * Two hover-context augmenters: HoverHilight sets IsHighlighted on its IHighlightable targets when
 * activated and clears it when deactivated, which for menu entries drives submenu opening;
 * HoverPositionNotification forwards each mouse move to its IHoverTracking targets.
 */
namespace Vice.Core.Tools
{
    [Tool.Target(typeof(Common.IHighlightable))][Tool.Context(Toolbox.ToolboxType.Hover)] internal class HoverHilight : Augmenter
    {
        public override void Activate()
        {
            foreach (var ih in GetTargets<Common.IHighlightable>())
                ih.IsHighlighted = true;
        }

        public override void Deactivate()
        {
            foreach (var ih in GetTargets<Common.IHighlightable>())
                ih.IsHighlighted = false;
        }
    }

    [Tool.Target(typeof(Common.IHoverTracking))][Tool.Context(Toolbox.ToolboxType.Hover)] internal class HoverPositionNotification : Augmenter
    {
        public override bool MouseMove(System.Windows.Point pos, System.Windows.Vector delta)
        {
            foreach (var ht in GetTargets<Common.IHoverTracking>())
                ht.NotifyHover(pos, delta);
            // Returning true ends the ToolStack walk, so tools of lower priority never see the
            // move.
            return true;
        }
    }
}
