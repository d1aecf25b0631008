/*
 * Keeps an observable list of marshal wrappers. Objects are wrapped on add, matched back to their
 * wrapper for removal or lookup, and unwrapped again when enumerated.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Vice.Core
{
    public class MarshallingCollection : ObservableCollection<IInterfaceMarshal>
    {
        public void AddObject(object o)
        {
            IInterfaceMarshal marshal = ObjectMarshal.MarshalObject(o);
            Add(marshal);
        }

		public void RemoveObject(object o)
        {
			// Removes only the first matching wrapper. Returning immediately also avoids
			// continuing to enumerate a collection that was just modified.
			foreach (IInterfaceMarshal m in this)
			{
				if (ObjectMarshal.MatchObject(m, o))
				{
					Remove(m);
					return;
				}
			}
		}
        

        public bool ContainsObject(object o)
        {
            foreach (IInterfaceMarshal m in this)
            {
                if (ObjectMarshal.MatchObject(m, o))
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<object> GetObjects()
        {
            foreach (IInterfaceMarshal marshal in this)
            {
                // One wrapper can yield several interfaces, so the flattened sequence may be
                // longer than Count.
                foreach (object o in marshal.GetInterfaces())
                {
                    yield return o;
                }
            }
        }

        public IEnumerable<T> GetObjects<T>()
        {
            foreach (IInterfaceMarshal marshal in this)
            {
                foreach (T o in marshal.GetInterfaces<T>())
                {
                    yield return o;
                }
            }
        }
    }
}
