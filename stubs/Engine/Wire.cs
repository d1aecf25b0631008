using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Belsarix.EngineStandIn
{
	/// <summary>
	/// One message on the wire: a 20-byte little-endian header (magic, total length, recipient
	/// bond, recipient boundary, type name length), the ASCII type name and a NUL, then the body.
	/// </summary>
	public sealed class Frame
	{
		public const int Magic = 1437243750;

		public int Recipient;
		public int Boundary;
		public string Type;
		public byte[] Body;

		/// <summary>
		/// Reads one whole frame; null when the stream ends between frames.
		/// </summary>
		public static Frame Read(Stream stream)
		{
			byte[] header = ReadExactly(stream, 20, true);
			if (header == null)
				return null;
			int length = BitConverter.ToInt32(header, 4);
			int name_length = BitConverter.ToInt32(header, 16);
			if (name_length < 0 || length < 21 + name_length)
				throw new InvalidDataException("bad frame header");
			byte[] rest = ReadExactly(stream, length - 20, false);
			return new Frame
			{
				Recipient = BitConverter.ToInt32(header, 8),
				Boundary = BitConverter.ToInt32(header, 12),
				Type = Encoding.ASCII.GetString(rest, 0, name_length),
				Body = rest.Skip(name_length + 1).ToArray(),
			};
		}

		public byte[] ToBytes()
		{
			var ms = new MemoryStream();
			var writer = new BinaryWriter(ms);
			foreach (int field in new[] { Magic, 20 + Type.Length + 1 + Body.Length, Recipient, Boundary, Type.Length })
				writer.Write(field);
			writer.Write(Encoding.ASCII.GetBytes(Type + "\0"));
			writer.Write(Body);
			return ms.ToArray();
		}

		/// <summary>
		/// Null if the stream ends before the first byte and that is allowed; a partial read throws.
		/// </summary>
		static byte[] ReadExactly(Stream stream, int count, bool may_end)
		{
			byte[] bytes = new byte[count];
			for (int done = 0, n; done < count; done += n)
			{
				n = stream.Read(bytes, done, count - done);
				if (n <= 0 && done == 0 && may_end)
					return null;
				if (n <= 0)
					throw new EndOfStreamException();
			}
			return bytes;
		}
	}

	/// <summary>
	/// Writes a body as the editor's StreamedMessage reads it: strings are an int32 UTF-8 byte
	/// count and the bytes, bools the single character 'T' or 'F'.
	/// </summary>
	public sealed class BodyWriter : BinaryWriter
	{
		BodyWriter(Stream stream)
			: base(stream)
		{
		}

		public override void Write(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			Write(bytes.Length);
			Write(bytes);
		}

		public override void Write(bool value)
		{
			Write((byte)(value ? 'T' : 'F'));
		}

		/// <summary>
		/// The body that fill writes; empty (a bodyless message) when fill is null.
		/// </summary>
		public static byte[] Build(Action<BinaryWriter> fill)
		{
			var ms = new MemoryStream();
			fill?.Invoke(new BodyWriter(ms));
			return ms.ToArray();
		}
	}

	/// <summary>
	/// Reads a body the editor's StreamedMessage wrote (see BodyWriter).
	/// </summary>
	public sealed class BodyReader : BinaryReader
	{
		public BodyReader(byte[] body)
			: base(new MemoryStream(body))
		{
		}

		public override string ReadString()
		{
			int count = ReadInt32();
			if (count < 0 || count > BaseStream.Length - BaseStream.Position)
				throw new EndOfStreamException();
			return Encoding.UTF8.GetString(ReadBytes(count));
		}

		public override bool ReadBoolean()
		{
			return ReadByte() == 'T';
		}

		public byte[] ReadRest()
		{
			return ReadBytes((int)(BaseStream.Length - BaseStream.Position));
		}
	}

	/// <summary>
	/// A DataValue as it travels: int32 type id, then the fields of its kind. In the text files it
	/// is the kind name, then one tab-separated token per field; a list is its count, then its values.
	/// </summary>
	public sealed class Value
	{
		/// <summary>
		/// A kind of value: wire type id, DataType enum number, name and field shape, one character
		/// per field: i int32, u uint32, f float32, b bool, s string, L list of values.
		/// </summary>
		public sealed class Kind
		{
			public int TypeId;
			public int DataType;
			public string Name;
			public string Shape;
		}

		/// <summary>
		/// Every kind the codec knows; a new kind is one line here.
		/// </summary>
		public static readonly Kind[] Kinds =
		{
			new Kind { TypeId = 0, DataType = 0, Name = "None", Shape = "" },
			new Kind { TypeId = 842221856, DataType = 1, Name = "Integer", Shape = "i" },
			new Kind { TypeId = 842221088, DataType = 2, Name = "Float", Shape = "f" },
			new Kind { TypeId = 1819242306, DataType = 3, Name = "Bool", Shape = "b" },
			new Kind { TypeId = 1919697730, DataType = 4, Name = "BColour", Shape = "i" },
			new Kind { TypeId = 1919697734, DataType = 5, Name = "FColour", Shape = "ffff" },
			new Kind { TypeId = 845374806, DataType = 6, Name = "Vector2", Shape = "ff" },
			new Kind { TypeId = 862152022, DataType = 7, Name = "Vector3", Shape = "fff" },
			new Kind { TypeId = 875853901, DataType = 8, Name = "Matrix", Shape = new string('f', 16) },
			new Kind { TypeId = 1920226080, DataType = 9, Name = "String", Shape = "s" },
			new Kind { TypeId = 1953720652, DataType = 10, Name = "List", Shape = "L" },
			new Kind { TypeId = 842233120, DataType = 11, Name = "UInt32", Shape = "u" },
			new Kind { TypeId = 1836016967, DataType = 20, Name = "ModelSegment", Shape = "" },
			new Kind { TypeId = 1835102790, DataType = 21, Name = "Frame", Shape = new string('f', 15) },
		};

		static readonly CultureInfo s_Invariant = CultureInfo.InvariantCulture;

		public readonly Kind Type;
		public readonly object[] Fields;

		/// <summary>
		/// With no fields, the kind's zero value.
		/// </summary>
		public Value(Kind kind, params object[] fields)
		{
			if (fields.Length != 0 && fields.Length != kind.Shape.Length)
				throw new ArgumentException("wrong field count for " + kind.Name);
			Type = kind;
			// The zero value of every field type reads from zero bytes.
			Fields = fields.Length == kind.Shape.Length ? fields : kind.Shape.Select(c => ReadField(c, new BodyReader(new byte[4]))).ToArray();
		}

		public static Value Of(string kind, params object[] fields)
		{
			return new Value(KindNamed(kind), fields);
		}

		public static Kind KindOfTypeId(int type_id)
		{
			return Kinds.FirstOrDefault(k => k.TypeId == type_id) ?? throw new InvalidDataException("unknown DataValue type id " + type_id);
		}

		public static Kind KindNamed(string name)
		{
			return Kinds.FirstOrDefault(k => k.Name == name) ?? throw new InvalidDataException("unknown DataValue kind " + name);
		}

		public static Kind KindOfDataType(int data_type)
		{
			return Kinds.FirstOrDefault(k => k.DataType == data_type);
		}

		public static Value Read(BinaryReader reader)
		{
			Kind kind = KindOfTypeId(reader.ReadInt32());
			return new Value(kind, kind.Shape.Select(c => ReadField(c, reader)).ToArray());
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(Type.TypeId);
			foreach (object field in Fields)
			{
				switch (field)
				{
					case int i: writer.Write(i); break;
					case uint u: writer.Write(u); break;
					case float f: writer.Write(f); break;
					case bool b: writer.Write(b); break;
					case string s: writer.Write(s); break;
					case List<Value> list: writer.Write(list.Count); list.ForEach(v => v.Write(writer)); break;
				}
			}
		}

		public static Value FromText(TextFields text)
		{
			return FromText(KindNamed(text.Next()), text);
		}

		public static Value FromText(Kind kind, TextFields text)
		{
			return new Value(kind, kind.Shape.Select(c => FieldFromText(c, text)).ToArray());
		}

		public void ToText(List<string> tokens, bool with_kind = true)
		{
			if (with_kind)
				tokens.Add(Type.Name);
			foreach (object field in Fields)
			{
				if (field is List<Value> list)
				{
					tokens.Add(list.Count.ToString(s_Invariant));
					list.ForEach(v => v.ToText(tokens));
				}
				else
				{
					tokens.Add(TextFields.Token(field));
				}
			}
		}

		/// <summary>
		/// Reads the editor's text form (DataValue.ToString): fields joined by commas, a bool True or
		/// False, a BColour eight hex digits, a string as it is, a list "typeId:length:text" per item.
		/// </summary>
		public static Value Parse(Kind kind, string text)
		{
			if (kind.Shape == "s")
				return new Value(kind, text);
			if (kind.Shape == "L")
			{
				var list = new List<Value>();
				for (int at = 0, colon1, colon2, length; at < text.Length; at = colon2 + 1 + length)
				{
					colon1 = text.IndexOf(':', at);
					colon2 = text.IndexOf(':', colon1 + 1);
					length = int.Parse(text.Substring(colon1 + 1, colon2 - colon1 - 1), s_Invariant);
					list.Add(Parse(KindOfTypeId(int.Parse(text.Substring(at, colon1 - at), s_Invariant)), text.Substring(colon2 + 1, length)));
				}
				return new Value(kind, list);
			}
			string[] parts = text.Split(',');
			return new Value(kind, kind.Shape.Select((shape, i) =>
			{
				switch (shape)
				{
					case 'i': return int.Parse(parts[i], kind.Name == "BColour" ? NumberStyles.HexNumber : NumberStyles.Integer, s_Invariant);
					case 'u': return uint.Parse(parts[i], s_Invariant);
					case 'f': return float.Parse(parts[i], s_Invariant);
					default: return (object)bool.Parse(parts[i]);
				}
			}).ToArray());
		}

		static object ReadField(char shape, BinaryReader reader)
		{
			switch (shape)
			{
				case 'i': return reader.ReadInt32();
				case 'u': return reader.ReadUInt32();
				case 'f': return reader.ReadSingle();
				case 'b': return reader.ReadBoolean();
				case 's': return reader.ReadString();
				default: return Enumerable.Range(0, reader.ReadInt32()).Select(i => Read(reader)).ToList();
			}
		}

		static object FieldFromText(char shape, TextFields text)
		{
			switch (shape)
			{
				case 'i': return text.Int();
				case 'u': return uint.Parse(text.Next(), s_Invariant);
				case 'f': return float.Parse(text.Next(), s_Invariant);
				case 'b': return text.Next() == "T";
				case 's': return text.Str();
				default: return Enumerable.Range(0, text.Int()).Select(i => FromText(text)).ToList();
			}
		}
	}

	/// <summary>
	/// The tab-separated fields of one line of the stand-in's text files, read front to back.
	/// Strings escape backslash, tab, CR and LF with a backslash; bools are T and F.
	/// </summary>
	public sealed class TextFields
	{
		readonly string[] m_Parts;
		int m_Next;

		public TextFields(string line)
		{
			m_Parts = line.Split('\t');
		}

		public bool More { get { return m_Next < m_Parts.Length; } }

		public string Next()
		{
			if (!More)
				throw new InvalidDataException("missing field");
			return m_Parts[m_Next++];
		}

		public string Str()
		{
			return Regex.Unescape(Next());
		}

		public int Int()
		{
			return int.Parse(Next(), CultureInfo.InvariantCulture);
		}

		public static string Line(params object[] fields)
		{
			return string.Join("\t", fields.Select(Token));
		}

		public static string Token(object field)
		{
			if (field is string s)
				return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
			if (field is bool b)
				return b ? "T" : "F";
			return field is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(field, CultureInfo.InvariantCulture);
		}
	}
}
