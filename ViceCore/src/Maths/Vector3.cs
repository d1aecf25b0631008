/*
 * A three-float vector with sequential 4-byte packed layout, exact component-wise equality and a
 * culture-independent text form.
 */
namespace Vice.Core.Maths
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString()
        {
            // InvariantCulture keeps a dot as the decimal separator whatever the thread culture,
            // giving for example [1.5,0,-2].
            return String.Format(CultureInfo.InvariantCulture, "[{0},{1},{2}]", this.X, this.Y, this.Z);
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            // Comparison is exact float equality with no tolerance, so a NaN component makes ==
            // false and != true.
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return a.X != b.X || a.Y != b.Y || a.Z != b.Z;
        }

        public override bool Equals(object obj)
        {
            if (obj is Vector3)
            {
                Vector3 rh = (Vector3)obj;
                // Equals goes through ==, so here a vector with a NaN component is not equal even
                // to itself.
                return this == rh; 
            }
            return false;
        }

        public override int GetHashCode()
        {
            int hash1 = this.X.GetHashCode();
            int hash2 = this.Y.GetHashCode();
            int hash3 = this.Z.GetHashCode();
            // Y's hash is shifted left by 10 and OR-ed with itself shifted right by 22, Z's
            // likewise by 20 and 12. Both are then XOR-ed with X's hash, so swapping two
            // components usually changes the result.
            uint tmp1 = (uint)(hash2 << 10) | (uint)(hash2 >> 22);
            tmp1 ^= (uint)(hash3 << 20) | (uint)(hash3 >> 12);
            return (int)(((uint)hash1) ^ tmp1);
        }
    }
}
