/*
 * Frames a bond message as a fixed 20-byte header of five 32-bit integers written with
 * BitConverter, then the message's type name as one byte per character with a zero terminator,
 * then whatever a subclass writes in Pack. StartPacking clears the buffer and writes the header
 * with a length of 0, and EndPacking then writes the buffer's total size into the length field.
 * The calls must therefore run in the order StartPacking, Pack, EndPacking, as Bond.Send does.
 * OnReceived reads the header back from the first block to restore the bond and boundary stamps.
 */
using System;

namespace Vice.Core
{
	internal class MessageHeader
	{
		public int MagicNumber;
		public int Length;
		public int RecipientID;
		public int BoundaryID;
		public int TypeNameLen;
		/// <summary>
		/// Five 4-byte fields at offsets 0 (check value), 4 (length), 8 (recipient), 12 (boundary)
		/// and 16 (type name length).
		/// </summary>
		public const int DataLength = 20;
		private const int MagicNumberCheckValue = 1437243750;
		byte[] m_Data;
		int m_Filled;
		public override string ToString()
		{
			return string.Format("[{0:X8}] {1} of {2} byte(s), bond {3}:{4}, {5}", MagicNumber, m_Filled, Length, BoundaryID, RecipientID, IsValid ? "VALID" : "INVALID");
		}

		public MessageHeader()
		{
			m_Data = new byte[DataLength];
			m_Filled = 0;
		}

		/// <summary>
		/// Copies no more than the bytes still free, so a header can be built from several chunks;
		/// fills of 12 and then 12 bytes copy 12 and then 8. Fields are decoded only once all 20
		/// bytes are in.
		/// </summary>
		public void Fill(byte[] buffer, int start_index, int byte_count)
		{
			int nFree = DataLength - m_Filled;
			if (byte_count > nFree)
			{
				byte_count = nFree;
			}
			Buffer.BlockCopy(buffer, start_index, m_Data, m_Filled, byte_count);
			m_Filled += byte_count;
			if (IsFull)
			{
				int index = 0;
				MagicNumber = BitConverter.ToInt32(m_Data, index);
				index += 4;
				Length = BitConverter.ToInt32(m_Data, index);
				index += 4;
				RecipientID = BitConverter.ToInt32(m_Data, index);
				index += 4;
				BoundaryID = BitConverter.ToInt32(m_Data, index);
				index += 4;
				TypeNameLen = BitConverter.ToInt32(m_Data, index);
				index += 4;
			}
		}

		public void InjectHeader(byte[] header_bytes)
		{
			int ptr = 0;
			// Always writes the check constant rather than the MagicNumber field; header_bytes
			// needs at least 20 bytes.
			Array.Copy(BitConverter.GetBytes(MagicNumberCheckValue), 0, header_bytes, ptr, 4);
			ptr += 4;
			Array.Copy(BitConverter.GetBytes(Length), 0, header_bytes, ptr, 4);
			ptr += 4;
			Array.Copy(BitConverter.GetBytes(RecipientID), 0, header_bytes, ptr, 4);
			ptr += 4;
			Array.Copy(BitConverter.GetBytes(BoundaryID), 0, header_bytes, ptr, 4);
			ptr += 4;
			Array.Copy(BitConverter.GetBytes(TypeNameLen), 0, header_bytes, ptr, 4);
			ptr += 4;
		}

		/// <summary>
		/// Overwrites only the length field at offset 4 and leaves the other fields as they are.
		/// </summary>
		public static void InjectLength(byte[] header_bytes, int sz)
		{
			int index = 4;
			Array.Copy(BitConverter.GetBytes(sz), 0, header_bytes, index, 4);
		}

		public bool IsFull
		{
			get
			{
				return m_Filled == DataLength;
			}
		}

		public bool IsValid
		{
			get
			{
				return IsFull && MagicNumber == MagicNumberCheckValue;
			}
		}

		public byte[] Data
		{
			get
			{
				return m_Data;
			}
		}
	}

	public class BondMessage : IDisposable
	{
		private int m_BondID;
		private int m_BoundaryID;
		private DataBuffer m_Data;
		private const uint ms_nMagicNumber = 1437243750U;
		private const uint ms_nHeaderSizeWithoutName = 0U;

		public BondMessage()
		{
			m_Data = new DataBuffer();
		}

		public virtual void Dispose()
		{
		}

		public int BondStamp
		{
			get
			{
				return m_BondID;
			}
		}

		public void SetBondStamp(int id)
		{
			m_BondID = id;
		}

		public int BoundaryStamp
		{
			get
			{
				return m_BoundaryID;
			}
		}

		public void SetBoundaryStamp(int id)
		{
			m_BoundaryID = id;
		}

		public void StartPacking()
		{
			// Clear the buffer. This method is idempotent.
			m_Data.Clear();
			string name = GetType().Name;
			int nameLen = name.Length;
			int sz = MessageHeader.DataLength;
			// Reserves space for the header, the name and its terminator; a 13-character name
			// gives 20 + 14 = 34 bytes. Each character is cut down to a single byte.
			sz += nameLen + 1; // name with terminator
			byte[] bytes = m_Data.ReserveBlock(sz);
			MessageHeader h = new MessageHeader();
			h.Length = 0;
			h.RecipientID = m_BondID;
			h.BoundaryID = m_BoundaryID;
			h.TypeNameLen = nameLen;
			h.InjectHeader(bytes);
			for (int i = 0; i < nameLen; i++)
			{
				bytes[MessageHeader.DataLength + i] = (byte)name[i];
			}
			bytes[MessageHeader.DataLength + nameLen] = 0;
			Logging.LogMessage("Bond", "StartPacking bond {0}, boundary {1} : {2}", m_BondID, m_BoundaryID, ToString());
		}

		public void EndPacking()
		{
			// TotalSize covers the header, the name and the packed payload, and block 0 is the
			// block StartPacking reserved.
			int sz = m_Data.TotalSize;
			byte[] bytes = m_Data.GetBlock(0);
			MessageHeader.InjectLength(bytes, sz);
			Logging.LogMessage("Bond", "EndPacking bond {0}, boundary {1}, size {2} : {3}", m_BondID, m_BoundaryID, sz, ToString());
		}

		public DataBuffer Buffer
		{
			get
			{
				return m_Data;
			}
		}

		public void OnReceived()
		{
			byte[] bytes = Buffer.GetBlock(0);
			MessageHeader h = new MessageHeader();
			// Math.Min keeps a short first block from overrunning; with fewer than 20 bytes the
			// header never fills, and both stamps become 0.
			h.Fill(bytes, 0, Math.Min(MessageHeader.DataLength, bytes.Length));
			m_BondID = h.RecipientID;
			m_BoundaryID = h.BoundaryID;
		}

		public byte[] ReserveBlock(int size)
		{
			// Unpacking of a message should always be one bulk memcpy
			return m_Data.ReserveBlock(size);
		}

		public virtual void Pack()
		{
		}

		public virtual void UnPack()
		{
		}
	}
}
