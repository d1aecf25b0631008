/*
 * Gives out the interfaces of a wrapped object, singly, all at once or filtered by type, and links
 * to a source marshal; TargettedCommand walks GetSource until it returns null.
 */
using System;
using System.Collections.Generic;

namespace Vice.Core
{
    public interface IInterfaceMarshal
    {
        Object GetInterface();
        IEnumerable<Object> GetInterfaces();
        IEnumerable<T> GetInterfaces<T>();
        Type DefaultInterfaceType { get; }
        bool Contains(Object o);
        event Action<IInterfaceMarshal> InterfacesInvalidated;
        void Release();
        bool IsHot { get; }
        IInterfaceMarshal GetSource();
    }
}
