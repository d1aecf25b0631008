/*
 * Connects one sink of a procedure to a source, or disconnects it, and sets up the undo.
 * MEditProcedureConnection carries the sink's element and connection IDs, a connect flag and, when
 * connecting, the source pair. The constructors fill it from view models, probes or raw IDs. Open
 * picks the undo: a snapshot of the sink's current connection when a SinkViewModel is known,
 * otherwise a command rebuilt from the IDs. Execute sends the message through the target
 * procedure.
 */
using System.Linq;

using Belsarix.Net;

using Vice.Core;

namespace Belsarix.Plugin
{
	internal class MEditProcedureConnection : MRemoteCommand
	{
		public int SinkTargetID;

		public int SinkID;

		public bool IsConnecting;

		public int SourceTargetID;

		public int SourceID;


		/// <summary>
		/// Creates a command to edit a procedure connection
		/// </summary>
		public MEditProcedureConnection()
		{
		}

		public MEditProcedureConnection(int recipient_bond)
			: base(recipient_bond)
		{
		}

		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			if(!base.Stream(writer))
			{
				return false;
			}

			// Wire order is sink target, sink connection, then the flag; the source pair follows
			// only when the flag is true, so a reader must read the flag first.
			writer.Write(SinkTargetID);
			writer.Write(SinkID);
			writer.Write(IsConnecting);
			if(IsConnecting)
			{
				writer.Write(SourceTargetID);
				writer.Write(SourceID);
			}
			return true;
		}

