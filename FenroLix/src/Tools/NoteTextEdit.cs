/*
 * A left double-click on an annotation positioning handle in the procedure editor opens content
 * editing for the note view model that handle carries. The procedure comes from the first editor
 * context.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
  [Tool.Target(typeof(ProcedureAnnotationPositioningHandle))]
  [Tool.Context(typeof(ProcedureEditor))]
  [Tool.Context(Toolbox.ToolboxType.Default)]
  class NoteTextEdit : Augmenter
  {
    ProcedureAnnotationPositioningHandle FirstHandle
    {
      get { return GetTargets<ProcedureAnnotationPositioningHandle>().First(); }
    }
    ProcedureProbe Procedure
    {
      get { return GetContexts<ProcedureEditor>().First().Procedure; }
    }


    public override bool MouseDoubleClick(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left)
      {
        Procedure.EditAnnotationContent = FirstHandle.NoteViewModel;
        return true;
      }
      return base.MouseDoubleClick(button, pos);
    }
  }
}
