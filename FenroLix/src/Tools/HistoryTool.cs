/*
 * Handles undo and redo keys in every context: Ctrl+Z undoes, while Ctrl+Shift+Z and Ctrl+Y redo.
 * Before each step, the history's targets for that step are copied. After it, every procedure they
 * reach, directly or through one of its elements, is told its content changed, all inside one bulk
 * modification on the directory of the first such procedure.
 */
using Belsarix.Plugin;
using Commands2;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;


namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Persistent)]
  class HistoryTool : Augmenter
  {
    public override bool Release(Key key, Point pos)
    {
      if (key == Key.Z && IsControl)
      {
        if (IsShift)
          Redo();
        else
          Undo();
        return true;
      }
      if (key == Key.Y && IsControl)
      {
        // Unlike Ctrl+Z, Ctrl+Y does not return true, so the release still falls through to the
        // base handler.
        Redo();
      }
      return base.Release(key, pos);
    }


    private void Undo()
    {
      if (History.IsUndoable)
      {
        // The snapshot is taken before Undo runs, because the targets needed are those of the step
        // being undone.
        List<IInterfaceMarshal> targets = History.UndoTargets.ToList();

        History.Undo();

        NotifyEngine(targets);
      }
    }

    private void Redo()
    {
      if (History.IsRedoable)
      {
        List<IInterfaceMarshal> targets = History.RedoTargets.ToList();

        History.Redo();

        NotifyEngine(targets);
      }
    }

    private void NotifyEngine(IEnumerable<IInterfaceMarshal> targets)
    {
      // Keyed by procedure ID, so a procedure reached through several targets or elements is
      // notified once.
      var affectedProcedures = new Dictionary<int, ProcedureProbe>();

      foreach (var marshal in targets)
      {
        foreach (var procedure in marshal.GetInterfaces<ProcedureProbe>())
        {
          affectedProcedures[procedure.ID] = procedure;
        }

        foreach (var operatorProbe in marshal.GetInterfaces<ProcedureElementProbe>())
        {
          ProcedureProbe procedure = operatorProbe.Procedure;
          affectedProcedures[procedure.ID] = procedure;
        }
      }

      OperatorInspection directory = null;

      foreach (ProcedureProbe procedure in affectedProcedures.Values)
      {
        if (directory == null)
        {
          directory = procedure.Directory;

          // Opened on the first procedure only, so no bulk modification starts when no procedure
          // is affected, and the closing call below runs only if one was opened.
          directory.BeginBulkProcedureContentModification();
        }

        procedure.NotifyContentModified();
      }

      if (directory != null)
      {
        directory.EndBulkProcedureContentModification();
      }
    }
  }
}
