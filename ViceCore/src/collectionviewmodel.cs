using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Collections.ObjectModel;
using System.Collections.Specialized;


using Vice.Core.Tools;


namespace Vice.Core
{
	/// <summary>
	/// Adapts an ICollection to provide IPropertyViewModels.
	/// 
	/// Generates appropriate ViewModels for items.
	/// Automatically names items using their indices in the collection.
	/// 
	/// Listens to any INotifyCollectionChanged collection interfaces.
	/// You should not add or remove items directly from the collection.
	/// 
	/// When used with a cell template (e.g. in a DataGrid), the properties
	/// will also be accessible via the 'properties' attribute i.e. 
	/// {Binding properties/{IndexerBinding Name=#Self, Path=Name}}
	/// 
	/// Similarly, when used with a CollectionPropertyViewModel
	/// </summary>
	public class CollectionViewModel : ObservableCollection<IPropertyViewModel>, IPropertiesViewModel
	{
		/// <summary>
		/// Items from a newly set source are queued and turned into view models one per Update
		/// call, while later change notifications are applied at once.
		/// </summary>
		private ICollection m_Collection;

		private Dictionary<IPropertyViewModel, IDisposable> m_OwnedViewModels = new Dictionary<IPropertyViewModel, IDisposable>();
		private List<object> m_PendingAdditions = new List<object>();
		private Dictionary<IPropertyViewModel, object> m_WrappedItems = new Dictionary<IPropertyViewModel, object>();

		public CollectionViewModel()
		{
		}

		public CollectionViewModel(ICollection collection)
		{
			Source = collection;
		}

		public ICollection Source
		{
			get { return m_Collection; }
			// Unhooks and clears the old source before hooking the new one, so events from the old
			// collection no longer reach this list.
			set
			{
				if (m_Collection != null)
				{
					if (m_Collection is INotifyCollectionChanged)
					{
						(m_Collection as INotifyCollectionChanged).CollectionChanged -= HandleCollectionChanged;
					}					
					RemoveAll();
				}

				m_Collection = value;

				if (m_Collection != null)
				{
					if (m_Collection is INotifyCollectionChanged)
					{
						(m_Collection as INotifyCollectionChanged).CollectionChanged += HandleCollectionChanged;
					}
					AddItemsProgressive(m_Collection);
				}
			}
		}

		// adds the next pending item, if any
		public void Update()
		{
			ProcessProgressiveChanges();
		}

		private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					AddItems(e.NewItems);
					break;

				case NotifyCollectionChangedAction.Remove:
					RemoveItems(e.OldItems);
					// Names are indices, so they are renumbered after a removal.
					RenameAll();
					break;

				case NotifyCollectionChangedAction.Replace:
					RemoveItems(e.OldItems);
					AddItems(e.NewItems);
					RenameAll();
					break;

				case NotifyCollectionChangedAction.Reset:
					RemoveAll();
					break;

				// Moves change no contents here, so they are ignored.
				case NotifyCollectionChangedAction.Move:
					break;

