using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Vice.Core.Maths;

namespace Vice.Core
{
	/// <summary>
	/// A typed value of one DataType kind. Kinds map to integer type ids (TypeIDs) and to the
	/// runtime types of DataTypeExtensions.ToType. The binary form is the type id followed by the
	/// value; the text form is what ToString writes and Parse reads back (invariant culture,
	/// components separated by commas).
	/// </summary>
	public class DataValue : ICloneable
	{
		#region Data

		DataType m_DataType;
		object m_Value;

		/// <summary>
		/// Every kind a value can hold, None aside.
		/// </summary>
		static readonly DataType[] ms_Kinds =
		{
			DataType.Integer, DataType.Float, DataType.Bool, DataType.BColour, DataType.FColour,
			DataType.Vector2, DataType.Vector3, DataType.Matrix, DataType.String, DataType.List,
			DataType.ModelSegment, DataType.Frame, DataType.UInt32
		};

		#endregion

		#region Construction

		/// <summary>
		/// An empty value of kind None.
		/// </summary>
		public DataValue()
		{
		}

		/// <summary>
		/// The default value of a kind: zero, false, an empty string or list, an identity frame.
		/// </summary>
		public DataValue(DataType type)
		{
			m_DataType = type;
			m_Value = DefaultOf(type);
		}

		/// <summary>
		/// The default value of the kind whose runtime type is given.
		/// </summary>
		public DataValue(Type type)
			: this(TypeToDataType(type))
		{
		}

		public DataValue(float value)
			: this((object)value)
		{
		}

		public DataValue(int value)
			: this((object)value)
		{
		}

		/// <summary>
		/// Holds a copy of a DataValue, or a value whose runtime type belongs to a kind; other
		/// numbers become Integer or Float.
		/// </summary>
		public DataValue(object value)
		{
			DataValue other = value as DataValue;
			if (other != null)
			{
				m_DataType = other.m_DataType;
				m_Value = ((DataValue)other.Clone()).m_Value;
				return;
			}
			if (value == null)
			{
				return;
			}
			m_DataType = TypeToDataType(value.GetType());
			if (m_DataType == DataType.None)
			{
				m_DataType = (value is double || value is decimal) ? DataType.Float : DataType.Integer;
				if (!Coerce(ref value, m_DataType.ToType()))
				{
					throw new ArgumentException("No data kind holds a " + value.GetType().Name);
				}
			}
			m_Value = value;
		}

		/// <summary>
		/// Reads the binary form: type id, then value.
		/// </summary>
		public DataValue(BinaryReader reader)
		{
			int type_id = reader.ReadInt32();
			m_DataType = TypeIDToDataType(type_id);
			m_Value = Read(m_DataType, reader);
		}

		/// <summary>
		/// Reads the "type" and "value" attributes of the current block.
		/// </summary>
		public DataValue(IStream stream)
		{
			int type_id = 0;
			string text = "";
			stream.Attribute("type", ref type_id);
			stream.Attribute("value", ref text);
			m_DataType = TypeIDToDataType(type_id);
			m_Value = ParseValue(m_DataType, text ?? "");
		}

		#endregion

		#region Properties

		public object Value { get { return m_Value; } }

		public DataType DataType { get { return m_DataType; } }

		public Type Type { get { return m_DataType.ToType(); } }

		public int TypeID { get { return DataTypeToTypeID(m_DataType); } }

		public bool IsTypeDefault { get { return Equals(new DataValue(m_DataType)); } }

		#endregion

		#region Methods

		/// <summary>
		/// Stores the value once coerced to this kind's type; an empty DataValue takes the kind of
		/// the value. Returns false, keeping the old value, when it cannot be coerced.
		/// </summary>
		public bool SetValue(object value)
		{
			if (m_DataType == DataType.None && value != null)
			{
				DataValue typed = new DataValue(value);
				m_DataType = typed.m_DataType;
				m_Value = typed.m_Value;
				return true;
			}
			if (!Coerce(ref value, Type))
			{
				return false;
			}
			m_Value = value;
			return true;
		}

