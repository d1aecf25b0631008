using System;
using System.Windows;
using System.Windows.Controls;

namespace Vice.Core
{
	/// <summary>
	/// Picks a DataTemplate named after the item's type plus "_Template", walking up base types so
	/// a subclass falls back to its parent's template.
	/// </summary>
	public class MenuEntryTemplateSelector : DataTemplateSelector
	{
		override public DataTemplate SelectTemplate( object item, DependencyObject container )
		{
			FrameworkElement element = container as FrameworkElement;
			DataTemplate template = null;

			Tools.MenuEntryViewModel mevm = item as Tools.MenuEntryViewModel;
			if ( mevm != null )
			{
				// Start from the actual menu type.
				// We will walk backwards from here until we find a named resource with a derived display type, or the bottom of the hierarchy...
				Type t = mevm.GetType();
				while ( ( template == null ) && ( t != null ) )
				{
					// Construct the resource name for this particular menu item type...
					string res_name = t.Name + "_Template";

					// Try to grab it from our window resource list...
					template = element.TryFindResource( res_name ) as DataTemplate;
					if ( template != null )
					{
						// And use it if possible...
						return template;
					}
					else if ( t == typeof( Tools.MenuEntryViewModel ) )
					{
						// Bail if we reach the bottom...
						break;
					}

					t = t.BaseType;
				}
			}

			// No known menu template matches that item.
			return null;
		}
	}
}
