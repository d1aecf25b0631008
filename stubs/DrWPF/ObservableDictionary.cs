// Stand-in for DrWPF's ObservableDictionary (namespace DrWPF.Windows.Data), which no package
// registry serves: a dictionary that raises collection and property change notifications, with
// only the members the project calls.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DrWPF.Windows.Data
{
	public class ObservableDictionary<TKey, TValue> : INotifyCollectionChanged, INotifyPropertyChanged
	{
		readonly Dictionary<TKey, TValue> m_Items = new Dictionary<TKey, TValue>();

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		public int Count { get { return m_Items.Count; } }

		public ICollection<TKey> Keys { get { return m_Items.Keys; } }

		/// <summary>
		/// Setting a key that is present replaces its value; setting a new key adds it.
		/// </summary>
		public TValue this[TKey key]
		{
			get { return m_Items[key]; }
			set
			{
				TValue old;
				if (!m_Items.TryGetValue(key, out old))
				{
					Add(key, value);
					return;
				}
				m_Items[key] = value;
				Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
					new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old)));
			}
		}

		public bool ContainsKey(TKey key)
		{
			return m_Items.ContainsKey(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return m_Items.TryGetValue(key, out value);
		}

		public void Add(TKey key, TValue value)
		{
			m_Items.Add(key, value);
			Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
		}

		public bool Remove(TKey key)
		{
			TValue old;
			if (!m_Items.TryGetValue(key, out old))
			{
				return false;
			}
			m_Items.Remove(key);
			Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)));
			return true;
		}

		public void Clear()
		{
			m_Items.Clear();
			Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		void Notify(NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
			foreach (string name in new[] { "Count", "Keys", "Item[]" })
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
