/*
 * Deletes one note from the targeted procedure and keeps an AddNoteCommand as its undo. Open
 * copies the note's corners, title, text and ID into that opposite. Close records, for each
 * operator ID the opposite lists, the note ID that operator is attached to. Execute removes the
 * annotation and then writes those recorded IDs back onto the operators. OldNoteIDs stays empty
 * until Close has run, so Execute reassigns nothing before that.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Belsarix.Net;

using Vice.Core;

namespace Belsarix.Plugin
{
	public class DeleteNoteCommand : Commands2.TargettedCommand
	{
		/// <summary>
		/// Create a command to delete a note in the procedure editor
		/// </summary>
		/// <param name="procedure"></param>
		/// <param name="note_id"></param>
		public DeleteNoteCommand(IEnumerable<IInterfaceMarshal> procedure, int note_id)
			: base(procedure)
		{
			NoteID = note_id;
		}

		int NoteID
		{
			get;
			set;
		}

		Dictionary<int, int> OldNoteIDs = new Dictionary<int, int>();

		ProcedureNote NoteBeingDeleted
		{
			get
			{
				// Null when no annotation has NoteID or when the match is not a ProcedureNote.
				return GetTargets<ProcedureProbe>().First().Annotations.Where(a => a.ID == NoteID).FirstOrDefault() as ProcedureNote;
			}
		}

		protected override bool Open()
		{
			var success = base.Open();

			if (success && Opposite == null)
			{
				var note = NoteBeingDeleted;
				var position = new Point(note.Left, note.Top);
				// Holds the Right and Bottom edges as a point, not a width and height.
				var size = new Point(note.Right, note.Bottom);
				var title = note.Title;
				var text = note.Text;
				Opposite = new AddNoteCommand(GetMarshalledTargets(), position, size, title, text, NoteID);
			}

			return success;
		}


		protected override bool Close()
		{
			var opposite = Opposite as AddNoteCommand;
			if (opposite != null)
			{
				var procedure = GetTargets<ProcedureProbe>().First();
				foreach (int opid in opposite.OperatorIDs)
				{
					var proc_op = procedure.Operators.OfType<ProcedureOperatorProbe>()
							.Where(pop => pop.ProcedureElementID == opid).FirstOrDefault();

					if (proc_op != null)
					{
						var noteid = proc_op.AttachedNoteID;
						// Dictionary.Add throws on a repeated key, so each operator ID may appear
						// only once in OperatorIDs.
						OldNoteIDs.Add(opid, noteid);
					}
				}
			}

			return base.Close();
		}


		protected override bool Execute()
		{
			var procedure = GetTargets<ProcedureProbe>().First();
			var note = NoteBeingDeleted;

			if (procedure.EditAnnotationPosition == note)
			{
				procedure.EditAnnotationPosition = null;
			}

			procedure.RemoveAnnotation(note);

			foreach (int opid in OldNoteIDs.Keys)
			{
				int noteid = OldNoteIDs[opid];

				var proc_op = procedure.Operators.OfType<ProcedureOperatorProbe>()
						.Where(pop => pop.ProcedureElementID == opid).FirstOrDefault();

				if(proc_op != null)
				{
					proc_op.AttachedNoteID = noteid;
				}
			}

			return base.Execute();
		}
	}
}
