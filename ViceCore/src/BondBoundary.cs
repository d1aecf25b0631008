using System.Collections.Generic;
using System;
using System.Linq; 
using System.Reflection;

namespace Vice.Core
{
	/// <summary>
	/// A boundary is a receptor for Bond objects.
	/// It is a collection of Bond objects but otherwise
	/// has no specific behaviour.
	/// </summary>
	public class BondBoundary : Bond
	{
		private uint m_LastTime;
		private PriorityBuffer m_OutgoingMessages = new PriorityBuffer();
		private BoundaryQueue m_IncomingMessages = new BoundaryQueue();
		private Dictionary<int, Bond> m_BondLookup = new Dictionary<int, Bond>();
		private Dictionary<int, BondBoundary> m_BoundaryLookup = new Dictionary<int, BondBoundary>();

		public BondBoundary()
		{
		}

		/// <summary>
		/// Deliberately empty override, so disposing a boundary does not dispose its children.
		/// </summary>
		public override void Dispose()
		{
		}

		public Bond FindWard(int ID)
		{
			Bond bond = null;
			m_BondLookup.TryGetValue(ID, out bond);
			// May be null
			return bond;
		}

		/// <summary>
		/// Keyed by ID, so a second ward with the same ID replaces the first.
		/// </summary>
		public void AddWard(Bond bond)
		{
			m_BondLookup[bond.ID] = bond;
		}

		public void AddWard(BondBoundary boundary)
		{
			m_BoundaryLookup[boundary.ID] = boundary;
		}

		public void RemoveWard(Bond bond)
		{
			m_BondLookup.Remove(bond.ID);
		}

		public void RemoveWard(BondBoundary boundary)
		{
			m_BoundaryLookup.Remove(boundary.ID);
		}

		// Adds an outgoing intra-machine message to the outgoing buffer
		public void AddOutgoingMessage(BondMessage message, BondPriority priority)
		{
			m_OutgoingMessages.AddMessage(message, priority);
		}

		private BondMessage RemoveOutgoingMessage(BondPriority priority)
		{
			return m_OutgoingMessages.RemoveMessage(priority);
		}

		protected BondMessage RemoveNextOutgoingMessage()
		{
			return m_OutgoingMessages.RemoveMessage();
		}

		// Adds an incoming intra-machine message to the incoming buffer
		protected void AddIncomingMessage(BondMessage message)
		{
			m_IncomingMessages.AddMessage(message);
		}

		private BondMessage RemoveIncomingMessage()
		{
			return m_IncomingMessages.RemoveMessage();
		}

		protected override BondBoundary InnerBoundary
		{
			get
			{
				// We ARE the inner boundary for ourselves
				return this;
			}
		}

		protected override void HandleAdded(Bond parent, bool local)
		{
			// Do the base first
			base.HandleAdded(parent, local);
			// Tell the machine we're here
			Root.AddBoundary(this);
			// Tell the parent boundary too
			BondBoundary boundary = OuterBoundary;
			if (boundary != null)
			{
				boundary.AddWard(this);
			}
		}

		protected override void HandleRemoving(Bond parent, bool local)
		{
			// Tell the parent boundary we left
			BondBoundary boundary = OuterBoundary;
			if (boundary != null)
			{
				boundary.RemoveWard(this);
			}
			// Tell the machine we're gone
			Root.RemoveBoundary(this);
			// And finally do the base
			base.HandleRemoving(parent, local);
		}


		// This method is identical to Machine::Process() - for parenting reasons, where we
		// don't have a machine as a parent to fulfill our boundary manager requirements
		public void Process()
		{
			// Copy the incoming messages into their respective boundaries
			Logging.LogMessage("Bond", "BEGIN Processing Boundary {0} : {1}", ID, ToString());
			BondMessage message = null;
			// Drained completely each call; messages for nested boundaries are forwarded here and
			// handled when those boundaries process.
			while ((message = RemoveIncomingMessage()) != null)
			{
				if (message.BoundaryStamp == ID)
				{
					// Call internals directly to save performance ops
					bool received = false;
					bool handled = false;
					Bond bond = null;
					if (m_BondLookup.TryGetValue(message.BondStamp, out bond))
					{
						// Unpack it
						message.UnPack();
						// Method lookup to allow robust virtual overrides
						foreach (MethodInfo info in bond.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
						{
							var ps = info.GetParameters();
							if (ps.Length == 1 && ps[0].ParameterType == message.GetType() && info.ReturnType == typeof(bool))
							{
								received = (bool)info.Invoke(bond, new object[] { message });
								handled = true;
								break;
							}
						}
						// Only call base version if there were no virtual overrides for the message type
						if (!handled)
						{
							received = bond.Receive(message);
						}
					}
					// If there was no bond for this session, delete the message right away
					if (!received)
					{
						message.Dispose();
					}
				}
				else
				{
					// Find the second-level inner boundary it needs to go in
					BondBoundary boundary = null;
					// Only direct child boundaries are looked up, so a message must first arrive
					// at its boundary's parent.
					if (m_BoundaryLookup.TryGetValue(message.BoundaryStamp, out boundary))
					{
						// Pass it in to be processed
						boundary.AddIncomingMessage(message);
					}
					else
					{
						// It's destined for a place we can't access any more so destroy it
						// otherwise we have a messy memory leak
						message.Dispose();
					}
				}
			}
			uint nTime = (uint)Environment.TickCount;
			// Unsigned subtraction stays correct when TickCount wraps; the first call measures
			// from 0.
			uint dt = nTime - m_LastTime;
			m_LastTime = nTime;
			// Keys are copied so bonds can add or remove wards during Process without breaking the
			// iteration.
			List<int> bond_ids = new List<int>(m_BondLookup.Keys);
			foreach (int bond_id in bond_ids)
			{
				Bond bond = null;
				if (m_BondLookup.TryGetValue(bond_id, out bond))
				{
					// Update
					bond.Process(dt);
				}
			}
			// Copy all the outgoing messages from the outgoing boundaries into the respective
			// buffers of the parent machine/boundaries, so they can have their turn later
			var boundaries = m_BoundaryLookup.Values.ToList();
			foreach (BondBoundary boundary in boundaries)
			{
				// Iterate per priority and fetch boundary outgoing messages into our boundary outgoing messages
				for (int priority = (int)BondPriority.Min; priority <= (int)BondPriority.Max; priority++)
				{
					while ((message = boundary.RemoveOutgoingMessage((BondPriority)priority)) != null)
					{
						AddOutgoingMessage(message, (BondPriority)priority);
					}
				}
			}
			// Children process after their outbox was drained, so messages they send now move up
			// on the next call.
			foreach (BondBoundary boundary in boundaries)
			{
				// Update the child boundaries
				boundary.Process();
			}
			Logging.LogMessage("Bond", "END Processing Boundary {0} : {1}", ID, ToString());
		}
	}
}
