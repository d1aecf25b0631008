/*
 * Wraps one constant read from a procedure stream and exposes it as an editable property value.
 * Setting a new value coerces it to the constant's type and stores it. It then sends the value
 * back in an MDataValueSet message and raises change notifications. Display text comes from the
 * connection whose Constant is this probe: when that connection's sink is an enumerated operator
 * input, enumeration text is shown instead of the raw value. Stream must run before the value
 * members return non-default results, because m_Constant is assigned only there.
 */
using System;
using Vice.Core;

namespace Belsarix.Plugin
{
	public class MDataValueSet: StreamedMessage
	{
		public DataValue Value;

		/// <summary>
		/// Writes the base message fields first and then the value, so a reader must consume them
		/// in that order.
		/// </summary>
		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			base.Stream(writer);
			Value.Serialise(writer);
			return true;
		}
	}

	public class ProcedureConstantProbe: ProcedureElementProbe, IPropertyValue
	{
		DataValue m_Constant;
		/// <summary>
		/// Copy of the last value sent, which the Value setter compares against to decide whether
		/// to send again.
		/// </summary>
		DataValue m_PreviousConstantValue;
		int m_ConstantID;

		public DataValue Constant { get { return m_Constant; } }
		public DataType ConstantDataType { get { return m_Constant.DataType; } }
		
		/// <summary>
		/// Linear search over the procedure's connections; returns null when no connection names
		/// this probe as its Constant.
		/// </summary>
		private ConnectionViewModel Connection
		{
			get 
			{
				foreach ( ConnectionViewModel connection in Procedure.Connections ) 
				{ 
					if ( connection.Constant == this ) 
					{
						return connection; 
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Null either when no connection is found or when its sink is not an operator input.
		/// </summary>
		private ProcedureOperatorInputViewModel OperatorInput
		{
			get 
			{
				ConnectionViewModel c = Connection;
				if ( c != null ) 
				{
					ProcedureOperatorInputViewModel i = c.Sink as ProcedureOperatorInputViewModel;
					if ( i != null ) 
					{
						return i; 
					}
				}
				return null;
			}
		}

		public string ConstantValueText
		{
			get 
			{ 
				ProcedureOperatorInputViewModel opi = OperatorInput;
				if ( opi != null && opi.IsEnumeration ) 
				{
					return EnumerationViewModel.GenerateEnumText(opi);
				} 
				else
				{
					return m_Constant.Value.ToString(); 
				}
			}
		}

		public object ConstantValue
		{
			get { return m_Constant.Value; }
		}

		public int ConstantID
		{
			get { return m_ConstantID; }
		}

		public override int ProcedureElementID
		{
			get { return ConstantID; }
		}

		public override bool Stream(System.IO.BinaryReader reader)
		{
			if ( !base.Stream(reader) ) 
			{ 
				return false; 
			}

			// Reads the ID, then an int that is discarded, then the value; this order has to match
			// what the sender writes.
			m_ConstantID = reader.ReadInt32();
			reader.ReadInt32();
			m_Constant = new DataValue(reader);

			return true;
		}

		#region IPropertyValue

		public Type Type { get { return (m_Constant == null) ? null : m_Constant.Type; } }
		public DataType DataType { get { return (m_Constant == null) ? DataType.TypeUnknown : m_Constant.DataType; } }
		public object Value 
		{ 
			get { return (m_Constant == null) ? null : m_Constant.Value; }
			set
			{
				if ( m_Constant != null && value != null )
				{
					// Coerce may replace value; the type check that follows skips values that did
					// not end up as the constant's exact type.
					DataValue.Coerce(ref value, m_Constant.Type);
					if ( value.GetType() == m_Constant.Type )
					{
						// Sends when the value differs from the stored one, or when nothing has
						// been sent yet, or when the last sent copy differs; so the first
						// assignment of an unchanged value still sends once.
						if (!value.Equals(m_Constant.Value) || m_PreviousConstantValue == null || !m_PreviousConstantValue.Equals(value))
						{
							m_Constant.SetValue(value);
							m_PreviousConstantValue = new DataValue(value);
							MDataValueSet message = new MDataValueSet { Value = m_Constant };
							Send(message);
							// Marks the procedure modified and then notifies all three members
							// that read the constant.
							Procedure.NotifyContentModified();
							NPC("Value");
							NPC("ConstantValueText");
							NPC("ConstantValue");
						}
					}
				}
			}
		}

		#endregion

		protected override void OnRemoving()
		{
			base.OnRemoving();
		}
	}
}
