using Vice.Core;

namespace Belsarix.Plugin
{
    // Definition of the Property Value interface
    public interface IPropertyValue
    {
        /// <summary>
        /// The CLR type sits alongside the engine's own DataType.
        /// </summary>
        System.Type Type { get; }
        DataType DataType { get; }

        object Value { get; set; }
    }
}
