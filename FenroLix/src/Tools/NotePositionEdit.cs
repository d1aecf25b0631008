/*
 * Extends marquee selection to notes in the procedure editor, taking the procedure from the editor
 * context rather than from the targets. A left double-click on a note first makes it the note
 * whose position is edited. A second double-click on that same note while positioning switches it
 * to content editing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Default)]
  [Tool.Context(typeof(ProcedureEditor))]
  [Tool.Target(typeof(ProcedureNote))]
  class NotePositionEdit : MarqueeSelect
  {
    protected override ProcedureProbe GetProcedure()
    {
      return GetContexts<ProcedureEditor>().FirstOrDefault().Procedure;
    }
    private ProcedureNote GetNote()
    {
      return GetTargets<ProcedureNote>().FirstOrDefault();
    }


    public override bool MouseDoubleClick(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left)
      {
        if (GetProcedure().IsEditingAnnotationPosition && GetProcedure().EditAnnotationPosition == GetNote())
          GetProcedure().EditAnnotationContent = GetNote();
        else
          GetProcedure().EditAnnotationPosition = GetNote();
        return true;
      }
      return base.MouseDoubleClick(button, pos);
    }
  }
}
