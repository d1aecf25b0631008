using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Vice.Core
{
	public class Bond : VirtualBond, IMarshallable
	{
		/// <summary>
		/// Locates a bond by ID through its root's boundary marshal, so the reference can be
		/// re-resolved after being released.
		/// </summary>
		private class BondMarshal : ChainedMarshal
		{
			private int m_BondID;
			private Bond m_Bond;
			private Type m_Type;

			public BondMarshal(Bond bond, Type interface_type) : base(bond.Root.CreateMarshal<BondBoundary>())
			{
				// If we support the interface, keep track of it
				if (interface_type.IsAssignableFrom(bond.GetType()))
				{
					// If the bond does not implement the requested type, all fields stay unset and
					// GetInterface always returns null.
					m_Type = interface_type;
					m_BondID = bond.ID;
					m_Bond = bond;
				}
			}
			public override object GetInterface()
			{
				// Do we know the real bond here?
				if (m_Bond == null && m_Type != null && Source != null)
				{
					// Try to look it up
					var boundary = (BondBoundary)Source.GetInterface();
					if (boundary != null)
					{
						// Lazy lookup; null when the boundary no longer holds a ward with this ID.
						m_Bond = boundary.FindWard(m_BondID);
					}
				}
				// Return it
				return m_Bond;
			}
			public override IEnumerable<object> GetInterfaces()
			{
				// Always yields one element, which may be null.
				return new object[] { GetInterface() };
			}
			public override IEnumerable<T> GetInterfaces<T>()
			{
				return GetInterfaces().OfType<T>();
			}
			public override Type DefaultInterfaceType
			{
				get
				{
					return m_Type;
				}
			}
			public override void Release()
			{
				m_Bond = null;
				base.Release();
			}
			public override bool Contains(object o)
			{
				var otherBond = o as Bond;
				if (otherBond != null)
				{
					// Compares by ID only, so a different instance carrying the same ID also
					// matches.
					if (otherBond.ID == m_BondID)
					{
						return true;
					}
				}
				return false;
			}
			public override bool IsHot
			{
				get
				{
					// We're hot if we've got our interface pointer
					return m_Bond != null;
				}
			}
		}

		private int m_ID;
		private MachineBond m_Root;
		private Bond m_Parent;
		private int m_ChildListVersion;
		private PropertyBonding m_Properties;

		// Called when this bond is being deleted. Allows us to intercept 
		// children bonds being destroyed if we need to
		public override void Dispose()
		{
			// Children are disposed first so the whole subtree is torn down before this bond.
			foreach (Bond child in m_Children)
			{
				child.Dispose();
			}
			base.Dispose();
		}

		// Send a message to our parent.
		public void Send(BondMessage message)
		{
			// All messages are sent at normal priority by default
			Send(message, BondPriority.Normal);
		}

		public void Send(BondMessage message, BondPriority priority)
		{
			// Connect the message to our parent and boundary
			message.SetBondStamp(ID);
			// Stamps must be set before packing because StartPacking copies them into the header.
			BondBoundary boundary = InnerBoundary;
			message.SetBoundaryStamp(boundary.ID);
			// One final pack to make sure the header is updated
			message.StartPacking();
			// StartPacking writes a header with length 0, Pack appends the payload, EndPacking
			// then writes the real total size; the order is required.
			message.Pack();
			message.EndPacking();
			// Queue it on our parent boundary
			boundary.AddOutgoingMessage(message, priority);
		}

		// Called when a message is received
		public virtual bool Receive(BondMessage message)
		{
			// we didn't process the message, don't delete
			return false;
		}

		// Called per update. Note that the time in MS supplied is the same
		// for all bonds in the boundary, but is only the time since the last
		// boundary process. If the boundary processes twice in a frame, dt 
		// will be 0 for the subsequent calls.
		public virtual void Process(uint dt)
		{
		}

		// Called on bonds to get access to the outer doundary for owners of these boundaries
		protected virtual BondBoundary OuterBoundary
		{
			get
			{
				// Throws on a bond that has no parent, such as a detached bond or the root.
				return m_Parent.InnerBoundary;
			}
		}

		// Called on bonds to get access to the inner boundary the owner of the bond is holding onto
		protected virtual BondBoundary InnerBoundary
		{
			get
			{
				// For default Bond implementation, this is the parent's inner boundary
				return m_Parent.InnerBoundary;
			}
		}

		public static void SetID(Bond bond, int id)
		{
			bond.m_ID = id;
		}

		public int ID
		{
			get
			{
				return m_ID;
			}
		}
		public ObservableCollection<Bond> Children
		{
			get
			{
				return m_Children;
			}
		}

		private Bond FindChild(int id)
		{
			foreach (Bond child in m_Children)
			{
				if (child.ID == id)
				{
					return child;
				}
			}
			return null;
		}

		public int ChildListVersion
		{
			get
			{
				return m_ChildListVersion;
			}
		}

		public Bond Parent
		{
			get
			{
				return m_Parent;
			}
		}

		public virtual MachineBond Root
		{
			get
			{
				return m_Root;
			}
		}

		public bool IsLocal
		{
			get
			{
				// Return whether the id is from the local bond id pool
				return m_Root.IsLocalID(m_ID);
			}
		}

		// Returns the type name of the bond in string form for debugging
		public string TypeName
		{
			get
			{
				return GetType().Name;
			}
		}

		// Returns a merged container of bonded properties. This object
		// is responsible for sending the cached bonded properties from us
		// all the way to the other end, and restoring the values/listening
		// to the values remotely as cached in our copy.
		public PropertyBonding BondedProperties
		{
			get
			{
				return m_Properties;
			}
		}

		public T FindAncestor<T>() where T : Bond
		{
			// Returns the nearest ancestor of this type. The quickest
			// way to get a specific ancestor.
			if (m_Parent != null)
			{
				if (typeof(T).IsAssignableFrom(m_Parent.GetType()))
				{
					return (T)m_Parent;
				}
				else
				{
					// Recursive walk up the parents; null when no ancestor of type T exists.
					return m_Parent.FindAncestor<T>();
				}
			}
			return null;
		}

		public void AddBond(Bond bond)
		{
			// Set our reference on the bond and inject an ID
			Root.AssignID(bond);
			// Set up the bond add message
			MAddChildBond adder = new MAddChildBond(bond, m_Children.Count, bond.ID);
			// Send it out
			Send(adder);
			// Do the monitoring adds
			m_Children.Add(bond);
			// Bumped on every change to the child list so observers can detect structure changes.
			m_ChildListVersion++;
			// Notify the handlers here and on the bond being added
			bond.HandleAdded(this, true);
			OnAddedChild(bond, m_Children.Count - 1);
		}

		public void RemoveBond(Bond bond)
		{
			// Notify the handling of the removal locally
			bond.HandleRemoving(this, true);
			// Notifications run while the child is still in the list so the index is valid and the
			// bond still has its parent and root.
			OnRemovingChild(bond, m_Children.IndexOf(bond));
			// Remove from the child list
			m_Children.Remove(bond);
			m_ChildListVersion++;
			// Set up a message to cause remote place to do the same
			MRemoveChildBond removal = new MRemoveChildBond(bond.ID);
			// Send the message and handle it
			Send(removal);
		}

		public void Destroy()
		{
			// Called on the bond we want to remove. Calls the remove on the parent
			Parent.RemoveBond(this);
			// Must follow RemoveBond because disposal does not detach the bond from its parent.
			Dispose();
		}

		protected virtual void HandleAdded(Bond parent, bool local)
		{
			// If this bond is moving around the place with its boundary
			// we need to keep track of it
			m_Parent = parent;
			m_Root = parent.Root;
			// Tell our inner boundary we're coming along
			InnerBoundary.AddWard(this);
			// Notify the thing
			NotifyAdded(local);
		}

		protected virtual void NotifyAdded(bool local)
		{
			// Tell the override version
			OnAdded();
			// Locally added passes through a two-phase add
			if (local)
			{
				// Local adds get OnAddedFirst and remote adds OnAddedSecond; OnAdded runs in both
				// cases first.
				OnAddedFirst();
			}
			else
			{
				OnAddedSecond();
			}
		}

		protected virtual void HandleRemoving(Bond parent, bool local)
		{
			// Notify the thing
			NotifyRemoving(local);
			// Tell our inner boundary we're going
			InnerBoundary.RemoveWard(this);
			// If this bond is moving around the place with its boundary
			// we need to keep track of it
			m_Parent = null;
			m_Root = null;
		}

		protected virtual void NotifyRemoving(bool local)
		{
			// Tell the override version
			OnRemoving();
			// Locally remove added passes through a two-phase remove
			if (local)
			{
				OnRemovingFirst();
			}
			else
			{
				OnRemovingSecond();
			}
		}

		protected virtual void OnAdded()
		{
		}

		protected virtual void OnAddedFirst()
		{
		}

		protected virtual void OnAddedSecond()
		{
		}

		protected virtual void OnRemoving()
		{
		}

		protected virtual void OnRemovingFirst()
		{
		}

		protected virtual void OnRemovingSecond()
		{
		}

		protected virtual void OnAddedChild(Bond child, int index)
		{
		}

		protected virtual void OnRemovingChild(Bond child, int index)
		{
		}

		protected virtual void OnReorderedChildren()
		{
		}

		// Called to stream this bond in from a state file
		public virtual bool Stream(BinaryReader reader)
		{
			return true;
		}

		// Called to stream this bond out to a state file
		public virtual bool Stream(BinaryWriter writer)
		{
			return true;
		}

		private ObservableCollection<Bond> m_Children = new ObservableCollection<Bond>();

		// These messages are temporary building block messages that get resolved into bond
		// operations when received. As such, they do not get destroyed by the receiver queue,
		// since the resolution does that.
		protected bool HandleAddChild(MAddChildBond addchild)
		{
			// Always create the bond here. Remote bonds can be opened/closed dynamically so its nice to get them
			// back to the model. This happens at every level as we strip out the messages as they travel along the
			// bond line to us.
			Bond bond = addchild.RemoveBond();
			// Set the remote id
			SetID(bond, addchild.ID);
			// Do the monitoring adds
			m_Children.Add(bond);
			m_ChildListVersion++;
			// Call the add method to set up marshal stuff
			bond.HandleAdded(this, false);
			// Tell the override
			OnAddedChild(bond, m_Children.Count - 1);
			return false;
		}

		protected bool HandleRemoveChild(MRemoveChildBond removechild)
		{
			int id = removechild.ID;
			int index = 0;
			foreach (Bond child in m_Children)
			{
				if (child.ID == id)
				{
					// Inform the overrides
					OnRemovingChild(child, index);
					break;
				}
				index++;
			}
			// Find and remove the bond with the specified ID
			foreach (Bond child in m_Children)
			{
				if (child.ID == id)
				{
					// Call the add method to release marshal stuff
					child.HandleRemoving(this, false);
					// Delete
					m_Children.Remove(child);
					m_ChildListVersion++;
					break;
				}
			}
			return false;
		}

		protected bool HandleReorderChildren(MReorderChildBonds reorderchildren)
		{
			// Build the list in the order indicated by the message
			List<Bond> reordered = new List<Bond>();
			// IDs with no matching child are skipped, so the new list can be shorter than the
			// current one.
			foreach (int id in reorderchildren.IDs)
			{
				Bond child = FindChild(id);
				if (child != null)
				{
					reordered.Add(child);
				}
			}
			// Children the message did not name keep their relative order after the named ones,
			// so a short list reorders without dropping any child.
			foreach (Bond child in m_Children)
			{
				if (!reordered.Contains(child))
				{
					reordered.Add(child);
				}
			}
			// Determine if the order has changed
			bool changed = false;
			for (int i = 0; i < m_Children.Count; i++)
			{
				if (!ReferenceEquals(m_Children[i], reordered[i]))
				{
					changed = true;
					break;
				}
			}
			// Only update if it has changed - otherwise its wasted
			if (changed)
			{
				// Remove all the old ones, to prevent multi-order insertions,
				// then add in the new order
				m_Children.Clear();
				foreach (Bond child in reordered)
				{
					m_Children.Add(child);
				}
				m_ChildListVersion++;
				// Notify
				OnReorderedChildren();
			}
			return false;
		}

		public bool IsPropertyBonding
		{
			get
			{
				// Are we property bonding?
				return (m_Properties != null);
			}
			set
			{
				if (value != IsPropertyBonding)
				{
					if (value)
					{
						// Allocate our properties if it is necessary
						m_Properties = new PropertyBonding(this);
						// Send the start message
						Send(new MPropertyBonding(true));
					}
					else
					{
						// Release it
						m_Properties.Dispose();
						// Disposed before the end message is sent; the notifications fire even
						// when the value did not change.
						m_Properties = null;
						// Send the end message
						Send(new MPropertyBonding(false));
					}
				}
				NPC("IsPropertyBonding");
				NPC("BondedProperties");
			}
		}

		protected bool HandlePropertyBondingDescriptions(MPropertyBondingDescriptions properties)
		{
			// Ensure we're accepting prooperties
			if (m_Properties != null)
			{
				m_Properties.NewProperties(properties);
			}
			return false;
		}

		protected bool HandlePropertyBondingValues(MPropertyBondingValues properties)
		{
			// Ensure we're accepting prooperties
			if (m_Properties != null)
			{
				m_Properties.NewValues(properties);
			}
			return false;
		}

		public virtual IInterfaceMarshal CreateMarshal<T>()
		{
			// Default behaviour is to resolve to the nearest parent of type T
			return new BondMarshal(this, typeof(T));
		}

		// Debug bond operations
		public void Debug_DumpRemoteBondGraph(string filepath)
		{
			Send(new MDebugDumpBondGraph(filepath));
		}
	}
}
