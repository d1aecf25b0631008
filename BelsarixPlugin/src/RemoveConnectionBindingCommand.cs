/*
 * Undoable command that removes the binding of one operator instance input by sending a prepared
 * MRemoveConnectionBinding message to the targeted operator probe when executed; its undo command
 * is a DoNothing.
 */
using System.Linq;

using Vice.Core;

using Commands2;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Removes the connection binding of an operator instance input.
    /// </summary>
    public class RemoveConnectionBindingCommand : TargettedCommand
    {
        public RemoveConnectionBindingCommand(ProcedureOperatorInputViewModel operator_instance_input)
            : base(ObjectMarshal.MarshalObject(operator_instance_input.OperatorInstance))
        {
            int ID = operator_instance_input.ConnectionID;
            // The message is built once here, so the connection ID is captured at construction
            // rather than at execution.
            m_CommandMessage = new MRemoveConnectionBinding(operator_instance_input.OperatorInstance, ID);
        }

        /// <summary>
        /// Command message.
        /// </summary>
        private MRemoveConnectionBinding m_CommandMessage;

        // ViceCommand
            
        protected override bool Open()
        {
            bool ok = base.Open();
            // Checking Opposite keeps a later Open from replacing an undo command that already
            // exists.
            if (ok && Opposite == null)
            {
                // The opposite is a null operation.
                Opposite = new DoNothing(this);
            }

            return ok;
        }

        protected override bool Close()
        {
            return base.Close();
        }

        protected override bool Execute()
        {
            // Short-circuits: if the send fails, base.Execute is skipped and the command reports
            // failure.
            return 
                GetTargets<ProcedureOperatorProbe>().First().SendCommand(m_CommandMessage) && 
                base.Execute();
        }
    }
}
