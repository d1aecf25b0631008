/*
 * Exposes one double as a draggable handle. The double is either a named property on a target
 * object, read and written through reflection, or a locally held fallback. The handle's location
 * maps the value to X with Y fixed at 0, so horizontal translation drives it. Each real change
 * raises a Value notification.
 */
using Belsarix.Plugin;
using FenroLix.Tools;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FenroLix
{
    public class SeparatorHandle : ITranslatable, IUIElement, INotifyPropertyChanged
    {
        private object m_Target;
        private PropertyInfo m_Property;
        private double m_Value;

        public double TranslationMultiplier { get; set; } = 1;
        public Point MinimumTranslation { get; set; } = new Point(Double.MinValue, Double.MinValue);
        public Point MaximumTranslation { get; set; } = new Point(Double.MaxValue, Double.MaxValue);

        public SeparatorHandle(object target, string property_name, double initial_value)
        {
            m_Target = target;
            // GetProperty returns null when no public property has this name, and then Value uses
            // m_Value instead.
            m_Property = target.GetType().GetProperty(property_name);
            m_Value = initial_value;
        }

        /// <summary>
        /// GetValue and SetValue only touch the local field, never the reflected property, so they
        /// can differ from Value when a property was found.
        /// </summary>
        public double GetValue() { return m_Value; }

        public void SetValue(double value)
        {
            m_Value = value;
        }

        public double Value
        {
            get
            {
                if(m_Property != null && m_Target != null)
                {
                    // The property must hold a double, because the boxed result is unboxed
                    // straight to double.
                    return (double)m_Property.GetValue(m_Target);
                }

                return m_Value;
            }
            set
            {
                if (value != Value)
                {
                    if (m_Property != null && m_Target != null)
                    {
                        m_Property.SetValue(m_Target, value);
                    }
                    else
                    {
                        m_Value = value;
                    }
                    NPC("Value");
                }
            }
        }

        public int ID { get { return 0; } }

        public Point Location
        {
            get { return new Point(Value, 0); }
            // Only X is kept; for example, setting (120, 40) sets Value to 120 and drops the 40.
            set { Value = value.X; }
        }

        public object TranslationState { get { return null; } set { } }

        public Rect Bounds { get { return new Rect(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NPC(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
