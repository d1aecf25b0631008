/*
 * A streamed message carrying one enable flag for editing, written and read as a single boolean
 * after the base message fields.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
    public class MEditingEnableMessage : StreamedMessage
    {
		public bool Enable { get; private set; }
		public MEditingEnableMessage() { }
		public MEditingEnableMessage(bool enable) { Enable = enable; }
        /// <summary>
        /// The boolean is read only when the base fields read successfully, so the field order has
        /// to match the writer below.
        /// </summary>
        protected override bool Stream(BinaryReader reader)
        {
            if (base.Stream(reader))
            {
                Enable = reader.ReadBoolean();
                return true;
            }
            return false;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            if (base.Stream(writer))
            {
                writer.Write(Enable);
                return true;
            }
            return false;
        }
    }
}
