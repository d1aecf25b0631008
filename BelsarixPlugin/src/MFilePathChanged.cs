/*
 * Message carrying one file path, which is appended to the stream after the base message's own
 * data.
 */
using System.IO;

namespace Belsarix.Plugin
{
	public class MFilePathChanged : Vice.Core.StreamedMessage
	{
		#region Fields
		public string FilePath;
		#endregion

		#region Construction
		public MFilePathChanged() { }

		public MFilePathChanged(string file_path) 
		{
			this.FilePath = file_path;
		}
		#endregion

		#region StreamedMessage Members
		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			bool success = base.Stream(writer);
			if (success)
			{
				// This runs only after the base data is written; FilePath must be non-null,
				// because BinaryWriter.Write(string) throws on null.
				writer.Write(this.FilePath);
			}

			return success;
		}
		#endregion
	}
}
