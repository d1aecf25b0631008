/*
 * Groups command executions into one ordered unit that is itself a command execution. Doing yields
 * each child's do commands in insertion order. Undoing visits the children last to first and
 * yields each one's undo commands, so a sequence undoes in the reverse of the order it was done.
 * Sequences can nest, since a child may itself be a sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vice.Core;

namespace Commands2
{
    public class CommandSequence : ICommandExecution
    {
        private List<ICommandExecution> m_Commands = new List<ICommandExecution>();

        public int CommandCount { get { return m_Commands.Count; } }


        private ImplicationSet m_Implications = new ImplicationSet();
        public bool HasRestrictions 
        {
            get { return m_Implications.HasRestrictions; }
        }

        public Command Root { get; private set; }
        public ICommandExecution First { get { return m_Commands.FirstOrDefault(); } }
        public ICommandExecution Last { get { return m_Commands.LastOrDefault(); } }



        public IEnumerable<ICommandExecution> EnumerateAllForwards()
        {
            return m_Commands;
        }
        public IEnumerable<ICommandExecution> EnumerateAllBackwards() 
        {
            // Calls LINQ's Reverse, which yields a reversed view and leaves m_Commands in
            // insertion order.
            return m_Commands.Reverse<ICommandExecution>();
        }



        public bool Add(ICommandExecution c)
        {
            m_Commands.Add(c);
            // The command is appended either way; the result only reports whether the implication
            // set has restrictions.
            return !HasRestrictions;
        }



        IEnumerable<Command> ICommandExecution.EnumerateDoCommands()
        {
            foreach (var c in EnumerateAllForwards().OfType<ICommandExecution>())
            {
                foreach (var d in c.EnumerateDoCommands())
                {
                    yield return d;
                }
            }
        }
        IEnumerable<Command> ICommandExecution.EnumerateUndoCommands()
        {
            foreach (var c in EnumerateAllBackwards().OfType<ICommandExecution>())
            {
                foreach (var d in c.EnumerateUndoCommands())
                {
                    yield return d;
                }
            }
        }
    }
}
