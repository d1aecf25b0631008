// Stand-in for the third-party Sharp3D.Math library (float vectors, matrices and transformations),
// which no package registry serves. It holds only the members the project calls. Vectors are
// columns: a matrix transforms a vector as M * v, and A * B applies B first.
using System;

namespace Sharp3D.Math.Core
{
	/// <summary>
	/// A three-component float vector.
	/// </summary>
	public struct Vector3F
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly Vector3F ZAxis = new Vector3F(0, 0, 1);

		public Vector3F(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static Vector3F CrossProduct(Vector3F u, Vector3F v)
		{
			return new Vector3F(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
		}

		public static Vector3F Multiply(Vector3F v, float f)
		{
			return new Vector3F(v.X * f, v.Y * f, v.Z * f);
		}

		public static Vector3F Negate(Vector3F v)
		{
			return new Vector3F(-v.X, -v.Y, -v.Z);
		}

		public float GetLength()
		{
			return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		/// <summary>
		/// Scales the vector to unit length; a zero vector is left as it is.
		/// </summary>
		public void Normalize()
		{
			float length = GetLength();
			if (length > 0)
			{
				X /= length;
				Y /= length;
				Z /= length;
			}
		}

		public static Vector3F operator +(Vector3F u, Vector3F v)
		{
			return new Vector3F(u.X + v.X, u.Y + v.Y, u.Z + v.Z);
		}

		public static Vector3F operator -(Vector3F u, Vector3F v)
		{
			return new Vector3F(u.X - v.X, u.Y - v.Y, u.Z - v.Z);
		}
	}

	/// <summary>
	/// A 4x4 float matrix, Mrc being row r and column c.
	/// </summary>
	public struct Matrix4F
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static readonly Matrix4F Identity = new Matrix4F { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

		float this[int row, int column]
		{
			get
			{
				switch (row * 4 + column)
				{
					case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
					case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
					case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
					case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
				}
			}
			set
			{
				switch (row * 4 + column)
				{
					case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
					case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
					case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
					case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
				}
			}
		}

		public static Matrix4F operator *(Matrix4F a, Matrix4F b)
		{
			Matrix4F result = new Matrix4F();
			for (int row = 0; row < 4; row++)
			{
				for (int column = 0; column < 4; column++)
				{
					float sum = 0;
					for (int k = 0; k < 4; k++)
					{
						sum += a[row, k] * b[k, column];
					}
					result[row, column] = sum;
				}
			}
			return result;
		}

		/// <summary>
		/// Transforms a point: the translation column applies.
		/// </summary>
		public static Vector3F Transform(Matrix4F m, Vector3F v)
		{
			return new Vector3F(
				m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z + m.M14,
				m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z + m.M24,
				m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z + m.M34);
		}
	}
}

namespace Sharp3D.Math.Geometry3D
{
	using Sharp3D.Math.Core;

	/// <summary>
	/// Builds transformation matrices; angles are in radians, rotations counter-clockwise looking
	/// down the axis towards the origin.
	/// </summary>
	public static class TransformationF
	{
		public static Matrix4F Scaling(float x, float y, float z)
		{
			return new Matrix4F { M11 = x, M22 = y, M33 = z, M44 = 1 };
		}

		public static Matrix4F Translation(float x, float y, float z)
		{
			Matrix4F m = Matrix4F.Identity;
			m.M14 = x;
			m.M24 = y;
			m.M34 = z;
			return m;
		}

		public static Matrix4F RotateX(float angle)
		{
			return RotationAxis(new Vector3F(1, 0, 0), angle);
		}

		public static Matrix4F RotateY(float angle)
		{
			return RotationAxis(new Vector3F(0, 1, 0), angle);
		}

		public static Matrix4F RotateZ(float angle)
		{
			return RotationAxis(new Vector3F(0, 0, 1), angle);
		}

		/// <summary>
		/// Rotation about an axis through the origin (Rodrigues' formula); the axis need not be
		/// of unit length.
		/// </summary>
		public static Matrix4F RotationAxis(Vector3F axis, float angle)
		{
			axis.Normalize();
			float c = (float)System.Math.Cos(angle);
			float s = (float)System.Math.Sin(angle);
			float t = 1 - c;
			float x = axis.X, y = axis.Y, z = axis.Z;
			return new Matrix4F
			{
				M11 = t * x * x + c, M12 = t * x * y - s * z, M13 = t * x * z + s * y,
				M21 = t * x * y + s * z, M22 = t * y * y + c, M23 = t * y * z - s * x,
				M31 = t * x * z - s * y, M32 = t * y * z + s * x, M33 = t * z * z + c,
				M44 = 1
			};
		}
	}
}
