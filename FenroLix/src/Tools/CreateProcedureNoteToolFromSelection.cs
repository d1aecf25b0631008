/*
 * Groups the selected operators of a procedure under a new note, from the "Group with note" menu
 * entry or from Ctrl+N. The procedure is the one that owns the first targeted operator. The note
 * command receives that procedure, marshalled, together with its current selection.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Structure)]
  [Tool.Target(typeof(ProcedureOperatorProbe))]
  class CreateProcedureNoteToolFromSelection : Augmenter
  {
    public override object[] GetMenuItems()
    {
      return new object[] { "Group with note" };
    }
    public override void ExecuteMenuItem(object identifier)
    {
      MakeNote();
    }


    ProcedureProbe Procedure
    {
      get 
      {
        ProcedureOperatorProbe procOp = GetTargets<ProcedureOperatorProbe>().FirstOrDefault();
        return (procOp != null) ? procOp.Procedure : null;
      }
    }
    MarshallingCollection Selection
    {
      get { return Procedure.Selection; }
    }


    public override bool Press(Key key, Point pos)
    {
      if (key == Key.N && IsControl)
      {
        return true;
      }
      return base.Press(key, pos);
    }
    public override bool Release(Key key, Point pos)
    {
      // Acting on release, while Press only consumes the key, gives one note per Ctrl+N stroke.
      if (key == Key.N && IsControl)
      {
        MakeNote();
        return true;
      }
      return base.Release(key, pos);
    }
    void MakeNote()
    {
      var cmd = new AddNoteCommand(ObjectMarshal.MarshalObject(Procedure).AsEnumerable(), Selection);
      IssueCommand(cmd);
    }
  }
}
