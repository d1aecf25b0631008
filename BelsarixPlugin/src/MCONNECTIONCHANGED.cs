/*
 * Message carrying a connection change as three Int32 values, connection ID, operator or constant
 * ID, and output or input ID, read only after the base header reads successfully.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	public class MConnectionChanged : StreamedMessage
	{
		public int ConnectionID { get; private set; }
		public int OperatorOrConstantID { get; private set; }
		public int OperatorOutputOrProcedureInputID { get; private set; }

		protected override bool Stream(BinaryReader reader)
		{
			if (base.Stream(reader))
			{
				ConnectionID = reader.ReadInt32();
				OperatorOrConstantID = reader.ReadInt32();
				OperatorOutputOrProcedureInputID = reader.ReadInt32();
				return true;
			}
			return false;
		}
	}

}
