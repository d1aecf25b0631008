/*
 * Message telling whether the editor is visible; Stream writes the flag as one byte after the base
 * fields.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Engine
{
	public class MEditorVisibility : StreamedMessage
	{
		public bool IsVisible;

		public MEditorVisibility()
		{}

		public MEditorVisibility(bool is_visible)
		{
			IsVisible = is_visible;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
			{
				return false;
			}
			writer.Write(IsVisible);
			return true;
		}
	}
}
