/*
 * Picks a WPF data template for an item by walking its runtime type chain from the most derived
 * type up to object, looking up a resource keyed by each type's simple name, and returning the
 * first match or null.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Belsarix.Plugin
{
    public class ClassTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement framework = container as FrameworkElement;
            DataTemplate template = null;

            if(framework != null && item != null)
            {
                for (var type = item.GetType(); type != null; type = type.BaseType)
                {
                    var key = type.Name;
                    try
                    {
                        // FindResource throws when the key is missing, so the catch moves on to
                        // the base type; if the resource exists but is not a DataTemplate, the
                        // cast gives null and the loop still stops.
                        template = framework.FindResource(key) as DataTemplate;
                        // Found in dictionary
                    }
                    catch(Exception)
                    {
                        // Not in dictionary
                        continue;
                    }
                    break;
                }
            }

            return template;
        }
    }
}
