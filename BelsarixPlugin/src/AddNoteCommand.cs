/*
 * Builds an undoable command that creates a note annotation on the targeted procedure. Three
 * constructors fix the note's id, title, text and corners: from two hint points widened by the
 * static margins, from the union of the selected operators' bounds plus those margins, or from
 * saved values when a deleted note comes back. Open pairs the command with a DeleteNoteCommand for
 * the same id. Execute adds the note, sizes it from the two corners and attaches it to each
 * recorded operator still in the procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Commands2;
using Vice.Core;
using System.Windows;

namespace Belsarix.Plugin
{
	/// <summary>
	///  Add a new note to a procedure
	/// </summary>
	public class AddNoteCommand : TargettedCommand
	{
		/// <summary>
		/// Width is the horizontal margin and Height the vertical one, so the top-left corner moves
		/// 25 left and 100 up.
		/// </summary>
		static public Size NewNoteMarginTL = new Size(25,100);
		static public Size NewNoteMarginBR = new Size(25, 25);

		internal Point TopLeft { get; set; }
		internal Point BottomRight { get; set; }
		internal int NoteID { get; set; }
		internal string Title;
		internal string Text;
		internal List<int> OperatorIDs = new List<int>();

		public int NewNoteID
		{
			get { return NoteID; }
		}
		
		public AddNoteCommand(IEnumerable<IInterfaceMarshal> procedure, Point hint_top_left, Point hint_bottom_right)
			: base(procedure)
		{
			// Pad new note by some visible margins.
			NoteID = ProcedureAnnotationViewModel.GenerateID();
			Title = ProcedureNote.DefaultTitle;
			Text = ProcedureNote.DefaultText;
			// Example: a hint top-left of (200, 300) becomes (175, 200), and a hint bottom-right
			// of (400, 500) becomes (425, 525).
			TopLeft = new Point(hint_top_left.X - NewNoteMarginTL.Width, hint_top_left.Y - NewNoteMarginTL.Height);
			BottomRight = new Point(hint_bottom_right.X + NewNoteMarginBR.Width, hint_bottom_right.Y + NewNoteMarginBR.Height);

		}

		public AddNoteCommand(IEnumerable<IInterfaceMarshal> procedure, MarshallingCollection selected_operators)
			: base(procedure)
		{
			// Pad new note by some visible margins.
			NoteID = ProcedureAnnotationViewModel.GenerateID();
			Title = "New Note";
			Text = "Double-click to move, again to edit text";

			var operators = selected_operators.GetObjects<ProcedureOperatorProbe>();
			OperatorIDs.AddRange(operators.Select(pop => pop.ProcedureElementID));

			Rect surround = Rect.Empty;
			// Only operators that implement ITranslatable count: the first sets the box and each
			// later one grows it with Union.
			foreach (var translateable in operators.OfType<ITranslatable>())
			{
				if (surround.IsEmpty)
				{
					surround = translateable.Bounds;
				}
				else
				{
					surround.Union(translateable.Bounds);
				}
			}

			// Reached when no selected operator is ITranslatable, so a note is never built without
			// a box to surround.
			if (surround.IsEmpty)
			{
				throw new ArgumentException("AddNoteCommand needs at least one ITranslatable operators to surround");
			}
			// Example: bounds at (100, 100) sized 50 by 40 become a box at (75, 0) sized 100 by
			// 165.
			surround.X -= NewNoteMarginTL.Width;
			surround.Width += NewNoteMarginTL.Width + NewNoteMarginBR.Width;
			surround.Y -= NewNoteMarginTL.Height;
			surround.Height += NewNoteMarginTL.Height + NewNoteMarginBR.Height;

			TopLeft = surround.TopLeft;
			BottomRight = surround.BottomRight;

		}

		/// <summary>
		///  Undelete a note
		/// </summary>
		public AddNoteCommand(IEnumerable<IInterfaceMarshal> procedure, Point top_left, Point bottom_right, String title, String text, int id)
			: base(procedure)
		{
			NoteID = id;
			Title = title;
			Text = text;
			TopLeft = top_left;
			BottomRight = bottom_right;
		}

		protected override bool Open()
		{
			bool success = base.Open();
			if (success)
			{
				if (Opposite == null)
				{
					Opposite = new DeleteNoteCommand(GetMarshalledTargets(), NoteID);
				}
			}

			return success;
		}

		protected override bool Close()
		{
			return base.Close();
		}

		protected override bool Execute()
		{
			ProcedureProbe procedure = GetTargets<ProcedureProbe>().First();

			var note = procedure.AddAnnotation<ProcedureNote>(NoteID);
			note.Location = TopLeft;
			// The size is the corner difference, and Size throws if either extent is negative, so
			// BottomRight must not lie left of or above TopLeft.
			Vector extents = BottomRight - TopLeft;
			note.Size = new Size(extents.X, extents.Y);
			note.Title = Title;
			note.Text = Text;

			foreach (int opid in OperatorIDs)
			{
				// Operators no longer in the procedure are skipped rather than failing the
				// command.
				ProcedureOperatorProbe pop = procedure.Operators.OfType<ProcedureOperatorProbe>().Where(p => p.ProcedureElementID == opid).FirstOrDefault();
				if (pop != null)
				{
					pop.AttachedNoteID = NoteID;
				}
			}
				
			return base.Execute();
		}
	}
}
