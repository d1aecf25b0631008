/*
 * Adds a note to a procedure from the Selection toolbox, through the "Add note here" menu entry or
 * Ctrl+N. When operators are selected, the note command is built around that selection. Otherwise
 * a fixed-size note is centred on the pointer, in world coordinates when a view transform is
 * available, and the new note is then made the one whose position is being edited.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;
using Maths = Vice.Core.Maths;

namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Selection)]
  [Tool.Context(typeof(ProcedureEditor))]
  [Tool.Target(typeof(ProcedureProbe))]
  class CreateProcedureNoteToolAtPosition : Augmenter
  {
    public override object[] GetMenuItems()
    {
      return new object[] { "Add note here" };
    }
    public override void ExecuteMenuItem(object identifier)
    {
      MakeNote(MousePosition);
    }


    ProcedureProbe Procedure
    {
      get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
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
      if (key == Key.N && IsControl)
      {
        MakeNote(pos);
        return true;
      }
      return base.Release(key, pos);
    }
    void MakeNote(Point pos)
    {
      if (Selection.GetObjects<ProcedureOperatorProbe>().Count() > 0)
      {
        var cmd = new AddNoteCommand(ObjectMarshal.MarshalObject(Procedure).AsEnumerable(), Selection);
        IssueCommand(cmd);
      }
      else
      {
        IViewTransform l2p = GetTargets<IViewTransform>().FirstOrDefault();
        if (l2p != null)
        {
          // Without a transform, the pointer position is used unconverted as the note's centre.
          Maths.Vector2 posVec = l2p.ViewToWorld(new Maths.Vector2((float)pos.X, (float)pos.Y));
          pos = new Point(posVec.X, posVec.Y);
        }

        // Half-extents of the note: a pointer at (200,100) gives a box from (120,60) to (280,140),
        // 160 by 80.
        Vector vec = new Vector(80, 40);
        var cmd = new AddNoteCommand(ObjectMarshal.MarshalObject(Procedure).AsEnumerable(), pos - vec, pos + vec);
        IssueCommand(cmd);
        // Looked up after IssueCommand by the id the command exposes; it stays null if no note
        // annotation has that id.
        Procedure.EditAnnotationPosition = Procedure.Annotations.OfType<ProcedureNote>().Where(n => n.ID == cmd.NewNoteID).FirstOrDefault();
      }
    }
  }
}
