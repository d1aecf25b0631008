/*
 * Provides a content-control view type and one static view-state object shared by all code.
 */
using System.Windows;
using System.Windows.Controls;
using Vice.Core.Tools;

namespace Vice.Core
{
    public class DynamicView : ContentControl, IView
    {
    }
    public class View
    {
        public static ViewGlobalStateData Global = new ViewGlobalStateData();
    }
}
