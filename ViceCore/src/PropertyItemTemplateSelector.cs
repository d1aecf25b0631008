/*
 * Picks the template for a property row. An attribute on the view-model type wins first, then a
 * container template for container or list properties, then a default. Every template is looked up
 * as a resource from the container.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Vice.Core
{
    public class PropertyItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            // The seletor is used for both the editor and the label..
            // So, we can't actually use PropertyEditingArgs as the criteria since
            // it's not set for the label part.
            IPropertyViewModel eh = item as IPropertyViewModel;


            if (eh != null)
            {
                // Inherit is false here, so only an attribute placed directly on the view model's
                // own class counts; one on a base class is ignored.
                object[] attribs = eh.GetType().GetCustomAttributes(typeof(PropertyDataTemplateAttribute), false);
                if (attribs.Length == 1)
                {
                    PropertyDataTemplateAttribute template_attrib = (PropertyDataTemplateAttribute)attribs[0];

                    DataTemplate template = element.TryFindResource(template_attrib.DataTemplateName) as DataTemplate;
                    if (template != null)
                    {
                        return template;
                    }
                }

                // go with ordinary notated container?
                if (eh.IsContainer || typeof(System.Collections.IList).IsAssignableFrom(eh.DataType))
                {
                    // Excludes string data even when the view model reports itself as a container,
                    // so text never gets the container row layout.
                    if (eh.DataType != typeof(string))
                    {
                        DataTemplate template = element.TryFindResource("PropertyItem_Container") as DataTemplate;
                        if (template != null)
                        {
                            return template;
                        }
                    }
                }

                // Reached when neither the attribute nor the container key resolved, and also for
                // any property that is not a container.
                DataTemplate fallback = element.TryFindResource("PropertyItem_Default") as DataTemplate;
                if (fallback != null)
                {
                    return fallback;
                }
            }


            // Items that are not property view models, or resource trees lacking every key above,
            // get null.
            return null;

        }
    }
}
