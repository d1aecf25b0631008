/*
 * Remote message asking for a new procedure. Each constructor draws a fresh procedure id from
 * Library.GenerateProcedureID, and Stream writes the id, the category and the name, in that order.
 */
using System;
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	public class MCreateNewProcedure : MRemoteCommand
	{
		public int TypeID { get; private set; }
		public string SuggestedCategory { get; private set; }
		public string SuggestedName { get; private set; }

		public MCreateNewProcedure()
		{
			// The id is drawn at construction, so every new message reserves its own id before it
			// is ever streamed.
			TypeID = Library.GenerateProcedureID();
			SuggestedCategory = "New";
			SuggestedName = "new procedure";
		}

		public MCreateNewProcedure(string suggested_category, string suggested_name = "")
		{
			TypeID = Library.GenerateProcedureID();
			SuggestedCategory = suggested_category;
			// A null, empty or whitespace-only name falls back to "new procedure"; the category is
			// taken as given.
			SuggestedName = (String.IsNullOrWhiteSpace(suggested_name) ? "new procedure" : suggested_name);
		}

		public MCreateNewProcedure(int recipient_bond, string suggested_category, string name = "")
			: base(recipient_bond)
		{
			TypeID = Library.GenerateProcedureID();
			SuggestedCategory = suggested_category;
			SuggestedName = String.IsNullOrWhiteSpace(name) ? "new procedure" : name;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(TypeID);
			// The strings are written length-prefixed, and BinaryWriter throws on a null string,
			// so the category must not be null.
			writer.Write(SuggestedCategory);
			writer.Write(SuggestedName);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} {1:X08} ({2}, {3})", GetType().Name, TypeID, SuggestedCategory, SuggestedName);
		}
	}
}