		public bool Serialise(BinaryWriter writer)
		{
			writer.Write(TypeID);
			Write(m_DataType, m_Value, writer);
			return true;
		}

		/// <summary>
		/// Writes the "type" and "value" attributes into the current block.
		/// </summary>
		public bool Serialise(IStream stream)
		{
			int type_id = TypeID;
			string text = ToString();
			stream.Attribute("type", ref type_id);
			stream.Attribute("value", ref text);
			return true;
		}

		/// <summary>
		/// A deep copy, made through the binary form.
		/// </summary>
		public object Clone()
		{
			using (MemoryStream memory = new MemoryStream())
			{
				Serialise(new BinaryWriter(memory));
				memory.Position = 0;
				return new DataValue(new BinaryReader(memory));
			}
		}

		public override string ToString()
		{
			return Format(m_DataType, m_Value);
		}

		/// <summary>
		/// Values are equal when their kinds and binary forms are.
		/// </summary>
		public override bool Equals(object obj)
		{
			DataValue other = obj as DataValue;
			return other != null && other.m_DataType == m_DataType && other.GetBytes().SequenceEqual(GetBytes());
		}

		public override int GetHashCode()
		{
			return m_DataType.GetHashCode() ^ ToString().GetHashCode();
		}

		byte[] GetBytes()
		{
			using (MemoryStream memory = new MemoryStream())
			{
				Serialise(new BinaryWriter(memory));
				return memory.ToArray();
			}
		}

		#endregion

		#region Kinds and type ids

		public static int DataTypeToTypeID(DataType type)
		{
			switch (type)
			{
				case DataType.Integer: return TypeIDs.iInteger;
				case DataType.Float: return TypeIDs.iFloat;
				case DataType.Bool: return TypeIDs.iBool;
				case DataType.BColour: return TypeIDs.iBColour;
				case DataType.FColour: return TypeIDs.iFColour;
				case DataType.Vector2: return TypeIDs.iVector2;
				case DataType.Vector3: return TypeIDs.iVector3;
				case DataType.Matrix: return TypeIDs.iMatrix4;
				case DataType.String: return TypeIDs.iString;
				case DataType.List: return TypeIDs.iList;
				case DataType.ModelSegment: return TypeIDs.iModelSegment;
				case DataType.Frame: return TypeIDs.iFrame;
				case DataType.UInt32: return TypeIDs.iUInt32;
				default: return 0;
			}
		}

		/// <summary>
		/// Type id 0 is None; an id of no kind throws.
		/// </summary>
		static DataType TypeIDToDataType(int type_id)
		{
			if (type_id == 0)
			{
				return DataType.None;
			}
			foreach (DataType kind in ms_Kinds)
			{
				if (DataTypeToTypeID(kind) == type_id)
				{
					return kind;
				}
			}
			throw new InvalidDataException("Unknown data type id " + type_id);
		}

		static DataType TypeToDataType(Type type)
		{
			return ms_Kinds.FirstOrDefault(kind => kind.ToType() == type);
		}

		public static Type TypeIDToType(int type_id)
		{
			return TypeIDToDataType(type_id).ToType();
		}

		public static int TypeToTypeID(Type type)
		{
			return DataTypeToTypeID(TypeToDataType(type));
		}

		static object DefaultOf(DataType type)
		{
			switch (type)
			{
				case DataType.None: return null;
				case DataType.String: return "";
				case DataType.List: return new List<DataValue>();
				case DataType.ModelSegment: return new ModelSegment();
				case DataType.Frame: return new Frame();
				default: return Activator.CreateInstance(type.ToType());
			}
		}

