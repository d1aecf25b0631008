/*
 * Removes a procedure from a library, both by a remote MRemoveProcedure message and by taking its
 * procedure file and editing file off disk. The constructor looks both paths up in the library
 * directory. Open turns them into a RestoreProcedureCommand opposite and queues the message.
 * Execute has that opposite move the files to undo storage and then deletes anything still left at
 * the original paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Command to remove a procedure from the library
	/// </summary>
	public class MRemoveProcedure : MRemoteCommand
	{
		/// <summary>
		/// Category identifier for a procedure
		/// </summary>
		public int TypeID
		{
			get;
			private set;
		}


		/// <summary>
		/// Create a command to remove the procedure with the given identifier
		/// </summary>
		/// <param name="procedure_id"></param>
		public MRemoveProcedure()
		{
		}

		public MRemoveProcedure(int procedure_id)
		{
			TypeID = procedure_id;
		}

		public MRemoveProcedure(int recipient_bond, int procedure_id)
			: base(recipient_bond)
		{
			TypeID = procedure_id;
		}

		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			if(!base.Stream(writer))
			{
				return false;
			}
			writer.Write(TypeID);
			return true;
		}

		public override string ToString()
		{
			// Formats the ID as eight upper-case hex digits, so 255 gives "MRemoveProcedure
			// 000000FF".
			return string.Format("{0} {1:X08}", GetType().Name, TypeID);
		}
	}



	public class DeleteProcedureCommand : TargettedCompositeRemoteCommand
	{
		MRemoveProcedure m_RemoteCommand;


		public int NewProcedureID
		{
			get
			{
				// Reads the queued message, so it must be read before Close clears
				// m_RemoteCommand.
				return m_RemoteCommand.TypeID;
			}
		}


		public Library Library
		{
			get
			{
				return GetTargets<Library>().First();
			}
		}


		public OperatorInspection Directory
		{
			get
			{
				return Library.Directory;
			}
		}

		List<string> m_Files = new List<string>();


		public DeleteProcedureCommand(IInterfaceMarshal library, int procedure_id)
			:base(library)
		{
			m_RemoteCommand = new MRemoveProcedure(procedure_id);

			GatherFiles(procedure_id);
		}


		public DeleteProcedureCommand(IEnumerable<IInterfaceMarshal> library, int procedure_id)
			: base(library)
		{
			m_RemoteCommand = new MRemoveProcedure(procedure_id);

			GatherFiles(procedure_id);
		}


		protected override bool Open()
		{
			var success = base.Open();

			if(success)
			{
				// The restore needs both paths; when the procedure was not found the list is empty
				// and no opposite is made here.
				if(Opposite == null && m_Files.Count >= 2)
				{
					Opposite = new RestoreProcedureCommand(GetMarshalledTargets(), m_Files[0], m_Files[1]);
				}

				AddRemoteCommand(m_RemoteCommand);
			}
			return success;
		}


		protected override bool Close()
		{
			m_RemoteCommand = null;
			return base.Close();
		}


		protected override bool Execute()
		{
			// The files go to the undo store, on a redo as on the first run (the restore's
			// constructor moved them there then).
			((RestoreProcedureCommand)Opposite).SaveFiles();
			DeleteFiles();
			return base.Execute();
		}


		private void GatherFiles(int procedure_id)
		{
			// Leaves m_Files empty when the directory has no procedure with this ID.
			var procedure = Directory.FindProcedure(procedure_id);
			if (procedure != null)
			{
				m_Files.Add(procedure.ProcedureFilePath);
				m_Files.Add(procedure.ProcedureEditingFilePath);
			}
		}


		private void DeleteFiles()
		{
			foreach (var file in m_Files)
			{
				// Files already moved away are skipped; a failed delete is logged and the
				// remaining files are still tried.
				if (File.Exists(file))
				{
					try
					{
						File.Delete(file);
					}
					catch (Exception e)
					{
						Logging.LogMessage("Error", "Failed to delete procedure file " + file + " : " + e.Message);
					}
				}
			}
		}
	}
}
