/*
 * Keeps streamable objects in a two-level table keyed first by concrete type and then by integer
 * id, creating them on demand. It saves or loads the whole set as a flat sequence of Object blocks
 * through an IStream. On load, each block's type attribute is resolved with TypeResolver.FindType,
 * and the object is created through GetObject before its contents are streamed. Every stored type
 * therefore needs a public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

namespace Vice.Core
{
	public class StreamableObjectCollection : IStreamable, IDisposable
	{
		Dictionary<Type, Dictionary<int, object>> m_Objects = new Dictionary<Type, Dictionary<int, object>>();

		public void Clear()
		{
			foreach ( Type type in m_Objects.Keys )
			{
				Dictionary<int, object> id_lookup = m_Objects[ type ];
				foreach ( int id in id_lookup.Keys )
				{
					IDisposable state = ( id_lookup[ id ] as IDisposable );
					if ( state != null )
					{
						state.Dispose();
					}
				}
			}

			m_Objects.Clear();
		}

		public virtual void Dispose()
		{
			Clear();
		}

		/// <summary>
		/// The table is keyed by typeof(T) exactly, so an object stored under a derived type is not
		/// found here. GetAllObjects, by contrast, matches subtypes too.
		/// </summary>
		public T GetObject<T>( int id, bool create_if_absent = true ) where T : IStreamable
		{
			return (T)GetObject( id, typeof( T ), create_if_absent );
		}

		/// <summary>
		/// With create_if_absent false this returns null for an unknown type or a missing id, and
		/// creates nothing.
		/// </summary>
		private IStreamable GetObject( int id, Type type, bool create_if_absent )
		{
			if ( !typeof( IStreamable ).IsAssignableFrom( type ) )
			{
				throw new ArgumentException( "StreamableObjectCollection can only host streamable objects. Type '" + type.Name + "' does not implement IStreamable." );
			}

			Dictionary<int, object> id_lookup = null;
			// With create_if_absent, a missing type table and then a missing id are filled in, the
			// new object coming from Activator.CreateInstance.
			if ( !m_Objects.TryGetValue( type, out id_lookup ) && create_if_absent )
			{
				id_lookup = new Dictionary<int, object>();
				m_Objects[ type ] = id_lookup;
			}

			object obj = null;
			if ( create_if_absent && ( id_lookup != null ) && !id_lookup.TryGetValue( id, out obj ) )
			{
				obj = Activator.CreateInstance( type );
				id_lookup[ id ] = obj;
			}
			if ( ( obj == null ) && ( id_lookup != null ) )
			{
				id_lookup.TryGetValue( id, out obj );
			}

			return (IStreamable)obj;
		}

		/// <summary>
		/// Yields lazily from the live dictionaries, so adding or removing objects while the
		/// sequence is being enumerated makes the dictionary enumerator throw.
		/// </summary>
		public IEnumerable<T> GetAllObjects<T>() where T : IStreamable
		{
			foreach ( Type type in m_Objects.Keys )
			{
				if ( typeof( T ).IsAssignableFrom( type ) )
				{
					Dictionary<int, object> id_lookup = m_Objects[ type ];
					foreach ( int id in id_lookup.Keys )
					{
						object obj = id_lookup[ id ];
						yield return (T)obj;
					}
				}
			}
		}

		public void RemoveObject( object state_object )
		{
			foreach ( Type type in m_Objects.Keys )
			{
				Dictionary<int, object> id_lookup = m_Objects[ type ];
				foreach ( int id in id_lookup.Keys )
				{
					// Compares by reference and removes only the first match. Returning at once
					// keeps the loop from going on over the dictionary it just changed.
					if ( id_lookup[ id ] == state_object )
					{
						id_lookup.Remove( id );
						return;
					}
				}
			}
		}

		public bool Stream( IStream stream )
		{
			if ( stream.StartBlockNoWrap( "Objects" ) )
			{
				if ( stream.IsLoading )
				{
					// Loading replaces the contents: existing objects are disposed and dropped
					// before any block is read.
					Clear();

					while ( stream.StartBlockNoWrap( "Object" ) )
					{
						string type_name = "";
						if ( !stream.Attribute( "type", ref type_name ) )
						{
							return false;
						}
						int id = 0;
						if ( !stream.Attribute( "id", ref id ) )
						{
							return false;
						}

						Type type = Core.TypeResolver.FindType( type_name );
						IStreamable obj = GetObject( id, type, true );
						if ( !obj.Stream( stream ) )
						{
							return false;
						}

						stream.EndBlock();
					}
				}
				else
				{
					foreach ( Type type in m_Objects.Keys )
					{
						Dictionary<int, object> id_lookup = m_Objects[ type ];
						foreach ( int id in id_lookup.Keys )
						{
							if ( !stream.StartBlockNoWrap( "Object" ) )
							{
								return false;
							}

							// Only the simple type name is stored, which is what FindType matches
							// by on load.
							string type_name = type.Name;
							if ( !stream.Attribute( "type", ref type_name ) )
							{
								return false;
							}
							int sid = id;
							if ( !stream.Attribute( "id", ref sid ) )
							{
								return false;
							}

							IStreamable obj = ( id_lookup[ id ] as IStreamable );

							if ( !obj.Stream( stream ) )
							{
								return false;
							}

							stream.EndBlock();
						}
					}
				}

				stream.EndBlock();
				return true;
			}

			return false;
		}
	}
}
