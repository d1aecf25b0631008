using System.ComponentModel;
using Vice.Core;

namespace Belsarix.Plugin
{
    // Definition of IO descriptor interface
    public interface IIODescriptor
    {
        DataType DataType { get; }
        string Name { get; set; }
        string Description { get; set; }
        /// <summary>
        /// These are the identifiers of the owning element and connection.
        /// </summary>
        int ElementID { get; } // ID of Element thing is on
        int ConnectionID { get; } // ID of connection thing is on

        /// <summary>
        /// This gives a fresh value of DataType, used when nothing is supplied.
        /// </summary>
        DataValue CreateDefaultValue();

        OperatorMetadata Metadata { get; }
    }
}
