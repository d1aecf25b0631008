/*
 * Extension helpers on float and PointF. The angle helpers scale a value by a fixed factor.
 * Subtract gives the component-wise difference of two points as a SizeF. Distance gives the
 * straight-line distance between two points.
 */
namespace Vice.Core.Maths
{
    using System;
    using System.Drawing;

    public static class Extensions
    {
        private static float ToRadians(this float f)
        {
            return f * Constants.DegreesToRadians;
        }

        private static float ToDegrees(this float f)
        {
            return f * 57.295776f;
        }

        public static SizeF Subtract(this PointF a, PointF b)
        {
            return new SizeF(a.X - b.X, a.Y - b.Y);
        }

        public static float Distance(this PointF a, PointF b)
        {
            float x = a.X - b.X, y = a.Y - b.Y;
            // The squares are summed in float and widened to double only for the square root; for
            // (0,0) and (3,4) the result is 5.
            return (float)Math.Sqrt(x * x + y * y);
        }
    }
}
