/*
 * ProcedureElementProbe is the base for elements bonded under a ProcedureElementsProbe. It tracks
 * highlight and selection, routes commands through its procedure, and builds a marshal that can
 * find the element again by type and ID after the live reference is dropped.
 * ProcedureElementsProbe mirrors its bond children in a list that UI can bind to, and keeps that
 * list and the bond tree in step in both directions. m_ChangeType guards against reentry, so a
 * change started on one side is not echoed back from the other. New IDs are issued one past the
 * largest absolute existing ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Vice.Core;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
	public abstract class ProcedureElementProbe: Bond, IHighlightable, ISelectable, IConnectionPointHighlight, IProcedureElement
	{
		public abstract int ProcedureElementID { get; }

		public ProcedureProbe Procedure
		{
			// The parent is expected to be a ProcedureElementsProbe; the cast goes through object.
			get { return (Parent == null) ? null : ((ProcedureElementsProbe)(object)Parent).Procedure; }
		}

		/// <summary>
		/// Position among the parent's bond children; this matches the mirrored list because both
		/// are kept in the same order.
		/// </summary>
		public int Index { get { return Parent.Children.IndexOf(this); } }

		bool m_IsHighlighted;
		public bool IsHighlighted
		{
			get { return m_IsHighlighted; }
			set 
			{ 
				if ( value != m_IsHighlighted )
				{
					m_IsHighlighted = value; 
					NPC("IsHighlighted");
					NPC("HighlightSelector");
					// Turning on highlighting also switches the connection-point highlight, which
					// raises its own notification.
					Highlight = value ? ConnectionPointHighlights.Visible : ConnectionPointHighlights.Hidden;
				}
			}
		}

		private ConnectionPointHighlights m_HilightType = ConnectionPointHighlights.Hidden;
		public ConnectionPointHighlights Highlight
		{
			get 
			{ 
				return m_HilightType;
			}
			set
			{
				if (value != m_HilightType)
				{
					m_HilightType = value;	
					NPC("Highlight");
				}
			}
		}

		bool m_IsSelected;
		public bool IsSelected
		{
			get { return m_IsSelected; }
			set 
			{ 
				if ( value != m_IsSelected )
				{
					m_IsSelected = value; 
					NPC("IsSelected");
					NPC("HighlightSelector");
				}
			}
		}

		public virtual string AppearanceSelector { get { return "ProcedureElementAppearance_Default"; } }

		public virtual string HighlightSelector { get { return "ProcedureElementHighlight_Default"; } }

		public virtual object ElementViewModel { get { return null; } }

		public virtual void NotifyEditorData()
		{
		}

		public bool SendCommand(MRemoteCommand command_message)
		{
			// Addresses the command to this element's ID before sending it up through the
			// procedure.
			command_message.SetRecipient(ID);
			return ForwardCommand(command_message);
		}

		public bool ForwardCommand(MRemoteCommand command_message)
		{
			return Procedure.ForwardCommand(command_message);
		}

		public ProcedureProbe GetProcedure()
		{
			return Procedure;
		}

		#region IDirty
		public Commands2.IDirtyFlag DirtyFlag
		{
			get
			{
				return Procedure.DirtyFlag;	
			}
		}
		#endregion

		#region Probe optimisation

		public override IInterfaceMarshal CreateMarshal<T>()
		{
			return new ProcedureElementProbeMarshal(this, typeof(T));
		}

		/// <summary>
		/// Chained to the procedure's marshal so that, once released, the element can be looked up
		/// again through the procedure.
		/// </summary>
		private class ProcedureElementProbeMarshal: ChainedMarshal
		{
			private int m_ElementID = 0;
			private Type m_ElementType;
			private ProcedureElementProbe m_Element;
			private Type m_Type;

			public ProcedureElementProbeMarshal(ProcedureElementProbe element, Type interface_type)
				: base(element.Procedure.CreateMarshal<ProcedureProbe>())
			{
				// If the element does not implement interface_type, no fields are set, and
				// GetInterface and DefaultInterfaceType both return null.
				if ( interface_type.IsAssignableFrom(element.GetType()) )
				{
					m_Type = interface_type;
					m_ElementID = element.ProcedureElementID;
					m_ElementType = element.GetType();
					m_Element = element;
				}
			}

			public override object GetInterface()
			{
				// Lookup happens only after Release has cleared the cached element and the
				// procedure is still reachable.
				if ( m_Element == null && m_Type != null && Source != null )
				{
					ProcedureProbe procedure = (ProcedureProbe)Source.GetInterface();
					if ( procedure != null )
					{

						IEnumerable<ProcedureElementProbe> elements = null;
						// Picks the procedure collection by the element's concrete type name; only
						// these four types can be resolved.
						switch ( m_ElementType.Name )
						{
						case "ProcedureOperatorProbe":
							elements = procedure.Operators;
							break;

						case "ProcedureConstantProbe":
							elements = procedure.Constants;
							break;

						case "ProcedureInputProbe":
							elements = procedure.Inputs;
							break;

						case "ProcedureOutputProbe":
							elements = procedure.Outputs;
							break;
						}
						// First element whose ID matches, or null if it has since been removed.
						m_Element = elements.Where(o => o.ProcedureElementID == m_ElementID).FirstOrDefault();
					}
				}
				return m_Element;
			}

			public override IEnumerable<object> GetInterfaces()
			{
				return new object[] { GetInterface() };
			}

			public override IEnumerable<T> GetInterfaces<T>()
			{
				return GetInterfaces().OfType<T>();
			}

			public override Type DefaultInterfaceType
			{
				get { return m_Type; }
			}

			public override void Release()
			{
				m_Element = null;
				base.Release();
			}

			/// <summary>
			/// Matches by ID only, not by element type.
			/// </summary>
			public override bool Contains(object o)
			{
				ProcedureElementProbe element = o as ProcedureElementProbe;
				if ( element != null && element.ProcedureElementID == m_ElementID )
				{
					return true;
				}
				return false;
			}

			public override bool IsHot
			{
				get
				{
					return m_Element != null;
				}
			}
		}

		#endregion
	}

	public class ProcedureElementsProbe: Bond, IList<ProcedureElementProbe>, INotifyCollectionChanged
	{
		#region Procedure

		ProcedureProbe m_Procedure;
		public ProcedureProbe Procedure { get { return m_Procedure; } }

		#endregion

		#region Resolved collection

		public bool IsEmpty
		{
			get { return m_Elements.Count == 0; }
		}

		Type m_ElementType;
		List<ProcedureElementProbe> m_Elements = new List<ProcedureElementProbe>();

		/// <summary>
		/// Records which side started a change in progress; None means no change is underway, so
		/// the other side may react.
		/// </summary>
		private enum ChangeType
		{
			None,
			LocalList,
			LocalBond,
			RemoteBond
		}

		ChangeType m_ChangeType;

		public ProcedureElementsProbe()
			: base()
		{
		}

		public ProcedureElementsProbe(ProcedureProbe procedure, Type element_type)
			: base()
		{
			m_Procedure = procedure;
			m_ElementType = element_type;
		}

		#region IList Members

		public int IndexOf(ProcedureElementProbe item)
		{
			return m_Elements.IndexOf(item);
		}

		public void Insert(int index, ProcedureElementProbe item)
		{
			throw new NotSupportedException("Can't insert probe elements yet.");
		}

		/// <summary>
		/// Removes from the list, then removes the bond at the same index; this relies on Children
		/// and m_Elements sharing order. The LocalList flag makes OnRemovingChild skip its own
		/// update.
		/// </summary>
		public void RemoveAt(int index)
		{
			ProcedureElementProbe element = m_Elements[index];
			m_Elements.RemoveAt(index);
			NCC(NotifyCollectionChangedAction.Remove, element, index);
			if ( m_ChangeType == ChangeType.None )
			{
				m_ChangeType = ChangeType.LocalList;
				Bond bond = Children[index];
				RemoveBond(bond);
				m_ChangeType = ChangeType.None;
			}
			// IsEmpty is raised only on the transition to empty.
			if ( m_Elements.Count == 0 )
				NPC("IsEmpty");
		}

		public ProcedureElementProbe this[int index]
		{
			get
			{
				return m_Elements[index];
			}
			set
			{
				throw new NotSupportedException("Can't replace probe elements.");
			}
		}

		#endregion

		#region ICollection Members

		/// <summary>
		/// Appends to the list and notifies, then adds the bond; OnAddedChild sees LocalList and
		/// leaves the list alone.
		/// </summary>
		public void Add(ProcedureElementProbe item)
		{
			m_Elements.Add(item);
			NCC(NotifyCollectionChangedAction.Add, item, m_Elements.Count - 1);	
			if ( m_ChangeType == ChangeType.None )
			{
				m_ChangeType = ChangeType.LocalList;
				AddBond(item);
				m_ChangeType = ChangeType.None;
			}
			// A count of 1 after adding means the collection has just stopped being empty.
			if ( m_Elements.Count == 1 )
				NPC("IsEmpty");
		}

		public void Clear()
		{
			throw new NotSupportedException("Can't clear all probe elements.");
		}

		public bool Contains(ProcedureElementProbe item)
		{
			return m_Elements.Contains(item);
		}

		public void CopyTo(ProcedureElementProbe[] array, int arrayIndex)
		{
			throw new NotSupportedException("Can't Copy probe elements.");
		}

		public int Count
		{
			get { return m_Elements.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(ProcedureElementProbe item)
		{
			// The index is taken before removal so that the notification carries the old position.
			int index = m_Elements.IndexOf(item);
			bool removed = m_Elements.Remove(item);
			NCC(NotifyCollectionChangedAction.Remove, item, index);
			if ( m_ChangeType == ChangeType.None )
			{
				m_ChangeType = ChangeType.LocalList;
				RemoveBond(item);
				m_ChangeType = ChangeType.None;
			}
			if ( m_Elements.Count == 0 )
				NPC("IsEmpty");
			return removed;
		}

		#endregion

		#region IEnumerable Members

		public System.Collections.Generic.IEnumerator<ProcedureElementProbe> GetEnumerator()
		{
			return m_Elements.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_Elements.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// When the collection was built without a procedure, it takes its parent as the procedure
		/// once bonded.
		/// </summary>
		protected override void OnAddedSecond()
		{
			base.OnAddedSecond();
			if ( m_Procedure == null )
			{
				m_Procedure = (ProcedureProbe)(object)Parent;
			}
		}

		/// <summary>
		/// Handles children added through the bond tree, whether locally or remotely; they are
		/// appended to the list and reported at the bond index.
		/// </summary>
		protected override void OnAddedChild(Bond child, int index)
		{
			base.OnAddedChild(child, index);
			if ( m_ChangeType == ChangeType.None )
			{
				m_ChangeType = child.IsLocal ? ChangeType.LocalBond : ChangeType.RemoteBond;
				m_Elements.Add((ProcedureElementProbe)child);
				NCC(NotifyCollectionChangedAction.Add, child, index);
				if ( m_Elements.Count == 1 )
					NPC("IsEmpty");
				m_ChangeType = ChangeType.None;
			}
		}

		protected override void OnRemovingChild(Bond child, int index)
		{
			base.OnRemovingChild(child, index);
			if ( m_ChangeType == ChangeType.None )
			{
				m_ChangeType = child.IsLocal ? ChangeType.LocalBond : ChangeType.RemoteBond;
				// The position is recomputed from the list rather than taken from the bond index.
				index = m_Elements.IndexOf((ProcedureElementProbe)child);
				m_Elements.Remove((ProcedureElementProbe)child);
				NCC(NotifyCollectionChangedAction.Remove, child, index);
				if ( m_Elements.Count == 0 )
					NPC("IsEmpty");
				m_ChangeType = ChangeType.None;
			}
		}

		/// <summary>
		/// Rebuilds the list in the new child order and sends a Reset, because individual moves are
		/// not reported.
		/// </summary>
		protected override void OnReorderedChildren()
		{
			m_Elements.Clear();
			foreach ( ProcedureElementProbe element in Children.Cast<ProcedureElementProbe>() )
			{
				m_Elements.Add(element);
			}
			NCC(NotifyCollectionChangedAction.Reset, null, 0);
		}

		public virtual bool HandlePopulationBegin(MNotifyPopulationBegin message)
		{
			return false;
		}

		public virtual bool HandlePopulationEnd(MNotifyPopulationEnd message)
		{
			return false;
		}

		/// <summary>
		/// Statistics come from the nearest OperatorInspection ancestor.
		/// </summary>
		public MLibraryStatistics LoadingStats
		{
			get { return FindAncestor<OperatorInspection>().LoadedStats; }
		}

		#endregion

		#region INotifyCollectionChanged

		private void NCC(NotifyCollectionChangedAction change, object item, int index)
		{
			if ( CollectionChanged != null )
			{
				NotifyCollectionChangedEventArgs args = null;
				// A Reset event has to be built without an item or index.
				if ( change == NotifyCollectionChangedAction.Reset )
				{
					args = new NotifyCollectionChangedEventArgs(change);
				}
				else
				{
					args = new NotifyCollectionChangedEventArgs(change, item, index);
				}
				CollectionChanged(this, args);
			}
			// Count is notified on every change, even when nothing is subscribed to
			// CollectionChanged.
			NPC("Count");
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion

		int m_NextNewID;

		/// <summary>
		/// Zero means not yet computed. On the first call it scans for the largest absolute ID:
		/// with IDs 2, -5 and 3 the next ID becomes 6, and the following call returns 7. An empty
		/// collection starts at 1.
		/// </summary>
		public virtual int GenerateNewID()
		{
			if ( m_NextNewID == 0 )
			{
				foreach ( ProcedureElementProbe element in this )
				{
					m_NextNewID = Math.Max(m_NextNewID, Math.Abs(element.ProcedureElementID));
				}
				m_NextNewID++;
			}
			return m_NextNewID++;
		}
	}
}
