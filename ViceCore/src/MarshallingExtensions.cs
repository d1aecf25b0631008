/*
 * Walks a marshal chain from the given marshal through GetSource and stops at the first link that
 * offers the requested type. A hot link is tested against the objects it holds, and a cold one
 * against its DefaultInterfaceType.
 */
using System;
using System.Collections.Generic;

namespace Vice.Core
{
	public static class MarshallingExtensions
	{
		public static IEnumerable<T> FindInterfaces<T>(this IInterfaceMarshal marshal)
		{
			for (IInterfaceMarshal test = marshal; test != null; test = test.GetSource())
			{
				if (test.HasInterface(typeof(T)))
				{
					return test.GetInterfaces<T>();
				}
			}
			// No link matched, so the caller gets an empty sequence rather than null.
			return new T[0];
		}

		public static IInterfaceMarshal FindSource<T>(this IInterfaceMarshal marshal)
		{
			for (IInterfaceMarshal test = marshal; test != null; test = test.GetSource())
			{
				if (test.HasInterface(typeof(T)))
				{
					return test;
				}
			}
			return null;
		}

		public static bool HasInterface(this IInterfaceMarshal marshal, Type interface_type)
		{
			if (marshal.IsHot)
			{
				foreach (var i in marshal.GetInterfaces<object>())
				{
					if (interface_type.IsAssignableFrom(i.GetType()))
					{
						return true;
					}
				}
				return false;
			}
			else
			{
				return interface_type.IsAssignableFrom(marshal.DefaultInterfaceType);
			}
		}
	}
}
