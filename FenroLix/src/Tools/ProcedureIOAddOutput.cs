/*
 * Adds a new output of the chosen type to a procedure. In the same transaction it also creates a
 * constant of that type and connects the output to it, so the output starts with a default value.
 */
using Vice.Core;
using Vice.Core.Tools;

using Commands2;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Target(typeof(ProcedureOutputsProbe))]
    [Context(typeof(ProcedureEditor))]
    [Context(typeof(ProcedureProbe))]
    [Context(Toolbox.ToolboxType.Editing)]
    class ProcedureIOAddOutput 
        : ProcedureIOAddConnectionPoint
    {
        protected override string DirectionName
        {
            get { return "Output"; }
        }

        protected override ProcedureElementsProbe Elements
        {
            get { return Procedure.Outputs; }
        }

        protected override void AddCreateCommands(CommandSequence transaction, DataType type)
        {
            // An output needs an implicit constant since outputs cannot be directly connected.
            int outputID = Elements.GenerateNewID();
            AddProcedureOutputCommand addOutput = new AddProcedureOutputCommand(Procedure, outputID, "new output", type, -1);
            transaction.Add(addOutput);
            AddConstantCommand addConstant = new AddConstantCommand(Procedure, new DataValue(type));
            transaction.Add(addConstant);

            // The constant's id is taken from the command object before the sequence is issued,
            // and it is used for the connection.
            int constantID = addConstant.NewConstantID;
            // Connects the new output outputID to the new constant.
            EditConnectionCommand editConnection = new EditConnectionCommand(Procedure, 0, outputID, constantID);
            transaction.Add(editConnection);

        }
    }
}
