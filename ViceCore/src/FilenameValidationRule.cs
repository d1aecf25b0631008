using System.Linq;

namespace Vice.Core
{
	/// <summary>
	/// Checks that a name can stand as a file or folder name on Windows, where the editor's files
	/// live: not blank, none of the characters Windows refuses, and no trailing dot or space
	/// (Windows drops those, so two names would share one file).
	/// </summary>
	public static class FilenameValidationRule
	{
		static readonly char[] ms_InvalidCharacters = System.IO.Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();

		public static string ErrorMessage
		{
			get { return "A name must not be blank, contain any of < > : \" / \\ | ? * or end with a dot or a space."; }
		}

		public static bool Check(string name)
		{
			return !string.IsNullOrWhiteSpace(name)
				&& name.IndexOfAny(ms_InvalidCharacters) < 0
				&& name.All(c => c >= ' ')
				&& !name.EndsWith(".") && !name.EndsWith(" ");
		}
	}
}
