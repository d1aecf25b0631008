/*
 * Remote message asking for a constant with a given id and value to be added. Stream writes the
 * base fields, then the id as a 32-bit integer, then the value's own serialised form.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Add a procedure constant to do with the object with this RemoteID.
	/// </summary>
	internal class MAddProcedureConstant : MRemoteCommand
	{
		public int ConstantID { get; private set; }
		public DataValue ConstantValue { get; private set; }

		public MAddProcedureConstant()
		{
			ConstantID = 0;
			// The parameterless form starts with id 0 and a default DataValue, so Stream and
			// ToString always have a value to use.
			ConstantValue = new DataValue();
		}

		public MAddProcedureConstant(int constant_id, DataValue constant_value)
		{
			ConstantID = constant_id;
			ConstantValue = constant_value;
		}

		public MAddProcedureConstant(int recipient_bond, int constant_id, DataValue constant_value)
			: base(recipient_bond)
		{
			ConstantID = constant_id;
			ConstantValue = constant_value;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(ConstantID);
			ConstantValue.Serialise(writer);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} ConstantID {1} = {2}", GetType().Name, ConstantID.ToString(), ConstantValue.ToString());
		}
	}
}
