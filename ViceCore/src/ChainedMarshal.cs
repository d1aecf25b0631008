/*
 * Base for marshals that wrap a source marshal and pass its lifetime events down the chain. The
 * constructor subscribes to the source's invalidation event and, if the source can be disposed, to
 * its disposal event. A source invalidation raises this marshal's own InterfacesInvalidated and
 * calls Release. A source disposal also unhooks both handlers and clears Source. Dispose
 * invalidates, raises MarshalDisposing so that marshals wrapping this one let go, and then unhooks
 * from its own source.
 */
using System;
using System.Collections.Generic;

namespace Vice.Core
{
	public abstract class ChainedMarshal : IInterfaceMarshal, IDisposableMarshal, IDisposable
	{
		public event Action<IInterfaceMarshal> MarshalDisposing;
		public event Action<IInterfaceMarshal> InterfacesInvalidated;

		protected IInterfaceMarshal Source { get; private set; }

		public ChainedMarshal(IInterfaceMarshal source)
		{
			// Cache a ref and subscribe to source events
			Source = source;
			if (Source != null)
			{
				Source.InterfacesInvalidated += SourceInterfacesInvalidated;
				var disposable = Source as IDisposableMarshal;
				if (disposable != null)
				{
					disposable.MarshalDisposing += SourceDisposing;
				}
			}
		}

		/// <summary>
		/// Interfaces are released before Source is cleared, so Release can still forward to the
		/// source.
		/// </summary>
		private void SourceDisposing(IInterfaceMarshal source)
		{
			// If the source is disposing, we should release ourselves too
			ReleaseInterfaces();
			ReleaseSource();
		}

		private void SourceInterfacesInvalidated(IInterfaceMarshal source)
		{
			ReleaseInterfaces();
		}

		private void ReleaseInterfaces()
		{
			// Notify
			if (InterfacesInvalidated != null)
			{
				InterfacesInvalidated(this);
			}
			// All done
			Release();
		}

		private void ReleaseSource()
		{
			if (Source != null)
			{
				Source.InterfacesInvalidated -= SourceInterfacesInvalidated;
				var disposable = Source as IDisposableMarshal;
				if (disposable != null)
				{
					disposable.MarshalDisposing -= SourceDisposing;
				}
				// Clear
				Source = null;
			}
		}

		public virtual void Dispose()
		{
			ReleaseInterfaces();
			// Notify
			if (MarshalDisposing != null)
			{
				MarshalDisposing(this);
			}
			ReleaseSource();
		}

		public IInterfaceMarshal GetSource()
		{
			return Source;
		}

		public abstract object GetInterface();
		public abstract IEnumerable<object> GetInterfaces();
		public abstract IEnumerable<T> GetInterfaces<T>();
		public abstract Type DefaultInterfaceType { get; }
		public abstract bool Contains(object o);
		public abstract bool IsHot { get; }

		/// <summary>
		/// Forwards down the chain, so releasing one link also releases every source beneath it.
		/// </summary>
		public virtual void Release()
		{
			if (Source != null) Source.Release();
		}
	}
}
