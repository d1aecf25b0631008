/*
 * Message that carries one file path, which its writer sends as a single length-prefixed string.
 */
using System.IO;

using Sharp3D.Math.Core;
using Sharp3D.Math;

namespace Vice.Core
{
    public class MDebugDumpBondGraph
        : StreamedMessage
    {
        private string m_FilePath;

        public MDebugDumpBondGraph()
        {

        }

        public MDebugDumpBondGraph(string filepath)
        {
            m_FilePath = filepath;
        }

        #region Overrides

        /// <summary>
        /// Only the path is written; the parameterless constructor leaves it unset.
        /// </summary>
        protected override bool Stream(System.IO.BinaryWriter writer)
        {
            writer.Write(m_FilePath);
            return true;
        }

        public override string ToString()
        {
            return "Dump graph to file = " + m_FilePath;
        }
        #endregion
    }
}
