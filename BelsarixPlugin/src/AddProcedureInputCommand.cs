using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Adds a procedure input; undo removes it by ID.
    /// </summary>
    public class AddProcedureInputCommand : TargettedCompositeRemoteCommand
    {
        /// <summary>
        /// Get access to the procedure to modify.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }

        private int m_ID;

        private int m_Index;

        private string m_Name;

        private DataType m_Type;

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="id">Input ID index.</param>
        /// <param name="name">Input name.</param>
        /// <param name="type">Input type.</param>
        /// <param name="index">New order index.</param>
        public AddProcedureInputCommand(ProcedureProbe procedure,
            int id, string name, DataType type, int index = -1)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_ID = id;
            m_Name = name;
            m_Type = type;
            m_Index = index;
        }


        // ViceCommands

        protected override bool Open()
        {
            bool ok = base.Open();
            if (ok)
            {
                // Add remote command.
                MProcedureIOManagement add_input =
                    new MProcedureIOManagement(MProcedureIOManagement.Targets.Input,
                        m_ID, m_Name, m_Type, m_Index);
                AddRemoteCommand(add_input);

                if (Opposite == null)
                {
                    // Create a reverse command to re-move the parameter.
                    Opposite = new RemoveProcedureInputCommand(Procedure, m_ID);
                }
                else
                {
                    // If this is a redo operation then we must re-connect
                    // the unbound input connectors.
                    RemoveProcedureInputCommand reverse = (RemoveProcedureInputCommand)Opposite;
                    // The IDs are read lazily from the remove command's list, so they reflect what
                    // it recorded when it ran.
                    IEnumerable<int> ids = from c in reverse.NewConstantIDs select c;
                    foreach (SinkViewModel op in Procedure.EnumerateSinks())
                    {
                        // Sinks whose recorded source is still this input ID are pointed back at
                        // the restored input.
                        if (op.IsConnectedToInput && op.SourceID == m_ID)
                        {
                            // Re-connect 
                            var cmd = new MEditProcedureConnection();
                            cmd.SinkTargetID = op.ElementID;
                            cmd.SinkID = op.ConnectionID;
                            cmd.IsConnecting = true;
                            // A source target of 0 with a source ID selects the procedure input
                            // itself, not an operator.
                            cmd.SourceTargetID = 0;
                            cmd.SourceID = m_ID;
                            AddRemoteCommand(cmd);
                        }
                    }

                    // Delete the temporary constants.
                    foreach (int id in ids)
                    {
                        // The constants that stood in for the input while it was removed are
                        // deleted after reconnection.
                        var cmd = new MDeleteProcedureConstant(id);
                        AddRemoteCommand(cmd);
                    }
                }
            }
            return ok;
        }

        protected override bool Close()
        {
            // Fields are cleared on close; the queued message already holds the values.
            m_ID = 0;
            m_Name = null;
            m_Type = 0;
            return base.Close();
        }
    }


}
