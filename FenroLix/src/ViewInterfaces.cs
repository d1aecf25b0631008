namespace FenroLix
{
	/// <summary>
	/// A view whose elements can be selected with the mouse.
	/// </summary>
	public interface ISelectableView
	{
	}

	/// <summary>
	/// A view that lists operators which can be dragged into a procedure.
	/// </summary>
	public interface IOperatorSourceView
	{
	}

	/// <summary>
	/// A view that offers a context menu.
	/// </summary>
	public interface IViewContextMenu
	{
	}

	/// <summary>
	/// A user-interface element, such as a separator, that tools can act on.
	/// </summary>
	public interface IUIElement
	{
	}
}
