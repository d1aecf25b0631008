using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Sends a new ordering of inputs or outputs to the engine; undo replays the ordering captured
    /// from the current elements when first opened.
    /// </summary>
    public abstract class RearrangeProcedureIOCommand : TargettedCompositeRemoteCommand
    {
        /// <summary>
        /// New order of IO templates.
        /// </summary>
        private List<int> m_NewIO;

        /// <summary>
        /// Get access to the procedure to modify.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }

        /// <summary>
        /// Get collection of elements, corresponds to the operator instance IO templates.
        /// </summary>
        protected abstract ProcedureElementsProbe Elements
        {
            get;
        }

        /// <summary>
        /// Target direction, either Input or Output.
        /// </summary>
        protected abstract MProcedureIORearrangement.Targets TargetDirection
        {
            get;
        }

        /// <summary>
        /// Command constructor.
        /// </summary>
        /// <param name="procedure">Procedure view model.</param>
        /// <param name="new_io">The new IO index order.</param>
        public RearrangeProcedureIOCommand(ProcedureProbe procedure, List<int> new_io)
            : base(ObjectMarshal.MarshalObject(procedure))
        {
            m_NewIO = new_io;
        }


        // ViceCommands

        protected override bool Open()
        {
            bool ok = base.Open();
            if (ok)
            {
                // Add remote command.
                MProcedureIORearrangement rearrange =
                    new MProcedureIORearrangement(TargetDirection, m_NewIO);
                // The message is queued here and only sent when the composite command executes.
                AddRemoteCommand(rearrange);

                if (Opposite == null)
                {
                    // Initialise command to undo.
                    List<int> old_io =
                        (from e in Elements
                         select e.ProcedureElementID).ToList();

                    // The undo is built by reflection from the runtime type, so every subclass
                    // must declare a public (ProcedureProbe, List<int>) constructor or this call
                    // fails on null.
                    Opposite = (Commands2.Command)GetType().GetConstructor(
                        new Type[]
                        {
                            typeof(ProcedureProbe),
                            typeof(List<int>)
                        }).Invoke(new object[]{Procedure, old_io});
                }
            }
            return ok;
        }

        protected override bool Close()
        {
            return base.Close();
        }

        public override string ToString()
        {
            return string.Format("Rearranging {0} to {1}",
                TargetDirection, string.Join(",", m_NewIO));
        }

    }


}
