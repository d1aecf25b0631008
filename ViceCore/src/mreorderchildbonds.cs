/*
 * Message carrying an ordered list of bond ids, streamed as a 32-bit count followed by each id in
 * list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Vice.Core
{
    public class MReorderChildBonds : StreamedMessage
    {
		private List<int> m_IDs = new List<int>();

		public MReorderChildBonds()
		{
		}

		public MReorderChildBonds(List<int> ids)
		{
			// The caller's list is kept by reference, not copied, so later changes to it alter
			// what is written.
			m_IDs = ids;
		}

		public List<int> IDs
		{
			get { return m_IDs; }
		}

		protected override bool Stream(BinaryReader reader)
		{
			m_IDs.Clear();
			int num_ids = reader.ReadInt32();
			for(int i=0; i<num_ids; i++)
			{				
				m_IDs.Add(reader.ReadInt32());
			}

			return true;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			writer.Write(m_IDs.Count);
			foreach(int id in m_IDs)
			{
				writer.Write(id);
			}
			return true;
		}
    }
}
