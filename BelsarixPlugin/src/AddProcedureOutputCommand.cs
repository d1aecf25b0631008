using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Adds a procedure output; undo removes it by ID.
    /// </summary>
    public class AddProcedureOutputCommand : TargettedCompositeRemoteCommand
    {
        /// <summary>
        /// Get access to the procedure to modify.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }

        private int m_ID;

        private string m_Name;

        private DataType m_Type;

        private int m_Index;

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="id">Input ID index.</param>
        /// <param name="name">Input name.</param>
        /// <param name="type">Input type.</param>
        /// <param name="index">New order index.</param>
        public AddProcedureOutputCommand(ProcedureProbe procedure,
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
                    new MProcedureIOManagement(MProcedureIOManagement.Targets.Output,
                        m_ID, m_Name, m_Type, m_Index);
                AddRemoteCommand(add_input);

                if (Opposite == null)
                {
                    // Create a reverse command to re-move the parameter.
                    Opposite = new RemoveProcedureOutputCommand(Procedure, m_ID);
                }
                else
                {
                    // If this is a redo operation then we must re-connect
                    // the unbound OUTPUT connectors.
                    RemoveProcedureOutputCommand reverse = (RemoveProcedureOutputCommand)Opposite;
                    // Note: this is a little hacky to just take one op, this will need
                    // changing if the del command ever removes a composite.
                    var op = (from o in Procedure.Outputs
                              where o.ProcedureElementID == m_ID
                              select o).Cast<ProcedureOutputProbe>().FirstOrDefault();

                    // Re-attach
                    var cmd = new MEditProcedureConnection();
                    // A sink target of 0 with sink ID m_ID selects the procedure output as the
                    // sink.
                    cmd.SinkTargetID = 0;
                    cmd.SinkID = m_ID;
                    cmd.IsConnecting = true;
                    cmd.SourceTargetID = op.OperatorID;
                    cmd.SourceID = op.OperatorOutput;
                    AddRemoteCommand(cmd);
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
