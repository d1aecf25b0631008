/*
 * Wraps an IPropertiesViewModel so it can appear as a single read-only container entry in a
 * property list. Value and Model both return the wrapped properties object, and most setters and
 * unsupported queries throw NotSupportedException. Availability and openness both follow whether
 * the wrapped object is still held, so after Dispose both report false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Vice.Core
{
	/// <summary>
	/// Pseudoproperty suitable for embedding a collection
	/// of properties within a PropertiesViewModel.
	/// 
	/// When using with a CollectionViewModel, if the IPropertiesViewModel
	/// implements IDisposable, Dispose will be called when the item is removed
	/// from the collection.
	/// 
	/// Redundant when used on its own (IPropertyViewModel just gets
	/// wrapped in another one).
	/// </summary>
	public class CollectionPropertyViewModel : IPropertyViewModel
	{
		private string m_Name;
		/// <summary>
		/// Held until Dispose clears it; null means the entry is no longer available or open.
		/// </summary>
		private IPropertiesViewModel m_Properties;

		/// <summary>
		/// Neither argument is checked; a null pvm gives an entry whose IsAvailable and IsOpen are
		/// false from the start.
		/// </summary>
		public CollectionPropertyViewModel(IPropertiesViewModel pvm, string name)
		{
			m_Properties = pvm;
			m_Name = name;
		}

		#region IPropertyViewModel Members

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				// The name is fixed at construction, so code that renames entries, such as
				// CollectionViewModel's RenameAll, checks IsNameEditable (false here) before
				// assigning.
				throw new NotSupportedException();
			}
		}

		public string Description
		{
			get
			{
				return "";
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public Type DataType
		{
			get
			{
				// Reports the interface type, not the runtime type of the wrapped properties
				// object.
				return typeof(IPropertyViewModel);
			}
		}

		public object Value
		{
			get
			{
				return m_Properties;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public bool IsInherited
		{
			get
			{
				return false;
			}
		}

		public bool IsOverridden
		{
			get
			{
				return false;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public bool IsDirty
		{
			get
			{
				return false;
			}
		}

		public bool IsAvailable
		{
			get
			{
				// True until Dispose sets the wrapped object to null, or false from the start if
				// the constructor got null.
				return m_Properties != null;
			}
		}

		public bool IsEditable
		{
			get
			{
				return false;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public bool IsNameEditable
		{
			get
			{
				return false;
			}
		}

		public bool IsDescriptionEditable
		{
			get
			{
				return false;
			}
		}

		public bool IsContainer
		{
			get
			{
				// Together with Value returning the wrapped properties, this marks the entry as
				// holding a nested property set rather than a scalar.
				return true;
			}
		}

		public bool IsEnumeration
		{
			get
			{
				return false;
			}
		}

		public bool IsRanged
		{
			get
			{
				return false;
			}
		}

		public bool IsOpen
		{
			get
			{
				return m_Properties != null;
			}
			set
			{
				if (value != IsOpen)
				{
				}
			}
		}

		public string[] EnumNames
		{
			get
			{
				return null;
			}
		}

		public int EnumIndex
		{
			get
			{
				return -1;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public bool EnumAsRadioButtons
		{
			get
			{
				// Enum, range, step and frame queries throw, so callers should check IsEnumeration
				// and IsRanged, both false here, before asking for them.
				throw new NotSupportedException();
			}
		}

		public bool EnumAsFlags { get { throw new NotSupportedException(); } }
		public List<EnumerationViewModel> Enumerations { get { throw new System.NotSupportedException(); } }

		public object MinimumValue
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
			}
		}

		public object MaximumValue
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
			}
		}

		public object MinimumLimit
		{
			get { throw new NotSupportedException(); }
		}

		public object MaximumLimit
		{
			get { throw new NotSupportedException(); }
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
			get { return m_Properties; }
		}

		public bool IsWorldSpace
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
			}
		}

		public bool IsFrame
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
			}
		}

		public FrameOrigin FrameOrigin
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
			}
		}
		#endregion

		/// <summary>
		/// Raises PropertyChanged with the given name and does nothing when no handler is attached.
		/// </summary>
		private void NPC(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
		#region IDisposable

		public virtual void Dispose()
		{
			// The wrapped object is disposed only when it implements IDisposable, and the
			// reference is cleared either way, so a second Dispose call does nothing further.
			if (m_Properties is IDisposable)
			{
				(m_Properties as IDisposable).Dispose();
			}
			m_Properties = null;
		}
		#endregion
	}
}
