using System.Collections.Generic;
using Vice.Core;
using Commands2;

namespace Belsarix.Plugin
{
	/// <summary>
	///  Create a new procedure in the given library
	/// </summary>
	public class CreateNewProcedureCommand : TargettedCompositeRemoteCommand
	{
		private MCreateNewProcedure m_RemoteCommand;
		private int m_NewProcedureID;

		/// <summary>
		/// Once a procedure is created, you may wish to activate it
		/// </summary>
		public int NewProcedureID
		{
			get
			{
				// The id is created when the command is constructed, so it can be read before the
				// procedure exists remotely.
				return m_RemoteCommand != null ? m_RemoteCommand.TypeID : m_NewProcedureID;
			}
		}

		public CreateNewProcedureCommand(IInterfaceMarshal library, string suggested_category, string suggested_name = "")
			: base(library)
		{
			m_RemoteCommand = new MCreateNewProcedure(suggested_category, suggested_name);
		}

		public CreateNewProcedureCommand(IEnumerable<IInterfaceMarshal> library, string suggested_category, string suggested_name)
			: base(library)
		{
			m_RemoteCommand = new MCreateNewProcedure(suggested_category, suggested_name);
		}

		protected override bool Open()
		{
			bool success = base.Open();
			if (success)
			{
				// Undo does nothing, which means the created procedure stays after an undo.
				Opposite = new DoNothing(this);
				AddRemoteCommand(m_RemoteCommand);
			}
			return success;
		}

		protected override bool Close()
		{
			// After Close the message is dropped; NewProcedureID keeps the id.
			if (m_RemoteCommand != null)
				m_NewProcedureID = m_RemoteCommand.TypeID;
			m_RemoteCommand = null;
			return base.Close();
		}

	}
}
