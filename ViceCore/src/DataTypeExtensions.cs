/*
 * Maps each DataType enum value to the CLR type that holds it, and writes a DataType to a binary
 * stream as the integer id that DataValue.DataTypeToTypeID gives.
 */
using Sharp3D.Math.Core;
using System;
using System.Collections.Generic;

namespace Vice.Core
{
	public static class DataTypeExtensions
	{
		public static Type ToType(this DataType datatype)
		{
			switch (datatype)
			{
				case DataType.Integer: return typeof(int);
				case DataType.UInt32: return typeof(uint);
				case DataType.Float: return typeof (float);
				case DataType.Bool: return typeof (bool);
				case DataType.BColour: return typeof(System.Drawing.Color);
				case DataType.FColour: return typeof(Vice.Core.Colour);
				case DataType.Vector2: return typeof (Maths.Vector2);
				case DataType.Vector3: return typeof (Maths.Vector3);
				case DataType.Matrix: return typeof (Maths.Matrix);
				case DataType.String: return typeof(string);
				case DataType.List: return typeof (List<DataValue>);
				case DataType.ModelSegment: return typeof (ModelSegment);
				case DataType.Frame: return typeof (Frame);
				case DataType.None: return null;
			}
			// None and any unlisted value both give null.
			return null;
		}

		public static bool Serialise(this DataType datatype, System.IO.BinaryWriter writer)
		{
			// The id goes out as a 4-byte int through BinaryWriter.Write(int); the method always
			// returns true.
			int type_id = DataValue.DataTypeToTypeID(datatype);
			writer.Write(type_id);
			return true;
		}

	}
}
