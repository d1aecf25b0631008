/*
 * Adds a new input of the chosen type to a procedure. It also updates every existing instance of
 * that procedure used as an operator, giving each instance's new input a fresh default constant.
 * AddCreateCommands stores the new input's type and id in fields, and HandleImplications then uses
 * them. This works because the base class calls the two in that order within one transaction.
 */
using System.Collections.Generic;

using Vice.Core;
using Vice.Core.Tools;

using Commands2;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Target(typeof(ProcedureInputsProbe))]
    [Context(typeof(ProcedureEditor))]
    [Context(typeof(ProcedureProbe))]
    [Context(Toolbox.ToolboxType.Editing)]
    class ProcedureIOAddInput 
        : ProcedureIOAddConnectionPoint
    {
        /// <summary>
        /// These are written by AddCreateCommands and read by HandleImplications during the same
        /// Add call.
        /// </summary>
        DataType NewInputType;
        int NewInputID;

        protected override string DirectionName
        {
            get { return "Input"; }
        }

        protected override ProcedureElementsProbe Elements
        {
            get { return Procedure.Inputs; }
        }
        
        protected override void AddCreateCommands(CommandSequence transaction, DataType type)
        {
            NewInputType = type;
            // The id is generated from Procedure.Inputs, and the instances reuse it as their new
            // connection id.
            NewInputID = Elements.GenerateNewID();
            AddProcedureInputCommand addInput = new AddProcedureInputCommand(Procedure, NewInputID, "new input", NewInputType, -1);
            transaction.Add(addInput);
        }
        
        protected override void HandleImplications(CommandSequence transaction)
        {
            // Add the new input connection, with the constant, to all existing dependents.
            IEnumerable<ProcedureOperatorProbe> instances = ProcedureOperatorProbe.EnumerateAllInstancesOf(Procedure);
            foreach (ProcedureOperatorProbe op in instances)
            {
                // The procedure that contains the instance is made built before commands targeting
                // it are created.
                op.Procedure.Ensure(ProcedureIs.Built);
                AddConstantCommand addConstant = new AddConstantCommand(op.Procedure, new DataValue(NewInputType));
                transaction.Add(addConstant);
                // Connects input NewInputID of the instance operator to the constant created just
                // above. The constant's id is read from the command before it is issued.
                EditConnectionCommand editConnection = new EditConnectionCommand(op.Procedure, op.OperatorID, NewInputID, addConstant.NewConstantID);
                transaction.Add(editConnection);
            }
        }
    }
}
