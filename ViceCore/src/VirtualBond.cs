using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Vice.Core
{
	/// <summary>
	/// A tree node whose children are mirrored to any number of followers; children are created in
	/// OnExpand only while at least one follower has the node expanded.
	/// </summary>
	public class VirtualBond : IVirtualBondTarget, IDisposable, INotifyPropertyChanged
	{
		// Private members...

		private class FollowerInfo
		{
			public IVirtualBondFollower Follower { get; private set; }
			public bool Expanded { get; private set; }

			public bool IsWatching { get { return !Expanded; } }
			public bool IsMirroring { get { return Expanded; } }

			private List<IVirtualBondTarget> m_ExpandedTargets = new List<IVirtualBondTarget>();

			public FollowerInfo( IVirtualBondFollower follower )
			{
				Follower = follower;
				Expanded = false;
			}

			public void NotifyAdd( IVirtualBondTarget new_child_target )
			{
				if ( IsMirroring )
				{
					Follower.Add( new_child_target );
					m_ExpandedTargets.Add( new_child_target );
				}
				else
				{
					Follower.NotifyAddition();
				}
			}
			public void NotifyRemove( IVirtualBondTarget old_child_target )
			{
				if ( IsMirroring )
				{
					Follower.Remove( old_child_target );
					m_ExpandedTargets.Remove( old_child_target );
				}
				else
				{
					Follower.NotifyRemoval();
				}
			}

			/// <summary>
			/// Children already sent to this follower are skipped, but the count passed to Expanded
			/// covers every target in the list.
			/// </summary>
			public void Expand( IEnumerable<IVirtualBondTarget> target_list )
			{
				int count = 0;
				foreach ( IVirtualBondTarget t in target_list )
				{
					if ( !m_ExpandedTargets.Contains( t ) )
					{
						Follower.Add( t );
						m_ExpandedTargets.Add( t );
					}
					++count;
				}

				Follower.Expanded( count );
				Expanded = true;
			}
			public void Collapse()
			{
				foreach ( IVirtualBondTarget t in m_ExpandedTargets )
				{
					Follower.Remove( t );
				}
				m_ExpandedTargets.Clear();

				Follower.Collapsed();
				Expanded = false;
			}
		}
		private Dictionary<IVirtualBondFollower, FollowerInfo> m_Followers = new Dictionary<IVirtualBondFollower, FollowerInfo>();
		private VirtualBond m_Parent = null;
		private List<IVirtualBondTarget> m_Children = null;

		protected void SetParent( VirtualBond parent )
		{
			m_Parent = parent;
		}
		protected IList<IVirtualBondTarget> Items { get { return m_Children; } }
		/// <summary>
		/// True while any single follower is mirroring; the child list exists only in that state.
		/// </summary>
		public bool IsExpanded
		{
			get
			{
				foreach ( FollowerInfo info in m_Followers.Values )
				{
					if ( info.Expanded )
					{
						return true;
					}
				}

				return false;
			}
		}
		protected IVirtualBondTarget ThisVirtualBondTarget { get { return this; } }

		public VirtualBond()
		{
		}
		/// <summary>
		/// Collapsing with a null follower collapses every follower, which then lets the child list
		/// be released.
		/// </summary>
		public virtual void Dispose()
		{
			// The Dispose() function has been called because a parent item has been removed
			// from our view, but we are still watching it. We should remove ourselves from
			// the parent's watch list...

			if ( IsExpanded )
			{
				ThisVirtualBondTarget.Collapse( null );
			}
		}

		void IVirtualBondTarget.Watch( IVirtualBondFollower interested_parent )
		{
			// Watch is called instead of expand to support on-demand loading of expandable data
			// that has never actually been 'peeked' at. Instead, we notify the parent that we've
			// spotted a change if it has not asked to mirror our data.

			FollowerInfo info = null;
			if ( !m_Followers.TryGetValue( interested_parent, out info ) )
			{
				info = new FollowerInfo( interested_parent );
				m_Followers[ interested_parent ] = info;
			}
		}
		/// <summary>
		/// Expands first because m_Children is null until some follower has expanded this node.
		/// </summary>
		void IVirtualBondTarget.Add( IVirtualBondFollower editing_parent, IVirtualBondTarget new_child_target )
		{
			// If we're not already mirroring our children, start mirroring now...
			if ( !IsExpanded )
			{
				ThisVirtualBondTarget.Expand( editing_parent );
			}

			// Add the child to our children...
			m_Children.Add( new_child_target );
			// Also, if the child is a virtual bond itself, set it's parent for bubbling events.
			VirtualBond vchild = ( new_child_target as VirtualBond );
			if ( vchild != null )
			{
				vchild.SetParent( this );
			}
			// Notify children after we've updated our data.
			NotifyChildAdded( editing_parent, new_child_target );
			OnChildAdded( editing_parent, new_child_target );
		}
		void IVirtualBondTarget.Remove( IVirtualBondFollower editing_parent, IVirtualBondTarget old_child_target )
		{
			// If we're not already mirroring our children, start mirroring now...
			if ( !IsExpanded )
			{
				ThisVirtualBondTarget.Expand( editing_parent );
			}

			// Remove the child from our children...
			m_Children.Remove( old_child_target );
			// Notify children after we have updated our data.
			NotifyChildRemoved( editing_parent, old_child_target );
			OnChildRemoved( editing_parent, old_child_target );
		}
		void IVirtualBondTarget.Expand( IVirtualBondFollower interested_parent )
		{
			// Create our mirror list and copy our vector data into it...
			// If we expanded, call the sub-class overload to populate our vector...
			if ( !IsExpanded )
			{
				m_Children = new List<IVirtualBondTarget>();
				OnExpand();

				// In addition, if any of our items are virtual bond targets themselves, set their parent pointer
				// to support bubbling up events...
				foreach ( IVirtualBondTarget item in Items )
				{
					VirtualBond vb = ( item as VirtualBond );
					if ( vb != null )
					{
						vb.SetParent( this );
					}
				}
			}

			// Push the list out to the requestor...
			NotifyExpand( interested_parent, m_Children );
		}
		void IVirtualBondTarget.Collapse( IVirtualBondFollower interested_parent )
		{
			// Notify the interested parent of the drop FIRST if it is driving the collapse...
			NotifyCollapse( interested_parent );

			// If we've collapsed, call the sub-class overload and release our vector...
			if ( !IsExpanded )
			{
				OnCollapse();
				m_Children = null;
			}
		}

		bool IVirtualBondTarget.IsAutoExpand { get { return IsAutoExpand; } }
		bool IVirtualBondTarget.HasChildren { get { return HasChildren; } }
		VirtualBond IVirtualBondTarget.Parent { get { return m_Parent; } }

		/// <summary>
		/// This function indicates whether this item will auto-expand as a child of another
		/// virtual bond. Normally, a virtual bond will only expand when it has been polled.
		/// However, when this is true, it will expand as soon as it's parent is expanded
		/// without regard for whether or not it actually has any children.
		/// </summary>
		protected virtual bool IsAutoExpand { get { return false; } }
		public virtual bool HasChildren { get { return false; } }

		// This function notifies all interested children that a new child has been added...
		protected virtual void OnChildAdded( IVirtualBondFollower editing_parent, IVirtualBondTarget new_child_target ) { }
		protected virtual void OnChildRemoved( IVirtualBondFollower editing_parent, IVirtualBondTarget new_child_target ) { }
		protected virtual void OnExpand() { }
		protected virtual void OnCollapse() { }

		public void NotifyChildAdded( IVirtualBondFollower editing_parent, IVirtualBondTarget new_child_target )
		{
			foreach ( FollowerInfo following in m_Followers.Values )
			{
				// The editing parent already knows about the change, so don't bother telling it.
				if ( following.Follower != editing_parent )
				{
					following.NotifyAdd( new_child_target );
				}
			}
		}
		public void NotifyChildRemoved( IVirtualBondFollower editing_parent, IVirtualBondTarget old_child_target )
		{
			foreach ( FollowerInfo following in m_Followers.Values )
			{
				// The editing parent already knows about the change, so don't bother telling it.
				if ( following.Follower != editing_parent )
				{
					following.NotifyRemove( old_child_target );
				}
			}
		}
		private void NotifyExpand( IVirtualBondFollower interested_parent, IEnumerable<IVirtualBondTarget> target_list )
		{
			// Registers the follower first so the dictionary lookup that follows always finds an
			// entry.
			ThisVirtualBondTarget.Watch( interested_parent );

			FollowerInfo info = m_Followers[ interested_parent ];
			info.Expand( target_list );
		}
		private void NotifyCollapse( IVirtualBondFollower interested_parent )
		{
			if ( interested_parent != null )
			{
				// Collapse the ONE interested parent...
				FollowerInfo info = null;
				// Assumes the follower was registered through Watch or Expand beforehand.
				m_Followers.TryGetValue( interested_parent, out info );
				info.Collapse();
			}
			else
			{
				// Tell ALL following interests to collapse.
				// This mode is used for bulk clearing of followers.
				foreach ( FollowerInfo info in m_Followers.Values )
				{
					info.Collapse();
				}
			}
		}

		protected void NPC( string name )
		{
			if ( PropertyChanged != null )
			{
				PropertyChanged( this, new PropertyChangedEventArgs( name ) );
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
