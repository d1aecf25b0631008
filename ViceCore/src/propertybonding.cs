/*
 * Ordered collection of PropertyBond items for one Bond target. NewProperties rebuilds the list
 * from a description message and reuses entries that match, while NewValues routes incoming values
 * to entries by handle. Edits come back through NotifyPropertyChanged, which sends a single-value
 * message to the target. Name lookups use the first match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Vice.Core
{
	public class PropertyBonding : ObservableCollection<PropertyBond>, IPropertiesViewModel
	{
		public Bond Target { get; private set; }

		public PropertyBonding(Bond target_bond)
		{
			Target = target_bond;
		}

		internal void NewProperties(MPropertyBondingDescriptions bonded)
		{
			int i = 0;
			foreach(var pb_desc in bonded.Properties)
			{
				bool construct_new = true;
				// An existing entry at the same position is kept only when its handle, type ID and
				// name all match, so kept entries keep their current values; otherwise it is
				// removed and a new one is inserted in its place.
				if(Count > i)
				{
					if(base[i].Handle == pb_desc.Handle &&
						DataValue.TypeToTypeID(base[i].DataType) == pb_desc.TypeID &&
						base[i].Name == pb_desc.Name)
					{
						// it's the same.
						construct_new = false;
					}
					else
					{
						RemoveAt(i);
					}
				}
				if(construct_new)
				{
					var pb = new PropertyBond(this, pb_desc);
					Insert(i, pb);
				}
				i++;
			}
			// Entries left over from a longer previous description are removed from the end.
			while(Count > i)
			{
				RemoveAt(Count - 1);
			}
		}

		internal void NewValues(MPropertyBondingValues bonded)
		{
			foreach(var kvp in bonded.Values)
			{
				int handle = kvp.Key;
				DataValue datavalue = kvp.Value;
				// A handle with no matching entry is ignored.
				foreach(PropertyBond property in this)
				{
					if(property.Handle == handle)
					{
						property.UpdateValue(datavalue);
						break;
					}
				}
			}
		}

		public void NotifyPropertyChanged(PropertyBond property)
		{
			var msg = new MPropertyBondingValues();
			// Each change is sent on its own, carrying only this property's handle and its current
			// value.
			msg.Values[property.Handle] = new DataValue(property.Value);
			Target.Send(msg, BondPriority.High);
		}

		public void SetProperty(string name, object value)
		{
			foreach(var property in this)
			{
				if(property.Name == name)
				{
					property.Value = value;
					return;
				}
			}
		}

		public object GetProperty(string name, object fallback=null)
		{
			foreach(var property in this)
			{
				if(property.Name == name)
				{
					return property.Value;
				}
			}
			return fallback;
		}

		public int GetIntProperty(string name, int fallback=0)
		{
			var val = GetProperty(name);
			// Non-int values, including other numeric types, return the fallback instead of being
			// converted.
			if(val != null && val is int)
			{
				return (int)val;
			}
			return fallback;
		}

		public void Add(IPropertyViewModel item)
		{
			var p_item = item as PropertyBond;
			if(p_item == null)
			{
				throw new ArgumentException();
			}
			base.Add(p_item);
		}

		public bool Contains(IPropertyViewModel item)
		{
			var p_item = item as PropertyBond;
			if(p_item == null)
			{
				return false;
			}
			return base.Contains(p_item);
		}

		public void CopyTo(IPropertyViewModel[] array, int arrayIndex)
		{
			throw new NotSupportedException();
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(IPropertyViewModel item)
		{
			var p_item = item as PropertyBond;
			if(p_item == null)
			{
				throw new ArgumentException();
			}
			return base.Remove(p_item);
		}

		/// <summary>
		/// Returns the base enumerator, so PropertyBond items are yielded as IPropertyViewModel.
		/// </summary>
		public new IEnumerator<IPropertyViewModel> GetEnumerator()
		{
			return base.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}
