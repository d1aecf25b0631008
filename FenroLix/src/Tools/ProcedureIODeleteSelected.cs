/*
 * Deletes the selected procedure inputs and outputs, either with the Delete key or from the menu,
 * as one library transaction. For each input, internal operator sinks fed by it are rewired to new
 * constants, and procedure outputs fed directly by it are disconnected. Each instance of the
 * procedure elsewhere loses its connection on that input, along with the constant feeding it. Then
 * the input is removed. For each output, its own source (and constant) is disconnected, consumers
 * of that output on every instance are disconnected, and then it is removed. All commands are
 * built first, issued once, and then the selection is cleared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;

using Commands2;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Target(typeof(ConnectionPointViewModel))]
    [Context(typeof(ProcedureEditor))]
    [Context(typeof(ProcedureProbe))]
    [Context(Toolbox.ToolboxType.Selection)]
    class ProcedureIODeleteSelected
        : Augmenter
    {
        /// <summary>
        /// Only Delete is consumed. Other keys return false.
        /// </summary>
        public override bool Press(Key key, System.Windows.Point pos)
        {
            if (key == Key.Delete)
            {
                Delete();
                return true;
            }

            return false;
        }

        public override object[] GetMenuItems()
        {
            // A single plain string entry, and ExecuteMenuItem ignores which identifier comes
            // back.
            return new object[] { "Delete" };
        }

        public override void ExecuteMenuItem(object identifier)
        {
            Delete();
        }

        private ProcedureProbe Procedure
        {
            get { return GetContexts<ProcedureProbe>().FirstOrDefault(); }
        }

        private IEnumerable<ConnectionPointViewModel> ConnectionPoints
        {
            get { return GetTargets<ConnectionPointViewModel>(); }
        }

        /// <summary>
        /// Inputs and Outputs filter the same targets by view-model type. A selected connection
        /// point of any other type is not deleted.
        /// </summary>
        private IEnumerable<ProcedureInputViewModel> Inputs
        {
            get { return GetTargets<ConnectionPointViewModel>().OfType<ProcedureInputViewModel>(); }
        }

        private IEnumerable<ProcedureOutputViewModel> Outputs
        {
            get { return GetTargets<ConnectionPointViewModel>().OfType<ProcedureOutputViewModel>(); }
        }
        
        protected void Delete()
        {
            CommandSequence transaction = new CommandSequence();
            transaction.Add(new BeginLibraryTransaction(Procedure));
            foreach (ProcedureInputViewModel input in Inputs)
            {
                // If anything is connected, need to replace with constants which will serve as defigual values (otherwise realy bad things happen!).
                // First disconnect all procedure and internal operators from the input. Put new constants in their place.

                foreach (ProcedureOperatorProbe op in Procedure.Operators.Cast<ProcedureOperatorProbe>())
                {
                    foreach (ProcedureOperatorInputViewModel sink in op.Inputs)
                    {
                        // Only sinks that are connected to a procedure input, and to this
                        // particular one, are rewired.
                        if (sink.IsConnectedToInput && sink.SourceID == input.ConnectionID)
                        {
                            AddConstantCommand addConstant = new AddConstantCommand(Procedure, new DataValue(sink.DataType));
                            transaction.Add(addConstant);
                            // Reconnecting the sink to the new constant replaces its link to the
                            // input being deleted.
                            EditConnectionCommand connect = new EditConnectionCommand(Procedure, op.ProcedureElementID, sink.ConnectionID, addConstant.NewConstantID);
                            transaction.Add(connect);
                        }
                    }
                }
                foreach (ProcedureOutputProbe sink in Procedure.Outputs.Cast<ProcedureOutputProbe>())
                {
                    if (sink.IsConnectedToProcedureInput
                        && sink.ProcedureInput == input.ConnectionID)
                    {
                        // Procedure outputs fed directly by the input are disconnected, not given
                        // a constant.
                        EditConnectionCommand connect = new EditConnectionCommand(sink.Sink, (SourceViewModel)null);
                        transaction.Add(connect);
                    }
                }
                // These are operators elsewhere that use this procedure. Their input with the same
                // connection id is the one being removed.
                foreach (ProcedureOperatorProbe op in ProcedureOperatorProbe.EnumerateAllInstancesOf(Procedure))
                {
                    // The containing procedure is made built before its inputs are read.
                    op.Procedure.Ensure(ProcedureIs.Built);
                    foreach (ProcedureOperatorInputViewModel sink in op.Inputs.Where(i => i.ConnectionID == input.ConnectionID))
                    {
                        if(sink.IsConnected)
                        {
                            EditConnectionCommand connect = new EditConnectionCommand(sink, (SourceViewModel)null);
                            transaction.Add(connect);
                            
                            // Remove constants no longer used.
                            if (sink.IsConnectedToConstant)
                            {
                                // The constant that fed the instance is deleted in the same
                                // sequence, right after the disconnect.
                                DeleteConstantCommand deleteConstant = new DeleteConstantCommand(sink.ConstantInstance);
                                transaction.Add(deleteConstant);
                            }
                        }
                    }
                }
                RemoveProcedureInputCommand removeInput = new RemoveProcedureInputCommand(Procedure, input.InputProbe);
                transaction.Add(removeInput);
            }
            foreach (ProcedureOutputViewModel output in Outputs)
            {
                // This is the output's own source inside the procedure.
                if (output.IsConnected)
                {
                    EditConnectionCommand connect = new EditConnectionCommand((SinkViewModel)output, (SourceViewModel)null);
                    transaction.Add(connect);
                    
                    // Remove constants no longer used.
                    if (output.IsConnectedToConstant)
                    {
                        DeleteConstantCommand deleteConstant = new DeleteConstantCommand(output.ConstantInstance);
                        transaction.Add(deleteConstant);
                    }
                }
                // For each instance of this procedure, anything downstream of the matching output
                // is disconnected.
                foreach (ProcedureOperatorProbe op in ProcedureOperatorProbe.EnumerateAllInstancesOf(Procedure))
                {
                    ProcedureProbe proc = op.Procedure;
                    int opID = op.ProcedureElementID;
                    int outputID = output.ConnectionID;
                    proc.Ensure(ProcedureIs.Built);
                    
                    // Find anything which outputs to the given output of the given op.
                    foreach (ProcedureOperatorProbe op2 in proc.Operators.Cast<ProcedureOperatorProbe>())
                    {
                        foreach (ProcedureOperatorInputViewModel input in op2.Inputs)
                        {
                            // A consumer matches only if it reads from this instance (by opID) and
                            // from this output (by outputID).
                            if (input.IsConnectedToOperator
                                && input.OperatorID == opID
                                && input.ConnectionID == outputID)
                            {
                                EditConnectionCommand connect = new EditConnectionCommand(input, (SourceViewModel)null);
                                transaction.Add(connect);
                            }
                        }
                    }
                    foreach (ProcedureOutputProbe output2 in proc.Outputs.Cast<ProcedureOutputProbe>())
                    {
                        // Find any output which is connected to the given output of the given op.
                        if (output2.IsConnectedToOperator
                            && output2.OperatorID == opID
                            && output2.OperatorOutput == outputID)
                        {
                            // Outputs of the containing procedure that forward this instance's
                            // output are disconnected as well.
                            EditConnectionCommand connect = new EditConnectionCommand(output2.Sink, (SourceViewModel)null);
                            transaction.Add(connect);
                        }
                    }
                }
                // Then remove the output.
                RemoveProcedureOutputCommand removeOutput = new RemoveProcedureOutputCommand(Procedure, output.OutputProbe);
                // Removal comes after all the disconnects in the sequence.
                transaction.Add(removeOutput);
            }
            transaction.Add(new EndLibraryTransaction(Procedure));
            IssueCommand(transaction);
            // Cleared after issuing, since the selected connection points have been removed.
            Procedure.Selection.Clear();
        }
    }
}
