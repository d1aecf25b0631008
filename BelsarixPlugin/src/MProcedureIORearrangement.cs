using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Commans to rearrange IO templates within a procedure.
    /// </summary>
    public class MProcedureIORearrangement : MRemoteCommand
    {
        /// <summary>
        /// IO operation destination.
        /// </summary>
        public enum Targets : int
        {
            /// <summary>
            /// The numeric values are written to the stream as ints, so this order must match what
            /// the engine expects; reordering changes the wire format.
            /// </summary>
            Output,
            Input
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        public MProcedureIORearrangement()
        {
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="io">IO operation target.</param>
        /// <param name="new_order">The new IO index order.</param>
        public MProcedureIORearrangement(Targets io, List<int> new_order)
        {
            Target = io;
            NewOrder = new_order;
        }

        /// <summary>
        /// IO target.
        /// </summary>
        public Targets Target
        {
            get;
            private set;
        }

        /// <summary>
        /// Get the new IO index order.
        /// </summary>
        public List<int> NewOrder
        {
            get;
            private set;
        }


        // StreamedMessage

        /// <summary>
        /// Serialise the command.
        /// </summary>
        /// <param name="writer">Binary stream to serialise to.</param>
        /// <returns>True on success.</returns>
        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer)) return false;
            // Layout after the base header: target as int, element count, then each index as int;
            // a three-entry order writes 20 bytes after the header.
            int btype = (int)Target;
            writer.Write(btype);
            int count = NewOrder.Count;
            writer.Write(count);
            for (int i = 0; i < count; ++i)
            {
                writer.Write(NewOrder[i]);
            }
            return true;
        }


        // object

        /// <summary>
        /// Debug string.
        /// </summary>
        /// <returns>Debug string.</returns>
        public override string ToString()
        {
            return string.Format("Rearranging {0} to {1}",
                Target, string.Join(",", NewOrder));
        }

    }


}
