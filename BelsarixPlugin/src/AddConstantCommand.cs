/*
 * Wraps an MAddProcedureConstant message in an undoable command aimed at one procedure. Either
 * constructor fixes the constant's id and value up front. Open then pairs the command with a
 * DeleteConstantCommand for that id, and Execute sends the message to the first targeted
 * procedure.
 */
using System.Linq;
using Commands2;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	///  Add a new constant
	/// </summary>
	public class AddConstantCommand : TargettedCommand
	{
		private ProcedureConstantProbe m_Constant;

		private MAddProcedureConstant m_CommandMessage;
		public int NewConstantID
		{
			get
			{
				// Both constructors build the message, so after construction this is the id that
				// Execute sends and that the undo deletes.
				return m_CommandMessage == null ? 0 : m_CommandMessage.ConstantID;
			}
		}
		
		public override string ToString()
		{
			return string.Format("AddConstantCommand {0} = {1}",
				m_CommandMessage.ConstantID.ToString(),
				m_CommandMessage.ConstantValue.ToString());
		}

		/// <summary>
		///  Re-add a constant to a procedure
		/// </summary>
		public AddConstantCommand(ProcedureConstantProbe constant)
			: base(ObjectMarshal.MarshalObject(constant.Procedure))
		{
			m_Constant = constant;
			m_CommandMessage = new MAddProcedureConstant(constant.ConstantID, constant.Constant);
		}

		/// <summary>
		///  Add a new constant to a procedure
		/// </summary>
		public AddConstantCommand(ProcedureProbe procedure, DataValue constant_value)
			: base(ObjectMarshal.MarshalObject(procedure))
		{
			m_Constant = null;
			// The fresh id is drawn once, here, so Execute and the DeleteConstantCommand made in
			// Open refer to the same constant.
			int constant_id = procedure.Constants.GenerateNewID();
			m_CommandMessage = new MAddProcedureConstant(constant_id, constant_value);
		}

		protected override bool Open()
		{
			bool success = base.Open();
			if (success)
			{
				// An Opposite that is already set is kept; only when none exists is a delete of
				// NewConstantID for the same targets made.
				if (Opposite == null)
				{
					Opposite = new DeleteConstantCommand(GetMarshalledTargets(), NewConstantID);
				}
			}
			return success;
		}

		protected override bool Close()
		{
			m_Constant = null;
			return base.Close();
		}

		protected override bool Execute()
		{
			ProcedureProbe procedure = GetTargets<ProcedureProbe>().First();

			// If the procedure refuses the message, base.Execute is skipped and the command
			// reports failure.
			if (!procedure.SendCommand(m_CommandMessage))
			{
				return false;
			}
			return base.Execute();
		}
	}
}
