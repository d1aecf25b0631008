/*
 * Chooses the WPF data template shown for a dragged item. A class-level attribute names a resource
 * key, which is looked up from the container. If that key does not resolve, a shared default
 * template is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Vice.Core
{
    /// <summary>
    /// Marks a class or property with the resource key of its drag-source template. Inherited is
    /// true, so subclasses carry it too.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DragSourceDisplayTemplateAttribute : Attribute
    {
        public string FullDataTemplateName { get; private set; }

        public DragSourceDisplayTemplateAttribute(string full_template_name)
        {
            FullDataTemplateName = full_template_name;
        }
    }

    public class DragSourceTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            DataTemplate retval = null;

            if (item != null)
            {
                // Passing true also finds an attribute declared on a base class, so a derived item
                // reuses its ancestor's template unless it declares its own.
                object[] attribs = item.GetType().GetCustomAttributes(typeof(DragSourceDisplayTemplateAttribute), true);
                if (attribs.Length == 1)
                {
                    DragSourceDisplayTemplateAttribute template_attrib = (DragSourceDisplayTemplateAttribute)attribs[0];

                    // TryFindResource yields null for a missing key, and the cast yields null for
                    // a resource that is not a template; either case falls through to the default.
                    retval = element.TryFindResource(template_attrib.FullDataTemplateName) as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                // fallback to vanilla offerings
                retval = element.TryFindResource("DragSourceTemplate_Default") as DataTemplate;
                if (retval != null)
                {
                    return retval;
                }
            }

            return null;
    }
}
}
