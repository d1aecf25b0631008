/*
 * A pair of floats whose X and Y sit in memory in that order, with 4-byte packing.
 */
namespace Vice.Core.Maths
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
