/*
 * Message carrying the editor's saving and unsaved flags; Stream writes them after the base
 * fields, IsSaving first.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Engine
{
	public class MEditorSaveStatus : StreamedMessage
	{
		public bool IsSaving;
		public bool IsUnsaved;

		public MEditorSaveStatus()
		{}

		public MEditorSaveStatus(bool is_saving, bool is_unsaved)
		{
			IsSaving = is_saving;
			IsUnsaved = is_unsaved;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(IsSaving);
			writer.Write(IsUnsaved);
			return true;
		}
	}
}
