/*
 * First-in, first-out holding queue for bond messages, where RemoveMessage returns null instead of
 * throwing when the queue is empty.
 */
using System.Collections.Generic;

namespace Vice.Core
{
    public class BoundaryQueue
    {
        private Queue<BondMessage> m_Messages = new Queue<BondMessage>();

        public void AddMessage(BondMessage message)
        {
            m_Messages.Enqueue(message);
        }

        public BondMessage RemoveMessage()
        {
            if (m_Messages.Count > 0)
            {
                return m_Messages.Dequeue();
            }
            return null;
        }
    }
}
