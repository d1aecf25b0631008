/*
 * Checks DataValue for each supported kind. Every sample must match its kind's type and type ID,
 * and must come back unchanged through binary serialisation, through its text form and through
 * Clone. Further tests cover how constructors choose a kind, how parsing fails, and how Coerce and
 * SetValue convert or refuse a value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vice.Core;
using Vice.Core.Maths;
using Xunit;

namespace FenroLix.Tests
{
	public class DataValueTests
	{
		public static IEnumerable<object[]> Values()
		{
			yield return new object[] { DataType.Integer, -17 };
			// This value is above int.MaxValue, so it only round-trips if UInt32 is kept apart
			// from Integer.
			yield return new object[] { DataType.UInt32, 4000000000u };
			yield return new object[] { DataType.Float, 2.5f };
			yield return new object[] { DataType.Bool, true };
			yield return new object[] { DataType.BColour, System.Drawing.Color.FromArgb(128, 10, 20, 30) };
			yield return new object[] { DataType.FColour, new Colour(0.25f, 0.5f, 1f) { Alpha = 0.75f } };
			yield return new object[] { DataType.Vector2, new Vector2(1.5f, -2f) };
			yield return new object[] { DataType.Vector3, new Vector3(1f, 2f, 3.25f) };
			yield return new object[] { DataType.Matrix, new Matrix { M11 = 1, M23 = 4, M44 = 2 } };
			// The comma and colon check that the text form of a string survives Parse.
			yield return new object[] { DataType.String, "a, b: c" };
			// The list holds an element whose text contains colons, so Parse must recover both
			// elements intact.
			yield return new object[] { DataType.List, new List<DataValue> { new DataValue(3), new DataValue("x:1:y") } };
			yield return new object[] { DataType.ModelSegment, new ModelSegment() };
			yield return new object[] { DataType.Frame, new Frame { Origin = new Vector3(5, 6, 7) } };
		}

		[Theory]
		[MemberData(nameof(Values))]
		public void EachKindRoundTripsThroughBinaryAndText(DataType kind, object value)
		{
			var original = new DataValue(value);
			Assert.Equal(kind, original.DataType);
			Assert.Equal(kind.ToType(), original.Type);
			Assert.Equal(DataValue.TypeToTypeID(kind.ToType()), original.TypeID);
			Assert.Equal(kind.ToType(), DataValue.TypeIDToType(original.TypeID));

			var memory = new MemoryStream();
			original.Serialise(new BinaryWriter(memory));
			memory.Position = 0;
			var from_binary = new DataValue(new BinaryReader(memory));
			Assert.Equal(original, from_binary);
			// Deserialising must consume exactly the bytes that Serialise wrote.
			Assert.Equal(memory.Length, memory.Position);

			var from_text = DataValue.Parse(original.TypeID, original.ToString());
			Assert.Equal(original, from_text);
			Assert.Equal(original.ToString(), from_text.ToString());

			var clone = (DataValue)original.Clone();
			Assert.Equal(original, clone);
			// Among the samples, only the new ModelSegment equals its type's default. A DataValue
			// built from the kind alone is always the default.
			Assert.Equal(kind == DataType.ModelSegment, original.IsTypeDefault);
			Assert.True(new DataValue(kind).IsTypeDefault);
		}

		[Fact]
		public void ConstructionPicksTheKind()
		{
			Assert.Equal(DataType.Float, new DataValue(0f).DataType);
			Assert.Equal(DataType.Integer, new DataValue(100).DataType);
			// A double becomes Float and a boxed long becomes Integer. A Type argument gives a
			// default value of that type.
			Assert.Equal(DataType.Float, new DataValue(1.5).DataType);
			Assert.Equal(DataType.Integer, new DataValue((object)7L).DataType);
			Assert.Equal(DataType.Vector3, new DataValue(typeof(Vector3)).DataType);
			Assert.Equal(DataType.None, new DataValue().DataType);
			// Boolean, HDRColour and Content are aliases that resolve to Bool, FColour and the
			// ModelSegment type.
			Assert.Equal(DataType.Bool, new DataValue(DataType.Boolean).DataType);
			Assert.Equal(DataType.FColour, new DataValue(DataType.HDRColour).DataType);
			Assert.Equal(typeof(ModelSegment), new DataValue(DataType.Content).Type);
			// An unknown type ID throws InvalidDataException, while a Vector3 given only two
			// components throws FormatException.
			Assert.Throws<InvalidDataException>(() => DataValue.Parse(12345, "1"));
			Assert.Throws<FormatException>(() => DataValue.Parse(DataValue.DataTypeToTypeID(DataType.Vector3), "1,2"));
		}

		[Fact]
		public void CoercionConvertsWhatItCanAndSetValueKeepsTheOldValueOtherwise()
		{
			object value = 2.5;
			Assert.True(DataValue.Coerce(ref value, typeof(float)));
			Assert.Equal(2.5f, value);

			value = "12";
			Assert.True(DataValue.Coerce(ref value, typeof(int)));
			Assert.Equal(12, value);

			value = "1,2,3";
			Assert.True(DataValue.Coerce(ref value, typeof(Vector3)));
			Assert.Equal(new Vector3(1, 2, 3), value);

			value = System.Drawing.Color.FromArgb(255, 255, 0, 51);
			// 51 / 255 = 0.2, so the 8-bit colour becomes Colour(1, 0, 0.2), and converting it
			// back gives the same Color.
			Assert.True(DataValue.Coerce(ref value, typeof(Colour)));
			Assert.Equal(new Colour(1, 0, 0.2f), value);
			Assert.True(DataValue.Coerce(ref value, typeof(System.Drawing.Color)));
			Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 51), value);

			value = new DataValue(true);
			// A DataValue passed to Coerce is unwrapped to its inner value.
			Assert.True(DataValue.Coerce(ref value, typeof(bool)));
			Assert.Equal(true, value);

			value = "abc";
			Assert.False(DataValue.Coerce(ref value, typeof(int)));
			value = new object();
			Assert.False(DataValue.Coerce(ref value, typeof(Vector3)));

			var number = new DataValue(5);
			// A failed SetValue leaves the old value in place. A double of 6.0 is converted to the
			// int 6, keeping the Integer kind.
			Assert.False(number.SetValue("five"));
			Assert.Equal(5, number.Value);
			Assert.True(number.SetValue(6.0));
			Assert.Equal(6, number.Value);

			var empty = new DataValue();
			// A DataValue with no kind takes the kind of the first value it is given.
			Assert.True(empty.SetValue("text"));
			Assert.Equal(DataType.String, empty.DataType);
		}
	}
}
