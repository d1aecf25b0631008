/*
 * A message carrying a camera's position and look direction as six floats. Camera.EndChange fills
 * and sends it, and Camera.HandleMCameraSet copies both vectors back into the camera.
 */
using System;
using System.Linq;

using System.IO;

using Sharp3D.Math.Core;
using Sharp3D.Math.Geometry3D;

using Vice.Core;

namespace Belsarix.Plugin
{
    public class MCameraSet : Vice.Core.StreamedMessage
    {
        public Sharp3D.Math.Core.Vector3F Position;

        public Sharp3D.Math.Core.Vector3F Look;

        public MCameraSet()
        {
        }

        #region Message streaming
        /// <summary>
        /// Write message data to a stream.
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        protected override bool Stream(BinaryWriter writer)
        {
            // After the base data, the order is position X, Y, Z, then look X, Y, Z. The reader
            // below must consume them in this same order, or every value shifts.
            base.Stream(writer);
            writer.Write(Position.X);
            writer.Write(Position.Y);
            writer.Write(Position.Z);
            writer.Write(Look.X);
            writer.Write(Look.Y);
            writer.Write(Look.Z);
            return true;
        }

        /// <summary>
        /// Read message data from a stream.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected override bool Stream(BinaryReader reader)
        {
            // The base result is ignored and true is returned whatever it reports.
            base.Stream(reader);
            Position.X = reader.ReadSingle();
            Position.Y = reader.ReadSingle();
            Position.Z = reader.ReadSingle();
            Look.X = reader.ReadSingle();
            Look.Y = reader.ReadSingle();
            Look.Z = reader.ReadSingle();
            return true;
        }
        #endregion
    }
}
