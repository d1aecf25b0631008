/*
 * Message carrying one bond id, streamed as a single 32-bit integer; the parameterless constructor
 * leaves it at zero until read.
 */
using System.IO;

namespace Vice.Core
{
	public class MRemoveChildBond : StreamedMessage
	{
		private int m_ID;

		public MRemoveChildBond()
		{
		}

		public MRemoveChildBond(int bond_id)
		{
			m_ID = bond_id;
		}

		public int ID
		{
			get { return m_ID; }
		}

		protected override bool Stream(BinaryReader reader)
		{
			m_ID = reader.ReadInt32();			
			return true;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			writer.Write(m_ID);
			return true;
		}
	}
}
