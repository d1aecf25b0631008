/*
 * Rearranges a procedure's input templates; the base command sends the new order and captures the
 * current element IDs for undo, while this class only supplies the inputs collection and the Input
 * direction.
 */
using System.Collections.Generic;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    public class RearrangeProcedureInputsCommand : RearrangeProcedureIOCommand
    {

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="new_io">The new IO index order.</param>
        public RearrangeProcedureInputsCommand(ProcedureProbe procedure, List<int> new_io)
            : base(procedure, new_io)
        {
        }

        /// <summary>
        /// The base class reads this in Open, before the message is sent, so it gives the order to
        /// restore on undo.
        /// </summary>
        protected override ProcedureElementsProbe Elements
        {
            get { return Procedure.Inputs; }
        }

        protected override MProcedureIORearrangement.Targets TargetDirection
        {
            get { return MProcedureIORearrangement.Targets.Input; }
        }

    }


}
