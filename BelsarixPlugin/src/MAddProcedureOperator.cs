/*
 * Remote message asking for an operator of a given type to be added under a given id. Stream
 * writes the id and then the type id, and ToString shows the type as eight hex digits.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	///  Add a full-fledged operator to a procedure
	///  (Note that elements/sinks don't use this)
	/// </summary>
	internal class MAddProcedureOperator : MRemoteCommand
	{
		public int OperatorID { get; private set; }
		public int OperatorTypeID { get; private set; }

		public MAddProcedureOperator()
		{
		}

		/// <summary>
		/// The arguments come type first but are stored and streamed id first, so callers must pass
		/// the type id before the new id.
		/// </summary>
		public MAddProcedureOperator(int type_id, int id)
		{
			OperatorID = id;
			OperatorTypeID = type_id;

		}

		public MAddProcedureOperator(int recipient_bond, int type_id, int id)
			: base(recipient_bond)
		{
			OperatorID = id;
			OperatorTypeID = type_id;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(OperatorID);
			writer.Write(OperatorTypeID);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} OperatorID {1} = {2:X08}", GetType().Name, OperatorID, OperatorTypeID);
		}
	}
}
