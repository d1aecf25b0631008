using System;
using System.Collections.Generic;
using System.Linq;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// A composite command that sends the add-operator message, and optionally constant and
	/// connection messages, as a single undoable step.
	/// </summary>
	public class AddOperatorToProcedureCommand : TargettedCompositeRemoteCommand
	{
		// The operator type we wish to add
		private OperatorProbeBase m_OperatorType;
		// ... or the full operator instance we wish to add
		private ProcedureOperatorProbe m_OperatorInstance;

		// Don't connect
		private bool m_NoConnections;

		/// <summary>
		///  Convenience property for getting the target procedure
		/// </summary>
		protected ProcedureProbe Procedure { get { return GetTargets<ProcedureProbe>().FirstOrDefault(); } }
		/// <summary>
		/// Convenience property for getting the operator type we wish to add
		/// </summary>
		protected OperatorProbeBase OperatorType { get { return m_OperatorType; } }
		/// <summary>
		/// Convenience property for getting the operator instance we wish to add
		/// </summary>
		protected ProcedureOperatorProbe OperatorInstance { get { return m_OperatorInstance; } }

		// Behaviour
		public bool IsAddingNewOperator { get { return m_OperatorType != null; } }
		public bool IsReAddingOldOperator { get { return m_OperatorInstance != null; } }
		public bool IsWithConnections { get { return !m_NoConnections; } }

		// The ID of the newly-allocated operator
		public int OperatorID { get; protected set; }
		// The IDs of any constants created
		public IEnumerable<int> NewConstantIDs { get { return m_NewConstantIDs; } }
		List<int> m_NewConstantIDs = new List<int>();

		/// <summary>
		///  Values for input constants indexed by construct input id.
		/// </summary>
		private Dictionary<int, DataValue> m_ExplicitInputValues = new Dictionary<int, DataValue>();

		/// <summary>
		///  Constructor for a completely new operator
		/// </summary>
		public AddOperatorToProcedureCommand(ProcedureProbe procedure, OperatorProbeBase op, bool no_connections = false)
			: base(ObjectMarshal.MarshalObject(procedure))
		{
			m_OperatorType = op;
			m_NoConnections = no_connections;
			// The operator id is allocated when the command is constructed, so callers can read
			// OperatorID before the command opens.
			OperatorID = Procedure.Operators.GenerateNewID();
		}

		/// <summary>
		///  Constructor for constructing multiple instances of the operator in the same command (can allocate IDs in advance)
		/// </summary>
		public AddOperatorToProcedureCommand(IEnumerable<IInterfaceMarshal> procedure, OperatorProbeBase op, bool no_connections = false)
			: base(procedure)
		{
			m_OperatorType = op;
			m_NoConnections = no_connections;
			OperatorID = Procedure.Operators.GenerateNewID();
		}

		/// <summary>
		///  Constructor for a revived operator (e.g. from undo) - will reestablish connections exactly as before
		/// </summary>
		public AddOperatorToProcedureCommand(IEnumerable<IInterfaceMarshal> procedure, ProcedureOperatorProbe proc_op, bool no_connections = false)
			: base(procedure)
		{
			m_OperatorInstance = proc_op;
			m_NoConnections = no_connections;
		}

		public void SetInitialInputValue(int input_id, DataValue value)
		{
			// A later call for the same input replaces the earlier value.
			m_ExplicitInputValues[input_id] = value;
		}

		protected override bool Open()
		{
			bool success = base.Open();
			if (success)
			{
				if (IsAddingNewOperator)
				{
					// The operator has to be added before its constants and connections, because
					// those connections refer to its id.
					var add_new_op_cmd = new MAddProcedureOperator(OperatorType.OperatorTypeID, OperatorID);
					AddRemoteCommand(add_new_op_cmd);

					List<int> constant_ids = null;
					// Only attempt connections if requested, otherwise just create the operator alone
					if (IsWithConnections)
					{
						// For all the inputs on the operator being added
						for (int op_input = 0; op_input < OperatorType.InputCount; ++op_input)
						{
							int op_input_id = OperatorType.GetInputID(op_input);
							var op_input_descriptor = OperatorType.GetInputDescriptor(op_input_id);
							DataValue constant_value = null;
							if (m_ExplicitInputValues.ContainsKey(op_input_id))
							{
								constant_value = m_ExplicitInputValues[op_input_id];
								// An explicit value has to match the input's data type exactly,
								// otherwise opening the command throws.
								if (constant_value.DataType != op_input_descriptor.DataType)
								{
									throw new InvalidOperationException("Attempt to explicitly init operator input of type " + op_input_descriptor.DataType + " with data of type " + constant_value.DataType);
								}
							}
							else
							{
								constant_value = op_input_descriptor.CreateDefaultValue();
							}


							// Add constant
							int constant_id = Procedure.Constants.GenerateNewID();
							var add_constant_cmd = new MAddProcedureConstant(constant_id, constant_value);
							AddRemoteCommand(add_constant_cmd);

							if (constant_ids == null)
							{
								constant_ids = new List<int>();
							}
							constant_ids.Add(constant_id);
							m_NewConstantIDs.Add(constant_id);
							
							// Add connection
							var connect_input_cmd = new MEditProcedureConnection();
							connect_input_cmd.SinkTargetID = OperatorID;
							connect_input_cmd.SinkID = op_input_id;
							connect_input_cmd.IsConnecting = true;
							connect_input_cmd.SourceTargetID = constant_id;
							// Constants have only one output, and its index is 0.
							connect_input_cmd.SourceID = 0;
							AddRemoteCommand(connect_input_cmd);
						}
					}

					// Make an automatic "undo" command for newly added operators
					if (constant_ids != null)
					{
						Opposite = new DeleteOperatorFromProcedureCommand(Procedure, OperatorID, constant_ids);
					}
					else
					{
						Opposite = new DeleteOperatorFromProcedureCommand(Procedure, OperatorID, true);
					}
				}
				else
				{
					// The new operator's id
					OperatorID = OperatorInstance.OperatorID;
					var add_this_op_cmd = new MAddProcedureOperator(OperatorInstance.Operator.OperatorTypeID, OperatorID);
					AddRemoteCommand(add_this_op_cmd);

					// ... with connections
					if (IsWithConnections)
					{
						// Make connections from me
						foreach (var connection in OperatorInstance.Connections)
						{
							// Constant connection, or operator/procedure input connection
							if (connection.IsConstantConnection)
							{
								int sink_input = connection.Input;
								int constant_id = connection.Constant;

								// ... Find the existing constant if any
								DataValue constant_value = null;
								// The value is cloned so the re-added constant does not share its
								// DataValue with the old probe.
								var procedure_constant = Procedure.Constants.Cast<ProcedureConstantProbe>().Where(pc => pc.ConstantID == constant_id).FirstOrDefault();
								if (procedure_constant != null)
								{
									constant_value = (DataValue) (procedure_constant.Constant.Clone());
								}
								else
								{
									// Or make a default one
									constant_value = OperatorInstance.Operator.GetInputDescriptor(sink_input).CreateDefaultValue();
								}

								// Re-add constant
								var add_constant_cmd = new MAddProcedureConstant(constant_id, constant_value);
								AddRemoteCommand(add_constant_cmd);
								// Record created constant
								m_NewConstantIDs.Add(constant_id);

								// Add connection
								var connect_input_cmd = new MEditProcedureConnection();
								connect_input_cmd.SinkTargetID = OperatorID;
								connect_input_cmd.SinkID = sink_input;
								connect_input_cmd.IsConnecting = true;
								connect_input_cmd.SourceTargetID = constant_id;
								connect_input_cmd.SourceID = 0; //!< Constants are always output 0
								AddRemoteCommand(connect_input_cmd);
							}
							else
							{
								var connect_input_cmd = new MEditProcedureConnection();
								connect_input_cmd.SinkTargetID = OperatorID;
								connect_input_cmd.SinkID = connection.Input;
								connect_input_cmd.IsConnecting = true;
								connect_input_cmd.SourceTargetID = connection.Operator;
								// if it's an input connection, then do the right thing
								connect_input_cmd.SourceID = (connection.IsProcedureInputconnection) ? connection.ProcedureInput : connection.Output;
								AddRemoteCommand(connect_input_cmd);
							}
						}

						// Make connections to me
						{
							int myid = OperatorInstance.OperatorID;
							foreach (var output in OperatorInstance.Outputs)
							{
								int cid = output.ConnectionID;

								// Every sink still recorded as reading this output of this
								// operator gets reconnected to it.
								foreach (var sink in Procedure.EnumerateSinks())
								{
									if (sink.IsConnectedToOperator && sink.OperatorID == myid && sink.SourceID == cid)
									{
										var connect_cmd = new MEditProcedureConnection();
										connect_cmd.IsConnecting = true;
										connect_cmd.SinkTargetID = sink.ElementID;
										connect_cmd.SinkID = sink.ConnectionID;

										connect_cmd.SourceTargetID = myid;
										connect_cmd.SourceID = cid;
										AddRemoteCommand(connect_cmd);
									}
								}
							}
						}
					}
				}
			}			
			return success;
		}

		protected override bool Close()
		{
			// Probe references are dropped when the command closes, and Open can no longer rebuild
			// its messages after that.
			m_OperatorType = null;
			m_OperatorInstance = null;
			return base.Close();
		}
	}
}
