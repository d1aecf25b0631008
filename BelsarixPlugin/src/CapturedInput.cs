/*
 * Holds one captured value for a procedure input: its input ID and a DataValue, read from or
 * written to a binary stream in that order. The value's display string is computed once on
 * construction. Name, type and description resolve only after Setup looks up the input descriptor
 * on a ProcedureProbe, and until then fall back to Unknown and "?". It also exposes a read-only
 * property-grid view and lazily created frame and matrix editing view models.
 */
using System;
using System.ComponentModel;
using System.IO;
using Vice.Core;
using Vice.Core.Maths;


namespace Belsarix.Plugin
{
	public class CapturedInput : IPropertyViewModel
	{
		#region Backing Members
		private int m_InputID;
		private DataValue m_Value;
		private string m_ValueString;
		private IIODescriptor m_InputDesc;

		private FrameViewModel m_FrameViewModel;
		private MatrixViewModel m_MatrixViewModel;
		#endregion

		/// <summary>
		/// Unique ID of this capture input point, corresponding to a procedure's input ID
		/// </summary>
		public int InputID => m_InputID;

		/// <summary>
		/// The index of this input point; 0, 1, 2, 3... as inputs are arranged in order down the line
		/// </summary>
		public int Index { get; private set; }

		#region INPUT DESCRIPTOR
		public DataType Type
		{
			get
			{
				if(m_InputDesc == null)
				{
					return Vice.Core.DataType.Unknown;
				}
				return m_InputDesc.DataType;
			}
		}

		public string Name
		{
			get
			{
				if(m_InputDesc == null)
				{
					return "?";
				}
				return m_InputDesc.Name;
			}
		}
		public string Description
		{
			get
			{
				if(m_InputDesc == null)
				{
					return "?";
				}
				return m_InputDesc.Description;
			}
		}


		/// <summary>
		/// The setter discards assignments, so the value comes only from the constructor.
		/// </summary>
		public object Value { get { return m_Value.Value; } set { } }

		public DataValue DataValue { get { return m_Value; } }

		public string ValueDesc { get { return m_ValueString; } }

		/// <summary>
		/// Formats as Name=Value, e.g. an input "Radius" holding 5 gives "Radius=5"; before Setup
		/// the same input gives "?=5".
		/// </summary>
		public string Summary { get { return string.Format("{0}={1}", Name, Value); } }

		#endregion

		#region Construction/Destruction/IO/Setup

		public CapturedInput(int input_id, DataValue value)
		{
			m_InputID = input_id;
			m_Value = value;
			// ValueDesc returns this cached string, so it reflects the value as constructed.
			m_ValueString = GetValueString();
		}

		public CapturedInput(BinaryReader reader)
		{
			m_InputID = reader.ReadInt32();
			// Reads the same order Stream writes: an Int32 input ID, then the serialised
			// DataValue.
			m_Value = new DataValue(reader);
			m_ValueString = GetValueString();
		}

		public void Stream(BinaryWriter writer)
		{
			writer.Write(m_InputID);
			m_Value.Serialise(writer);
		}

		/// <summary>
		/// Index is the position within the caller's input list, while the descriptor is found by
		/// this input's ID, not by index.
		/// </summary>
		public void Setup(int index, ProcedureProbe proc)
		{
			Index = index;
			m_InputDesc = proc.GetInputDescriptor(m_InputID);
		}

		internal string GetValueString()
		{
			// Frames use their own description text; every other type uses the boxed value's
			// ToString.
			if(m_Value.DataType == Vice.Core.DataType.Frame)
			{
				return ((Frame)m_Value.Value).GetDescription();
			}
			return m_Value.Value.ToString();
		}
		#endregion


		#region Implementation in case this object is ever used in a property grid
		string IPropertyViewModel.Name { get { return Name; } set { } }
		string IPropertyViewModel.Description { get { return null; } set { } }
		public Type DataType => DataValue.Type;
		object IPropertyViewModel.Value { get { return DataValue.Value; } set { } }
		public bool IsInherited => false;
		public bool IsOverridden { get { return false; } set { } }
		public bool IsDirty => false;
		public bool IsAvailable => DataValue != null;
		//Will be false for captured values. Only users can edit, not APP
		public bool IsEditable => false;
		public bool IsReadOnly => true;
		public bool IsNameEditable => false;
		public bool IsDescriptionEditable => false;
		public bool IsContainer => false;
		public bool IsEnumeration => false;
		public bool IsRanged => false;
		public bool IsOpen { get { return false; } set { } }
		/// <summary>
		/// IsEnumeration reports false, and these enumeration members and the frame members below
		/// throw if read.
		/// </summary>
		public string[] EnumNames => throw new NotImplementedException();
		public int EnumIndex { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public bool EnumAsRadioButtons => throw new NotImplementedException();
		public bool EnumAsFlags => throw new NotImplementedException();
		public System.Collections.Generic.List<EnumerationViewModel> Enumerations => throw new NotImplementedException();
		public object MinimumValue { get { return null; } set { } }
		public object MaximumValue { get { return null; } set { } }
		public object MinimumLimit => null;
		public object MaximumLimit => null;
		public object LargeStep => null;
		public object SmallStep => null;
		public object Model => this;
		public bool IsWorldSpace => throw new NotSupportedException();

		public bool IsFrame => throw new NotSupportedException();

		public FrameOrigin FrameOrigin => throw new NotSupportedException();

		public event PropertyChangedEventHandler PropertyChanged;

		private void NPC(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

		public void Dispose()
		{
			//Nothing
		}

		#endregion

		/// <summary>
		/// Created on first access with this input as its model and reused afterwards.
		/// </summary>
		public FrameViewModel FrameEditing
		{
			get
			{
				if(m_FrameViewModel == null)
				{
					m_FrameViewModel = new FrameViewModel(this);
				}
				return m_FrameViewModel;
			}
		}

		/// <summary>
		/// Same lazy single-instance pattern as FrameEditing.
		/// </summary>
		public MatrixViewModel MatrixEditing
		{
			get
			{
				if (m_MatrixViewModel == null)
				{
					m_MatrixViewModel = new MatrixViewModel(this);
				}
				return m_MatrixViewModel;
			}
		}
	}
}
