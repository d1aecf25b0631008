using System;
using System.Globalization;

namespace Vice.Core
{
	/// <summary>
	/// A float-based RGBA colour, each channel nominally 0 to 1; the byte-based colour is
	/// System.Drawing.Color. R, G and B are short names for Red, Green and Blue.
	/// </summary>
	public struct Colour
	{
		public float Red;
		public float Green;
		public float Blue;
		public float Alpha;

		public float R { get { return Red; } }
		public float G { get { return Green; } }
		public float B { get { return Blue; } }

		/// <summary>
		/// An opaque colour.
		/// </summary>
		public Colour(float r, float g, float b)
			: this()
		{
			Red = r;
			Green = g;
			Blue = b;
			Alpha = 1.0f;
		}

		/// <summary>
		/// Gives "r,g,b,a" in invariant culture, e.g. "1,0.5,0,1".
		/// </summary>
		public override string ToString()
		{
			return String.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R},{3:R}", Red, Green, Blue, Alpha);
		}
	}
}
