/*
 * Lets the user drag procedure annotation positioning handles with the left mouse button inside a
 * procedure editor. Beginning a drag opens a translate command over the marshalled targets, each
 * drag step feeds the mouse delta into it, and ending the drag closes it. The procedure is
 * notified at the start, on each move and at the end, each time after the command step.
 */
using System.Linq;
using Vice.Core.Tools;
using FenroLix;
using System.Windows;
using System.Windows.Input;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
  [Tool.TargetAttribute(typeof(ProcedureAnnotationPositioningHandle))]
  [Tool.ContextAttribute(typeof(ProcedureEditor))]
  [Tool.ContextAttribute(Toolbox.ToolboxType.System)]
  class AnnotationDimensionDrag : Augmenter
  {
    private ProcedureAnnotationPositioningHandle FirstHandle { get { return GetTargets<ProcedureAnnotationPositioningHandle>().First(); } }
    /// <summary>
    /// First throws if there is no procedure editor context.
    /// </summary>
    private ProcedureProbe Procedure { get { return GetContexts<ProcedureEditor>().First().Procedure; } }

    /// <summary>
    /// Null outside a left-button drag, so Drag and EndDrag ignore events that come without a begun
    /// drag.
    /// </summary>
    TranslateCommand m_Translate;

    public override bool BeginDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left)
      {
        m_Translate = new TranslateCommand(GetMarshalledTargets());
        BeginCommand(m_Translate);

        Procedure.NotifyBeginElementMovement(GetTargets<ProcedureAnnotationPositioningHandle>());

        return true;
      }
      return false;
    }

    public override bool Drag(MouseButton button, Point pos, Vector delta)
    {
      if (button == MouseButton.Left && m_Translate != null)
      {
        m_Translate.Translate((float)delta.X, (float)delta.Y);

        Procedure.NotifyElementMovement(GetTargets<ProcedureAnnotationPositioningHandle>());

        return true;
      }
      return false;
    }

    public override bool EndDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left && m_Translate != null)
      {
        EndCommand(m_Translate);
        m_Translate = null;
        Procedure.NotifyEndElementMovement(GetTargets<ProcedureAnnotationPositioningHandle>());

        return true;
      }
      return false;
    }

    }
}
