/*
 * Keeps a linear undo/redo list of ICommandExecution entries with a cursor, m_NextCommand,
 * splitting applied entries (before it) from redoable ones (at and after it). Add discards the
 * redoable tail before appending. Undo and Redo each first tidy the editor state, then release
 * targets and execute every command of one entry, then run a second pass that marks each command
 * dirty, so all commands have run before any dirty notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vice.Core;
using Vice.Core.Tools;

namespace Commands2
{
    public class CommandHistory
    {
        List<ICommandExecution> m_Commands = new List<ICommandExecution>();
        /// <summary>
        /// Count of applied entries and the index of the next redo. With 3 entries and a cursor of
        /// 2, Undo acts on index 1 and Redo on index 2.
        /// </summary>
        int m_NextCommand = 0; // Next place in list for

        public bool IsUndoable { get { return m_NextCommand > 0; } }
        public bool IsRedoable { get { return m_NextCommand < m_Commands.Count; } }
        public IEnumerable<IInterfaceMarshal> UndoTargets 
        {
            get
            {
                if (IsUndoable)
                    foreach (var cmd in m_Commands[m_NextCommand - 1].EnumerateUndoCommands())
                        foreach (var m in cmd.GetTargets())
                            yield return m;
            }
        }
        public IEnumerable<IInterfaceMarshal> RedoTargets
        {
            get
            {
                if (IsRedoable)
                    foreach (var cmd in m_Commands[m_NextCommand].EnumerateDoCommands())
                        foreach (var m in cmd.GetTargets())
                            yield return m;
            }
        }

        // Abandon future after this point, then add new item
        public void Add(ICommandExecution c)
        {
            // With 5 entries and a cursor of 2, entries 4 and 3 and 2 are removed, the new entry
            // lands at index 2 and the cursor becomes 3.
            while (IsRedoable)
                m_Commands.RemoveAt(m_Commands.Count - 1);
            m_Commands.Add(c);
            ++m_NextCommand;
        }

        private void TidyEditorState(IEnumerable<Command> commands)
        {
            Tool.Global.ClearKeyboardFocus();
            // Selections are kept only when every command implements IDontRequireSelectionCaution;
            // an empty sequence counts as all of them, so nothing is cleared.
            if( !commands.All(c => c is IDontRequireSelectionCaution) )
                Tool.Global.ClearAllSelections();
        }

        public bool Undo()
        {
            if (IsUndoable)
            {
                // Restore
                --m_NextCommand;

                TidyEditorState(m_Commands[m_NextCommand].EnumerateUndoCommands());
                m_NextCommand = Math.Min(m_NextCommand, m_Commands.Count - 1);

                foreach (var cmd in m_Commands[m_NextCommand].EnumerateUndoCommands())
                {
                    cmd.ReleaseTargets();
                    cmd.Execute();
                }

                // A separate pass, so dirty notifications see the state after every command of the
                // entry has executed.
                foreach (var cmd in m_Commands[m_NextCommand].EnumerateUndoCommands())
                {
                    cmd.Dirty(Commands2.DirtyFlag.Operation.Undo);
                }
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            if (IsRedoable)
            {
                TidyEditorState(m_Commands[m_NextCommand].EnumerateDoCommands());

                foreach (var cmd in m_Commands[m_NextCommand].EnumerateDoCommands())
                {
                    cmd.ReleaseTargets();
                    cmd.Execute();
                }

                foreach (var cmd in m_Commands[m_NextCommand].EnumerateDoCommands())
                {
                    cmd.Dirty(Commands2.DirtyFlag.Operation.Redo);
                }

                // The cursor advances only after the entry has run, so redo targets and IsRedoable
                // refer to this entry during execution.
                ++m_NextCommand;
                return true;
            }
            return false;
        }

        private void DumpDirtyState(Command cmd, string prefix)
        {
        }
    }
}
