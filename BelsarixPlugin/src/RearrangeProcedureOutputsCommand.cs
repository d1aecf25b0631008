/*
 * Rearranges a procedure's output templates by giving the base command the outputs collection and
 * the Output direction; the base class builds the rearrangement message and the undo command.
 */
using System.Collections.Generic;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// The base class builds its undo command by reflection on a (ProcedureProbe, List&lt;int&gt;)
    /// constructor, so this class must keep that constructor signature.
    /// </summary>
    public class RearrangeProcedureOutputsCommand : RearrangeProcedureIOCommand
    {

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="new_io">The new IO index order.</param>
        public RearrangeProcedureOutputsCommand(ProcedureProbe procedure, List<int> new_io)
            : base(procedure, new_io)
        {
        }

        protected override ProcedureElementsProbe Elements
        {
            get { return Procedure.Outputs; }
        }

        protected override MProcedureIORearrangement.Targets TargetDirection
        {
            get { return MProcedureIORearrangement.Targets.Output; }
        }

    }


}
