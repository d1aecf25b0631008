namespace Vice.Core
{
	/// <summary>
	/// Summary description for IMarshallable.
	/// </summary>
	public interface IMarshallable
	{
	    /// <summary>
	    /// Creates a marshal for this object for interface T.
	    /// </summary>
	    IInterfaceMarshal CreateMarshal<T>();
	}
}
