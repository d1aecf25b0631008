using System.IO;
using System.Linq;
using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Carries a property name and new value; it can be both read and written.
    /// </summary>
    public class MPropertyChanged : StreamedMessage
    {
        /// <summary>
        /// Constructor, for use during serialness.
        /// </summary>
        public MPropertyChanged()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="property_name">Name of notified property.</param>
        /// <param name="new_value">Property value.</param>
        public MPropertyChanged(string property_name, object new_value)
        {
            Name = property_name;
            // The value is wrapped in a DataValue so it can be serialised.
            Property = new DataValue(new_value);
        }

        /// <summary>
        /// Deserialise the command.
        /// </summary>
        /// <param name="reader">Binary stream to deserialise from.</param>
        /// <returns>True on success.</returns>
        protected override bool Stream(BinaryReader reader)
        {
            if (!base.Stream(reader)) return false;
            // Fields are read in the same order they are written: name, then value.
            Name = reader.ReadString();
            Property = new DataValue(reader);
            return true;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer)) return false;
            writer.Write(Name);
            Property.Serialise(writer);
            return true;
        }

        /// <summary>
        /// Name of property that is being changed.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// The new property value.
        /// </summary>
        public DataValue Property
        {
            get;
            private set;
        }
    }
}
