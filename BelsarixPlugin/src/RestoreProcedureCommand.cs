/*
 * Puts a deleted procedure back by moving the procedure file and editing file from an undo folder
 * to their original paths. It then lets the remote MLoadProcedure message, queued in Open, load
 * the procedure file. The constructors move both files into the undo folder right away through
 * SaveFiles. SaveFiles and RestoreFiles work on index-aligned lists: m_Files holds the original
 * paths and m_StoredFiles the stored ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Command to restore or create a procedure at a specific index
	/// </summary>
	public class MLoadProcedure : MRemoteCommand
	{
		public string Path
		{
			get;
			private set;
		}


		public MLoadProcedure()
		{
		}

		public MLoadProcedure(string procedure_file)
		{
			Path = procedure_file;
		}

		public MLoadProcedure(int recipient_bond, string procedure_file)
			: base(recipient_bond)
		{
			Path = procedure_file;
		}

		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			if(!base.Stream(writer))
			{
				return false;
			}
			// BinaryWriter writes the path with a length prefix.
			writer.Write(Path);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", GetType().Name, Path);
		}
	}


	public class RestoreProcedureCommand : TargettedCompositeRemoteCommand
	{
		MLoadProcedure m_RemoteCommand;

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
		List<string> m_StoredFiles = new List<string>();


		public RestoreProcedureCommand(Vice.Core.IInterfaceMarshal library, string procedure_file, string editor_file)
			:base(library)
		{
			m_Files.Add(procedure_file);
			m_Files.Add(editor_file);
			// Moves any existing files into undo storage as soon as the command is built.
			SaveFiles();

			m_RemoteCommand = new MLoadProcedure(procedure_file);
		}


		
		public RestoreProcedureCommand(IEnumerable<Vice.Core.IInterfaceMarshal> library, string procedure_file, string editor_file)
			: base(library)
		{
			m_Files.Add(procedure_file);
			m_Files.Add(editor_file);
			SaveFiles();

			m_RemoteCommand = new MLoadProcedure(procedure_file);
		}

		protected override bool Open()
		{
			var success = base.Open();

			if(success)
			{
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
			RestoreFiles();
			return base.Execute();
		}

		internal void SaveFiles()
		{
			// Stored names are chosen once; later calls reuse them, so each save and restore cycle
			// moves files between the same two paths.
			if (m_StoredFiles.Count != m_Files.Count)
			{
				var undo_path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Belsarix", "Undo");
				if (!System.IO.Directory.Exists(undo_path))
				{
					try
					{
						System.IO.Directory.CreateDirectory(undo_path);
					}
					catch (Exception e)
					{
						Logging.LogMessage("Error", "Failed to create undo storage folder " + undo_path + " : " + e.Message);
						// Without the folder no stored names are chosen and nothing is moved.
						return;
					}
				}

				foreach (var file in m_Files)
				{
					// A random name with the original name appended, so files with the same name
					// from different procedures get separate stored paths.
					var file_name = System.IO.Path.GetRandomFileName() + System.IO.Path.GetFileName(file);
					var stored_at = System.IO.Path.Combine(undo_path, file_name);
					m_StoredFiles.Add(stored_at);
				}
			}

			//store the files to recover them later
			for (int i = 0; i < m_Files.Count; ++i)
			{
				var file = m_Files[i];
				var id = m_StoredFiles[i];

				// Missing files are skipped; a failed move is logged and the other files are still
				// moved.
				if(File.Exists(file))
				{
					try
					{
						File.Move(file, id);
					}
					catch (Exception e)
					{
						Logging.LogMessage("Error", "Failed to store procedure file " + file + " to " + id + " : " + e.Message);
					}
				}
			}
		}

		private void RestoreFiles()
		{
			for(int i=0; i<m_Files.Count; ++i)
			{
				var id = m_StoredFiles[i];
				var file = m_Files[i];

				// File.Move throws when the original path is already taken, and that failure is
				// only logged, leaving the stored copy where it is.
				if (File.Exists(id))
				{
					try
					{
						File.Move(id, file);
					}
					catch (Exception e)
					{
						Logging.LogMessage("Error", "Failed to restore procedure file " + id + " to " + file + " : " + e.Message);
					}
				}
			}
		}
	}
}
