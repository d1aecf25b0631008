/*
 * Message carrying a map from property handle to DataValue, written as a 32-bit count followed by
 * handle and value pairs and read back in the same layout.
 */
using System.Collections.Generic;
using System.IO;

namespace Vice.Core
{
	public class MPropertyBondingValues : StreamedMessage
	{
		public Dictionary<int, DataValue> Values { get; private set; }

		public MPropertyBondingValues()
		{
			Values = new Dictionary<int, DataValue>();
		}

		protected override bool Stream(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			for(int p=0; p<count; p++)
			{
				int prop_id = reader.ReadInt32();
				DataValue value = new DataValue(reader);
				// Indexer assignment means a handle repeated in the stream keeps its last value
				// rather than throwing.
				Values[prop_id] = value;
			}

			return true;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			int count = Values.Count;
			writer.Write(count);

			foreach(int prop_id in Values.Keys)
			{
				DataValue value = Values[prop_id];
				writer.Write(prop_id);
				value.Serialise(writer);
			}

			return true;
		}
	}
}
