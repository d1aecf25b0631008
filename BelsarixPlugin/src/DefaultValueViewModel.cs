/*
 * Edits the default-value settings of an IIODescriptor (value range, clamp limits, enumeration
 * display, world space and frame origin) for a property editor, and keeps each setting mirrored in
 * the descriptor's Metadata. The constructor reads the existing metadata keys once to seed the
 * private fields. After that, each public setter updates its field, rewrites the matching metadata
 * keys through an Apply helper and raises PropertyChanged. Range and limit bounds are exposed both
 * as raw object properties and as lazily built ObjectPropertyViewModel wrappers that marshal back
 * to those same properties, so edits made through the wrappers reach the metadata by the same
 * path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using Vice.Core;
using Vice.Core.Maths;
 
namespace Belsarix.Plugin
{
	public class DefaultValueViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Range state: when true, the Min and Max metadata keys hold m_MinValue and m_MaxValue;
		/// when false, both keys are removed.
		/// </summary>
		bool m_IsRanged;
		DataValue m_MinValue;
		DataValue m_MaxValue;
		ObjectPropertyViewModel m_MinValueViewModel;
		ObjectPropertyViewModel m_MaxValueViewModel;

		/// <summary>
		/// Limit state follows the same pattern as the range state but uses the MinLimit and
		/// MaxLimit metadata keys.
		/// </summary>
		bool m_IsLimited;
		DataValue m_MinLimit;
		DataValue m_MaxLimit;
		ObjectPropertyViewModel m_MinLimitViewModel;
		ObjectPropertyViewModel m_MaxLimitViewModel;

		/// <summary>
		/// Enum display mode is combo when neither m_IsRadioButtons nor m_IsFlags is set, and radio
		/// or flags otherwise. The m_Was fields hold the last mode while the enum is switched off,
		/// so switching it back on restores that mode.
		/// </summary>
		bool m_IsEnum;
		bool m_IsRadioButtons;
		bool m_IsFlags;
		KnownEnumerations.Description m_Enum;
		bool m_WasRadioButtons;
		bool m_WasFlags;

		bool m_IsWorldSpace;

		FrameOrigin m_FrameOrigin;

		public IIODescriptor Model { get; private set; }
		public bool IsInteger { get { return Model.DataType == DataType.Integer; } }
		public bool IsFloat { get { return Model.DataType == DataType.Float; } }
		public bool IsBool { get { return Model.DataType == DataType.Boolean; } }
		public bool IsBColour { get { return Model.DataType == DataType.BColour; } }
		public bool IsFColour { get { return Model.DataType == DataType.FColour; } }
		public bool IsString { get { return Model.DataType == DataType.String; } }
		public bool IsVector2 { get { return Model.DataType == DataType.Vector2; } }
		public bool IsVector3 { get { return Model.DataType == DataType.Vector3; } }
		public bool IsFrame { get { return Model.DataType == DataType.Frame; } }
		public bool IsMatrix { get { return Model.DataType == DataType.Matrix; } }
		public bool IsModelSegment { get { return Model.DataType == DataType.ModelSegment; } }
		/// <summary>
		/// Only numeric types get range, limit and enum settings in the constructor; Boolean,
		/// String and the transform types do not.
		/// </summary>
		public bool IsNumeric { get { return IsInteger || IsFloat || IsBColour || IsFColour || IsVector2 || IsVector3; } }
		public bool IsTransform { get { return IsMatrix || IsFrame; } }
		public bool IsMultiChannel { get { return IsBColour || IsFColour || IsVector2 || IsVector3; } }
		/// <summary>
		/// Only spatial types have their world-space flag read from and written to metadata.
		/// </summary>
		public bool IsSpatial { get { return IsInteger || IsFloat || IsVector3 || IsVector2 || IsFrame; } }

		public bool IsEditable { get { return !IsModelSegment; } }

		public List<KnownEnumerations.Description> KnownEnums { get { return KnownEnumerations.Descriptions; } }
		/// <summary>
		/// Composite strings in the same order as KnownEnums, for binding a combo box by text; the
		/// list is rebuilt on each read.
		/// </summary>
		public List<string> KnownEnumsAsStrings { get { return KnownEnumerations.Descriptions.Select(d => d.Composite).ToList(); } }

		public bool IsRanged
		{
			get { return m_IsRanged; }
			set
			{
				// Only a real change rewrites metadata and notifies, so rebinding the same value
				// leaves the descriptor untouched.
				if (value != m_IsRanged)
				{
					m_IsRanged = value;
					ApplyRangedMetadata();
					NPC("IsRanged");
				}
			}
		}

		/// <summary>
		/// Writes the current bound values each time, so after a MinValue or MaxValue edit this
		/// refreshes the stored keys as well as turning them on or off.
		/// </summary>
		private void ApplyRangedMetadata()
		{
			if (m_IsRanged)
			{
				Model.Metadata.SetProperty("Min", m_MinValue.Value);
				Model.Metadata.SetProperty("Max", m_MaxValue.Value);
			}
			else
			{
				Model.Metadata.ClearProperty("Min");
				Model.Metadata.ClearProperty("Max");
			}
		}

		public bool IsLimited
		{
			get { return m_IsLimited; }
			set
			{
				if (value != m_IsLimited)
				{
					m_IsLimited = value;
					ApplyLimitMetadata();
					NPC("IsLimited");
				}
			}
		}

		private void ApplyLimitMetadata()
		{
			if (m_IsLimited)
			{
				Model.Metadata.SetProperty("MinLimit", m_MinLimit.Value);
				Model.Metadata.SetProperty("MaxLimit", m_MaxLimit.Value);
			}
			else
			{
				Model.Metadata.ClearProperty("MinLimit");
				Model.Metadata.ClearProperty("MaxLimit");
			}
		}

		/// <summary>
		/// Inverse of IsEnum, for a radio-button pair. Only setting true while the enum is on has
		/// an effect; setting false is ignored because the other button of the pair carries that
		/// change.
		/// </summary>
		public bool IsNotEnum
		{
			get { return !m_IsEnum; }
			set
			{
				if (m_IsEnum && value)
				{
					m_IsEnum = false;
					if (ApplyEnum())
						NPC("EnumType");
					NPC("IsNotEnum");
					NPC("IsEnum");
					NPC("IsComboEnum");
					NPC("IsRadioEnum");
					NPC("IsFlagsEnum");
				}
			}
		}

		public bool IsEnum
		{
			get { return m_IsEnum; }
			set
			{
				if (value != m_IsEnum)
				{
					m_IsEnum = value;
					if (value)
					{
						// Re-enabling restores the mode saved when the enum was switched off. For
						// example, a radio-button enum turned off and on again shows radio buttons
						// again.
						m_IsRadioButtons = m_WasRadioButtons;
						m_IsFlags = m_WasFlags;
					}
					else
					{
						// The mode is saved before it is cleared, so ApplyEnum below removes the
						// RadioButtons and Flags keys while the choice is kept for later.
						m_WasRadioButtons = m_IsRadioButtons;
						m_WasFlags = m_IsFlags;
						m_IsRadioButtons = false;
						m_IsFlags = false;
					}
					// All five mode properties are notified together because each is derived from
					// the same three fields.
					if (ApplyEnum())
						NPC("EnumType");
					NPC("IsNotEnum");
					NPC("IsEnum");
					NPC("IsComboEnum");
					NPC("IsRadioEnum");
					NPC("IsFlagsEnum");
				}
			}
		}

		public bool IsComboEnum
		{
			get { return m_IsEnum && !m_IsRadioButtons && !m_IsFlags; }
			set
			{
				// Acts only when the enum is on and this mode is being selected; clearing it is
				// ignored because selecting another mode deselects it. The radio and flags setters
				// below follow the same rule.
				if (m_IsEnum && value != IsComboEnum && value)
				{
					m_IsEnum = true;
					m_IsRadioButtons = false;
					m_IsFlags = false;
					if (ApplyEnum())
						NPC("EnumType");
					NPC("IsNotEnum");
					NPC("IsEnum");
					NPC("IsComboEnum");
					NPC("IsRadioEnum");
					NPC("IsFlagsEnum");
				}
			}
		}

		public bool IsRadioEnum
		{
			get { return m_IsEnum && m_IsRadioButtons; }
			set
			{
				if (m_IsEnum && value != IsRadioEnum && value)
				{
					m_IsEnum = true;
					m_IsRadioButtons = true;
					m_IsFlags = false;
					if (ApplyEnum())
						NPC("EnumType");
					NPC("IsNotEnum");
					NPC("IsEnum");
					NPC("IsComboEnum");
					NPC("IsRadioEnum");
					NPC("IsFlagsEnum");
				}
			}
		}

		public bool IsFlagsEnum
		{
			get { return m_IsEnum && m_IsFlags; }
			set
			{
				if (m_IsEnum && value != IsFlagsEnum && value)
				{
					m_IsEnum = true;
					m_IsRadioButtons = false;
					m_IsFlags = true;
					if (ApplyEnum())
						NPC("EnumType");
					NPC("IsNotEnum");
					NPC("IsEnum");
					NPC("IsComboEnum");
					NPC("IsRadioEnum");
					NPC("IsFlagsEnum");
				}
			}
		}

		/// <summary>
		/// Text form of EnumType. It is ignored while the enum is off or when the value is null. A
		/// string that matches no known description leaves m_Enum unchanged but still raises
		/// EnumType, so the bound control re-reads the current selection.
		/// </summary>
		public string EnumTypeString
		{
			get { return m_Enum == null ? null : m_Enum.Composite; }
			set
			{
				if (m_IsEnum)
				{
					if (m_Enum == null || value != m_Enum.Composite)
					{
						if (value != null)
						{
							var e = KnownEnumerations.Descriptions.Where(d => value == d.Composite).FirstOrDefault();
							if (e != null)
							{
								m_Enum = e;
								ApplyEnum();
							}
							NPC("EnumType");
						}
					}
				}
			}
		}

		public KnownEnumerations.Description EnumType
		{
			get { return m_Enum; }
			set
			{
				// Null or unchanged descriptions are ignored, as is any value set while the enum
				// is off.
				if (m_IsEnum && value != m_Enum && value != null)
				{
					m_Enum = value;
					ApplyEnum();
					NPC("EnumType");
				}
			}
		}

		/// <summary>
		/// Writes the enum's value list to exactly one of DropList, RadioButtons or Flags and
		/// clears the other two; when the enum is off it clears all three. It returns true only
		/// when it had to fill in the default description, which tells callers that EnumType
		/// changed too. For example, with radio mode on it sets RadioButtons and removes DropList
		/// and Flags.
		/// </summary>
		private bool ApplyEnum()
		{
			bool combo_box = m_IsEnum && !m_IsRadioButtons && !m_IsFlags;
			bool radio_button = m_IsEnum && m_IsRadioButtons;
			bool flags = m_IsEnum && m_IsFlags;

			bool result = false;

			if (m_IsEnum && m_Enum == null)
			{
				m_Enum = KnownEnumerations.DefaultDescription;
				result = true;
			}

			if (combo_box)
				Model.Metadata.SetProperty("DropList", m_Enum.Values);
			else
				Model.Metadata.ClearProperty("DropList");

			if (radio_button)
				Model.Metadata.SetProperty("RadioButtons", m_Enum.Values);
			else
				Model.Metadata.ClearProperty("RadioButtons");

			if (flags)
				Model.Metadata.SetProperty("Flags", m_Enum.Values);
			else
				Model.Metadata.ClearProperty("Flags");

			return result;
		}
		public bool IsWorldSpace
		{
			get { return m_IsWorldSpace; }
			set
			{
				if (value != m_IsWorldSpace)
				{
					m_IsWorldSpace = value;
				}
				// The field updates only on change, but metadata is written and the change is
				// raised on every set. Non-spatial types keep the flag only in this view model.
				if (IsSpatial)
				{
					Model.Metadata.SetProperty("Worldspace", value);
				}
				NPC("IsWorldSpace");
			}
		}
		public FrameOrigin FrameOrigin
		{
			get { return m_FrameOrigin; }
			set
			{
				if (value != FrameOrigin)
				{
					m_FrameOrigin = value;
				}
				if (IsFrame)
				{
					// Stored as its integer value; the constructor reads it back only when the
					// stored metadata value has Integer type.
					Model.Metadata.SetProperty("Origin", (int)FrameOrigin);
				}
				NPC("FrameOrigin");
			}
		}
		public object MinValue
		{
			get { return m_MinValue == null ? null : m_MinValue.Value; }
			set
			{
				// When ranging is off, ApplyRangedMetadata just clears the keys again, so the
				// edited value stays only in m_MinValue until IsRanged is turned on. MaxValue,
				// MinLimit and MaxLimit follow the same pattern with their own flag.
				if (value != MinValue)
				{
					m_MinValue.SetValue(value);
					ApplyRangedMetadata();
					NPC("MinValue");
				}
			}
		}
		public object MaxValue
		{
			get { return m_MaxValue == null ? null : m_MaxValue.Value; }
			set
			{
				if (value != MaxValue)
				{
					m_MaxValue.SetValue(value);
					ApplyRangedMetadata();
					NPC("MaxValue");
				}
			}
		}
		public ObjectPropertyViewModel MinValueViewModel
		{
			get
			{
				// Built on first read and then reused. The marshal points at this view model, so
				// the wrapper reads and writes the MinValue property above using the CLR type that
				// matches the descriptor's data type. The other three wrapper getters work the
				// same way for their own property.
				if (m_MinValueViewModel == null)
				{
					var interface_marshal = new ObjectMarshal(GetType(), this);
					m_MinValueViewModel = new ObjectPropertyViewModel(interface_marshal, "MinValue", Model.DataType.ToType());
				}
				return m_MinValueViewModel;
			}
		}
		public ObjectPropertyViewModel MaxValueViewModel
		{
			get
			{
				if (m_MaxValueViewModel == null)
				{
					var interface_marshal = new ObjectMarshal(GetType(), this);
					m_MaxValueViewModel = new ObjectPropertyViewModel(interface_marshal, "MaxValue", Model.DataType.ToType());
				}
				return m_MaxValueViewModel;
			}
		}
		public object MinLimit
		{
			get { return m_MinLimit == null ? null : m_MinLimit.Value; }
			set
			{
				if (value != MinLimit)
				{
					m_MinLimit.SetValue(value);
					ApplyLimitMetadata();
					NPC("MinLimit");
				}
			}
		}
		public object MaxLimit
		{
			get { return m_MaxLimit == null ? null : m_MaxLimit.Value; }
			set
			{
				if (value != MaxLimit)
				{
					m_MaxLimit.SetValue(value);
					ApplyLimitMetadata();
					NPC("MaxLimit");
				}
			}
		}
		public ObjectPropertyViewModel MinLimitViewModel
		{
			get
			{
				if (m_MinLimitViewModel == null)
				{
					var interface_marshal = new ObjectMarshal(GetType(), this);
					m_MinLimitViewModel = new ObjectPropertyViewModel(interface_marshal, "MinLimit", Model.DataType.ToType());
				}				
				return m_MinLimitViewModel;
			}
		}
		public ObjectPropertyViewModel MaxLimitViewModel
		{
			get
			{
				if (m_MaxLimitViewModel == null)
				{
					var interface_marshal = new ObjectMarshal(GetType(), this);
					m_MaxLimitViewModel = new ObjectPropertyViewModel(interface_marshal, "MaxLimit", Model.DataType.ToType());
				}
				return m_MaxLimitViewModel;
			}
		}

		public DefaultValueViewModel(IIODescriptor model)
		{
			Model = model;

			//
			// Create Ranged elements from metadata
			//	
			if (IsNumeric)
			{
				// Either a Min or a Max key alone is enough to turn ranging on; the missing bound
				// falls back to a default below.
				if (Model.Metadata != null)
				{
					var min_prop = Model.Metadata.GetProperty("Min");
					var max_prop = Model.Metadata.GetProperty("Max");
					if (min_prop != null || max_prop != null)
					{
						m_IsRanged = true;
						if (min_prop != null)
							m_MinValue = min_prop;
						if (max_prop != null)
							m_MaxValue = max_prop;
					}
				}
				// A missing minimum becomes a fresh DataValue of the descriptor's type, and a
				// missing maximum comes from CreateDefaultMaxValue. For example, an Integer with
				// no Max key gets 100.
				if (m_MinValue == null)
				{
					m_MinValue = new DataValue(Model.DataType);
				}
				if (m_MaxValue == null)
				{
					m_MaxValue = CreateDefaultMaxValue();
				}

				//
				// Create Limited elements from metadata
				//			
				if (Model.Metadata != null)
				{
					var min_prop = Model.Metadata.GetProperty("MinLimit");
					var max_prop = Model.Metadata.GetProperty("MaxLimit");
					if (min_prop != null || max_prop != null)
					{
						m_IsLimited = true;
						if (min_prop != null)
							m_MinLimit = min_prop;
						if (max_prop != null)
							m_MaxLimit = max_prop;
					}
				}
				if (m_MinLimit == null)
				{
					m_MinLimit = new DataValue(Model.DataType);
				}
				if (m_MaxLimit == null)
				{
					m_MaxLimit = CreateDefaultMaxValue();
				}

				//
				// Create enum elements from metadata
				//
				DataValue enum_values = null;
				// Keys are checked in the order DropList, RadioButtons, Flags, so if several
				// exist, the first one found sets the mode and supplies the value list.
				if (Model.Metadata != null)
				{
					if (Model.Metadata.HasProperty("DropList"))
					{
						m_IsEnum = true;
						enum_values = Model.Metadata.GetProperty("DropList");
					}
					else if (Model.Metadata.HasProperty("RadioButtons"))
					{
						m_IsEnum = true;
						m_IsRadioButtons = true;
						enum_values = Model.Metadata.GetProperty("RadioButtons");
					}
					else if (Model.Metadata.HasProperty("Flags"))
					{
						m_IsEnum = true;
						m_IsFlags = true;
						enum_values = Model.Metadata.GetProperty("Flags");
					}
				}
				if (m_IsEnum)
				{
					string values = null;
					// Only a String value list is used. Any other type, or no list at all, falls
					// back to the default description's values before the description is looked up
					// by the descriptor's name.
					if (enum_values != null && enum_values.DataType == DataType.String)
						values = (string)enum_values.Value;
					if (values == null)
						values = KnownEnumerations.DefaultDescription.Values;
					m_Enum = KnownEnumerations.GetDescription(Model.Name, values);
				}
			}

			//
			// Create Spatial elements from metadata
			//	
			if (IsSpatial)
			{
				// World space defaults to on unless metadata carries a Boolean Worldspace value.
				m_IsWorldSpace = true;
				var w = Model.Metadata != null ? Model.Metadata.GetProperty("Worldspace") : null;
				if (w != null && w.DataType == DataType.Boolean)
				{
					m_IsWorldSpace = (bool)w.Value;
				}
			}

			//
			// Frame Origin
			//
			if (IsFrame)
			{
				// Origin defaults to Local unless an Integer Origin value is stored, in which case
				// the integer is cast straight to FrameOrigin.
				m_FrameOrigin = FrameOrigin.Local;
				var o = Model.Metadata != null ? Model.Metadata.GetProperty("Origin") : null;
				if (o != null && o.DataType == DataType.Integer)
				{
					m_FrameOrigin = (FrameOrigin)(int)o.Value;
				}
				else
				{
					m_FrameOrigin = FrameOrigin.Local;
				}
			}
		}

		/// <summary>
		/// Default upper bound per type: 100 for Integer, 1.0 for Float, 10 on each axis for the
		/// vectors, white for both colour types and true for Boolean. All other types get null.
		/// </summary>
		DataValue CreateDefaultMaxValue()
		{
			switch (Model.DataType)
			{
				case DataType.BColour:
					return new DataValue(System.Drawing.Color.White);
				case DataType.Boolean:
					return new DataValue(true);
				case DataType.FColour:
					return new DataValue(new Colour { Red = 1.0f, Green = 1.0f, Blue = 1.0f, Alpha = 1.0f });
				case DataType.Float:
					return new DataValue(1.0f);
				case DataType.Integer:
					return new DataValue(100);
				case DataType.Vector2:
					return new DataValue(new Vector2(10.0f, 10.0f));
				case DataType.Vector3:
					return new DataValue(new Vector3(10.0f, 10.0f, 10.0f));
				case DataType.Unknown:
				case DataType.Matrix:
				case DataType.Frame:
				case DataType.ModelSegment:
				case DataType.Pair:
				case DataType.Quaternion:
				case DataType.Constant:
				case DataType.ConstantArray:
				case DataType.OperatorData:
				case DataType.MAX:
				case DataType.String:
					return null;
			}
			return null;
		}

		/// <summary>
		/// Raises PropertyChanged for the named property when there is a subscriber.
		/// </summary>
		private void NPC(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
