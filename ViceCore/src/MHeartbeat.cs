/*
 * Heartbeat message carrying a counter and a ping flag, streamed after the base fields as a 32-bit
 * Count then a boolean Ping and read back in the same order.
 */
using System.IO;

namespace Vice.Core
{
    public class MHeartbeat
        : StreamedMessage
    {
        public int Count;
        public bool Ping;

        public MHeartbeat() { }
        /// <summary>
        /// Only this constructor sets Ping; the parameterless one leaves it false, which ToString
        /// reports as Pong.
        /// </summary>
        public MHeartbeat(int count)
        {
            Count = count;
            Ping = true;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            base.Stream(writer);

            writer.Write(Count);
            writer.Write(Ping);
            return true;
        }

        protected override bool Stream(BinaryReader reader)
        {
            base.Stream(reader);
            Count = reader.ReadInt32();
            Ping = reader.ReadBoolean();
            return true;
        }

        public override string ToString()
        {
            return "MHeartbeat #" + Count + " (" + (Ping ? "Ping" : "Pong") + ")";
        }
    }
}
