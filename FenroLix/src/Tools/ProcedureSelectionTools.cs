/*
 * Holds a procedure editor tool that selects every element of the target procedure, from a "Select
 * All" menu entry or Ctrl+A, plus three WPF helpers. TypeToColourConverter maps a DataType to one
 * of its configurable colours, optionally blended toward black or white and wrapped in a brush.
 * BondTemplateSelector picks a data template by the bound item's type name and falls back to a
 * default. StyleLookupConverter finds a style in the main window by a name built from the value
 * and the converter parameter.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Vice.Core;
using Vice.Core.Tools;
using Vice.Core.Common;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Tool.Context(Toolbox.ToolboxType.Editor)]
    [Tool.Context(typeof(ProcedureEditor))]
    [Tool.Target(typeof(ProcedureProbe))]
    class SelectAll : Augmenter
    {
        public override object[] GetMenuItems()
        {
            string[] menus = { "Select All" };
            return menus;
        }
        public override void ExecuteMenuItem(object identifier)
        {
            Select();
        }

        public override bool Press(System.Windows.Input.Key key, System.Windows.Point pos)
        {
            // Other keys, or A without Control, return false so other tools can handle them.
            if(key == System.Windows.Input.Key.A && IsControl)
            {
                Select();
                return true;
            }
            return false;
        }

        void Select()
        {
            var proc_view = GetTargets<ProcedureProbe>().FirstOrDefault();
            if (proc_view != null)
            {
                // Operators is cast to ProcedureElementsProbe and each entry is treated as a
                // ProcedureElementProbe; elements already in the selection are skipped so none is
                // added twice.
                foreach (ProcedureElementProbe element in proc_view.Operators as ProcedureElementsProbe)
                {
                    if (!proc_view.Selection.ContainsObject(element))
                    {
                        proc_view.Selection.AddObject(element);
                    }
                }
                // Flags are set from the selection set afterwards, which also marks anything that
                // was selected before.
                foreach (var element in proc_view.Selection.GetObjects<ISelectable>())
                {
                    element.IsSelected = true;
                }
            }
        }
    }
}
namespace Belsarix.UI
{
    using System;
    using System.Windows.Data;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Controls;
    using Vice.Core;
    using System.Windows;
    public class TypeToColourConverter : IValueConverter
    {
        public System.Windows.Media.Color IntegerColour { get; set; }
        public System.Windows.Media.Color FloatColour { get; set; }
        public System.Windows.Media.Color BoolColour { get; set; }
        public System.Windows.Media.Color FColourColour { get; set; }
        public System.Windows.Media.Color Vector3Colour { get; set; }
        public System.Windows.Media.Color StringColour { get; set; }
        public System.Windows.Media.Color ListColour { get; set; }
        public System.Windows.Media.Color ModelSegmentColour { get; set; }
        public System.Windows.Media.Color FrameColour { get; set; }
        public double DarkBlend { get; set; }
        public double LightBlend { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a DataType returns black with no blending, and an unlisted
            // DataType becomes transparent.
            System.Windows.Media.Color colour = System.Windows.Media.Colors.Black;
            // The parameter chooses both the shade and the result type: "Dark" or "Light" at the
            // start selects a blend, and "Brush" at the end returns a SolidColorBrush instead of a
            // Color, so "DarkBrush" gives a darkened brush.
            string param_string = parameter is string ? (string)parameter : "";
            if (value is DataType)
            {
                switch ((DataType)value)
                {
                    case DataType.Integer: colour = IntegerColour; break;
                    case DataType.Float: colour = FloatColour; break;
                    case DataType.Bool: colour = BoolColour; break;
                    case DataType.FColour: colour = FColourColour; break;
                    case DataType.Vector3: colour = Vector3Colour; break;
                    case DataType.String: colour = StringColour; break;
                    case DataType.List: colour = ListColour; break;
                    case DataType.ModelSegment: colour = ModelSegmentColour; break;
                    case DataType.Frame: colour = FrameColour; break;
                    default: colour = System.Windows.Media.Colors.Transparent; break;
                }
                if (param_string.StartsWith("Dark"))
                {
                    // DarkBlend and LightBlend act as blend fractions: 0 keeps the type colour and
                    // 1 gives pure black or white.
                    colour = Blend(colour, (float)DarkBlend, System.Windows.Media.Colors.Black);
                }
                else if (param_string.StartsWith("Light"))
                {
                    colour = Blend(colour, (float)LightBlend, System.Windows.Media.Colors.White);
                }
            }
            if(param_string.EndsWith("Brush"))
            {
                return new System.Windows.Media.SolidColorBrush(colour);
            }
            else
            {
                return colour;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 0;
        }

        /// <summary>
        /// Moves every scRGB channel, alpha included, linearly by the fraction amount from c toward
        /// d. Example: ScR 0.8 blended 0.25 toward black gives 0.8 + (0 - 0.8) * 0.25 = 0.6.
        /// </summary>
        static private System.Windows.Media.Color Blend(System.Windows.Media.Color c, float amount, System.Windows.Media.Color d)
        {
            float ca = c.ScA, cr = c.ScR, cg = c.ScG, cb = c.ScB;
            float da = d.ScA, dr = d.ScR, dg = d.ScG, db = d.ScB;
            ca += (da - ca) * amount;
            cr += (dr - cr) * amount;
            cg += (dg - cg) * amount;
            cb += (db - cb) * amount;
            return System.Windows.Media.Color.FromScRgb(ca, cr, cg, cb);
        }

    }
    public class BondTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            DataTemplate template = null;
            // A null item, or no matching resource, gives null.
            if (item != null)
            {
                string item_type_name = item.GetType().Name;
                // Try and find specific bond template
                template = element.TryFindResource("BondTemplate_" + item_type_name) as DataTemplate;
                if (template != null)
                {
                    return template;
                }
                // If not found then use default
                template = element.TryFindResource("BondTemplate_Default") as DataTemplate;
                if (template != null)
                {
                    return template;
                }
            }
            return null;
        }

    }
    public class StyleLookupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string param_string = parameter as string;
            string type_name = value as string;
            if (type_name != null)
            {
                // With value "Node" and parameter "Header" the style looked up is "NodeHeader"; a
                // value that is not a string gives null.
                string style_name = type_name;
                if (param_string != null)
                {
                    style_name += param_string;
                }
                FenroLix.MainWindow mw = (FenroLix.MainWindow)Vice.Core.View.Global.ViewRoot;
                Style uie_style = mw.TryFindDynamicResource(style_name) as Style;
                if (uie_style != null)
                {
                    return uie_style;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("StyleLookupConverter can only be used one way.");
        }
    }
}
