/*
 * Chooses a DataTemplate for a constant value by resource key, built from "ConstantTemplate_" plus
 * the name of the value's Type. It looks the key up through the container's resources and falls
 * back to "ConstantTemplate_Default". It returns null when the container is not a FrameworkElement
 * or the item is not an IPropertyValue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace Belsarix.Plugin
{
    public class ConstantTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(Object item, DependencyObject container)
        {
            var fe = container as FrameworkElement;
            DataTemplate template = null;

            if (fe != null && item!=null && item is IPropertyValue)
            {
                IPropertyValue v = item as IPropertyValue;                
                // For example, a Type named "Double" gives the key "ConstantTemplate_Double".
                string name = "ConstantTemplate_" + v.Type.Name;
                try
                {
                    //this will throw for missing templates
                    template = fe.FindResource(name) as DataTemplate;
                }
                catch (Exception) { System.Diagnostics.Debug.WriteLine("Missing template: " + name); }

                if (template == null)
                {
                    // This lookup is not guarded, so the default template must exist in reachable
                    // resources or FindResource throws.
                    template = fe.FindResource("ConstantTemplate_Default") as DataTemplate;
                }
            }
            return template;
        }
    }
}
