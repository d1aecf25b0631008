using System;
using System.IO;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Base class for a remote command.
    /// Remote commands are sent across the plugin communication pipe 
    /// and are serviced by external plugin engine instances.
    /// </summary>
    public abstract class MRemoteCommand : StreamedMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoteCommand()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoteCommand(int recipient_bond)
        {
            // A boundary ID of 0 is used whenever none is given.
            m_RecipientBondID = recipient_bond;
            m_RecipientBoundaryID = 0;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MRemoteCommand(int recipient_bond, int recipient_boundary_id)
        {
            m_RecipientBondID = recipient_bond;
            m_RecipientBoundaryID = recipient_boundary_id;
        }

        /// <summary>
        /// ID of bond that is to recieved this message.
        /// </summary>
        public int RecipientID { get { return m_RecipientBondID; } }
        private int m_RecipientBondID;

        /// <summary>
        /// ID of boundary that is to recieved this message.
        /// </summary>
        public int RecipientBoundaryID { get { return m_RecipientBoundaryID; } }
        private int m_RecipientBoundaryID;

        /// <summary>
        /// Set a recipient ID number.
        /// </summary>
        /// <param name="recipient_id"></param>
        internal void SetRecipient(int recipient_id)
        {
            // A recipient can be set again only to the same ID; a zero ID counts as unset and can
            // be replaced.
            if (m_RecipientBondID != 0 && m_RecipientBondID != recipient_id)
            {
                throw new InvalidOperationException(
                    "Remote command recipient already set.");
            }
            m_RecipientBondID = recipient_id;
            // This overload always resets the boundary to 0, even when one was set before.
            m_RecipientBoundaryID = 0;
        }

        /// <summary>
        /// Set a recipient ID number.
        /// </summary>
        /// <param name="recipient_id"></param>
        internal void SetRecipient(int recipient_id, int recipient_boundary_id)
        {
            if (m_RecipientBondID != 0 && m_RecipientBondID != recipient_id)
            {
                throw new InvalidOperationException(
                    "Remote command recipient already set.");
            }
            m_RecipientBondID = recipient_id;
            m_RecipientBoundaryID = recipient_boundary_id;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            // Every message begins with recipient bond then boundary, both ints; subclasses write
            // their fields after this.
            writer.Write(m_RecipientBondID);
            writer.Write(m_RecipientBoundaryID);
            return true;
        }

        protected override bool Stream(BinaryReader reader)
        {
            // Remote commands are only written, never read back.
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
