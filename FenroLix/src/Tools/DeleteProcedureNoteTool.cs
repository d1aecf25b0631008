/*
 * Deletes the note currently chosen for position editing in the procedure, from a "Delete note"
 * menu entry or the Delete key. The menu entry and the key apply only while such a note exists.
 * Deletion goes through a command built from the marshalled targets and the note's id.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Table)]
	[Tool.Target(typeof(ProcedureProbe))]
	class DeleteProcedureNoteTool : Augmenter
  {
    public override object[] GetMenuItems()
    {
      return Note != null ? new object[] { "Delete note" } : null;
    }
    public override void ExecuteMenuItem(object identifier)
    {
      DeleteNote();
    }


    ProcedureNote Note
    {
      // Null when nothing is being positioned or when the edited annotation is not a
      // ProcedureNote.
      get { return Procedure.EditAnnotationPosition != null ? Procedure.EditAnnotationPosition as ProcedureNote : null; }
    }
    ProcedureProbe Procedure
    {
      get { return GetTargets<ProcedureProbe>().First(); }
    }


    public override bool Press(Key key, Point pos)
    {
      if (key == Key.Delete && Note != null)
      {
        DeleteNote();
        return true;
      }
      return base.Press(key, pos);
    }
    void DeleteNote()
    {
      var cmd = new DeleteNoteCommand(GetMarshalledTargets(), Note.ID);
      IssueCommand(cmd);
    }
	}
}
