/*
 * Base view model for a procedure sink, which can be connected to an input, a constant or an
 * operator output, and which also serves as an IIODescriptor. Subclasses supply the raw connection
 * facts. This class resolves them to the actual operator or constant in the procedure and raises
 * change notices for all of them at once. It also remembers the last constant value seen, starting
 * from a default supplied by the subclass.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Belsarix.Net;
using Vice.Core;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
	public abstract class SinkViewModel : ConnectionPointViewModel, IIODescriptor
	{
		private DataValue m_OldConstantValue;
		protected DataValue m_PreviousConstantValue;

		// Connection Info
		public abstract bool IsConnected { get; }
		public abstract bool IsConnectedToInput { get; }
		public abstract bool IsConnectedToConstant { get; }
		public abstract bool IsConnectedToOperator { get; }
		public abstract int OperatorID { get; }
		public abstract int SourceID { get; }
		/// <summary>
		/// Filled lazily from GetDefaultValue on first read, and replaced afterwards by
		/// NotifyConstantValue.
		/// </summary>
		public DataValue OldConstantValue { get { if (m_OldConstantValue == null) { m_OldConstantValue = GetDefaultValue(); } return m_OldConstantValue; } }
		protected abstract DataValue GetDefaultValue();

		public abstract int ElementID { get; }
		public abstract int ConnectionID { get; }

		public virtual DataType DataType { get { throw new NotImplementedException(); } }
		public virtual string Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public virtual string Description { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public virtual DataValue CreateDefaultValue() { throw new NotImplementedException(); }
		public virtual OperatorMetadata Metadata { get { return null; } }
		public virtual OperatorConnection Connection { get { return null; } }

		public OperatorProbeBase OperatorDescriptor 
		{ 
			get 
			{ 
				// Finds the operator whose OperatorID matches and returns its definition; returns
				// null when the sink is not connected to an operator.
				if (IsConnectedToOperator) 
					return Procedure.Operators.Cast<ProcedureOperatorProbe>().Where(o => o.OperatorID == OperatorID).FirstOrDefault().Operator; return null; 
			} 
		}
		/// <summary>
		/// Matches the constant by SourceID; the result is null when the sink is not connected to a
		/// constant or no constant matches.
		/// </summary>
		public ProcedureConstantProbe ConstantInstance { get { if (IsConnectedToConstant) { int constant_id = SourceID; return Procedure.Constants.Cast<ProcedureConstantProbe>().Where(c => c.ConstantID == constant_id).FirstOrDefault(); } return null; } }

		/// <summary>
		/// Every derived connection property is raised, since a single connection edit can change
		/// any of them.
		/// </summary>
		public virtual void NotifyConnectionChanged()
		{
			NPC("IsConnected");
			NPC("IsConnectedToInput");
			NPC("IsConnectedToConstant");
			NPC("IsConnectedToOperator");
			NPC("OperatorID");
			NPC("SourceID");
			NPC("OperatorDescriptor");
			NPC("ConstantInstance");
		}
		public void NotifyConstantValue(ProcedureConstantProbe constant)
		{
			m_OldConstantValue = constant.Constant;
		}
	}
}
