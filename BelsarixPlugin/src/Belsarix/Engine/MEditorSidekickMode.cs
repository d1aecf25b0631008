using System.IO;
using Vice.Core;

namespace Belsarix.Engine
{
	/// <summary>
	///  Tell the remote editor whether to enable sidekick mode
	/// </summary>
	public class MEditorSidekickMode : StreamedMessage
	{
		public bool Enable;

		/// <summary>
		/// Incoming message. The base fields come first and a single boolean follows them.
		/// </summary>
		protected override bool Stream(BinaryReader reader)
		{
			if (!base.Stream(reader))
			{
				return false;
			}
			Enable = reader.ReadBoolean();
			return true;
		}
	}
}
