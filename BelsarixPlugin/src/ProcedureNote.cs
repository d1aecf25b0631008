/*
 * A procedure annotation that holds a title and text, can group the operators attached to it by
 * note ID, and moves those operators along with itself. Title and Text edits mark the procedure's
 * data as dirty. Placeholder text is removed when editing starts and put back if the fields are
 * left empty. Whether any operator is attached is cached in m_HasOperators, which is computed on
 * first read and refreshed by NotifyNoteAttachementChange.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Vice.Core;

namespace Belsarix.Plugin
{
	public class ProcedureNote : ProcedureAnnotationViewModel
	{
		//
		// Created from title and descriptions
		//
		public string Title
		{
			get { return m_Title; }
			set
			{
				if (value != m_Title)
				{
					m_Title = value;
					NPC("Title");
					NPC("HasTitle");
					// Any real change marks the owning procedure's data as modified.
					Procedure.DirtyFlag.Modify(Commands2.DirtyFlag.Operation.Data);
				}
			}
		}
		public string Text
		{
			get { return m_Text; }
			set
			{
				if (value != m_Text)
				{
					m_Text = value;
					NPC("Text");
					Procedure.DirtyFlag.Modify(Commands2.DirtyFlag.Operation.Data);
				}
			}
		}

		public bool HasTitle { get { return !string.IsNullOrEmpty(Title); } }

		/// <summary>
		/// On first read, the attachment scan runs so that the cached flag has a value before it is
		/// returned.
		/// </summary>
		public bool IsOperatorGroup { get { if (m_HasOperators.HasValue == false) { NotifyNoteAttachementChange(); } return m_HasOperators.Value; } }
		public bool IsSimpleNote { get { if (m_HasOperators.HasValue == false) { NotifyNoteAttachementChange(); } return m_HasOperators.Value == false; } }

		//
		// Default text
		//
		public static string DefaultTitle = "New Note";
		public static string DefaultText = "Double-click to move, again to edit text";

		/// <summary>
		/// These initial values differ from DefaultTitle and DefaultText, so a note counts as
		/// default only after those values are assigned.
		/// </summary>
		string m_Title = "Title";
		string m_Text = "Description";

		bool? m_HasOperators;

		public ProcedureNote()
		{
		}
		protected override void NotifyAnnotationMove(System.Windows.Point amount)
		{
			// Attached operators move by the same offset as the note, so the group keeps its
			// layout.
			foreach (ProcedureOperatorProbe op in Procedure.Operators)
			{
				if (op.AttachedNoteID == ID)
				{
					System.Drawing.PointF pt = op.Location;
					pt.X += (float)amount.X;
					pt.Y += (float)amount.Y;
					op.Location = pt;
				}
			}
		}

		bool IsDefault { get { return Title == DefaultTitle && Text == DefaultText; } }

		public override void NotifyBeginEditingContent()
		{
			// Placeholder text is cleared so that editing starts from empty fields.
			if (IsDefault)
			{
				Title = "";
				Text = "";
			}
			base.NotifyBeginEditingContent();
		}

		public override void NotifyEndEditingContent()
		{
			// If both fields are left empty, the placeholders come back.
			if (Title == "" && Text == "")
			{
				Title = DefaultTitle;
				Text = DefaultText;
			}
			base.NotifyEndEditingContent();
		}



		public void NotifyNoteAttachementChange()
		{
			// An unset cache counts as false, so a first scan that finds no operators raises no
			// change.
			bool previously = m_HasOperators ?? false;

			m_HasOperators = false;
			foreach (ProcedureOperatorProbe op in Procedure.Operators.OfType<ProcedureOperatorProbe>())
			{
				if (op.AttachedNoteID == ID)
				{
					m_HasOperators = true;
					break;
				}
			}

			if (m_HasOperators != previously)
			{
				NPC("IsOperatorGroup");
				NPC("IsSimpleNote");
			}
		}


		public override bool Stream(IStream stream)
		{
			// Short-circuits: base data is streamed first, then Title, then Text. The first step
			// that fails stops the rest and makes the result false.
			return base.Stream(stream) && stream.Data("Title", ref m_Title) && stream.Data("Text", ref m_Text);
		}
	}
}
