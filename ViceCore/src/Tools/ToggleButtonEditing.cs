/*
 * Lets keyboard input on a ToggleButton edit the data its IsChecked binding points to, as one
 * undoable command. Activate resolves the target and member path from the binding, as the slider
 * tool does, and begins a PropertyEditingCommand. Each Space press applies the state the button is
 * about to take. Deactivate applies the final state once more and ends the command. When the bound
 * context is an EnumerationViewModel, the edit goes to the owner view model's Value instead. The
 * int value is then combined as flags or replaced outright by the option's value.
 */
namespace Vice.Core.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;

    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(ToggleButton))]
    class ToggleButtonEditing : Augmenter
    {
        PropertyEditingCommand m_PropertyCommand;
        /// <summary>
        /// Set by a capture that found an EnumerationViewModel; its Value is the integer this
        /// button's option stands for.
        /// </summary>
        EnumerationViewModel EnumValue;

        private bool IsButtonChecked
        {
            get
            {
                ToggleButton button = GetTargets<ToggleButton>().First();
                // An indeterminate three-state button has a null IsChecked, and reading .Value
                // then throws.
                return button.IsChecked.Value;
            }
        }

        public override bool Press(System.Windows.Input.Key key, System.Windows.Point pos)
        {
            if (key == System.Windows.Input.Key.Space && IsEditable)
            {
                // The new state is the negation of the current IsChecked. An int target goes
                // through the enum logic, and any other type is given the bool directly.
                object newValue = PropertyType == typeof(int) ? GetEditingValue(!IsButtonChecked) : !IsButtonChecked;
                if (newValue != null)
                {
                    m_PropertyCommand.ApplyEdit(newValue);
                }
                // Space is reported as handled even when no edit was applied, such as when
                // unchecking an exclusive enum option.
                return true;
            }
            else
                return base.Press(key, pos);
        }
                
        // Include TEMPLATE bindings etc.
        private void CaptureBinding()
        {
            ToggleButton button = GetTargets<ToggleButton>().First();
            PropertyPath = new List<string>();
            // Path and target are both reset, so a button without an IsChecked binding ends up not
            // editable.
            TargetObject = null;
            Binding binding = BindingOperations.GetBinding(button, ToggleButton.IsCheckedProperty);
            if (binding != null)
            {
                string path = binding.Path.Path;
                PropertyPath.AddRange(path.Split('.'));
            }
            else
            {
                return;
            }
            if (String.IsNullOrEmpty(binding.ElementName))
            {
                TargetObject = button.DataContext != null ? button.DataContext : binding.Source;
            }
            else
            {
                FrameworkElement NodeRoot = button.FindName(binding.ElementName) as FrameworkElement;
                if (NodeRoot != null)
                {
                    // Here InputProperty is looked up only as a public static property; a field of
                    // that name gives no MapTarget.
                    PropertyInfo InputProperty = NodeRoot.GetType().GetProperty("InputProperty", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    DependencyProperty MapTarget = InputProperty != null ? InputProperty.GetValue(NodeRoot, null) as DependencyProperty : null;
                    if (MapTarget != null)
                    {
                        Binding InputBinding = BindingOperations.GetBinding(NodeRoot, MapTarget);
                        if (InputBinding != null)
                        {
                            string path = InputBinding.Path.Path;
                            // The element's input path is put in front of the button's own path,
                            // and both are resolved from the element.
                            PropertyPath.InsertRange(0, path.Split('.'));
                        }
                        TargetObject = NodeRoot.DataContext != null ? NodeRoot.DataContext : InputBinding.Source;
                    }
                }
            }
            
            // For an enum option button, the owner view model becomes the target, with the path
            // Value and its DataType as the type. The member walk below is skipped.
            if (TargetObject is EnumerationViewModel)
            {
                EnumValue = (EnumerationViewModel)TargetObject;
                IPropertyViewModel OwnerModel = EnumValue.Owner;
                TargetObject = OwnerModel;
                PropertyPath.Clear();
                PropertyPath.Add("Value");
                PropertyType = OwnerModel.DataType;
                return;
            }

            // No target clears the path, which makes IsEditable false.
            if (TargetObject == null)
            {
                PropertyPath.Clear();
                return;
            }
            PropertyType = TargetObject.GetType();
            PropertyInfo PropInfo = null;
            FieldInfo FieldInfo = null;
            object V = TargetObject;
            // Each segment prefers a property over a field of the same name. The type comes from
            // the runtime value when that is non-null, and otherwise from the declared member
            // type. If neither exists, or a value on the way is null, the target is cleared and
            // the walk stops.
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
                    // Only when the root target is an IPropertyViewModel and the segment is Value
                    // does its DataType replace an object-typed member.
                    IPropertyViewModel PvModel = TargetObject as IPropertyViewModel;
                    if (PvModel != null && Part == "Value")
                    {
                        PropertyType = PvModel.DataType;
                    }
                }
            }
        }


        /// <summary>
        /// Walks the path again on the current live values, property before field; a segment
        /// matching neither returns null.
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
            return GetEditingValue(IsButtonChecked);
        }

        /// <summary>
        /// A bool target gets the flag as it is. An int target is combined with the current value
        /// read through GetTargetValue. Any other type, or any exception, gives null, so nothing is
        /// applied.
        /// </summary>
        private object GetEditingValue(bool checkValue)
        {
            try
            {
                if (PropertyType == typeof(bool))
                {
                    return Convert.ChangeType(checkValue, PropertyType);
                }
                else if (PropertyType == typeof(int))
                {
                    // The unboxing cast requires the current value to be a boxed int.
                    int curValue = (int)GetTargetValue();
                    
                    // The cast to IPropertyViewModel requires the target to be the owner set up
                    // for an enum option.
                    if (((IPropertyViewModel)TargetObject).EnumAsFlags)
                    {
                        if (checkValue)
                        {
                            // Flags: checking ORs in the option's bits, so current 1 with option 4
                            // gives 5, and unchecking clears them, so 5 becomes 1.
                            curValue |= EnumValue.Value;
                        }
                        else
                        {
                            curValue &= ~EnumValue.Value;
                        }
                    }
                    else
                    {
                        if (checkValue)
                        {
                            // Exclusive values: checking selects this option outright, and
                            // unchecking returns null so nothing is written.
                            curValue = EnumValue.Value;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return curValue;
                }
            }
            catch { };
            return null;
        }

        public override void Activate()
        {
            CaptureBinding();
            if (IsEditable)
            {
                // CaptureBinding has to run before IsEditable is read, because it sets
                // PropertyPath.
                InitialValue = GetTargetValue();
                m_PropertyCommand = new PropertyEditingCommand(ObjectMarshal.MarshalObject(TargetObject), PropertyPath);
                this.BeginCommand(m_PropertyCommand);
            }
        }

        public override void Deactivate()
        {
            if (IsEditable)
            {
                // The button's final IsChecked is applied through the same enum logic before the
                // command begun in Activate is ended.
                object newValue = GetEditingValue();
                if (newValue != null)
                {
                    m_PropertyCommand.ApplyEdit(newValue);
                }
                this.EndCommand(m_PropertyCommand);
            }
        }

        /// <summary>
        /// Null until CaptureBinding first runs; an empty list means the button is not editable.
        /// </summary>
        private List<string> PropertyPath { get; set; }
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
