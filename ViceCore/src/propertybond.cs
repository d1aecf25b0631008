/*
 * Client-side view model for one property described by a remote bond, built from a description
 * message and holding the current DataValue, range and limit values, and enum entries. Incoming
 * values arrive through UpdateValue. Local edits go through the Value setter, which coerces and
 * clamps the value, stores it, and asks the owning PropertyBonding to send it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Vice.Core
{
	public class PropertyBond : IPropertyViewModel
	{
		private PropertyBonding m_Owner;

		/// <summary>
		/// Identifies the property in value messages; PropertyBonding matches incoming values and
		/// outgoing updates by this number.
		/// </summary>
		internal int Handle { get; private set; }
		private Type m_Type;

		private DataValue m_Value;
		private DataValue m_MinimumValue;
		private DataValue m_MaximumValue;
		private DataValue m_MinimumLimit;
		private DataValue m_MaximumLimit;

		private bool m_IsRanged;
		private bool m_IsLimited;

		private string m_Description;

		private bool m_IsConfig;
		private bool m_IsReadOnly;
		private bool m_IsEnumAsRadioButtons;
		private bool m_IsEnumAsFlags;
		private List<EnumerationViewModel> m_EnumerationValues;
		private string[] m_EnumNames;

		private bool m_IsWorldSpace;


		public PropertyBond(PropertyBonding owner, MPropertyBondingDescriptions.BondedPropertyDescription property_desc)
		{
			m_Owner = owner;
			Handle = property_desc.Handle;
			// For section headings this type is replaced by SectionHeading at the end of the
			// constructor, after the enum and range fields are already set.
			m_Type = DataValue.TypeIDToType(property_desc.TypeID);
			Name = property_desc.Name;
			m_Description = property_desc.Description;

			m_IsConfig = property_desc.IsConfig;
			m_IsReadOnly = property_desc.IsReadOnly;
			bool is_enum = property_desc.IsEnum;
			m_IsEnumAsRadioButtons = property_desc.IsEnumAsRadioButtons;
			m_IsEnumAsFlags = property_desc.IsEnumAsFlags;

			// Enum entries are built only when the property is flagged as an enum; otherwise
			// Enumerations stays null and IsEnumeration is false.
			if(is_enum)
			{
				ParseEnumDescription(property_desc.EnumDescription);				
			}

			m_IsRanged = property_desc.IsRanged;			
			m_IsLimited = property_desc.IsLimited;
			m_MinimumValue = property_desc.MinValue;
			m_MaximumValue = property_desc.MaxValue;
			m_MinimumLimit = property_desc.MinLimit;
			m_MaximumLimit = property_desc.MaxLimit;

			if(property_desc.IsSectionHeading)
			{
				m_Type = typeof(SectionHeading);	
			}
		}

		/// <summary>
		/// Expects comma-separated name=value pairs; for example "Low=0,High=5" gives two entries
		/// with indices 0 and 1 and values 0 and 5. A value that fails to parse becomes 0, and a
		/// pair without '=' throws IndexOutOfRangeException.
		/// </summary>
		private void ParseEnumDescription(string enum_desc)
		{
			m_EnumerationValues = new List<EnumerationViewModel>();
			var names = new List<string>();

			foreach(string enum_value in enum_desc.Split(','))
			{
				string[] name_value = enum_value.Split('=');
				string name = name_value[0];
				string value_str = name_value[1];
				int value = 0;
				int.TryParse(value_str, out value);

				int index = m_EnumerationValues.Count;
				var evm = new EnumerationViewModel(this, index, name, value, m_IsEnumAsFlags);
				m_EnumerationValues.Add(evm);
				names.Add(name);
			}

			m_EnumNames = names.ToArray();
		}

		internal void UpdateValue(DataValue value)
		{
			// A null stored value means no data has arrived yet, so the first update also raises
			// IsAvailable.
			bool first_available = m_Value == null;

			m_Value = value;
			NPC("Value");

			if(first_available)
			{
				NPC("IsAvailable");
			}

			if(m_EnumerationValues != null)
			{
				m_EnumerationValues.ForEach(x => x.Invalidate());
			}			
		}

		/// <summary>
		/// Clamps only float and int types, and only when the description marked the property as
		/// limited; with limits 0 and 10, 12 becomes 10 and -3 becomes 0. Other types pass through
		/// unchanged.
		/// </summary>
		private object ApplyLimits(object value)
		{
			if(m_IsLimited)
			{
				if(m_Type == typeof(float))
				{
					float fvalue = (float)value;
					float fmin = (float)m_MinimumLimit.Value;
					float fmax = (float)m_MaximumLimit.Value;

					value = Math.Max(fmin, Math.Min(fvalue, fmax));
				}
				else if(m_Type == typeof(int))
				{
					int ivalue = (int)value;
					int imin = (int)m_MinimumLimit.Value;
					int imax = (int)m_MaximumLimit.Value;

					value = Math.Max(imin, Math.Min(ivalue, imax));
				}
			}
			return value;
		}


		public string Name
		{
			get; set;
		}

		public string Description
		{
			get { return m_Description; }
			set { }
		}

		public Type DataType
		{
			get { return m_Type; }
		}

		public object Value
		{
			get
			{
				if(m_Value == null)
				{
					return null;
				}
				return m_Value.Value;
			}

			set
			{
				// ApplyLimits runs only when Coerce reports success, so a value that was not
				// coerced is passed on without clamping.
				if(DataValue.Coerce(ref value, m_Type))
				{
					value = ApplyLimits(value);
				}

				// Edits made before the first UpdateValue are dropped, because there is no stored
				// DataValue to change yet.
				if(m_Value != null && !value.Equals(m_Value))
				{
					m_Value.SetValue(value);
					// The owner sends the new value to the bond target at high priority before
					// local listeners are told of the change.
					m_Owner.NotifyPropertyChanged(this);
					NPC("Value");

					if(m_EnumerationValues != null)
					{
						m_EnumerationValues.ForEach(x => x.Invalidate());
					}
				}
			}
		}

		public bool IsInherited
		{
			get { throw new NotSupportedException(); }
		}

		public bool IsOverridden
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public bool IsDirty
		{
			get { throw new NotSupportedException(); }
		}

		public bool IsAvailable
		{
			get { return m_Value != null; }
		}

		public bool IsEditable
		{
			get { return !m_IsReadOnly; }
		}

		public bool IsReadOnly
		{
			get { return m_IsReadOnly; }
		}

		public bool IsNameEditable
		{
			get { throw new NotSupportedException(); }
		}

		public bool IsDescriptionEditable
		{
			get { throw new NotSupportedException(); }
		}

		public bool IsContainer
		{
			get { return false; }
		}

		public bool IsEnumeration
		{
			get { return m_EnumerationValues != null; }
		}

		public bool IsRanged
		{
			// A read-only property never reports itself as ranged, even when its description did.
			get { return m_IsRanged && !IsReadOnly; }
		}

		public bool IsOpen
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public string[] EnumNames
		{
			get { return m_EnumNames; }
		}

		public int EnumIndex
		{
			get
			{
				if(Value != null)
				{
					// Compares the stored value with each entry's integer value and returns the
					// first matching position, or -1 when there is no value or no match.
					for(int i=0; i<m_EnumerationValues.Count; i++)
					{
						if(m_EnumerationValues[i].Value == (int)Value)
						{
							return i;
						}
					}
				}
				return -1;
			}
			set
			{
				int new_value = value;
				// An index outside the entry list throws; the write goes through Value, so it is
				// coerced, clamped and sent like any other edit.
				if(Value == null || m_EnumerationValues[new_value].Value != (int)Value)
				{
					Value = m_EnumerationValues[new_value].Value;
					NPC("EnumIndex");
				}
			}
		}

		public bool EnumAsRadioButtons
		{
			get { return m_IsEnumAsRadioButtons; }
		}

		public bool EnumAsFlags
		{
			get { return m_IsEnumAsFlags; }
		}

		public List<EnumerationViewModel> Enumerations
		{
			get { return m_EnumerationValues; }
		}

		public object MinimumValue
		{
			get
			{
				if(m_MinimumValue == null)
				{
					// With no range given, the getter returns the data type's default, e.g. 0 for
					// int.
					return Activator.CreateInstance(m_Type);
				}
				return m_MinimumValue.Value;
			}

			set
			{
				if(m_MinimumValue == null)
				{
					m_MinimumValue = new DataValue(this.DataType);
				}
				m_MinimumValue.SetValue(value);
				NPC("MinimumValue");
			}
		}

		public object MaximumValue
		{
			get
			{
				if(m_MaximumValue == null)
				{
					return Activator.CreateInstance(m_Type);
				}
				return m_MaximumValue.Value;
			}

			set
			{
				if(m_MaximumValue == null)
				{
					m_MaximumValue = new DataValue(this.DataType);
				}
				m_MaximumValue.SetValue(value);
				NPC("MaximumValue");
			}
		}

		public object MinimumLimit
		{
			get { return m_MinimumLimit.Value; }
		}

		public object MaximumLimit
		{
			get { return m_MaximumLimit.Value; }
		}

		public object LargeStep
		{
			get { throw new NotSupportedException(); }
		}

		public object SmallStep
		{
			get { throw new NotSupportedException(); }
		}

		public object Model
		{
			get { return m_Owner; }
		}

		public bool IsWorldSpace
		{
			get { return m_IsWorldSpace; }
			set
			{
				if(value != m_IsWorldSpace)
				{
					m_IsWorldSpace = value;
				}
			}
		}

		public bool IsFrame
		{
			get { return DataType == typeof(Frame); }
		}

		public FrameOrigin FrameOrigin
		{
			get { throw new NotSupportedException(); }
		}

		protected void NPC(string name)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;

		public void Dispose()
		{
		}
	}
}