		/// <summary>
		/// Converts value to type where it can: numbers and text between each other, the two
		/// colour types between each other, and a DataValue to its value. Returns whether value
		/// now has that type.
		/// </summary>
		public static bool Coerce(ref object value, Type type)
		{
			if (value == null || type == null)
			{
				return false;
			}
			if (type.IsInstanceOfType(value))
			{
				return true;
			}
			if (value is DataValue)
			{
				value = ((DataValue)value).Value;
				return Coerce(ref value, type);
			}
			try
			{
				if (value is System.Drawing.Color && type == typeof(Colour))
				{
					System.Drawing.Color c = (System.Drawing.Color)value;
					value = new Colour(c.R / 255f, c.G / 255f, c.B / 255f) { Alpha = c.A / 255f };
					return true;
				}
				if (value is Colour && type == typeof(System.Drawing.Color))
				{
					Colour c = (Colour)value;
					value = System.Drawing.Color.FromArgb(ToByte(c.Alpha), ToByte(c.Red), ToByte(c.Green), ToByte(c.Blue));
					return true;
				}
				DataType kind = TypeToDataType(type);
				if (value is string && kind != DataType.None)
				{
					value = ParseValue(kind, (string)value);
					return true;
				}
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
				{
					value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			catch (OverflowException)
			{
			}
			return false;
		}

		static int ToByte(float channel)
		{
			return (int)Math.Round(Math.Max(0, Math.Min(1, channel)) * 255);
		}

		#endregion

		#region Binary form

		static void Write(DataType type, object value, BinaryWriter writer)
		{
			switch (type)
			{
				case DataType.Integer: writer.Write((int)value); break;
				case DataType.UInt32: writer.Write((uint)value); break;
				case DataType.Float: writer.Write((float)value); break;
				case DataType.Bool: writer.Write((bool)value); break;
				case DataType.BColour: writer.Write(((System.Drawing.Color)value).ToArgb()); break;
				case DataType.String: writer.Write((string)value); break;
				case DataType.List:
					List<DataValue> list = (List<DataValue>)value;
					writer.Write(list.Count);
					list.ForEach(item => item.Serialise(writer));
					break;
				default:
					foreach (float f in Floats(type, value))
					{
						writer.Write(f);
					}
					break;
			}
		}

		static object Read(DataType type, BinaryReader reader)
		{
			switch (type)
			{
				case DataType.Integer: return reader.ReadInt32();
				case DataType.UInt32: return reader.ReadUInt32();
				case DataType.Float: return reader.ReadSingle();
				case DataType.Bool: return reader.ReadBoolean();
				case DataType.BColour: return System.Drawing.Color.FromArgb(reader.ReadInt32());
				case DataType.String: return reader.ReadString();
				case DataType.List:
					int count = reader.ReadInt32();
					List<DataValue> list = new List<DataValue>();
					for (int i = 0; i < count; i++)
					{
						list.Add(new DataValue(reader));
					}
					return list;
				default:
					float[] floats = new float[Floats(type, DefaultOf(type)).Length];
					for (int i = 0; i < floats.Length; i++)
					{
						floats[i] = reader.ReadSingle();
					}
					return FromFloats(type, floats);
			}
		}

		/// <summary>
		/// The components of the float-based kinds, in their written order; none for the others.
		/// </summary>
		static float[] Floats(DataType type, object value)
		{
			switch (type)
			{
				case DataType.FColour:
					Colour c = (Colour)value;
					return new[] { c.Red, c.Green, c.Blue, c.Alpha };
				case DataType.Vector2:
					Vector2 v2 = (Vector2)value;
					return new[] { v2.X, v2.Y };
				case DataType.Vector3:
					Vector3 v3 = (Vector3)value;
					return new[] { v3.X, v3.Y, v3.Z };
				case DataType.Matrix:
					Matrix m = (Matrix)value;
					return new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
				case DataType.Frame:
					Frame f = (Frame)value;
					return new[] { f.XAxis, f.YAxis, f.ZAxis, f.Origin, f.Size }.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
				default:
					return new float[0];
			}
		}

		static object FromFloats(DataType type, float[] f)
		{
			switch (type)
			{
				case DataType.FColour: return new Colour(f[0], f[1], f[2]) { Alpha = f[3] };
				case DataType.Vector2: return new Vector2(f[0], f[1]);
				case DataType.Vector3: return new Vector3(f[0], f[1], f[2]);
				case DataType.Matrix:
					return new Matrix
					{
						M11 = f[0], M12 = f[1], M13 = f[2], M14 = f[3], M21 = f[4], M22 = f[5], M23 = f[6], M24 = f[7],
						M31 = f[8], M32 = f[9], M33 = f[10], M34 = f[11], M41 = f[12], M42 = f[13], M43 = f[14], M44 = f[15]
					};
				case DataType.Frame:
					return new Frame
					{
						XAxis = new Vector3(f[0], f[1], f[2]),
						YAxis = new Vector3(f[3], f[4], f[5]),
						ZAxis = new Vector3(f[6], f[7], f[8]),
						Origin = new Vector3(f[9], f[10], f[11]),
						Size = new Vector3(f[12], f[13], f[14])
					};
				default:
					return DefaultOf(type);
			}
		}

		#endregion

		#region Text form

		/// <summary>
		/// Reads the text form of a kind; throws FormatException on text that is not of it.
		/// </summary>
		public static DataValue Parse(int type_id, string text)
		{
			DataType type = TypeIDToDataType(type_id);
			return new DataValue { m_DataType = type, m_Value = ParseValue(type, text) };
		}

		static string Format(DataType type, object value)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			switch (type)
			{
				case DataType.None: return "";
				case DataType.Integer: return ((int)value).ToString(inv);
				case DataType.UInt32: return ((uint)value).ToString(inv);
				case DataType.Float: return ((float)value).ToString("R", inv);
				case DataType.Bool: return value.ToString();
				case DataType.BColour: return ((System.Drawing.Color)value).ToArgb().ToString("X8", inv);
				case DataType.String: return (string)value;
				case DataType.ModelSegment: return value.ToString();
				case DataType.List:
					// Each item is "<type id>:<length of its text>:<its text>", so items need no
					// escaping.
					StringBuilder text = new StringBuilder();
					foreach (DataValue item in (List<DataValue>)value)
					{
						string item_text = item.ToString();
						text.Append(item.TypeID.ToString(inv)).Append(':').Append(item_text.Length.ToString(inv)).Append(':').Append(item_text);
					}
					return text.ToString();
				default:
					return String.Join(",", Floats(type, value).Select(f => f.ToString("R", inv)));
			}
		}

		static object ParseValue(DataType type, string text)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			switch (type)
			{
				case DataType.None: return null;
				case DataType.Integer: return int.Parse(text, inv);
				case DataType.UInt32: return uint.Parse(text, inv);
				case DataType.Float: return float.Parse(text, inv);
				case DataType.Bool: return bool.Parse(text);
				case DataType.BColour: return System.Drawing.Color.FromArgb(int.Parse(text, NumberStyles.HexNumber, inv));
				case DataType.String: return text;
				case DataType.ModelSegment: return new ModelSegment();
				case DataType.List:
					List<DataValue> list = new List<DataValue>();
					int at = 0;
					while (at < text.Length)
					{
						int colon1 = text.IndexOf(':', at);
						int colon2 = text.IndexOf(':', colon1 + 1);
						if (colon1 < 0 || colon2 < 0)
						{
							throw new FormatException("Malformed list: " + text);
						}
						int type_id = int.Parse(text.Substring(at, colon1 - at), inv);
						int length = int.Parse(text.Substring(colon1 + 1, colon2 - colon1 - 1), inv);
						list.Add(Parse(type_id, text.Substring(colon2 + 1, length)));
						at = colon2 + 1 + length;
					}
					return list;
				default:
					float[] floats = text.Split(',').Select(part => float.Parse(part, inv)).ToArray();
					if (floats.Length != Floats(type, DefaultOf(type)).Length)
					{
						throw new FormatException("Wrong number of components for " + type + ": " + text);
					}
					return FromFloats(type, floats);
			}
		}

		#endregion
	}
}
