/*
 * Captures one element from a hit-test stack together with its data context, precomputing
 * descriptions in the form TypeName (ToString()) for display.
 */
using System.Windows;

namespace Vice.Core
{
    public class HitStackItem
    {
        public object Element { get; private set; }
        public string ElementDescription { get; private set; }
        public object Data { get; private set; }
        public string DataDescription { get; private set; }

        public HitStackItem(object elem)
        {
            Element = elem;
            ElementDescription = elem.GetType().Name + " (" + elem.ToString() + ")";
            FrameworkElement fwui = elem as FrameworkElement;
            if (fwui != null)
            {
                Data = fwui.DataContext;
                if (Data != null)
                {
                    DataDescription = Data.GetType().Name + " (" + Data.ToString() + ")";
                }
                else
                {
                    DataDescription = "null";
                }
            }
            else
            {
                // Non-framework elements have no DataContext, so the description is empty here,
                // distinguishing them from framework elements whose context is "null".
                Data = null;
                DataDescription = "";
            }
        }
    }
}
