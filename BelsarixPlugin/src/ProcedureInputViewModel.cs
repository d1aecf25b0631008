/*
 * Adapts a ProcedureInputProbe to the source view-model and property-editor interfaces used by the
 * UI, forwarding nearly every member to the probe. Name and Description are exposed twice:
 * directly, and through ObjectPropertyViewModel instances built over this object so that property
 * editors can bind them. When the probe reports a change to either of those names, this object
 * re-raises it as its own notification. The subscription made in the constructor is removed in
 * Dispose, after which any member that reads m_ProcedureInput can no longer be used.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Vice.Core;

namespace Belsarix.Plugin
{
	[PropertyDataTemplateAttribute("ProcedureInputViewModelDataTemplate")]
	public class ProcedureInputViewModel: SourceViewModel, IPropertyViewModel, IProcedureElement
	{
		ProcedureInputProbe m_ProcedureInput;
		
		public ObjectPropertyViewModel NameViewModel { get; private set; }
		public ObjectPropertyViewModel DescriptionViewModel { get; private set; }
		
		public ProcedureInputViewModel(ProcedureInputProbe input_probe)
		{
			m_ProcedureInput = input_probe;
			// The marshal targets this view model, so edits made through these editors pass
			// through the Name and Description setters below and reach the probe.
			NameViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Name");
			DescriptionViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Description");

			m_ProcedureInput.PropertyChanged += ProcedureInput_PropertyChanged;
		}

		public override void Dispose()
		{
			m_ProcedureInput.PropertyChanged -= ProcedureInput_PropertyChanged;
			m_ProcedureInput = null;
		}

		private void ProcedureInput_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only these two names are relayed; other probe changes are not re-raised here.
			if ( e.PropertyName == "Name" || e.PropertyName == "Description" )
			{
				NPC(e.PropertyName);
			}
		}
		
		public override ProcedureProbe Procedure { get { return m_ProcedureInput.Procedure; } }
		
		public ProcedureInputProbe InputProbe { get { return m_ProcedureInput; } }

		public override bool IsRearrangementSupported { get { return true; } }

		public override DataType DataType { get { return m_ProcedureInput.DataType; } }
		/// <summary>
		/// Writes through to the probe, then notifies on this object.
		/// </summary>
		public override string Name { get { return m_ProcedureInput.Name; } set { m_ProcedureInput.Name = value; NPC("Name"); } }
		public override string Description { get { return m_ProcedureInput.Description; } set { m_ProcedureInput.Description = value; NPC("Description"); } }
		/// <summary>
		/// An input is not an operator, so the element and operator IDs are fixed at 0; the
		/// connection ID identifies it, serving as ConnectionID, SourceID and ProcedureElementID.
		/// </summary>
		public override int ElementID { get { return 0; } }
		public override int ConnectionID { get { return m_ProcedureInput.ConnectionID; } }
		public override bool IsInput { get { return true; } }
		public override bool IsOperator { get { return false; } }
		public override int OperatorID { get { return 0; } }
		public override int SourceID { get { return m_ProcedureInput.ConnectionID; } }

		public ProcedureProbe GetProcedure()
		{
			return Procedure;
		}

		public int ProcedureElementID { get { return ConnectionID; } }

		#region EnumeratedValue

		#region Properties

		/// <summary>
		/// Explicit implementation so that the Type-valued DataType from IPropertyViewModel does
		/// not clash with the DataType-valued override above; it forwards to the probe's own
		/// IPropertyViewModel implementation.
		/// </summary>
		Type IPropertyViewModel.DataType
		{
			get { return ((IPropertyViewModel)m_ProcedureInput).DataType; }
		}

		/// <summary>
		/// Coercion and change notification for the value are left to the probe.
		/// </summary>
		public object Value
		{
			get { return m_ProcedureInput.Value; }
			set { m_ProcedureInput.Value = value; }
		}
		
		/// <summary>
		/// These members are uncached pass-throughs, so each read reflects the probe's current
		/// state.
		/// </summary>
		public bool IsInherited
		{
			get { return m_ProcedureInput.IsInherited; }
		}
		public bool IsOverridden
		{
			get { return m_ProcedureInput.IsOverridden; }
			set { m_ProcedureInput.IsOverridden = value; }
		}
		public bool IsDirty
		{
			get { return m_ProcedureInput.IsDirty; }
		}
		public bool IsAvailable
		{
			get { return m_ProcedureInput.IsAvailable; }
		}
		public bool IsEditable
		{
			get { return m_ProcedureInput.IsEditable; }
		}
		public bool IsReadOnly
		{
			get { return m_ProcedureInput.IsReadOnly; }
		}
		public bool IsNameEditable
		{
			get { return m_ProcedureInput.IsNameEditable; }
		}
		public bool IsDescriptionEditable
		{
			get { return m_ProcedureInput.IsDescriptionEditable; }
		}

		public bool IsContainer
		{
			get { return m_ProcedureInput.IsContainer; }
		}
		public bool IsEnumeration
		{
			get { return m_ProcedureInput.IsEnumeration; }
		}
		public bool IsRanged
		{
			get { return m_ProcedureInput.IsRanged; }
		}
		/// <summary>
		/// Only IsOverridden, IsOpen, EnumIndex and the minimum and maximum values are writable
		/// here; limits, steps and the other flags are read-only.
		/// </summary>
		public bool IsOpen
		{
			get { return m_ProcedureInput.IsOpen; }
			set { m_ProcedureInput.IsOpen = value; }
		}
		public string[] EnumNames
		{
			get { return m_ProcedureInput.EnumNames; }
		}
		public int EnumIndex
		{
			get { return m_ProcedureInput.EnumIndex; }
			set { m_ProcedureInput.EnumIndex = value; }
		}
		public bool EnumAsRadioButtons
		{
			get { return m_ProcedureInput.EnumAsRadioButtons; }
		}
		public bool EnumAsFlags
		{
			get { return m_ProcedureInput.EnumAsFlags; }
		}
		public List<EnumerationViewModel> Enumerations
		{
			get { return m_ProcedureInput.Enumerations; }
		}
		public object MinimumValue
		{
			get { return m_ProcedureInput.MinimumValue; }
			set { m_ProcedureInput.MinimumValue = value; }
		}
		public object MaximumValue
		{
			get { return m_ProcedureInput.MaximumValue; }
			set { m_ProcedureInput.MaximumValue = value; }
		}
		public object MinimumLimit
		{
			get { return m_ProcedureInput.MinimumLimit; }
		}
		public object MaximumLimit
		{
			get { return m_ProcedureInput.MaximumLimit; }
		}
		public object LargeStep
		{
			get { return m_ProcedureInput.LargeStep; }
		}
		public object SmallStep
		{
			get { return m_ProcedureInput.SmallStep; }
		}
		public object Model
		{
			get { return m_ProcedureInput.Model; }
		}
		public bool IsWorldSpace
		{
			get { return m_ProcedureInput.IsWorldSpace; }
		}
		public bool IsFrame
		{
			get { return m_ProcedureInput.IsFrame; }
		}
		public FrameOrigin FrameOrigin
		{
			get { return m_ProcedureInput.FrameOrigin; }
		}

		#endregion
		#endregion
	}
}
