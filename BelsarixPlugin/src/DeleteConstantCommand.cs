/*
 * Undoable command that sends an MDeleteProcedureConstant to the first targeted procedure. Built
 * from a constant probe, it keeps that probe so Open can make an AddConstantCommand that re-adds
 * the constant. Built from targets and an id, the form AddConstantCommand uses for its undo, it
 * makes no Opposite of its own.
 */
using System.Collections.Generic;
using System.Linq;
using Vice.Core;
using Commands2;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Delete the given constant from the procedure that is targetted
	/// </summary>
	public class DeleteConstantCommand : TargettedCommand
	{
		private ProcedureConstantProbe m_Constant;

		private int m_ConstantID;

		private MDeleteProcedureConstant m_CommandMessage;

		public override string ToString()
		{
			return string.Format("DeleteConstantCommand ({0})",
				m_CommandMessage.ConstantID.ToString());
		}

		/// <summary>
		///  Delete a constant
		/// </summary>
		public DeleteConstantCommand(ProcedureConstantProbe constant)
			: base(ObjectMarshal.MarshalObject(constant.Procedure))
		{
			m_Constant = constant;
			m_CommandMessage = new MDeleteProcedureConstant(constant.ConstantID);
		}

		public DeleteConstantCommand(IEnumerable<IInterfaceMarshal> marshalled_targets, int constant_id)
			: base(marshalled_targets)
		{
			m_ConstantID = constant_id;
			m_CommandMessage = new MDeleteProcedureConstant(constant_id);
		}

		protected override bool Open()
		{
			bool success = base.Open();
			if (success)
			{
				if (Opposite == null)
				{
					// Only the probe form gets an undo here, because re-adding needs the
					// constant's value as well as its id.
					if (m_Constant != null)
					{
						Opposite = new AddConstantCommand(m_Constant);
					}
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

			// A refused send returns false without running base.Execute.
			if (!procedure.SendCommand(m_CommandMessage))
			{
				return false;
			}
			return base.Execute();
		}
	}
}
