using Commands2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Vice.Core
{
    /// <summary>
    /// Accepts a List of property names, and allows for evaluation
    /// through nested objects.  So, in effect, if the target object is a Property1
    /// that happens to be a viewmodel wrapper (i.e. the targetted object is really its
    /// interface, or being called Content in this case)), then the 'property name' is
    /// {"Content", "Property1"}.
    /// </summary>
    public class PropertyEditingCommand : TargettedCommand, IDontRequireSelectionCaution
    {
        List<string> PropertyPath { get; set; }

        object Value { get; set; }
        bool IsDo { get; set; }
        bool Failed { get; set; }

        /// <summary>
        /// Only the first target is read or written, even when the command was built with several
        /// targets.
        /// </summary>
        object TargetObject
        {
            get
            {
                return GetTargets<object>().FirstOrDefault();
            }
        }


        /// <summary>
        /// Walks the path through properties or public fields; returns null as soon as a name
        /// matches neither. A null value partway along would throw.
        /// </summary>
        object GetValue()
        {
             object obj = TargetObject;

            foreach (string propname in PropertyPath)
            {
                System.Reflection.PropertyInfo prop_info = obj.GetType().GetProperty(propname);
                if (prop_info != null)
                {
                    obj = prop_info.GetValue(obj, null);
                }
                else
                {
                    System.Reflection.FieldInfo field_info = obj.GetType().GetField(propname);
                    if (field_info != null)
                    {
                        obj = field_info.GetValue(obj);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return obj;
        }




        /// <summary>
        /// A null value counts as success and writes nothing. Any exception while building or
        /// setting the value (a path that starts at a field has no property to write), or a
        /// read-only property, sets Failed so CheckEffect reports no effect.
        /// </summary>
        bool SetValue(object value)
        {
            if (value != null)
            {
                object obj;
                PropertyInfo info;
                int nextindex;
                FindProperty(out obj, out info, out nextindex);

                try
                {
                    object new_property_value = BuildNewPropertyValue(obj, info, nextindex, value);
                    if (info.CanWrite)
                    {
                        info.SetValue(obj, new_property_value, null);
                        return true;
                    }
                }
                catch { }
                Failed = true;
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Finds the last property along the path. prop_fields is the index just after it, so for
        /// {"Content", "Position", "X"} where X is a field, it ends at 2 with prop_target being the
        /// Content object.
        /// </summary>
        void FindProperty(out object prop_target, out PropertyInfo prop_info, out int prop_fields)
        {
            object obj = TargetObject;
            prop_target = obj;
            prop_info = null;
            prop_fields = 0;

            for (int i = 0; i < PropertyPath.Count; i++)
            {
                string propname = PropertyPath[i];

                // Get the property for the object...
                PropertyInfo info = obj.GetType().GetProperty(propname);
                if (info == null)
                {
                    // Stops at the first name that is not a property; the remaining names are
                    // taken as fields inside a value type.
                    return;
                }

                // remember...
                prop_info = info;
                prop_fields = i + 1;
                prop_target = obj;

                obj = info.GetValue(obj, null);
            }
        }



        /// <summary>
        /// Rebuilds the value of prop_info with the field path below it changed, working on a copy
        /// so the result can be assigned back through the property setter.
        /// </summary>
        object BuildNewPropertyValue(object prop_target, PropertyInfo prop_info, int prop_nextindex, object value)
        {
            // The path ends on a property, so the value itself is what gets assigned.
            if (prop_nextindex >= PropertyPath.Count)
            {
                return value;
            }

            // A boxed struct read from a property is a copy; changing fields on a fresh clone and
            // setting it back is what makes the change land on the target.
            object clone = CloneBoxedStruct(prop_info.GetValue(prop_target, null));

            string name = PropertyPath[prop_nextindex];
            // NB this actually relies on order of gening the path list.. if modifying that ensure that this gets the first property we care about
            bool last = prop_nextindex == PropertyPath.Count - 1;

            // - clone the object
            // - get the field info
            // - set the right value and recurse or returnwhatever
            FieldInfo field_info = clone.GetType().GetField(name);
            // If the name is not a field of the clone, the unchanged clone is returned and written
            // back.
            if (field_info != null)
            {
                if (last)
                {
                    field_info.SetValue(clone, value);
                }
                else
                {
                    object childclone = BuildNewFieldValue(clone, field_info, prop_nextindex + 1, value);
                    field_info.SetValue(clone, childclone);
                }
            }

            return clone;
        }

        /// <summary>
        /// Same as BuildNewPropertyValue, one field level deeper; each nested struct is cloned,
        /// changed and stored into its parent clone.
        /// </summary>
        object BuildNewFieldValue(object field_target, FieldInfo field_info, int field_nextindex, object value)
        {
            object clone = CloneBoxedStruct(field_info.GetValue(field_target));

            string name = PropertyPath[field_nextindex];
            // NB this actually relies on order of gening the path list.. if modifying that ensure that this gets the first property we care about
            bool last = field_nextindex == PropertyPath.Count - 1;

            // - clone the object
            // - get the field info
            // - set the right value and recurse or returnwhatever
            FieldInfo inner_field_info = clone.GetType().GetField(name);
            if (inner_field_info != null)
            {
                if (last)
                {
                    inner_field_info.SetValue(clone, value);
                }
                else
                {
                    object child_clone = BuildNewFieldValue(clone, inner_field_info, field_nextindex + 1, value);
                    inner_field_info.SetValue(clone, child_clone);
                }
            }

            return clone;
        }


        /// <summary>
        /// Copies a boxed value through unmanaged memory. It needs a type Marshal.SizeOf accepts,
        /// so non-blittable or reference fields may throw here.
        /// </summary>
        private static object CloneBoxedStruct(object input)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(input));
            try
            {
                Marshal.StructureToPtr(input, ptr, false);
                return Marshal.PtrToStructure(ptr, input.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }


        public PropertyEditingCommand(IInterfaceMarshal target, IEnumerable<string> property_path)
            : base(target)
        {
            PropertyPath = property_path.ToList();
        }

        public PropertyEditingCommand(IEnumerable<IInterfaceMarshal> targets, IEnumerable<string> property_path)
            : base(targets)
        {
            PropertyPath = property_path.ToList();
        }

        /// <summary>
        /// The first Open makes the opposite command on the same targets and path; that one
        /// captures the value before the edit, while this one captures it after the edit when it is
        /// closed.
        /// </summary>
        protected internal override bool Open()
        {
            if (Opposite == null)
            {
                IsDo = true;

                Opposite = new PropertyEditingCommand(GetMarshalledTargets(), PropertyPath);
            }
            else
            {
                // At the end of editing the property, fetch the current value.
                Value = GetValue();
            }

            return base.Open();
        }

        

        /// <summary>
        /// Writes immediately so the editor shows live changes; null is ignored, so nothing is
        /// stored as null.
        /// </summary>
        public void ApplyEdit(object new_value)
        {
            if (new_value != null)
            {
                Value = new_value;

                SetValue(Value);
            }
        }

        protected internal override bool Close()
        {
            if (IsDo)
            {
                Value = GetValue();
            }

            return base.Close();
        }

        protected internal override bool Execute()
        {
            if (!SetValue(Value))
            {
                return false;
            }

            return base.Execute();
        }

        /// <summary>
        /// No effect when the write failed, no value was captured, or before and after are equal,
        /// so an unchanged edit is not recorded.
        /// </summary>
        public override bool CheckEffect()
        {
            if (Failed)
            {
                return false;
            }

            if (Value != null)
            {
                PropertyEditingCommand opcmd = Opposite as PropertyEditingCommand;
                if (opcmd != null)
                {
                    return !object.Equals(Value, opcmd.Value);
                }
            }

            return false;
        }
    }
}
