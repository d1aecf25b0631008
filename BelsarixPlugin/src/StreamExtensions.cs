/*
 * Extends IStream so that drawing points and sizes, vectors, DataValue, and WPF points and sizes
 * can be streamed by name. Each Data overload serves both loading and saving. PointF, SizeF and
 * Vector3F go through a comma-separated string in the invariant culture. WPF Point and Size are
 * nested blocks of float fields. DataValue is a block with type and value attributes.
 */
using System;
using System.Globalization;
using System.Windows;
using Sharp3D.Math.Core;
using Vice.Core;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
	public static class StreamExtensions
	{
		/// <summary>
		/// The current value is formatted into str, passed by reference, and whatever str holds
		/// afterwards is parsed back, so one path saves and loads.
		/// </summary>
		public static bool Data(this IStream stream, string name, ref System.Drawing.PointF pt)
		{
			string str = PointFToString(pt);
			if (!stream.Data(name, ref str))
				return false;
			pt = StringToPointF(str);
			return true;
		}
		public static bool Data(this IStream stream, string name, ref System.Drawing.SizeF pt)
		{
			string str = SizeFToString(pt);
			if (!stream.Data(name, ref str))
				return false;
			pt = StringToSizeF(str);
			return true;
		}
		public static bool Data(this IStream stream, string name, ref Vector3F v)
		{
			string str = Vector3FToString(v);
			if (!stream.Data(name, ref str))
				return false;
			v = StringToVector3F(str);
			return true;
		}
		/// <summary>
		/// On load the value starts as null and is rebuilt only when both the type and value
		/// attributes are present. On save a null value leaves an empty block. Always returns true.
		/// </summary>
		public static bool Data(this IStream stream, string name, ref DataValue value)
		{
			stream.StartBlock(name);
			if (stream.IsLoading)
			{
				value = null;
				int type = 0;
				if (stream.Attribute("type", ref type))
				{
					string content = null;
					if (stream.Attribute("value", ref content))
						value = DataValue.Parse(type, content);
				}
			}
			else if (value != null)
			{
				int type = value.TypeID;
				stream.Attribute("type", ref type);
				string content = value.ToString();
				stream.Attribute("value", ref content);
			}
			stream.EndBlock();
			return true;
		}
		/// <summary>
		/// Goes through float, so a double coordinate loses precision on the round trip; ok is
		/// false if any step fails, but every step still runs.
		/// </summary>
		public static bool Data(this IStream stream, string name, ref System.Windows.Point point)
		{
			bool ok = stream.StartBlock(name);
			float x = (float)point.X;
			float y = (float)point.Y;
			ok &= stream.Data("X", ref x);
			ok &= stream.Data("Y", ref y);
			point = new Point(x, y);
			ok &= stream.EndBlock();
			return ok;
		}
		public static bool Data(this IStream stream, string name, ref System.Windows.Size size)
		{
			bool ok = stream.StartBlock(name);
			float w = (float)size.Width;
			float h = (float)size.Height;
			ok &= stream.Data("Width", ref w);
			ok &= stream.Data("Height", ref h);
			size = new Size(w, h);
			ok &= stream.EndBlock();
			return ok;
		}

		// Generic format for strings serialised as point,size,vector3 types
		private static string PointFToString(System.Drawing.PointF p)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.X, p.Y);
		}
		/// <summary>
		/// Anything other than exactly two parts returns def. A part that fails to parse becomes 0,
		/// for example "1.5,abc" gives (1.5, 0).
		/// </summary>
		private static System.Drawing.PointF StringToPointF(string t, System.Drawing.PointF def = new System.Drawing.PointF())
		{
			string[] parts = t.Split(',');
			if (parts.Length == 2)
			{
				float x = 0, y = 0;
				float.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x);
				float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out y);
				return new System.Drawing.PointF(x, y);
			}
			return def;
		}
		private static string SizeFToString(System.Drawing.SizeF p)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.Width, p.Height);
		}
		private static System.Drawing.SizeF StringToSizeF(string t, System.Drawing.SizeF def = new System.Drawing.SizeF())
		{
			string[] parts = t.Split(',');
			if (parts.Length == 2)
			{
				float w = 0, h = 0;
				float.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out w);
				float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out h);
				return new System.Drawing.SizeF(w, h);
			}
			return def;
		}
		private static string Vector3FToString(Vector3F v)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.X, v.Y, v.Z);
		}
		/// <summary>
		/// Needs exactly three parts, so "1,2" returns def, which is the zero vector.
		/// </summary>
		private static Vector3F StringToVector3F(string t, Vector3F def = new Vector3F())
		{
			string[] parts = t.Split(',');
			if (parts.Length == 3)
			{
				float x = 0, y = 0, z = 0;
				float.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x);
				float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out y);
				float.TryParse(parts[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out z);
				return new Vector3F(x, y, z);
			}
			return def;
		}
	}
}
