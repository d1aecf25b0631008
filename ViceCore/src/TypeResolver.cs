using System;
using System.Collections.Generic;
using System.Reflection;

namespace Vice.Core
{
	public static class TypeResolver
	{
		// Public interface...

		public static Type FindType( string simple_name )
		{
			Type type = null;

			// Check our cache first.
			if ( m_Types.TryGetValue( simple_name, out type ) )
			{
				return type;
			}

			// Search all known assemblies next...
			CollectAssemblies();
			foreach ( Assembly a in m_Assemblies )
			{
				foreach ( Type t in a.GetTypes() )
				{
					if ( t.Name == simple_name )
					{
						m_Types[ simple_name ] = t;
						return t;
					}
				}
			}

			return null;
		}

		// Private interface...

		private static void CollectAssemblies()
		{
			if ( m_Assemblies == null )
			{
				// Generate a list of assemblies to search through when trying to find our types...
				m_Assemblies = new List<Assembly>();

				// Keep track of our current entry assembly...
				Assembly entry = Assembly.GetEntryAssembly();
				m_Assemblies.Add( entry );

				// Then add all of it's direct dependencies...
				foreach ( AssemblyName assembly_name in entry.GetReferencedAssemblies() )
				{
					Assembly assembly = Assembly.Load( assembly_name );
					m_Assemblies.Add( assembly );
				}
			}
		}

		private static Dictionary<string, Type> m_Types = new Dictionary<string, Type>();
		private static List<Assembly> m_Assemblies = null;
	}
}
