/*
 * Holds a fixed type and a fixed set of objects behind IInterfaceMarshal, so consumers reach the
 * object through one stable reference. Its objects change only at construction and in Dispose, and
 * it reports IsHot as false. Release does nothing, and GetSource offers no source. Dispose raises
 * InterfacesInvalidated and MarshalDisposing, then drops the objects and the type. The static
 * helpers wrap any object in a marshal and compare two possibly marshalled objects by identity.
 */
namespace Vice.Core {
	using System;
	using System.Collections.Generic;
	using System.Linq;

	//============================================================================
	/// <summary>
	/// Use ObjectMarshals as a utility class to provide a constant interface value
	/// in situations where the underlying object is volatile.
	/// </summary>
	public class ObjectMarshal : IInterfaceMarshal, IDisposableMarshal {
		//========================================================================
		public ObjectMarshal(Type t, object obj) {
			m_Type = t;
			m_Objects = new object[] { obj };
		}
		//========================================================================
		public ObjectMarshal(Type t, object[] objs) {
			m_Type = t;
			// The caller's array is kept by reference, so later changes to its elements show
			// through this marshal.
			m_Objects = objs;
		}
		//========================================================================
		public ObjectMarshal(Type t, IEnumerable<object> objs) {
			m_Type = t;
			// The sequence is read once here, so later changes to the source do not show.
			m_Objects = objs.ToArray();
		}
		//========================================================================
		/// <summary>
		/// Returns the first object in the set, or null if the set is empty
		/// </summary>
		public object GetInterface() {
			// Null when the set is empty or after Dispose has cleared it.
			if (m_Objects != null && m_Objects.Length > 0) return m_Objects[0];
			return null;
		}
		//========================================================================
		public IEnumerable<object> GetInterfaces() {
			// Returns the stored array itself, or null after Dispose.
			return m_Objects;
		}
		//========================================================================
		public IEnumerable<T> GetInterfaces<T>() {
			// OfType filters by runtime type and drops null entries.
			return m_Objects.OfType<T>();
		}
		//========================================================================
		public Type DefaultInterfaceType { get { return m_Type; } }
		/// <summary>
		/// Called when the objects represented by this marshal are changed.
		/// This action may be invoked by any thread.
		/// </summary>
		public event Action<IInterfaceMarshal> InterfacesInvalidated;
		//========================================================================
		public void Release() {
		}
		//========================================================================
		public IInterfaceMarshal GetSource() {
			return null;
		}
		//========================================================================
		public bool Contains(object o) {
			if (m_Objects != null) {
				foreach (object obj in m_Objects) {
					// o's own Equals decides the match, called once for each stored object.
					if (o.Equals(obj)) {
						return true;
					}
				}
			}
			return false;
		}
		//========================================================================
		public bool IsHot { get { return false; } }
		public event Action<IInterfaceMarshal> MarshalDisposing;
		//========================================================================
		public virtual void Dispose() {
			// Listeners run while the objects are still held. A handler that calls GetInterface,
			// as ObjectPropertyViewModel's does, still receives the old object, and the fields are
			// cleared only afterwards.
			if (InterfacesInvalidated != null) {
				InterfacesInvalidated(this);
			}
			if (MarshalDisposing != null) {
				MarshalDisposing(this);
			}
			Release();
			m_Objects = null;
			m_Type = null;
		}
		//========================================================================
		public static IInterfaceMarshal MarshalObject(object o) {
			// An object that is already a marshal is returned unchanged. Otherwise an
			// IMarshallable builds its own. Anything else, including an IMarshallable whose
			// CreateMarshal returns null, is wrapped in an ObjectMarshal typed by its runtime
			// type.
			IInterfaceMarshal marshal = o as IInterfaceMarshal;
			if (marshal == null) {
				IMarshallable marshallable = o as IMarshallable;
				if (marshallable != null) {
					marshal = marshallable.CreateMarshal<object>();
				}

				if (marshal == null) {
					marshal = new ObjectMarshal(o.GetType(), o);
				}
			}
			return marshal;
		}
		/// <summary>
		/// Either argument that is a marshal is unwrapped, and the results are compared by
		/// reference because both are typed as object. For example, two marshals over the same
		/// instance match, but two distinct boxed ints of equal value do not.
		/// </summary>
		public static bool MatchObject(object a, object b) {
			IInterfaceMarshal marshalA = a as IInterfaceMarshal;
			bool disposeA = false;
			if (marshalA != null) {
				disposeA = marshalA.IsHot == false;
				a = marshalA.GetInterface();
			}

			IInterfaceMarshal marshalB = b as IInterfaceMarshal;
			bool disposeB = false;
			if (marshalB != null) {
				disposeB = marshalB.IsHot == false;
				b = marshalB.GetInterface();
			}

			bool result = a == b;
			// Non-hot marshals get Release after their object is read, and hot ones are left
			// alone.
			if (disposeA) marshalA.Release();
			if (disposeB) marshalB.Release();

			return result;
		}
		#region Data

		private Type m_Type;
		private object[] m_Objects;

		#endregion /Data
	}
}
