/*
 * Holds one BoundaryQueue per priority level, three in all. The parameterless RemoveMessage drains
 * from the highest index first and returns null only when every queue yields nothing.
 */
namespace Vice.Core
{
	public class PriorityBuffer
	{
		private BoundaryQueue[] m_Queues;

		public PriorityBuffer()
		{
			int num_priorities = 3;
			m_Queues = new BoundaryQueue[num_priorities];
			for(int p=0; p<num_priorities; p++)
			{
				m_Queues[p] = new BoundaryQueue();
			}
		}

		public void AddMessage(BondMessage message, BondPriority priority)
		{
			// A priority whose integer value is outside 0 to 2 throws IndexOutOfRangeException.
			m_Queues[(int)priority].AddMessage(message);
		}

		public BondMessage RemoveMessage()
		{
			for(int p=m_Queues.Length-1; p>=0; p--)
			{
				BondMessage message = m_Queues[p].RemoveMessage();
				if(message != null)
				{
					return message;
				}
			}
			return null;
		}

		public BondMessage RemoveMessage(BondPriority priority)
		{
			return m_Queues[(int)priority].RemoveMessage();
		}
	}
}
