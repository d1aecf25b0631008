/*
 * A 4x4 float matrix whose sixteen fields sit in memory in declaration order, M11 through M44,
 * with 4-byte packing.
 */
namespace Vice.Core.Maths
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        /// <summary>
        /// Only the four diagonal fields are set, so the other twelve keep their default of 0.
        /// </summary>
        public static readonly Matrix Identity = new Matrix
        {
            M11 = 1f,
            M22 = 1f,
            M33 = 1f,
            M44 = 1f,
        };
    }
}
