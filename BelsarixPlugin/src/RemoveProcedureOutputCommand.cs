using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Removes a procedure output; undo adds it back with its name, type and index.
    /// </summary>
    public class RemoveProcedureOutputCommand : TargettedCompositeRemoteCommand
    {
        /// <summary>
        /// Get access to the procedure to modify.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }

        private int m_ID;

        private ProcedureOutputProbe m_Output;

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
        public RemoveProcedureOutputCommand(ProcedureProbe procedure, int id)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_ID = id;
        }

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="output">Output view model.</param>
        public RemoveProcedureOutputCommand(ProcedureProbe procedure,
            ProcedureOutputProbe output)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_Output = output;
        }

        /// <summary>
        /// Add a remote message.
        /// </summary>
        protected override bool Open()
        {
            bool ok = base.Open();
            if (ok)
            {
                // Chooses the view model's connection ID when one was given, otherwise the bare
                // ID.
                int connector_id = m_Output != null ? m_Output.ConnectionID : m_ID;
                if (Opposite == null)
                {
                    // Create reverse operation.
                    Opposite = new AddProcedureOutputCommand(
                        Procedure, m_Output.ConnectionID,
                        m_Output.Name, m_Output.DataType, m_Output.Index);
                }

                // Add remote command.
                MProcedureIOManagement add_input =
                    new MProcedureIOManagement(MProcedureIOManagement.Targets.Output,
                        connector_id);
                AddRemoteCommand(add_input);
            }
            return ok;
        }

        protected override bool Close()
        {
            // Cleared after the message is queued; the reverse command holds what it needs.
            m_Output = null;
            m_ID = 0;
            return base.Close();
        }
    }


}
