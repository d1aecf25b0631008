/*
 * Builds a "Filtering" menu for an operator collection in the table toolbox and applies the chosen
 * name-filter option. The first entry is Clear when a name filter is active, a restore entry when
 * a non-blank filter is saved, and otherwise a disabled Clear. Toggles for experimental operators,
 * and in the advanced UI also for obsolete and hidden ones, follow only when operators are shown.
 */
using System.Collections.Generic;
using System.Linq;
using Vice.Core.Tools;

namespace FenroLix.Tools
{
	[Tool.Context(Toolbox.ToolboxType.Table)]
  [Tool.Target(typeof(OperatorCollection))]
  class OperatorFiltering : Augmenter
  {
    protected MainWindow MainWindow
    {
      get { return (MainWindow)Vice.Core.View.Global.ViewRoot; }
    }
    /// <summary>
    /// Identifiers attached to menu entries and cast back in ExecuteMenuItem.
    /// </summary>
    enum FilterOption
    {
      ClearNameFilter,
      RestoreNameFilter,
    }

    public override object[] GetMenuItems()
    {
      OperatorCollection collection = GetTargets<OperatorCollection>().FirstOrDefault();
      if (collection != null)
      {
        List<MenuEntryViewModel> items = new List<MenuEntryViewModel>();
        items.Add(new MenuSeparatorViewModel("Filtering"));
        if (collection.IsNameFilterActive)
        {
          items.Add(new MenuEntryViewModel("Clear") { Identifier = FilterOption.ClearNameFilter });
        }
        else if (!string.IsNullOrWhiteSpace(collection.SavedNameFilter))
        {
          // The saved text is shown in quotes, for example By Name: 'scale'.
          items.Add(new MenuEntryViewModel("By Name: '" + collection.SavedNameFilter + "'") { Identifier = FilterOption.RestoreNameFilter });
        }
        else
        {
          // This disabled Clear carries no Identifier and only keeps the entry in place.
          items.Add(new MenuEntryViewModel("Clear") { IsEnabled = false });
        }
        if (collection.ShowOperators)
        {
          items.Add(new MenuBoolPropertyViewModel(collection, "ShowExperimental", "Experimental"));
          if (MainWindow.IsAdvancedUI)
          {
            items.Add(new MenuBoolPropertyViewModel(collection, "ShowObsolete", "Obsolete"));
            items.Add(new MenuBoolPropertyViewModel(collection, "ShowHidden", "Hidden"));
          }
        }
        return items.ToArray();
      }
      return null;
    }
    public override void ExecuteMenuItem(object identifier)
    {
      OperatorCollection collection = GetTargets<OperatorCollection>().FirstOrDefault();
      if (collection != null)
      {
        switch ((FilterOption)identifier)
        {
          case FilterOption.ClearNameFilter:
            collection.IsNameFilterActive = false;
            break;
          case FilterOption.RestoreNameFilter:
            // Restoring only sets IsNameFilterActive back to true; the saved filter text itself is
            // left to the collection.
            collection.IsNameFilterActive = true;
            break;
        }
      }
    }
	}
}
