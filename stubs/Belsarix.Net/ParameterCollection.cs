// Stand-in for the Belsarix engine's .NET interop types (namespace Belsarix.Net), which ship with
// the native engine and are not in this repository. ParameterCollection packs a closure's input
// values for the engine. Its bytes, all little-endian: int32 count of parameters, then per
// parameter a one-byte tag and the value:
//   'i' int32 | 'f' float32 | 'b' one byte, 1 or 0 | '$' int32 byte count, then UTF-8 |
//   'F' 15 float32: AxisX, AxisY, AxisZ, Origin, Size, each x, y, z.
using System.IO;
using System.Text;

namespace Belsarix.Net
{
	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	public class Frame
	{
		public Vector3 AxisX;
		public Vector3 AxisY;
		public Vector3 AxisZ;
		public Vector3 Origin;
		public Vector3 Size;
	}

	public class ParameterCollection
	{
		MemoryStream m_Values;
		BinaryWriter m_Writer;
		int m_Count;
		byte[] m_Data = new byte[0];

		public static ParameterCollection CreateEmpty()
		{
			return new ParameterCollection();
		}

		/// <summary>
		/// Starts a new set of values; those written before are dropped.
		/// </summary>
		public void BeginWrite()
		{
			m_Values = new MemoryStream();
			m_Writer = new BinaryWriter(m_Values);
			m_Count = 0;
		}

		public void WriteInteger(int value)
		{
			Tag('i').Write(value);
		}

		public void WriteFloat(float value)
		{
			Tag('f').Write(value);
		}

		public void WriteBool(bool value)
		{
			Tag('b').Write((byte)(value ? 1 : 0));
		}

		public void WriteString(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			Tag('$').Write(bytes.Length);
			m_Writer.Write(bytes);
		}

		public void WriteFrame(Frame value)
		{
			Tag('F');
			foreach (Vector3 v in new[] { value.AxisX, value.AxisY, value.AxisZ, value.Origin, value.Size })
			{
				m_Writer.Write(v.X);
				m_Writer.Write(v.Y);
				m_Writer.Write(v.Z);
			}
		}

		/// <summary>
		/// Seals the values written since BeginWrite into the collection's data.
		/// </summary>
		public void EndWrite()
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(data);
			writer.Write(m_Count);
			writer.Write(m_Values.ToArray());
			m_Data = data.ToArray();
		}

		public void GetData(ref byte[] buffer)
		{
			buffer = (byte[])m_Data.Clone();
		}

		BinaryWriter Tag(char tag)
		{
			m_Count++;
			m_Writer.Write((byte)tag);
			return m_Writer;
		}
	}
}
