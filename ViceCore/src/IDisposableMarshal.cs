using System;

namespace Vice.Core
{
	/// <summary>
	/// Summary description for IDisposableMarshal.
	/// </summary>
	public interface IDisposableMarshal : IDisposable
	{
        /// <summary>
        /// Raised with the marshal that is being disposed.
        /// </summary>
        event Action<IInterfaceMarshal> MarshalDisposing;
	}
}
