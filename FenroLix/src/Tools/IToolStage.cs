/*
 * Declares an insertion-index accessor and a bit-flag ConnectionType in which several names alias
 * the same values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace FenroLix.Tools
{
    interface ICurrentInsertionIndex
    {
        int InsertionIndex { get; }
    }

    enum ConnectionType
    {
        Sink = 0x00,
        Internal = Sink,
        SinkToConst = Sink,
        Const = Sink,

        Source = 0x01,
        External = 0x02,
        Direction = Source,
        Space = External,

        Operator = 0x10,
        /// <summary>
        /// Combined members OR the flags: Internal, SinkToConst and Const equal Sink (0),
        /// SinkToExternalOp is 0x12, SourceToProcOutput is 0x23, and Target at 0x30 sets both the
        /// Operator and Procedure bits.
        /// </summary>
        SinkToInternalOp = Sink | Operator,
        SinkToExternalOp = Sink | External | Operator,
        SourceToExternalOp = Source | External | Operator,

        Procedure = 0x20,
        SinkToProcInput = Sink | External | Procedure,
        SourceToProcOutput = Source | External | Procedure,

        Target = 0x30
    };
}
