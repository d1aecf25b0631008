using System.IO;
using Vice.Core;
using Belsarix.Plugin;

namespace Belsarix.Engine.Commands
{
	/// <summary>
	///  Set the given property (identified by name) to the given value
	/// </summary>
	public class MEditPropertyCommand : MRemoteCommand
	{
		public string Name { get; set; }
		public DataValue Value { get; set; }

		public MEditPropertyCommand()
		{
		}

		public MEditPropertyCommand(string name, object value_object)
		{
			Name = name;
			Value = new DataValue(value_object);
		}

		protected override bool Stream(BinaryWriter writer)
		{
			bool success = base.Stream(writer);
			if (success)
			{
				// Name is written only if the base succeeded. BinaryWriter.Write(string) throws on
				// a null Name.
				writer.Write(Name);
			}
			// Value is serialised only when the preceding writes succeeded, and its result becomes
			// the result of the whole stream.
			return success && Value.Serialise(writer);
		}
	}
}