				default:
					break;

			}
		}

		private void AddItemsProgressive(IEnumerable to_add)
		{
			foreach (object o in to_add)
			{
				m_PendingAdditions.Add(o);
			}
		}

		private void ProcessProgressiveChanges()
		{
			if (m_PendingAdditions.Count > 0)
			{
				object o = m_PendingAdditions[0];
				m_PendingAdditions.RemoveAt(0);

				var pvvm = CreateViewModel(o);
				if (pvvm != null)
				{
					Add(pvvm);
				}
			}
		}


		private void AddItems(IEnumerable to_add)
		{
			foreach (object o in to_add)
			{
				var pvvm = CreateViewModel(o);
				if (pvvm != null)
				{
					Add(pvvm);
				}
			}
		}

		private void RemoveItems(IEnumerable to_remove)
		{
			foreach (object actual_o in to_remove)
			{
				object o = actual_o;
				// Matched by the marshalled interface, since that is what view models expose as
				// their model.
				if (o is IInterfaceMarshal)
				{
					o = (o as IInterfaceMarshal).GetInterface();
				}

				// get the pvm for this object
				var pvm = this.Where(v => v.Model == o || (m_WrappedItems.ContainsKey(v) && m_WrappedItems[v] == actual_o)).FirstOrDefault();

				// remove
				InternalRemove(pvm);

				// An item removed before its turn is taken out of the queue so it is never added.
				if(m_PendingAdditions.Contains(actual_o))
				{
					m_PendingAdditions.Remove(actual_o);
				}
			}
		}

		/// <summary>
		/// Only view models this list created are disposed; items supplied by the source are just
		/// removed.
		/// </summary>
		private void InternalRemove(IPropertyViewModel vm)
		{
			Remove(vm);
			if(vm != null && m_OwnedViewModels.ContainsKey(vm))
			{
				vm.Dispose();
				if(m_OwnedViewModels[vm] != null)
				{
					m_OwnedViewModels[vm].Dispose();
				}
				m_OwnedViewModels.Remove(vm);
				m_WrappedItems.Remove(vm);
			}
		}

		/// <summary>
		/// Clears keyboard focus first, then the list, then disposes every owned view model and
		/// drops queued additions.
		/// </summary>
		private void RemoveAll()
		{
			Tool.Global.ClearKeyboardFocus();

			Clear();

			var ovms = m_OwnedViewModels.Keys.ToArray();
			foreach (IPropertyViewModel item in ovms)
			{
				InternalRemove(item);
			}

			m_PendingAdditions.Clear();
		}

		// rename things when added and removed:
		private void RenameAll()
		{
			for (int i = 0; i < Count; i++)
			{
				// Items whose names are not editable keep their names.
				if (this[i].IsNameEditable)
				{
					this[i].Name = i.ToString();
				}
			}
		}

		// create a viewmodel for the item:
		private IPropertyViewModel CreateViewModel(object o)
		{
			// An item that already is a property view model is used as is and never owned.
			if (o is IPropertyViewModel)
			{
				return o as IPropertyViewModel;
			}					

			var om = o as IInterfaceMarshal;
			if (om == null && o != null)
			{
				// wrap the item using an appropriate om
				om = new ObjectMarshal(typeof(object), o);
			}

			IPropertiesViewModel pvm = null;
			if(o != null)
			{
				object item = om.GetInterface();
				if (item == null)
				{
					return null;
				}

				if (item is IPropertyViewModel)
				{
					return item as IPropertyViewModel;
				}

				var attrs = item.GetType().GetCustomAttributes(typeof(PropertyViewModelAttribute), false);
				// A type marked with exactly one view model attribute gets that view model, built
				// from the marshal.
				if (attrs.Length == 1)
				{
					var t_vmt = (attrs[0] as PropertyViewModelAttribute).ViewModelType;
					var pvmo = Activator.CreateInstance(t_vmt, new object[] { om });

					var pvvm = pvmo as IPropertyViewModel;
					if (pvvm != null)
					{
						// signify that it's non disposable...
						m_OwnedViewModels[pvvm] = null;
						return pvvm;
					}

					pvm = (IPropertiesViewModel)pvmo;
				}

				if (pvm == null)
				{
					// explicit forward
					pvm = item as IPropertiesViewModel;
				}
			}

			if (pvm == null)
			{
				pvm = new ObjectPropertiesViewModel(om);
			}

			// the viewmodel needs to be encapsulated in a property viewmodel:
			var cpvm = new CollectionPropertyViewModel(pvm, Count.ToString());
			// Records the inner properties so removal disposes them if they are disposable.
			m_OwnedViewModels[cpvm] = pvm as IDisposable;
			m_WrappedItems[cpvm] = o;
			return cpvm;
		}

		#region IDisposable

		/// <summary>
		/// Clearing the source unhooks events and disposes all owned view models.
		/// </summary>
		public void Dispose()
		{
			Source = null;
		}
		#endregion

	}

	// extensions:
	public static class InterfaceMarshalExtensions
	{
		// handy for adding an IIM to a DataSet
		public static IEnumerable<IInterfaceMarshal> AsEnumerable(this IInterfaceMarshal im)
		{
			return new IInterfaceMarshal[] { im };
		}
	}
}
