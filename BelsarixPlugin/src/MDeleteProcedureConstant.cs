/*
 * Remote message naming one constant to remove by its id. Stream writes the base fields and then
 * the id as a 32-bit integer. Only the recipient_bond form passes a bond to the base class.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Remove a procedure constant identified by constant id
	/// </summary>
	internal class MDeleteProcedureConstant : MRemoteCommand
	{
		public int ConstantID { get; private set; }

		public MDeleteProcedureConstant()
		{
			ConstantID = 0;
		}

		public MDeleteProcedureConstant(int constant_id)
		{
			ConstantID = constant_id;
		}

		public MDeleteProcedureConstant(int recipient_bond, int constant_id)
			: base(recipient_bond)
		{
			ConstantID = constant_id;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(ConstantID);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} ConstantID {1}", GetType().Name, ConstantID.ToString());
		}
	}
}
