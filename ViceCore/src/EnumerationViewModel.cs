namespace Vice.Core {
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>
	/// A wrapper around an enumeration value for any code element
	/// </summary>
	public class EnumerationViewModel : INotifyPropertyChanged {
		#region Data

		private IPropertyViewModel  m_Owner;
		private int                 m_Index;
		private string              m_Name;
		private string              m_ShortName;
		private int                 m_Value;
		private string              m_Description;

		private bool                m_IsFlag;

		#endregion // Data
		#region Properties

		/// <summary>
		/// Returns the CodeItemData that owns this property
		/// </summary>
		public IPropertyViewModel Owner { get { return m_Owner; } }

		/// <summary>
		/// Name of the enumeration value or bitflag
		/// </summary>
		public string           Name            { get { return m_Name; } }

		/// <summary>
		/// Short-hand of the enumeration value or bitflag
		/// </summary>
		public string           ShortName       { get { return m_ShortName; } }

		/// <summary>
		/// Returns a descriptive string describing the purpose of this enumeration
		/// value or bitflag
		/// </summary>
		public string           Description     { get { return m_Description; } }

		/// <summary>
		/// Returns a value that can be either returned directly as an enum or bitflag 
		/// for display purpose. For the latter case, it can be used to compare against
		/// a bitflag value returned from other controls.
		/// </summary>
		public int              Value           { get { return m_Value; } }

		/// <summary>
		/// Returns the ordinal index of this enumeration value, or bitflag
		/// </summary>
		public int              Index           { get { return m_Index; } }

		/// <summary>
		/// Returns true if this enumeration value or bitflag is selected
		/// (if it matches the variable's integer value in this CodeItemData's 'Code' object)
		/// </summary>
		public bool             IsSelected      {
			// Flag entries are judged by bits of the owner's integer value; plain enums compare
			// ordinal indices.
			get { 
				if (m_IsFlag) {
					if (m_Owner.Value != null) {
						int buf_val = (int)m_Owner.Value;
						if (m_Value == 0) {
							// If this bit flag is defined as the value 0, then
							// it's selected if the buffer value is also 0
							return buf_val == 0;
						} else {
							// Show this as selected even if it only has the
							// instance's bit
							return (buf_val & m_Value) == m_Value;
						}
					} else {
						// A null owner value shows every flag as cleared.
						return false;
					}
				} else {
					return m_Owner.EnumIndex == m_Index;
				}
			}
			set {
				if (m_IsFlag) {
					// A null owner value is treated as no bits set, matching the getter.
					int old_val = m_Owner.Value != null ? (int)m_Owner.Value : 0;
					int new_val = old_val;

					if (m_Value == 0) {
						// If the flag value is 0 (meaning always on/off),
						// then assign the buffer value to 0 or -1
						if (value) {
							new_val = 0;
						} else {
							// Clearing the zero flag sets every bit, since -1 has all bits on.
							new_val = -1;
						}							
					} else {
						if (value) {
							new_val = old_val | m_Value;
						} else {
							new_val = old_val & ~m_Value;
						}
					}
					// Skips the write when no bit changed, avoiding a needless property change.
					if (new_val != old_val) {
						m_Owner.Value = new_val;
					}
				} else {
					// Setting false on a plain enum does nothing; an enum choice is only cleared
					// by selecting another.
					if ((value == IsSelected) == false) {
						if (value) {
							// Unselect the currently selected prop
							EnumerationViewModel selected_old = null;
							// The previous selection is found before EnumIndex changes so it can
							// be told to refresh afterwards.
							foreach (EnumerationViewModel prop in m_Owner.Enumerations) {
								if (prop.Index == m_Owner.EnumIndex) {
									selected_old = prop;
								}
							}

							// Select the new enum
							m_Owner.EnumIndex = m_Index;
							NPC("IsSelected");
							if (selected_old != null) selected_old.NPC("IsSelected");
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true if this value contains more than one bit value
		/// </summary>
		public bool IsMultibitValue {
			get {
				int bits = 0;
				// Counts set bits; for example 6 gives 2 and is a mask. Zero and negative values
				// count as no bits.
				for (int x = m_Value; x > 0; x >>= 1) {
					bits += x & 1;
				}
				return bits > 1;
			}
		}

		#endregion // Properties
		#region Methods

		/// <summary>
		/// Returns the name of this enumeration (or flag)
		/// </summary>
		public override string ToString() {
			return m_Name;
		}

		/// <summary>
		/// ctor
		/// </summary>
		public EnumerationViewModel(IPropertyViewModel owner, int index, string name, int val, bool is_bit_flags) {
			m_Owner = owner;
			m_Index = index;
			ExtractNameParts(name, out m_Name, out m_ShortName, out m_Description);
			m_Value = val;
			m_IsFlag = is_bit_flags;
		}

		/// <summary>
		/// Parses text such as "Name (description)|S"; name is the part before the optional
		/// parenthesised description and single-character short form.
		/// </summary>
		private void ExtractNameParts(string enum_text, out string name, out string shortname, out string description) {
			// Name extraction regex will extract:
			//  - The uni-char shortname (if available)
			//  - The full name
			//  - A description (in parenthases) if available
			Match match = m_NameExtractionRegEx.Match(enum_text);
			// Group zero always exists, so this branch runs whenever the call returns; failed
			// named groups yield empty values.
			if (match.Groups.Count > 0) {
				name = match.Groups["Name"].Value;

				Group short_name_group = match.Groups["ShortName"];

				// Use the name as the short-form if there's no short-form given.
				shortname = name;
				if (short_name_group.Success) {
					string short_name_val = short_name_group.Value;
					if (String.IsNullOrWhiteSpace(short_name_val) == false) {
						shortname = short_name_val;
					}
				}

				Group desc_group = match.Groups["Description"];
				description = null;
				if (desc_group.Success) {
					string desc_val = desc_group.Value;
					if (String.IsNullOrWhiteSpace(desc_val) == false) {
						description = desc_val;
					}
				}
			} else {
				// Unable to extract name or description.
				// Assume that 'name' is equal to the whole 'enum_text'
				name = enum_text;
				shortname = enum_text;
				description = null;
			}
		}

		public void Invalidate() {
			NPC("IsSelected");
		}

		void NPC(string name) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Returns descriptive text for a given property's enumerations.
		/// This is meant to be pretty only, and may not be semantically correct
		/// (ie cannot be parsed to retreive the enumeration value back)
		/// </summary>
		public static string GenerateEnumText(IPropertyViewModel prop) {
			if (prop.Value == null) {
				return "";
			}
			if (prop.IsEnumeration) {
				System.Collections.Generic.List<EnumerationViewModel> enum_list = prop.Enumerations;
				if (prop.EnumAsFlags) {
					int val = (int)prop.Value;

					// Find a multi-bit value (which we call a mask)
					foreach (EnumerationViewModel vm in enum_list) {
						// An exact match on a mask wins over listing the single bits it contains.
						if (vm.IsMultibitValue && vm.Value == val) {
							// Return this mask value instead
							return vm.ShortName;
						}
					}

					string ret = "";
					int num_selected = 0;
					string find_name = "";
					foreach (EnumerationViewModel vm in enum_list) {
						if (vm.IsMultibitValue == false) {
							// A zero-valued flag is left to the 'none' search below.
							if (vm.Value != 0 && (val & vm.Value) == vm.Value) {
								if (ret.Length > 0) {
									ret += "|";
								}
								ret += vm.ShortName;
								find_name = vm.Name;
								++num_selected;
							}
						}
					}
					// With exactly one match the full name is shown rather than the short form.
					if (num_selected == 1) return find_name;

					if (ret.Length == 0) {
						// Search for 'none' flag
						foreach (EnumerationViewModel vm in enum_list) {
							if (vm.Value == 0) {
								// Return the name of this enumeration
								return vm.ShortName;
							}
						}
						// Used when nothing matched and no zero-valued entry exists.
						return "None";
					}

					return ret;
				} else {
					int enum_index = prop.EnumIndex;
					// A negative index, such as -1 for an unmatched value, falls through to the
					// raw value text.
					if (enum_index >= 0 && enum_index < enum_list.Count) {
						return enum_list[enum_index].Name;
					}
				}
			}
			return prop.Value.ToString();
		}
		#endregion // Methods

		#region Data

		// Name (description)|S
		// Name        : Name
		// Description : description
		// ShortName   : S

		static Regex m_NameExtractionRegEx = new Regex(@"^(?<Name>.*?)\s*(?:\((?<Description>[^\)]+?)\))?(?:\|(?<ShortName>.))?$");

		#endregion // Data
	}
}