		public override string ToString()
		{
			if(IsConnecting)
			{
				// Example: source 5:1 into sink 7:2 prints "MEditProcedureConnection connect 5:1
				// |>---|> 7:2".
				return string.Format("{0} connect {1}:{2} |>---|> {3}:{4}", GetType().Name, SourceTargetID, SourceID, SinkTargetID, SinkID);
			}
			else
			{
				return string.Format("{0} disconnect |> {1}:{2}", GetType().Name, SinkTargetID, SinkID);
			}
		}
	}



	/// <summary>
	/// Editor command to connect or disconnect a downstream connection of a procedure element
	/// </summary>
	public class EditConnectionCommand : Commands2.TargettedCommand
	{
		/// <summary>
		/// Set only by the view-model constructors; when present, Open builds the undo from the
		/// sink's live state instead of from the IDs.
		/// </summary>
		SinkViewModel m_Sink;
		/// <summary>
		/// Constant the sink was attached to before; 0 means none, and Open then builds no
		/// reconnect-to-constant undo.
		/// </summary>
		int m_OldConnectedConstantID;

		MEditProcedureConnection m_CommandMessage;

		bool IsConnecting
		{
			get
			{
				return m_CommandMessage.IsConnecting;
			}
		}

		bool IsDisconnecting
		{
			get
			{
				return !m_CommandMessage.IsConnecting;
			}
		}

		public override string ToString()
		{
			return m_CommandMessage.ToString();
		}

		#region Constructor overloads

		/// <summary>
		/// A source that is neither an operator nor an input leaves both source fields at 0.
		/// </summary>
		public EditConnectionCommand(SinkViewModel sink, SourceViewModel source)
			: base(ObjectMarshal.MarshalObject(sink.Procedure))
		{
			m_Sink = sink;

			m_CommandMessage = new MEditProcedureConnection();
			m_CommandMessage.SinkTargetID = sink.ElementID;
			m_CommandMessage.SinkID = sink.ConnectionID;
			// A null source means the sink is disconnected.
			if (source != null)
			{
				m_CommandMessage.IsConnecting = true;
				if (source.IsOperator)
				{
					m_CommandMessage.SourceTargetID = source.OperatorID;
					m_CommandMessage.SourceID = source.SourceID;
				}
				else if (source.IsInput)
				{
					// Target 0 marks a procedure input as the source.
					m_CommandMessage.SourceTargetID = 0;
					m_CommandMessage.SourceID = source.SourceID;
				}
			}
			else
			{
				m_CommandMessage.IsConnecting = false;
			}
		}


		public EditConnectionCommand(SinkViewModel sink, ProcedureConstantProbe constant)
			: this(sink, constant.ConstantID, ConnectFrom.Constant)
		{
		}


		public EditConnectionCommand(SinkViewModel sink, 
										int source_id, 
										ConnectFrom source_type
									)
			:this(sink.Procedure,
					sink.ElementID,
					sink.ConnectionID,
					source_id,
					source_type)
		{
			// Chaining leaves m_Sink unset, so it is assigned here to let Open snapshot the sink.
			m_Sink = sink;
		}

		public EditConnectionCommand(ProcedureProbe procedure,
										int sink_id,
										int sink_connection_id,
										int source_id,
										ConnectFrom source_type = ConnectFrom.Constant,
										int source_connection_id = 0, 
										int old_connected_constant_id = 0
									) 
			:base(ObjectMarshal.MarshalObject(procedure))
		{
			m_OldConnectedConstantID = old_connected_constant_id;

			m_CommandMessage = new MEditProcedureConnection();

			// common sink target
			m_CommandMessage.SinkTargetID = sink_id;
			m_CommandMessage.SinkID = sink_connection_id;

			// source parameters
			switch(source_type)
			{
				// A constant is addressed by its own ID, with source connection 0.
				case ConnectFrom.Constant:
					m_CommandMessage.SourceTargetID = source_id;
					m_CommandMessage.SourceID = 0;
					m_CommandMessage.IsConnecting = true;
					break;

				case ConnectFrom.ProcedureInput:
					m_CommandMessage.SourceTargetID = 0;
					m_CommandMessage.SourceID = source_id;
					m_CommandMessage.IsConnecting = true;
					break;

				// Only this case disconnects; the source fields are cleared and are not streamed.
				case ConnectFrom.NolongerNeeded:
					m_CommandMessage.SourceTargetID = 0;
					m_CommandMessage.SourceID = 0;
					m_CommandMessage.IsConnecting = false;
					break;

				case ConnectFrom.Operator:
					m_CommandMessage.SourceTargetID = source_id;
					m_CommandMessage.SourceID = source_connection_id;
					m_CommandMessage.IsConnecting = true;
					break;
			}

		}

		/// <summary>
		/// Builds a command that recreates the sink's current connection, which Open uses as the
		/// undo of a view-model edit.
		/// </summary>
		public EditConnectionCommand(SinkViewModel current_connection)
			:base(ObjectMarshal.MarshalObject(current_connection.Procedure))
		{
			m_Sink = current_connection;

			m_CommandMessage = new MEditProcedureConnection();

			// common sink target
			m_CommandMessage.SinkTargetID = current_connection.ElementID;
			m_CommandMessage.SinkID = current_connection.ConnectionID;
			m_CommandMessage.IsConnecting = true;

			// connection based variants
			if (current_connection.IsConnectedToOperator)
			{
				m_CommandMessage.SourceTargetID = current_connection.OperatorID;
				m_CommandMessage.SourceID = current_connection.SourceID;
			}
			else if (current_connection.IsConnectedToInput)
			{
				m_CommandMessage.SourceTargetID = 0;
				m_CommandMessage.SourceID = current_connection.SourceID;
			}
			else if(current_connection.IsConnectedToConstant)
			{
				m_CommandMessage.SourceTargetID = current_connection.ConstantInstance.ConstantID;
				m_CommandMessage.SourceID = 0;
			}
			else
			{
				//disconnect, no additional detail required
				m_CommandMessage.IsConnecting = false;
			}
			
		}


		/// <summary>
		/// Chooses how the constructor fills the source fields; NolongerNeeded turns the command
		/// into a disconnect.
		/// </summary>
		public enum ConnectFrom
		{
			Constant,
			ProcedureInput,
			NolongerNeeded,
			Operator,
		}



		/// <summary>
		/// Targets a procedure output by passing sink element 0 and the output's ID as the sink
		/// connection.
		/// </summary>
		public EditConnectionCommand(int sink_procedure_output_id, 
										SourceViewModel source
									)
			:this(0, sink_procedure_output_id, source)
		{
		}

		public EditConnectionCommand(int sink_operator_id, int sink_operator_input_id, 
										SourceViewModel source
									)
			:base(ObjectMarshal.MarshalObject(source.Procedure))
		{
			m_CommandMessage = new MEditProcedureConnection();

			m_CommandMessage.SinkTargetID = sink_operator_id;
			m_CommandMessage.SinkID = sink_operator_input_id;
			m_CommandMessage.IsConnecting = true;
			
			// source is an operator output
			m_CommandMessage.SourceTargetID = source.OperatorID;
			m_CommandMessage.SourceID = source.SourceID;
		}

		#endregion


		protected override bool Open()
		{
			var success = base.Open();
			if (success)
			{
				if (Opposite == null)
				{
					if(m_Sink != null)
					{
						// capture command parameters so we can put things back
						Opposite = new EditConnectionCommand(m_Sink);
					}
					else
					{
						var procedure = GetTargets<ProcedureProbe>().FirstOrDefault();
						// A known former constant means the undo reconnects the sink to it.
						if (IsConnecting && m_OldConnectedConstantID != 0)
						{
							Opposite = new EditConnectionCommand(procedure, m_CommandMessage.SinkTargetID, m_CommandMessage.SinkID, m_OldConnectedConstantID, ConnectFrom.Constant);
						}
						else
						{
							var opobject = procedure.Operators.OfType<ProcedureOperatorProbe>()
													.Where(po => po.ProcedureElementID == m_CommandMessage.SinkTargetID)
													.FirstOrDefault();

							// When no operator has this element ID, or it has no input with the
							// sink connection ID, the undo disconnects the sink; if that input
							// does exist, the undo does nothing.
							if(opobject == null 
								|| !opobject.Inputs.Any(poivm => poivm.ConnectionID == m_CommandMessage.SinkID))
							{
								Opposite = new EditConnectionCommand(procedure, m_CommandMessage.SinkTargetID, m_CommandMessage.SinkID, 0, ConnectFrom.NolongerNeeded);
							}
							else
							{
								Opposite = new Commands2.DoNothing(this);
							}
						}
					}
				}
			}
			return success;
		}


		protected override bool Close()
		{
			return base.Close();
		}


		protected override bool Execute()
		{
			bool success = GetTargets<ProcedureProbe>().First().SendCommand(m_CommandMessage);

			// base.Execute runs only when SendCommand reports success, through the short-circuit
			// &&.
			success = success && base.Execute();

			return success;
		}
	}
}
