using System.Collections.Generic;
using System.Linq;

using Belsarix.Net;

using Vice.Core;
using System.IO;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Reports the deletion of an operator from a procedure
	/// </summary>
	internal class MDeleteProcedureOperator : MRemoteCommand
	{
		/// <summary>
		/// Get the identity of the operator to remove
		/// </summary>
		public int OperatorID
		{
			get;
			private set;
		}


		/// <summary>
		/// Create a command for a subject-procedure to remove an operator
		/// </summary>
		/// <param name="id">The identity number of the operator</param>
		public MDeleteProcedureOperator()
		{

		}

		public MDeleteProcedureOperator(int id)
		{
			OperatorID = id;
		}

		public MDeleteProcedureOperator(int recipient_bond, int id)
			: base(recipient_bond)
		{
			OperatorID = id;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if(!base.Stream(writer))
			{
				return false;
			}
			writer.Write(OperatorID);
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0} OperatorID {1}", GetType().Name, OperatorID);
		}
	}


	public class DeleteOperatorFromProcedureCommand : TargettedCompositeRemoteCommand
	{
		ProcedureOperatorProbe m_OperatorInstance;
		int m_OperatorID;
		bool m_NoConnections;


		protected ProcedureProbe Procedure
		{
			get
			{
				return GetTargets<ProcedureProbe>().FirstOrDefault();
			}
		}


		protected ProcedureOperatorProbe Operator
		{
			get
			{
				return m_OperatorInstance;
			}
		}


		protected int OperatorID
		{
			get
			{
				if(m_OperatorInstance == null)
				{
					//deleting an operator that has not been instantiated
					return m_OperatorID;
				}
				else
				{
					//deleting an existing operator
					return m_OperatorInstance.OperatorID;
				}
			}
		}

		public bool IsDeletingExistingOperator
		{
			get
			{
				return m_OperatorInstance != null;
			}
		}


		public bool IsDeletingNewOperator
		{
			get
			{
				return m_OperatorInstance == null;
			}
		}


		public IEnumerable<int> NewConstantIDs
		{
			get
			{
				return m_NewConstantIDs;
			}
		}


		public bool IsWithConnections
		{
			get
			{
				return !m_NoConnections;
			}
		}



		List<int> m_NewConstantIDs = new List<int>();

		public DeleteOperatorFromProcedureCommand(ProcedureProbe procedure, int operator_instance_id, bool no_connections = false)
			: base(ObjectMarshal.MarshalObject(procedure))
		{
			m_OperatorID = operator_instance_id;
			m_NoConnections = no_connections;
		}

		public DeleteOperatorFromProcedureCommand(ProcedureProbe procedure, int operator_instance_id, List<int> constant_ids_to_remove_too)
			: base(ObjectMarshal.MarshalObject(procedure))
		{
			m_OperatorID = operator_instance_id;
			m_NoConnections = true;
			m_NewConstantIDs.AddRange(constant_ids_to_remove_too);
		}

		public DeleteOperatorFromProcedureCommand(IEnumerable<IInterfaceMarshal> marshalled_procedure, int operator_instance_id, bool no_connections = false)
			: base(marshalled_procedure)
		{
			m_OperatorID = operator_instance_id;
			m_NoConnections = no_connections;
		}

		public DeleteOperatorFromProcedureCommand(ProcedureProbe procedure, ProcedureOperatorProbe operator_instance, bool no_connections = false)
			: base(ObjectMarshal.MarshalObject(procedure))
		{
			m_OperatorInstance = operator_instance;
			m_NoConnections = no_connections;
		}

		protected override bool Open()
		{
			var success = base.Open();

			if (success)
			{
				if (Opposite == null)
				{
					var operator_id = OperatorID;
					Opposite = new AddOperatorToProcedureCommand(GetMarshalledTargets(), Operator, m_NoConnections);
					
					var cmd = new MDeleteProcedureOperator(operator_id);
					AddRemoteCommand(cmd);

					if(IsWithConnections)
					{
						foreach (var input in Operator.Inputs)
						{
							if (input.IsConnectedToConstant)
							{
								// utilise connected constant

								var cmdc = new MDeleteProcedureConstant(input.ConstantInstance.ConstantID);
								// automatically deletes the attached connection
								AddRemoteCommand(cmdc);
							}
						}

						foreach (var output in Operator.Outputs)
						{
							var cid = output.ConnectionID;

							// restore any probe sinks reading this output
							foreach(var sink in Procedure.EnumerateSinks())
							{
								if(sink.IsConnectedToOperator
									&& sink.OperatorID == operator_id
									&& sink.SourceID == cid)
								{
									// add a new constant to plug the sink
									var value = (DataValue)sink.OldConstantValue.Clone();
									var constant_id = Procedure.Constants.GenerateNewID();
									var constant_message = new MAddProcedureConstant(constant_id, value);
									AddRemoteCommand(constant_message);
									m_NewConstantIDs.Add(constant_id);

									// connect the sink to the constant
									var connect_message = new MEditProcedureConnection()
									{
										SinkTargetID = sink.ElementID,
										SinkID = sink.ConnectionID,
										IsConnecting = true,
										SourceTargetID = constant_id,
										SourceID = 0,
									};
									AddRemoteCommand(connect_message);
								}
							}
						}
					}
				}
				else
				{
					//set up the delete or else will be lost due to remotecommands having separate ids
					var cmd = new MDeleteProcedureOperator(OperatorID);
					AddRemoteCommand(cmd);

					var constants = new List<int>();

					if(IsWithConnections)
					{
						// constants that were generated were stored in opposite on proper execution
						var open_add = (AddOperatorToProcedureCommand)Opposite;
						constants.AddRange(open_add.NewConstantIDs);
					}
					else
					{
						// constants that the user specified
						constants.AddRange(m_NewConstantIDs);
					}

					foreach (int input_id in constants)
					{
						var cmdc = new MDeleteProcedureConstant(input_id);
						AddRemoteCommand(cmdc);
					}
				}
			}
			return success;
		}


		protected override bool Close()
		{
			//	unload the operator, we no-longer need it
			m_OperatorInstance = null;
			m_OperatorID = 0;

			return base.Close();
		}
	}
}
