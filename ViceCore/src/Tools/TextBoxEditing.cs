/*
 * Edits the value a text box is bound to as one undoable property command. CaptureBinding turns
 * the Text binding into a root object, a member path and a target type. Activate reads the current
 * value and opens a PropertyEditingCommand only when that value is non-null. Deactivate converts
 * the typed text to the captured type, applies it when conversion succeeds, and ends the command.
 * CaptureBinding must run first, since the value lookup and the conversion both depend on what it
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Vice.Core.Common;

namespace Vice.Core.Tools
{
    /// <summary>
    /// Offered only by a toolbox of Keyboard type, and only when some target exposes a TextBox;
    /// being an Augmenter, the toolbox creates and activates it itself.
    /// </summary>
    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(TextBox))]
    class TextBoxEditing : Augmenter
    {
        #region Construction

        #endregion

        #region Properties

        /// <summary>
        /// Reads the first TextBox among the targets each time it is asked, so it reflects what the
        /// user has typed so far.
        /// </summary>
        private string CurrentText
        {
            get
            {
                return GetTargets<TextBox>().First().Text;
            }
        }

        /// <summary>
        /// Member names from the binding path split at dots, e.g. "Position.X" gives ["Position",
        /// "X"]; for element-name bindings the named element's own path comes first.
        /// </summary>
        private List<string> PropertyPath { get; set; }

        /// <summary>
        /// Type the typed text is converted to; set by CaptureBinding from the last path member.
        /// </summary>
        private Type PropertyType { get; set; }

        /// <summary>
        /// True once any binding path was captured; whether the path resolves is settled later by
        /// GetTargetValue returning a non-null value.
        /// </summary>
        private bool IsEditable
        {
            get
            {
                return PropertyPath != null && PropertyPath.Count > 0;
            }
        }

        /// <summary>
        /// Root object the path starts from: the text box's DataContext, or the binding source when
        /// there is none, since DataContext wins when both are set.
        /// </summary>
        private object TargetObject { get; set; }

        private object InitialValue { get; set; }

        #endregion

        #region Helpers

        /// <summary>
        /// Resets path and root on every call, so a text box without a Text binding keeps nothing
        /// from an earlier capture.
        /// </summary>
        private void CaptureBinding()
        {
            TextBox textBox = GetTargets<TextBox>().First();
            PropertyPath = new List<string>();
            TargetObject = null;

            Binding binding = BindingOperations.GetBinding(textBox, TextBox.TextProperty);
            if ( binding != null )
            {
                string path = binding.Path.Path;
                PropertyPath.AddRange(path.Split('.'));
            }

            if ( binding != null )
            {
                if ( string.IsNullOrEmpty(binding.ElementName) )
                {
                    TargetObject = textBox.DataContext != null ? textBox.DataContext : binding.Source;
                }
                else {
                    FrameworkElement target = textBox.FindName(binding.ElementName) as FrameworkElement;
                    if ( target != null )
                    {
                        // Element-name bindings are followed one hop: the named element's static
                        // public "InputProperty" property or field gives the binding whose path is
                        // prefixed to this one.
                        System.Reflection.PropertyInfo input_property_info = target.GetType().GetProperty("InputProperty", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                        System.Reflection.FieldInfo input_field_info = target.GetType().GetField("InputProperty", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                        DependencyProperty input_property = input_property_info != null ? input_property_info.GetValue(target, null) as DependencyProperty : input_field_info != null ? input_field_info.GetValue(null) as DependencyProperty : null;
                        if ( input_property != null)
                        {
                            Binding target_binding = BindingOperations.GetBinding(target, input_property);
                            if ( target_binding != null )
                            {
                                string path = target_binding.Path.Path;
                                // The named element's path is inserted before this binding's, e.g.
                                // "Item" then "Name" gives ["Item", "Name"], rooted at the
                                // element's data.
                                PropertyPath.InsertRange(0, path.Split('.'));
                            }
                            TargetObject = target.DataContext != null ? target.DataContext : target_binding.Source;
                        }
                    }
                }

                if (TargetObject != null)
                {
                    // Walks the path by type to find PropertyType: each step looks up a property
                    // and a field on the current type, follows the live value when there is one,
                    // and falls back to the member's declared type once a value along the way is
                    // null.
                    PropertyType = TargetObject.GetType();
                    System.Reflection.PropertyInfo target_property_info = null;
                    System.Reflection.FieldInfo target_field_info = null;
                    
                    object target = TargetObject;            
                    foreach (string piece in PropertyPath)
                    {              
                        target_property_info = PropertyType.GetProperty(piece);
                        target_field_info = PropertyType.GetField(piece);
                        if (target != null && target_property_info != null)
                        {
                            target = target_property_info.GetValue(target, null);
                        }
                        else if (target != null && target_field_info != null)
                        {
                            target = target_field_info.GetValue(target);
                        }
                        PropertyType = target != null ? target.GetType() : target_property_info != null ? target_property_info.PropertyType : target_field_info != null ? target_field_info.FieldType : null;
                        // With no live value and no matching member there is nothing to convert
                        // to, so the root is cleared; GetTargetValue then yields null and
                        // activation stops.
                        if (PropertyType == null)
                        {
                            TargetObject = null;
                            return;
                        }
                        // A member typed object says nothing about what to parse into; for an
                        // IPropertyViewModel root, a "Value" step takes its DataType instead, e.g.
                        // a null Value declared as object with DataType double converts to double.
                        if (PropertyType == typeof(object))
                        {
                            IPropertyViewModel ipvmodel = TargetObject as IPropertyViewModel;
                            if (ipvmodel != null && piece == "Value")
                            {
                                PropertyType = ipvmodel.DataType;
                            }
                        }
                    }
                 
                }
            }
        }

        /// <summary>
        /// Walks the path again on live values; returns null on an unknown member or on a null
        /// along the way, and a null result means no edit is started.
        /// </summary>
        private object GetTargetValue()
        {
            object target = TargetObject;
            if ( target != null )
            {
                foreach (string piece in PropertyPath)
                {
                    if (target == null)
                    {
                        return null;
                    }
                    // Members are looked up on the runtime type at each step, property before
                    // field, so the result is the value as it stands now.
                    System.Reflection.PropertyInfo property_info = target.GetType().GetProperty(piece);
                    if (property_info != null)
                    {
                        target = property_info.GetValue(target, null);
                    }
                    else
                    {
                        System.Reflection.FieldInfo field_info = target.GetType().GetField(piece);
                        if (field_info != null)
                        {
                            target = field_info.GetValue(target);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Converts the current text with Convert.ChangeType under the current culture, e.g. "12"
        /// becomes 12 for an Int32 type; text that cannot convert, such as "abc", yields null
        /// instead of throwing.
        /// </summary>
        private object GetEditingValue()
        {
            string current_text = CurrentText;
            try
            {
                return System.Convert.ChangeType(current_text, PropertyType);
            }
            catch
            {
            }
            return null;
        }

        #endregion

        #region Tool API

        /// <summary>
        /// The binding is captured before the value is read, and a command is opened only with a
        /// non-null start value; otherwise m_PropertyCommand is never assigned and Deactivate ends
        /// nothing.
        /// </summary>
        override public void Activate()
        {
            CaptureBinding();
            if (IsEditable)
            {
                // Selecting all text lets the first keystroke replace the shown value.
                GetTargets<TextBox>().First().SelectAll();
                InitialValue = GetTargetValue();
                if (InitialValue != null)
                {
                    // The command receives the marshalled root and the member path rather than the
                    // value itself.
                    m_PropertyCommand = new PropertyEditingCommand(ObjectMarshal.MarshalObject(TargetObject), PropertyPath);
                    BeginCommand(m_PropertyCommand);
                }
            }
        }

        /// <summary>
        /// Applies the edit before ending the command; EndCommand marks it executed, so the flush
        /// in Tool does not run Execute again. Text that fails to convert still ends the command,
        /// with no edit applied.
        /// </summary>
        override public void Deactivate()
        {
            if (IsEditable && m_PropertyCommand != null)
            {
                object new_value = GetEditingValue();
                if ( new_value != null)
                {
                    m_PropertyCommand.ApplyEdit(new_value);
                }
                EndCommand(m_PropertyCommand);
            }
        }

        /// <summary>
        /// Cuts text at the first newline, then at 80 characters, and appends "..." when anything
        /// was cut, e.g. a 100-character line keeps its first 80 characters plus "...".
        /// </summary>
        static private string StringSample(string text)
        {
            bool is_sample = false;

            int si = text.IndexOf("\n");
            if ( si != -1 )
            {
                text = text.Substring(0, si);
                is_sample = true;
            }

            if ( text.Length > 80 )
            {
                text = text.Substring(0, 80);
                is_sample = true;
            }

            if (is_sample) text += "...";
            return text;
        }
        #endregion

        #region Members

        private PropertyEditingCommand m_PropertyCommand;

        #endregion
    }
}
