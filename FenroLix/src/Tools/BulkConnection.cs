/*
 * Holds one connection from an operator pin as plain public fields: the starting operator's Index
 * and PinID, an optional ProcedureID, and a target given by TargetID, TargetPinID and, for
 * procedure pins, TargetPinType and TargetPinName. The constructor is private, so instances come
 * only from the static Make methods. Each Make method sets Type to one ConnectionType value and
 * fills just the fields that case uses, leaving the rest at their defaults. The Boolean properties
 * classify a connection by masking Type with the Source, External or Target bits, so their answers
 * depend only on which bits that ConnectionType value carries.
 */
using System;

using Vice.Core;

using Belsarix.Plugin;

namespace FenroLix.Tools
{
    internal class BulkConnection
    {

        public ConnectionType Type;
        public Int32 Index;
        public Int32 PinID;
        public Int32 ProcedureID;
        public Int32 TargetID;
        public Int32 TargetPinID;
        public Vice.Core.DataType TargetPinType;
        public String TargetPinName;

        #region Properties

        /// <summary>
        /// Returns TargetID unchanged; connections built by MakeSinkToProcInput or
        /// MakeSourceToProcOutput never set it, so it reads 0 for them.
        /// </summary>
        public Int32 TargetIndex
        {
            get { return TargetID; }
        }

        /// <summary>
        /// This is the same mask test as IsFromInput and IsToOutput, and IsFromSource, IsFromOutput
        /// and IsToInput are its exact complement, so all six answers come from the single Source
        /// bit.
        /// </summary>
        public Boolean IsFromSink
        {
            get { return (Type & ConnectionType.Source) == 0; }
        }

        public Boolean IsFromSource
        {
            get { return (Type & ConnectionType.Source) == ConnectionType.Source; }
        }

        public Boolean IsToInternal
        {
            get { return (Type & ConnectionType.External) == 0; }
        }

        public Boolean IsToExternal
        {
            get { return (Type & ConnectionType.External) == ConnectionType.External; }
        }

        public Boolean IsFromInput
        {
            get { return (Type & ConnectionType.Source) == 0; }
        }

        public Boolean IsFromOutput
        {
            get { return (Type & ConnectionType.Source) == ConnectionType.Source; }
        }

        public Boolean IsToInput
        {
            get { return (Type & ConnectionType.Source) == ConnectionType.Source; }
        }

        public Boolean IsToOutput
        {
            get { return (Type & ConnectionType.Source) == 0; }
        }

        /// <summary>
        /// The whole Target mask is compared, not one bit: the target counts as a constant only
        /// when no Target bit is set, and IsToOperator or IsToProcedure hold only when the masked
        /// bits equal that exact value.
        /// </summary>
        public Boolean IsToConst
        {
            get { return (Type & ConnectionType.Target) == 0; }
        }

        public Boolean IsToOperator
        {
            get { return (Type & ConnectionType.Target) == ConnectionType.Operator; }
        }

        public Boolean IsToProcedure
        {
            get { return (Type & ConnectionType.Target) == ConnectionType.Procedure; }
        }

        #endregion

        private BulkConnection()
        { }

        // To Constant
        public static BulkConnection MakeSinkToConst(Int32 op_index, Int32 op_pin, Int32 const_index)
        {
            // Only TargetID carries the constant's index; TargetPinID and ProcedureID stay 0.
            return new BulkConnection() { Type = ConnectionType.Sink, Index = op_index, PinID = op_pin, TargetID = const_index };
        }

        // To Internal
        public static BulkConnection MakeSinkToInternalOp(Int32 op_index, Int32 op_pin, Int32 target_op_index, Int32 target_src_pin)
        {
            return new BulkConnection() { Type = ConnectionType.Operator, Index = op_index, PinID = op_pin, TargetID = target_op_index, TargetPinID = target_src_pin };
        }

        // To External
        public static BulkConnection MakeSinkToExternalOp(Int32 op_index, Int32 op_pin, Int32 containing_proc, Int32 ext_op_id, Int32 ext_op_src_pin)
        {
            // ProcedureID records the containing procedure and TargetID the external operator's
            // id, whereas MakeSinkToInternalOp leaves ProcedureID at 0.
            return new BulkConnection() { Type = ConnectionType.SinkToExternalOp, Index = op_index, PinID = op_pin, ProcedureID = containing_proc, TargetID = ext_op_id, TargetPinID = ext_op_src_pin };
        }

        public static BulkConnection MakeSinkToProcInput(Int32 op_index, Int32 op_pin, Int32 proc, Int32 proc_input_pin, Vice.Core.DataType proc_input_type, String proc_input_name)
        {
            // TargetID is left unset, so the target is identified by ProcedureID together with the
            // input pin's number, type and name.
            return new BulkConnection() { Type = ConnectionType.SinkToProcInput, Index = op_index, PinID = op_pin, ProcedureID = proc, TargetPinID = proc_input_pin, TargetPinType = proc_input_type, TargetPinName = proc_input_name };
        }

        public static BulkConnection MakeSourceToExternalOp(Int32 op_index, Int32 op_pin, Int32 containing_proc, Int32 ext_op_id, Int32 ext_op_sink_pin)
        {
            return new BulkConnection() { Type = ConnectionType.SourceToExternalOp, Index = op_index, PinID = op_pin, ProcedureID = containing_proc, TargetID = ext_op_id, TargetPinID = ext_op_sink_pin };
        }

        public static BulkConnection MakeSourceToProcOutput(Int32 op_index, Int32 op_pin, Int32 proc, Int32 proc_output_pin, Vice.Core.DataType proc_output_type, String proc_output_name)
        {
            return new BulkConnection() { Type = ConnectionType.SourceToProcOutput, Index = op_index, PinID = op_pin, ProcedureID = proc, TargetPinID = proc_output_pin, TargetPinType = proc_output_type, TargetPinName = proc_output_name };
        }

        public static BulkConnection MakeEmpty()
        {
            // Every field keeps its default, so Type is the zero enum value and (Type & mask) is 0
            // for every mask, which makes IsFromSink, IsToInternal and IsToConst all read true;
            // TargetPinName is null.
            return new BulkConnection();
        }
    }
}
