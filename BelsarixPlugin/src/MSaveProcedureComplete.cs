/*
 * Incoming message reporting whether a save finished and giving a temp file path, both read after
 * the base message's data.
 */
using System.IO;

namespace Belsarix.Plugin
{
	public class MSaveProcedureComplete : Vice.Core.StreamedMessage
	{
		#region Fields
		public bool Success;
		public string TempFilePath;
		#endregion

		#region Construction
		public MSaveProcedureComplete() { }
		#endregion

		#region StreamedMessage Members
		protected override bool Stream(System.IO.BinaryReader reader)
		{
			bool success = base.Stream(reader);

			if (success)
			{
				// The read order is fixed: a one-byte flag, then a length-prefixed string; if the
				// base read fails, both fields keep their defaults.
				this.Success = reader.ReadBoolean();
				this.TempFilePath = reader.ReadString();
			}

			return success;
		}
		#endregion
	}
}
