/*
 * Message that switches property bonding on or off, streamed as a single boolean; the
 * parameterless constructor leaves it false, shown as Disabled.
 */
namespace Vice.Core
{
    public class MPropertyBonding
       : StreamedMessage
    {
        bool m_IsEnabled;

        public MPropertyBonding() { }

        public MPropertyBonding(bool is_enabled)
        {
            m_IsEnabled = is_enabled;
        }

        protected override bool Stream(System.IO.BinaryReader reader)
        {
            m_IsEnabled = reader.ReadBoolean();
            return true;
        }

        protected override bool Stream(System.IO.BinaryWriter writer)
        {
            writer.Write(m_IsEnabled);
            return true;
        }

        public override string ToString()
        {
            return "PropertyBonding: " + (m_IsEnabled ? "Enabled" : "Disabled");
        }
    }
}
