using Vice.Core;

namespace Belsarix.Engine
{
	/// <summary>
	///  Request the remote editor to save the current procedure
	/// </summary>
	public class MEditorSaveRequest : StreamedMessage
	{
	}
}
