/*
 * Message that sends an operator instance input ID to a remote recipient so that input's binding
 * is removed; the operator probe is held only for the debug string.
 */
using System.IO;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// A command to remove the binding of an operator instance input.
    /// </summary>
    class MRemoveConnectionBinding : MRemoteCommand
    {

        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoveConnectionBinding()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoveConnectionBinding(ProcedureOperatorProbe operator_instance, int intput_id)
        {
            m_OperatorInstance = operator_instance;
            InputID = intput_id;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoveConnectionBinding(int recipient_bond)
            : base(recipient_bond)
        {
        }

        ProcedureOperatorProbe m_OperatorInstance;
        public int InputID;
        

        #region Remote Command 
        /// <summary>
        /// Writes the recipient bond and boundary IDs through the base class, then the input ID;
        /// the operator instance itself is not streamed.
        /// </summary>
        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer)) return false;
            writer.Write(InputID);
            return true;
        }

        public override string ToString()
        {
            // The operator text comes from the probe passed to the two-argument constructor.
            return string.Format("{0} removing input binding |> {1} of operator instance {2}",
                GetType().Name, InputID, m_OperatorInstance.ToString());
        }
        #endregion

    }
}
