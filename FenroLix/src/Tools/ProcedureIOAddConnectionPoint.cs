/*
 * Base augmenter for the "Add Input..." and "Add Output..." menus on a procedure. GetMenuItems
 * offers one entry per supported DataType, and choosing one runs Add. Add opens a library
 * transaction, lets the subclass append its creation commands, runs the HandleImplications hook,
 * closes the transaction and issues everything as one command. Subclasses supply DirectionName,
 * Elements and AddCreateCommands.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Vice.Core;
using Vice.Core.Tools;

using Commands2;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    abstract class ProcedureIOAddConnectionPoint
        : Augmenter
    {
        /// <summary>
        /// The procedure comes from the contexts. FirstOrDefault gives null when no ProcedureProbe
        /// context is present.
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get { return GetContexts<ProcedureProbe>().FirstOrDefault(); }
        }

        

        public override object[] GetMenuItems()
        {
            // The label uses the subclass name, for example "Add Input...".
            MenuViewModel inputs = new MenuViewModel("Add " + DirectionName + "...");
            // Each entry's Identifier is the DataType value, and ExecuteMenuItem checks for that
            // type.
            inputs.AddItem(new MenuEntryViewModel("Integer") { Identifier = DataType.Integer });
            inputs.AddItem(new MenuEntryViewModel("Float") { Identifier = DataType.Float });
            inputs.AddItem(new MenuEntryViewModel("Bool") { Identifier = DataType.Bool });
            inputs.AddItem(new MenuEntryViewModel("String") { Identifier = DataType.String });
            inputs.AddItem(new MenuEntryViewModel("Vector3") { Identifier = DataType.Vector3 });
            inputs.AddItem(new MenuEntryViewModel("Colour") { Identifier = DataType.HDRColour, Tooltip="Floating point colour (with alpha)" });
            inputs.AddItem(new MenuEntryViewModel("Frame") { Identifier = DataType.Frame });
            inputs.AddItem(new MenuEntryViewModel("List") { Identifier = DataType.List});
            inputs.AddItem(new MenuEntryViewModel("Content") { Identifier = DataType.Content, Tooltip = "Genreted content; geometry or placed objects"});

            return new object[] { inputs };
        }

        /// <summary>
        /// Called after AddCreateCommands in the same transaction, so an override can use state
        /// that AddCreateCommands stored.
        /// </summary>
        protected virtual void HandleImplications(CommandSequence transaction)
        {
            // Default is do nothing.
        }

        // What the connection points are called.
        protected abstract string DirectionName { get; }

        // Where to add the data.
        protected abstract ProcedureElementsProbe Elements { get; }

        // The function that actually does the adding.
        protected abstract void AddCreateCommands(CommandSequence transaction, DataType type);

        /// <summary>
        /// The order matters: begin, create, implications, end. Subclasses rely on creation running
        /// before the hook.
        /// </summary>
        void Add(DataType type)
        {
            CommandSequence transaction = new CommandSequence();
            transaction.Add(new BeginLibraryTransaction(Procedure));
            AddCreateCommands(transaction, type);
            HandleImplications(transaction);
            transaction.Add(new EndLibraryTransaction(Procedure));
            IssueCommand(transaction);
        }

        public override void ExecuteMenuItem(object identifier)
        {
            // Identifiers that are not a DataType are ignored.
            if (identifier is DataType)
            {
                DataType type = (DataType)identifier;
                Add(type);
            }
        }
    }
}
