/*
 * A Name and Description record, streamed through IStream under those keys; Dispose does nothing.
 */
using Vice.Core;

namespace Belsarix.Plugin
{
	public class ProcedureInputState: IStreamable
	{
		public string Name;
		public string Description;

		public bool Stream(IStream stream)
		{
			stream.Data("Name", ref Name);
			stream.Data("Description", ref Description);

			return true;
		}

		public void Dispose()
		{
		}
	}
}
