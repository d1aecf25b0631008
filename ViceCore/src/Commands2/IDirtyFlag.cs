/*
 * Dirty flag contract with change notification; Modify records one operation and defaults to an
 * edit.
 */
using System.ComponentModel;

namespace Commands2
{
    public interface IDirtyFlag : INotifyPropertyChanged
    {
        bool IsDirty { get; }
        bool IsClean { get; }

        void Modify(DirtyFlag.Operation operation = DirtyFlag.Operation.Edit);
    }
}
