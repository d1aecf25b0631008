namespace Commands2
{
	/// <summary>
	/// Marks a command that leaves the current selection valid, so undo and redo of it keep the
	/// selection rather than clearing it.
	/// </summary>
	public interface IDontRequireSelectionCaution
	{
	}
}
