/*
 * Selects the editor template for a property value by trying resource keys from most specific to
 * most general and returning the first that resolves. The base selector tests, in order:
 * container-ness, collection interfaces, enum presentation, read-only and per-type keys built from
 * the data type's name, and finally object and default templates. The derived selector first
 * unwraps a marshal to its interface and honours a template attribute on that object's class, then
 * defers to the base chain.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Vice.Core
{
    public class CustomPropertyValueTemplateSelector : PropertyValueTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            DataTemplate retval = null;

            object obj = item;
            if (obj is IInterfaceMarshal)
            {
                // The attribute is read from the unwrapped interface object rather than the
                // marshal, so the wrapped type controls its own editor.
                obj = ((IInterfaceMarshal)obj).GetInterface();
            }

            if (obj != null)
            {
                object[] attribs = obj.GetType().GetCustomAttributes(typeof(PropertyDataTemplateAttribute), false);
                if (attribs.Length == 1)
                {
                    PropertyDataTemplateAttribute template_attrib = (PropertyDataTemplateAttribute)attribs[0];

                    retval = element.TryFindResource(template_attrib.DataTemplateName) as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }
            }

            // Without a resolving attribute, selection continues through the base chain with the
            // original, still-wrapped item.
            return base.SelectTemplate(item, container);
        }
    }

    public class PropertyValueTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            DataTemplate retval = null;

            IPropertyViewModel eh = item as IPropertyViewModel;

            if (eh != null)
            {
                // Custom template selection for container types..
                if (eh.IsContainer)
                {
                    retval = element.TryFindResource("PropertyTemplate_Container") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                // Both interfaces are required. For example, an ObservableCollection<T> matches
                // here and gets the observable template ahead of the plain list template below.
                if (typeof(ICollection).IsAssignableFrom(eh.DataType) && typeof(INotifyCollectionChanged).IsAssignableFrom(eh.DataType))
                {
                    retval = element.TryFindResource("PropertyTemplate_ObservableContainer") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                if (typeof(IList).IsAssignableFrom(eh.DataType))
                {
                    retval = element.TryFindResource("PropertyTemplate_ListContainer") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                // String implements IEnumerable over its characters, so it is excluded to let text
                // reach its per-type template.
                if (typeof(IEnumerable).IsAssignableFrom(eh.DataType) && eh.DataType != typeof(string))
                {
                    retval = element.TryFindResource("PropertyTemplate_Enumerable") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                // Radio buttons take precedence over flags when both are set. If the chosen
                // template is missing, the drop list is tried next.
                if (eh.IsEnumeration)
                {
                    if (eh.EnumAsRadioButtons)
                    {
                        retval = element.TryFindResource("PropertyTemplate_EnumRadioButtons") as DataTemplate;
                        if (retval != null)
                        {
                            return retval;
                        }
                    }
                    else if (eh.EnumAsFlags)
                    {
                        retval = element.TryFindResource("PropertyTemplate_EnumFlags") as DataTemplate;
                        if (retval != null)
                        {
                            return retval;
                        }
                    }

                    retval = element.TryFindResource("PropertyTemplate_EnumDropList") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                if (eh.IsReadOnly)
                {
                    // Keys use the short type name. For example, a read-only Int32 property tries
                    // PropertyTemplate_Int32_ReadOnly first, then PropertyTemplate_Int32 below.
                    retval = element.TryFindResource("PropertyTemplate_" + eh.DataType.Name + "_ReadOnly") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                retval = element.TryFindResource("PropertyTemplate_" + eh.DataType.Name) as DataTemplate;
                if (retval != null)
                {
                    return retval;
                }

                // Reference types without a per-type template share the object template; value
                // types go straight to the default.
                if (!eh.DataType.IsValueType)
                {
                    retval = element.TryFindResource("PropertyTemplate_Object") as DataTemplate;
                    if (retval != null)
                    {
                        return retval;
                    }
                }

                retval = element.TryFindResource("PropertyTemplate_Default") as DataTemplate;
                if (retval != null)
                {
                    return retval;
                }
            }

            // Reached both for non-property items and when no earlier key resolved, so the null
            // template doubles as the last fallback.
            retval = element.TryFindResource("PropertyTemplate_Null") as DataTemplate;
            if (retval != null)
            {
                return retval;
            }

            return null;
        }
    }
}
