/*
 * Message that carries a newly added bond with its index and ID. On the wire it holds the index
 * and ID as 32-bit integers, then the bond's type name, then whatever the bond's own Stream
 * writes; reading recreates the bond by type name through MachineBond.CreateBond and fails when
 * the name is not registered.
 */
using System;
using System.IO;

using Sharp3D.Math.Core;
using Sharp3D.Math;

namespace Vice.Core
{
    // Message to tell client that the root machine has added a bond
    public class MAddChildBond
        : StreamedMessage
    {
        private Bond m_Bond;
        private int m_Index;
        private int m_ID;

        public MAddChildBond()
        {

        }

        public MAddChildBond(Bond bond, int index, int id)
        {
            m_Bond = bond;
            m_Index = index;
            m_ID = id;
        }

        /// <summary>
        /// Hands the bond to the caller and clears the field, so the message no longer refers to it
        /// and ToString drops the bond text.
        /// </summary>
        public Bond RemoveBond()
        {
            var res = m_Bond;
            m_Bond = null;
            return res;
        }

		public int Index { get { return m_Index; } }
		public int ID { get { return m_ID; } }

        #region Overrides

		protected override bool Stream(BinaryReader reader)
		{
			m_Index = reader.ReadInt32();
			m_ID = reader.ReadInt32();
			var type_name = reader.ReadString();

			m_Bond = MachineBond.CreateBond(type_name);
			if (m_Bond != null)
			{
				m_Bond.Stream(reader);
			}

			return m_Bond != null;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			writer.Write(m_Index);
			writer.Write(m_ID);
			writer.Write(m_Bond.GetType().Name);
			m_Bond.Stream(writer);

			return true;
		}

        public override string ToString()
        {
            return m_Bond != null ? "AddChildBond = " + m_Bond.ToString() : "AddChildBond";
        }
        #endregion
    }
}
