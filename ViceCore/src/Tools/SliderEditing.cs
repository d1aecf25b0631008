/*
 * Lets keyboard input on a Slider edit the data its Value binding points to, as one undoable
 * command. Activate works out the target object and member path from the binding, records the
 * initial value and begins a PropertyEditingCommand. Deactivate converts the slider's final value
 * to the resolved member type, applies it once and ends the command. A binding by ElementName is
 * followed through the named element's own input binding, and that element's path is put first. An
 * empty PropertyPath is what marks the slider as not editable.
 */
namespace Vice.Core.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;

    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(Slider))]
    class SliderEditing : Augmenter
    {
        PropertyEditingCommand m_PropertyCommand;

        private double CurrentValue
        {
            get
            {
                Slider slider = GetTargets<Slider>().First();
                return slider.Value;
            }
        }
        
        // Include TEMPLATE bindings etc.
        private void CaptureBinding()
        {
            Slider slider = GetTargets<Slider>().First();
            // The path is reset up front, so a slider without a Value binding leaves IsEditable
            // false and Activate starts no command.
            PropertyPath = new List<string>();
            Binding binding = BindingOperations.GetBinding(slider, RangeBase.ValueProperty);
            if (binding != null)
            {
                string path = binding.Path.Path;
                // A dotted path such as Item.Value becomes the two segments Item and Value.
                PropertyPath.AddRange(path.Split('.'));
            }
            else
            {
                return;
            }
            if (String.IsNullOrEmpty(binding.ElementName))
            {
                // Without ElementName the path is resolved against the slider's DataContext, or
                // the binding's Source when no DataContext is set.
                TargetObject = slider.DataContext != null ? slider.DataContext : binding.Source;
            }
            else
            {
                // With ElementName the element is looked up in the slider's name scope. Its public
                // static InputProperty, found as a property or else a field, names the dependency
                // property whose binding leads to the real data.
                FrameworkElement VisualTemplateRoot = slider.FindName(binding.ElementName) as FrameworkElement;
                if (VisualTemplateRoot != null)
                {
                    PropertyInfo visualInputProperty = VisualTemplateRoot.GetType().GetProperty("InputProperty", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    FieldInfo visualInputField = VisualTemplateRoot.GetType().GetField("InputProperty", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    DependencyProperty MapTarget = visualInputProperty != null ? visualInputProperty.GetValue(VisualTemplateRoot, null) as DependencyProperty : visualInputField != null ? visualInputField.GetValue(null) as DependencyProperty : null;
                    if (MapTarget != null)
                    {
                        Binding InputBinding = BindingOperations.GetBinding(VisualTemplateRoot, MapTarget);
                        if (InputBinding != null)
                        {
                            string path = InputBinding.Path.Path;
                            // The element's input path goes in front of the slider's path: input
                            // path Node with slider path Value gives Node, Value, resolved from
                            // the element.
                            PropertyPath.InsertRange(0, path.Split('.'));
                        }
                        TargetObject = VisualTemplateRoot.DataContext != null ? VisualTemplateRoot.DataContext : InputBinding.Source;
                    }
                }
            }

            // When no target was found, the path is cleared, which makes IsEditable false.
            if (TargetObject == null)
            {
                PropertyPath = new List<string>();
                return;
            }
            // PropertyType starts as the target's runtime type and, after the walk, holds the type
            // of the last member in the path.
            PropertyType = TargetObject.GetType();
            PropertyInfo PropInfo = null;
            FieldInfo FieldInfo = null;
            object V = TargetObject;
            // Each segment prefers a property over a field. The type is taken from the runtime
            // value when that is non-null, and otherwise from the declared type. If neither
            // exists, or a value on the way is null, the target is cleared and the walk stops.
            foreach (string Part in PropertyPath)
            {
                PropInfo = PropertyType.GetProperty(Part);
                FieldInfo = PropertyType.GetField(Part);
                if (V == null)
                {
                    TargetObject = null;
                    PropertyPath = new List<string>();
                    break;
                }
                if (PropInfo != null)
                {
                    V = PropInfo.GetValue(V, null);
                }
                else if (FieldInfo != null)
                {
                    V = FieldInfo.GetValue(V);
                }
                PropertyType = V != null ? V.GetType() : PropInfo != null ? PropInfo.PropertyType : FieldInfo != null ? FieldInfo.FieldType : null;
                if (PropertyType == null)
                {
                    TargetObject = null;
                    PropertyPath = new List<string>();
                    break;
                }
                if (PropertyType == typeof(object))
                {
                    // The override applies only when the root target is an IPropertyViewModel and
                    // the segment is named Value; the view model's DataType then replaces object
                    // so GetEditingValue has a concrete type.
                    IPropertyViewModel PvModel = TargetObject as IPropertyViewModel;
                    if (PvModel != null && Part == "Value")
                    {
                        PropertyType = PvModel.DataType;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the path again on the current live values, trying a property before a field at
        /// each step; a segment matching neither returns null.
        /// </summary>
        private object GetTargetValue()
        {
            object V = TargetObject;
            foreach (string Part in PropertyPath)
            {
                PropertyInfo PropInfo = V.GetType().GetProperty(Part);
                if (PropInfo != null)
                {
                    V = PropInfo.GetValue(V, null);
                }
                else
                {
                    FieldInfo FieldInfo = V.GetType().GetField(Part);
                    if (FieldInfo != null)
                    {
                        V = FieldInfo.GetValue(V);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return V;
        }

        private object GetEditingValue()
        {
            double checkValue = CurrentValue;
            try
            {
                // ChangeType turns the slider's double into the resolved type, for example 3.6
                // into the int 4. Any failure, including a null PropertyType, is swallowed and
                // gives null, so Deactivate applies no edit.
                return Convert.ChangeType(checkValue, PropertyType);
            }
            catch { };
            return null;
        }

        public override void Activate()
        {
            // CaptureBinding has to run first because IsEditable reads the PropertyPath it sets.
            CaptureBinding();
            if (IsEditable)
            {
                InitialValue = GetTargetValue();
                // The command gets the target as returned by ObjectMarshal.MarshalObject, together
                // with the member path.
                m_PropertyCommand = new PropertyEditingCommand(ObjectMarshal.MarshalObject(TargetObject), PropertyPath);
                this.BeginCommand(m_PropertyCommand);
            }
        }

        public override void Deactivate()
        {
            if (IsEditable)
            {
                // The slider's value is applied once, at deactivation, and the command is ended
                // even when conversion gave null.
                object newValue = GetEditingValue();
                if (newValue != null)
                {
                    m_PropertyCommand.ApplyEdit(newValue);
                }
                this.EndCommand(m_PropertyCommand);
            }
        }

        /// <summary>
        /// Null until CaptureBinding first runs; an empty list means there is no editable binding.
        /// </summary>
        private List<string> PropertyPath { get; set; }
        /// <summary>
        /// The type the slider value is converted to, taken from the walk and possibly replaced by
        /// a view model's DataType.
        /// </summary>
        private Type PropertyType { get; set; }
        private bool IsEditable
        {
            get
            {
                return PropertyPath != null && PropertyPath.Count > 0;
            }
        }

        private object TargetObject { get; set; }
        private object InitialValue { get; set; }
    }
}
