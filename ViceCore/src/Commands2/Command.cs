/*
 * Command is the base unit of work for the command history: its Open, Close and Execute hooks
 * succeed by default, and it reports targets, dirty state and an effect check through overridable
 * members. As an ICommandExecution it yields itself when done or redone and its Opposite when
 * undone, so CommandHistory reverses a command by running its Opposite.
 */
using System.Collections.Generic;

namespace Commands2
{
    public class Command : ICommandExecution
    {
        public CommandSequence Sequence { get; private set; }
        public Command Cause { get; private set; }
        /// <summary>
        /// Must be assigned before this command is undone, because the undo enumeration yields
        /// whatever this holds.
        /// </summary>
        public Command Opposite { get; set; } // So the execution system can reverse this command when required

        internal protected virtual bool Open() { return true; }
        internal protected virtual bool Close() { return true; }
        internal protected virtual bool Execute() { return true; }

        internal bool IsOpenComplete { get; set; }
        internal bool IsCloseComplete { get; set; }
        internal bool IsExecuteComplete { get; set; }

        public virtual void Dirty(DirtyFlag.Operation dirty_operation) { }
        public virtual bool CheckEffect() { return true; }
        public virtual void ReleaseTargets() { }
        public virtual IEnumerable<Vice.Core.IInterfaceMarshal> GetTargets() { return new Vice.Core.IInterfaceMarshal[0]; }

        protected internal virtual void NotifyBegin() { }
        protected internal virtual void NotifyEnd() { }

        IEnumerable<Command> ICommandExecution.EnumerateDoCommands() { yield return this; }
        IEnumerable<Command> ICommandExecution.EnumerateUndoCommands() { yield return Opposite; }
    }
}
