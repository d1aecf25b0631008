/*
 * Lets single commands and sequences both supply their do and undo command lists.
 */
using System.Collections.Generic;

namespace Commands2
{
    public interface ICommandExecution
    {
        IEnumerable<Command> EnumerateDoCommands();
        IEnumerable<Command> EnumerateUndoCommands();
    }
}
