/*
 * Message naming a procedure to show; Stream reads its id as one 32-bit integer after the base
 * fields.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Engine
{
	public class MEditorShowProcedure : StreamedMessage
	{
		public int ProcedureID;

		protected override bool Stream(BinaryReader reader)
		{
			if (!base.Stream(reader))
			{
				return false;
			}
			ProcedureID = reader.ReadInt32();
			return true;
		}
	}
}
