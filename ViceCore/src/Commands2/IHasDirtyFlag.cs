/*
 * Exposes a dirty flag, which TargettedCommand.Dirty finds through a target's marshal.
 */
using Vice.Core;

namespace Commands2
{
    public interface IHasDirtyFlag
    {
        IDirtyFlag DirtyFlag { get; }
    }
}
