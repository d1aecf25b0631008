namespace Vice.Core
{
	/// <summary>
	/// Summary description for IMonitorEdits.
	/// </summary>
	public interface IMonitorEdits
	{
		/// <summary>
		/// Called before and after a command edits a monitored object or its sources.
		/// </summary>
		void NotifyBeginEdit(Commands2.Command instigator);
		void NotifyEndEdit(Commands2.Command instigator);
	}
}
