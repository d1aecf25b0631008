using System.ComponentModel;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Represents a point at which the mouse is currently stationary.
	/// </summary>
	public class InsertionPointViewModel : INotifyPropertyChanged, IHighlightable
	{
		#region Backing members

		/// <summary>
		/// Index for this insertion point, e.g. 0 would be displayed above the first operator that itemises
		/// a list, or could be at the right hand side of the very first input operator. -1 means there
		/// is no active insertion point right now.
		/// </summary>
		private int m_InsertionPoint = -1;
		private bool m_IsHighlighted;

		#endregion
		#region Constructor
		public InsertionPointViewModel()
		{
		}
		#endregion
		#region Public API

		/// <summary>
		/// Index of the insertion point.
		/// </summary>
		public int InsertionIndex
		{
			get
			{
				return m_InsertionPoint;
			}
			set
			{
				if (value != m_InsertionPoint)
				{
					m_InsertionPoint = value;
					NPC("InsertionIndex");
					NPC("IsEnabled");
				}
			}
		}

		/// <summary>
		/// Whether the insertion index is enabled. False is how we currently identify an insertion point
		/// is in fact invalid. There is a 1-1 correspondence with InsertionIndex = -1 and disabled.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				// Any index other than -1 counts as enabled.
				return m_InsertionPoint != -1;
			}
			set
			{
				// Only enabling-to-disabled has an effect; setting true cannot choose an index, so
				// it is ignored.
				if (value != IsEnabled && !value) //ignore disabled->enabled
				{
					//disabled = not insertable, not satisifed any more, gone away, etc. -1 = invalid insertion point
					InsertionIndex = -1;
				}
			}
		}

		/// <summary>
		/// Indicates whether the mouse is mid-over this insertion point, so it can be used
		/// to visually distinguish that point.
		/// </summary>
		public bool IsHighlighted
		{
			get
			{
				return m_IsHighlighted;
			}
			set
			{
				if (value != m_IsHighlighted)
				{
					m_IsHighlighted = value;
					NPC("IsHighlighted");
				}
			}
		}
		#endregion
		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NPC(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
		#endregion
	}
}
