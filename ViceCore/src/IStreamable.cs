using System;

namespace Vice.Core
{
	/// <summary>
	/// Summary description for IStreamable.
	/// </summary>
	public interface IStreamable : IDisposable
	{
        /// <summary>
        /// One method serves both load and save. The stream's IsLoading and IsSaving report the
        /// direction.
        /// </summary>
        bool Stream(IStream stream);
	}
}
