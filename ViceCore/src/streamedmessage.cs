using System;
using System.Text;
using System.IO;

namespace Vice.Core
{	
	// a message that reads/writes its data in a streaming method.
	public abstract class StreamedMessage : BondMessage
	{
		/// <summary>
		/// Writes the whole body to memory first, then copies only the used length into one
		/// reserved block, since the memory buffer can be longer than its data.
		/// </summary>
		public override void Pack()
		{
			MemoryStream ms = new MemoryStream();
			CustomBinaryWriter writer = new CustomBinaryWriter(ms);
			Stream(writer);
			byte[] src_buffer = ms.GetBuffer();

			// An empty body reserves no block.
			if(ms.Length > 0)
			{
				byte[] dest_buffer = ReserveBlock((int)ms.Length);
				Array.Copy(src_buffer, dest_buffer, ms.Length);
			}

			writer.Close();
		}

		// create messages of this type and override the Stream method.
		public override void UnPack()
		{
			// The body is read only when the buffer has more than one block, and only from the
			// first.
			if(Buffer.BlockCount > 1)
			{
				int first_block_size = Buffer.GetBlockSize(0);
				byte[] first_block_data = Buffer.GetUnifiedBlock(first_block_size);
				if(first_block_data.Length > 0)
				{
					MemoryStream ms = new MemoryStream(first_block_data, false);
					CustomBinaryReader reader = new CustomBinaryReader(ms);

					Stream(reader);
					reader.Close();
					
				}
			}
		}

		protected virtual bool Stream(BinaryReader reader)
		{
			return true;
		}
		protected virtual bool Stream(BinaryWriter writer)
		{
			return true;
		}

		private class CustomBinaryReader : BinaryReader
		{
			public CustomBinaryReader(Stream s)
				: base(s)
			{
			}

			// replace reading of strings to support > 65,535 in length
			public override string ReadString()
			{
				// Strings carry a 32-bit byte count, so they are not limited to the 65,535 length
				// of the standard prefix.
				int numbytes = ReadInt32();
				long remaining = BaseStream.Length - BaseStream.Position;
				// A negative length, or one past the end of the data, throws rather than reading
				// short.
				if(numbytes < 0 || numbytes > remaining)
				{
					throw new EndOfStreamException();
				}
				byte[] bytes = ReadBytes(numbytes);
				return System.Text.Encoding.UTF8.GetString(bytes);
			}

			// replace reading of bool, BinaryWriter stores it as a single byte.
			public override bool ReadBoolean()
			{
				// Paired with the writer, which stores a bool as the character 'T' or 'F'.
				return (ReadChar() == 'T');
			}
		}

		private class CustomBinaryWriter : BinaryWriter
		{
			public CustomBinaryWriter(Stream s)
				: base(s)
			{
			}

			// custom strings
			public override void Write(string value)
			{
				byte[] utf8bytes = System.Text.Encoding.UTF8.GetBytes(value);
				this.Write(utf8bytes.Length);
				for(int i=0; i<utf8bytes.Length; i++)
				{
					this.Write(utf8bytes[i]);
				}
			}

			// BinaryWriter stores a bool as a single byte.
			public override void Write(bool value)
			{
				// Written as a character so the reader's 'T' check matches.
				this.Write(value ? 'T' : 'F');
			}

		}
	}

}
