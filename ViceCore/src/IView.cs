namespace Vice.Core
{
	/// <summary>
	/// Marks a control that acts as a view: the tool stack takes the first IView among its editor
	/// targets as its view, and hit-testing walks out to the outermost IView under the cursor.
	/// </summary>
	public interface IView
	{
	}
}
