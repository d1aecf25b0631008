/*
 * Presents one procedure operator to the property grid as an IPropertyViewModel, taking the
 * operator from an interface marshal and exposing its inputs. Name and Description are read from
 * the operator's definition, and their setters discard the value. The marshal is held until
 * Dispose, which releases it and drops the references to the operator and its inputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Vice.Core;
using Commands2;

namespace Belsarix.Plugin
{
	[PropertyDataTemplate("ProcedureOperatorDataTemplate")]
	public class ProcedureOperatorViewModel : IPropertyViewModel, INotifyPropertyChanged, IDisposable
	{
		public ProcedureOperatorProbe Operator { get; private set; }
		public ObservableCollection<ProcedureOperatorInputViewModel> Inputs { get; private set; }

		public OperatorProbeBase Definition { get { return Operator.Operator; } }

		IInterfaceMarshal m_Target;

		/// <summary>
		/// The marshal's interface must be a ProcedureOperatorProbe, or the cast throws
		/// InvalidCastException. Inputs is assigned the operator's own collection object rather
		/// than a copy, so additions and removals there show up in the grid.
		/// </summary>
		public ProcedureOperatorViewModel(IInterfaceMarshal procedure_operator)
		{
			m_Target = procedure_operator;

			Operator = (ProcedureOperatorProbe)m_Target.GetInterface();
			Inputs = Operator.Inputs;
		}

		/// <summary>
		/// Releases the marshal taken in the constructor. After this, Operator is null, so
		/// Definition, Name and Description must not be read.
		/// </summary>
		public virtual void Dispose()
		{
			Inputs = null;
			m_Target.Release();
			m_Target = null;
			Operator = null;
		}

		/// <summary>
		/// Protected so that derived views can raise PropertyChanged for their own properties.
		/// </summary>
		protected void NPC(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

        public event PropertyChangedEventHandler PropertyChanged;

		#region IPropertyViewModel

			/// <summary>
			/// The setter is empty: operator names and descriptions come from the definition and
			/// cannot be changed through the grid.
			/// </summary>
			public string Name { get { return Definition.DisplayName; } set {} }
			public string Description { get { return Definition.Description; } set {} }
			Type IPropertyViewModel.DataType { get { throw new NotImplementedException(); } }
			object IPropertyViewModel.Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsInherited { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsOverridden { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsDirty { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsAvailable { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsEditable { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsReadOnly { get { throw new NotImplementedException(); } }
			/// <summary>
			/// Returns false for every operator, whatever its definition.
			/// </summary>
			bool IPropertyViewModel.IsNameEditable { get { return false; } }	//	Never allow for operators
			bool IPropertyViewModel.IsDescriptionEditable { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsContainer { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsEnumeration { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsRanged { get { throw new NotImplementedException(); } }
			bool IPropertyViewModel.IsOpen { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		
			string[] IPropertyViewModel.EnumNames { get { throw new NotImplementedException(); } }
			int IPropertyViewModel.EnumIndex { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
			public bool EnumAsRadioButtons { get { throw new NotSupportedException(); } }
			public bool EnumAsFlags { get { throw new NotSupportedException(); } }
			public List<EnumerationViewModel> Enumerations { get { throw new NotSupportedException(); } }

			object IPropertyViewModel.MinimumValue { get { throw new NotImplementedException(); } set {} }
			object IPropertyViewModel.MaximumValue { get { throw new NotImplementedException(); } set {} }
			object IPropertyViewModel.MinimumLimit { get { throw new NotSupportedException(); } }
			object IPropertyViewModel.MaximumLimit { get { throw new NotSupportedException(); } }
			object IPropertyViewModel.LargeStep { get { throw new NotImplementedException(); } }
			object IPropertyViewModel.SmallStep { get { throw new NotImplementedException(); } }

			/// <summary>
			/// The grid's model object is the operator probe itself, not the definition.
			/// </summary>
			object IPropertyViewModel.Model { get { return Operator; } }
			public bool IsWorldSpace { get { throw new NotImplementedException(); } }
			public bool IsFrame { get { throw new NotSupportedException(); } }
			public FrameOrigin FrameOrigin { get { throw new NotSupportedException(); } }

		#endregion
	}
}
