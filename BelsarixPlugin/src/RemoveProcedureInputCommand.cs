using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Removes a procedure input, first rebinding every connected sink to a new constant that holds
    /// its old value.
    /// </summary>
    public class RemoveProcedureInputCommand : TargettedCompositeRemoteCommand
    {
        /// <summary>
        /// Get access to the procedure to modify.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }

        private int m_ID;

        private ProcedureInputProbe m_Input;

        /// <summary>
        /// Maintains a list of IDs for new constants after the input is removed.
        /// </summary>
        private List<int> m_NewConstantIDs = new List<int>();

        public IEnumerable<int> NewConstantIDs
        {
            get { return m_NewConstantIDs; }
        }

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="id">Input ID index.</param>
        public RemoveProcedureInputCommand(ProcedureProbe procedure, int id)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_ID = id;
        }

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="input">Input view model.</param>
        public RemoveProcedureInputCommand(ProcedureProbe procedure,
            ProcedureInputProbe input)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_Input = input;
        }

        /// <summary>
        /// Create reverse operation if need be.
        /// </summary>
        protected override bool Open()
        {
            bool ok = base.Open();
            if (ok)
            {
                // Chooses the view model's connection ID when one was given, otherwise the bare
                // ID.
                int connector_id = m_Input != null ? m_Input.ConnectionID : m_ID;
                if (Opposite == null)
                {
                    // Create reverse operation.
                    Opposite = new AddProcedureInputCommand(
                        Procedure, m_Input.ConnectionID,
                        m_Input.Name, m_Input.DataType, m_Input.Index);
                }

                // Ensure any inputs that point at this parameter are nerfed...
                foreach(SinkViewModel op in Procedure.EnumerateSinks())
                {
                    if(op.IsConnectedToInput && op.SourceID == connector_id)
                    {
                        // Backup this input.
                        DataValue old_data = (DataValue)op.OldConstantValue.Clone();

                        // Clear the input's connection.
                        int new_constant_id = Procedure.Constants.GenerateNewID();

                        // Add a new constant.
                        var add_constant = new MAddProcedureConstant(new_constant_id, old_data);

                        AddRemoteCommand(add_constant);

                        // Recorded so a redo of the add command can delete these constants.
                        m_NewConstantIDs.Add(new_constant_id);

                        // Connect the out input to the new constant.
                        var connect = new MEditProcedureConnection();
                        connect.SinkTargetID = op.ElementID;
                        connect.SinkID = op.ConnectionID;
                        connect.IsConnecting = true;
                        // The constant is the source element; source ID 0 takes its only output.
                        connect.SourceTargetID = new_constant_id;
                        connect.SourceID = 0;
                        AddRemoteCommand(connect);
                    }
                }

                // Add remote command.
                MProcedureIOManagement remove_input =
                    new MProcedureIOManagement(MProcedureIOManagement.Targets.Input,
                        connector_id);
                // The input is removed last, after every sink that used it has been rebound.
                AddRemoteCommand(remove_input);
            }
            return ok;
        }


        protected override bool Close()
        {
            // Cleared after the messages are queued; the reverse command holds the details it
            // needs.
            m_Input = null;
            m_ID = 0;
            return base.Close();
        }
    }


}
