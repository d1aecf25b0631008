/*
 * Defines a universe entity, a message carrying a set of procedure closures, and a render layer
 * that sends that message. UniverseLayer.SetClosures copies the given closures into an MClosureSet
 * and sends it across the bond.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
    #region Classes

    #region Universe class

    public class Universe : Entity
    {
        /// <summary>
        /// The universe writes no data and reports success.
        /// </summary>
        public override bool Stream(BinaryWriter writer)
        {
            return true;
        }
    }

    public class MClosureSet : StreamedMessage
    {
        List<ProcedureClosure> Closures;

        public MClosureSet()
        {
        }

        /// <summary>
        /// The closures are copied into a new list, so later changes to the source do not alter the
        /// message. The parameterless constructor leaves Closures null.
        /// </summary>
        public MClosureSet(IEnumerable<ProcedureClosure> closures)
        {
            Closures = new List<ProcedureClosure>();
            Closures.AddRange(closures);
        }
        
        protected override bool Stream(System.IO.BinaryWriter writer)
        {
            // Writes the count, then each closure, and the base fields last; a reader must follow
            // the same order.
            writer.Write(Closures.Count);

            foreach (ProcedureClosure c in Closures)
                c.Stream(writer);
            
            return base.Stream(writer);
        }
    }

    #endregion


    #region UniverseLayer class

    public class UniverseLayer : RenderLayer
    {
        public UniverseLayer()
        {
        }

        public UniverseLayer(Camera camera)
            : base(camera)
        {
        }

        public void SetClosures(IEnumerable<ProcedureClosure> closures)
        {
            Send(new MClosureSet(closures));
        }
    }

    #endregion

    #endregion
}
