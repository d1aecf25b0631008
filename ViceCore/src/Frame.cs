/*
 * Defines an empty ModelSegment shown as "-" and a Frame holding three axes, plus origin and size
 * in parent space. GetDescription renders a frame as text, formatting numbers through
 * FloatToNeatString and each axis through AxisToString.
 */
using System;
using System.Linq;
using System.Text;
using Vice.Core.Maths;

namespace Vice.Core
{
	/// <summary>
	/// Belsarix Model Content Segment
	/// </summary>
	public class ModelSegment
	{
		public override string ToString()
		{
			return "-";
		}
	}

	/// <summary>
	/// Spatial reference frame; converts values from local space
	/// of a model into parent space (either parent frame or world space)
	/// </summary>
	public class Frame
	{
		public Vector3 XAxis;
		public Vector3 YAxis;
		public Vector3 ZAxis;
		public Vector3 Origin; // In parent space
		public Vector3 Size; // In parent space

		const float s_AxisTolerance = 0.001f;

		/// <summary>
		/// A new frame has unit axes along X, Y and Z and a size of 1 on each axis.
		/// </summary>
		public Frame()
		{
			Size.X = 1;
			Size.Y = 1;
			Size.Z = 1;
			XAxis.X = 1;
			YAxis.Y = 1;
			ZAxis.Z = 1;
		}

		public Frame(Frame f)
		{
			XAxis = f.XAxis;
			YAxis = f.YAxis;
			ZAxis = f.ZAxis;
			Origin = f.Origin;
			Size = f.Size;
		}

		public override string ToString()
		{
			return "[]";
		}

		public string GetDescription()
		{
			StringBuilder desc = new StringBuilder();
			desc.AppendFormat("[{0}, {1}, {2}]", FloatToNeatString(Origin.X), FloatToNeatString(Origin.Y), FloatToNeatString(Origin.Z));
			desc.AppendFormat(" {0} x {1} x {2}", FloatToNeatString(Size.X), FloatToNeatString(Size.Y), FloatToNeatString(Size.Z));
			desc.Append(" <");
			AxisToString(desc, XAxis).Append("|");
			AxisToString(desc, YAxis).Append("|");
			AxisToString(desc, ZAxis).Append(">");
			return desc.ToString();
		}

		static string FloatToNeatString(float f)
		{
			// Exact zero prints as "0" rather than "0.000"; any other value keeps three decimals,
			// so 1.5 gives "1.500".
			if (f == 0) return "0";
			return f.ToString("F3");
		}

		static StringBuilder AxisToString(StringBuilder s, Vector3 axis)
		{
			int worldplane = 0;
			int relaxis = -1;
			if (Math.Abs(axis.X - 1) < s_AxisTolerance) { worldplane++; relaxis = 0; }
			if (Math.Abs(axis.Y - 1) < s_AxisTolerance) { worldplane++; relaxis = 1; }
			if (Math.Abs(axis.Z - 1) < s_AxisTolerance) { worldplane++; relaxis = 2; }
			// When exactly one component is within tolerance of 1 the axis is written as its
			// letter, so (1,0,0) gives "X"; otherwise each component is written, near-zero ones as
			// "0", e.g. (0.6,0.8,0) gives "0.600,0.800,0".
			if (worldplane == 1)
			{
				s.Append("XYZ"[relaxis]);
			}
			else
			{
				if (Math.Abs(axis.X) < s_AxisTolerance) s.Append("0"); else s.Append(FloatToNeatString(axis.X));
				s.Append(",");
				if (Math.Abs(axis.Y) < s_AxisTolerance) s.Append("0"); else s.Append(FloatToNeatString(axis.Y));
				s.Append(",");
				if (Math.Abs(axis.Z) < s_AxisTolerance) s.Append("0"); else s.Append(FloatToNeatString(axis.Z));
			}
			return s;
		}
	}
}
