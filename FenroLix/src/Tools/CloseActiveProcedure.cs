/*
 * Flags the active procedure for closing when it is middle-clicked by setting its IsClosing flag,
 * and returns false for other buttons so they stay unhandled.
 */
using System.Linq;
using Vice.Core.Tools;
using FenroLix;
using System.Windows;
using System.Windows.Input;

namespace FenroLix.Tools
{
  [Tool.TargetAttribute(typeof(FenroLix.ActiveProcedure))]
  [Tool.ContextAttribute(Toolbox.ToolboxType.System)]
  class CloseActiveProcedure : Augmenter
  {
    public override bool MouseDown(MouseButton button, Point pos)
    {
      if (button == MouseButton.Middle)
      {
        // Only the first target is flagged.
        GetTargets<ActiveProcedure>().First().IsClosing = true;
        return true;
      }
      return false;
    }
  }

}
