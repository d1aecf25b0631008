/*
 * Adds copy, cut, delete, paste and duplicate actions for procedure-graph operators, each
 * reachable through a keyboard shortcut and a single context-menu entry. The abstract base turns a
 * matching key press or the menu click into one call to ExecuteBulkOperation, which each subclass
 * fills in. Copy, cut, delete and duplicate build a BulkInventory from the selected operators.
 * Copy and cut write its encoded text to the clipboard, and paste decodes that text back. Edits
 * are issued as one CommandSequence bracketed by library transaction begin and end commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Belsarix.Plugin;
using Commands2;
using Vice.Core;
using Vice.Core.Common;
using Vice.Core.Maths;
using Vice.Core.Tools;

namespace FenroLix.Tools
{
	abstract class BulkActionTool : Augmenter
	{
		protected virtual Key ActivationKey
		{
			get { return Key.None; }
		}

		protected virtual bool ActivationWithCtrl
		{
			get { return false; }
		}

		/// <summary>
		/// Fires only on ActivationKey. When ActivationWithCtrl is true the Control modifier must
		/// also be down; otherwise the key works with or without it. Returning true marks the press
		/// as handled, e.g. Ctrl+C in BulkCopy runs the copy while a bare C falls through with
		/// false.
		/// </summary>
		public override bool Press(Key key, Point pos)
		{
			if (key == ActivationKey)
			{
				if (!ActivationWithCtrl || IsControl)
				{
					ExecuteBulkOperation();
					return true;
				}
			}
			return false;
		}

		protected virtual String MenuCommand
		{
			get { return null; }
		}

		/// <summary>
		/// Offers exactly one menu entry, the MenuCommand text, or null when that text is null,
		/// empty or whitespace, as in the base default.
		/// </summary>
		public override object[] GetMenuItems()
		{
			String command = MenuCommand;
			if (!String.IsNullOrWhiteSpace(command))
			{
				return new string[] { command };
			}
			return null;
		}

		/// <summary>
		/// The identifier is ignored because each tool offers only one entry.
		/// </summary>
		public override void ExecuteMenuItem(object identifier)
		{
			ExecuteBulkOperation();
		}

		protected abstract void ExecuteBulkOperation();

		/// <summary>
		/// Looks for a procedure among the contexts first and falls back to the targets. This
		/// serves both the operator tools, which declare the procedure as context, and BulkPaste,
		/// which declares it as target. Yields null if neither holds one.
		/// </summary>
		protected ProcedureProbe Procedure
		{
			get 
			{
				ProcedureProbe procedure = GetContexts<ProcedureProbe>().FirstOrDefault();
				if (procedure == null)
				{
					procedure = GetTargets<ProcedureProbe>().FirstOrDefault();
				}
				return procedure; 
			}
		}

		protected IEnumerable<ProcedureOperatorProbe> Selection
		{
			get { return GetTargets<ProcedureOperatorProbe>(); }
		}
	}

	[Tool.Context(typeof(ProcedureProbe))]
	[Tool.Context(Toolbox.ToolboxType.MouseGesture)]
	[Tool.Target(typeof(ProcedureOperatorProbe))]
	class BulkCopy : BulkActionTool
	{
		protected override String MenuCommand
		{
			get { return "Copy"; }
		}

		protected override Key ActivationKey
		{
			get { return Key.C; }
		}

		protected override bool ActivationWithCtrl
		{
			get { return true; }
		}

		/// <summary>
		/// Copies without changing the graph, then resets BulkPlacement's placement offset.
		/// </summary>
		protected override void ExecuteBulkOperation()
		{
			BulkInventory inventory = new BulkInventory(Procedure, Selection);
			Clipboard.SetText(inventory.Encode());
			BulkPlacement.ResetPlacementOffset();
		}
	}
	
	[Tool.Context(typeof(ProcedureProbe))]
	[Tool.Context(Toolbox.ToolboxType.MouseGesture)]
	[Tool.Target(typeof(ProcedureOperatorProbe))]
	class BulkCut : BulkActionTool
	{
		protected override String MenuCommand
		{
			get { return "Cut"; }
		}

		protected override Key ActivationKey
		{
			get { return Key.X; }
		}

		protected override bool ActivationWithCtrl
		{
			get { return true; }
		}

		/// <summary>
		/// The encoded text goes to the clipboard before the delete commands are issued, so the
		/// clipboard holds the operators as they were.
		/// </summary>
		protected override void ExecuteBulkOperation()
		{
			BulkInventory inventory = new BulkInventory(Procedure, Selection);
			Clipboard.SetText(inventory.Encode());
			CommandSequence sequence = new CommandSequence();
			sequence.Add(new BeginLibraryTransaction(Procedure));
			inventory.AddDeleteAction(sequence);
			sequence.Add(new EndLibraryTransaction(Procedure));
			IssueCommand(sequence);
			BulkPlacement.ResetPlacementOffset();
		}
	}

	[Tool.Context(typeof(ProcedureProbe))]
	[Tool.Context(Toolbox.ToolboxType.MouseGesture)]
	[Tool.Target(typeof(ProcedureOperatorProbe))]
	class BulkDelete : BulkActionTool
	{
		protected override String MenuCommand
		{
			get { return "Delete"; }
		}

		protected override Key ActivationKey
		{
			get { return Key.Delete; }
		}

		protected override bool ActivationWithCtrl
		{
			get { return false; }
		}

		protected override void ExecuteBulkOperation()
		{
			BulkInventory inventory = new BulkInventory(Procedure, Selection);
			CommandSequence sequence = new CommandSequence();
			sequence.Add(new BeginLibraryTransaction(Procedure));
			inventory.AddDeleteAction(sequence);
			sequence.Add(new EndLibraryTransaction(Procedure));
			IssueCommand(sequence);
		}
	}

	[Tool.Context(typeof(ProcedureEditor))]
	[Tool.Context(Toolbox.ToolboxType.MouseHover)]
	[Tool.Target(typeof(ProcedureProbe))]
	class BulkPaste : BulkActionTool
	{
		protected override String MenuCommand
		{
			get { return "Paste"; }
		}

		protected override Key ActivationKey
		{
			get { return Key.V; }
		}

		protected override bool ActivationWithCtrl
		{
			get { return true; }
		}

		/// <summary>
		/// Stops with a logged warning when the clipboard text is blank or Decode rejects it, so
		/// nothing is issued. Otherwise the paste commands, a bounds edit from the pasted
		/// operators' locations and the closing transaction go into one sequence.
		/// AddOperatorMetadata gets false here and true in BulkDuplicate.
		/// </summary>
		protected override void ExecuteBulkOperation()
		{
			String json = Clipboard.GetText();
			if (String.IsNullOrWhiteSpace(json))
			{
				Logging.LogMessage("Warning", "Clipboard is empty");
				return;
			}
			
			BulkInventory inventory = new BulkInventory(Procedure);
			if (!inventory.Decode(json))
			{
				Logging.LogMessage("Warning", "Clipboard doesn't contain procedure graph data");
				return;
			}
			
			CommandSequence sequence = new CommandSequence();
			sequence.Add(new BeginLibraryTransaction(Procedure));

			inventory.AddPasteAction(sequence);
			inventory.AddOperatorMetadata(false);
			inventory.Select();
			EditProcedureBoundsCommand bounds_command = new EditProcedureBoundsCommand(Procedure, inventory.GetOperatorLocations());
			sequence.Add(bounds_command);

			sequence.Add(new EndLibraryTransaction(Procedure));
			IssueCommand(sequence);
		}
	}

	[Tool.Context(typeof(ProcedureProbe))]
	[Tool.Context(Toolbox.ToolboxType.MouseGesture)]
	[Tool.Target(typeof(ProcedureOperatorProbe))]
	class BulkDuplicate : BulkActionTool
	{
		protected override String MenuCommand
		{
			get { return "Duplicate"; }
		}

		protected override Key ActivationKey
		{
			get { return Key.D; }
		}

		protected override bool ActivationWithCtrl
		{
			get { return true; }
		}

		protected override void ExecuteBulkOperation()
		{
			// Builds from the current selection instead of the clipboard and leaves the clipboard
			// untouched; otherwise it follows the same steps as BulkPaste.
			BulkInventory inventory = new BulkInventory(Procedure, Selection);
			CommandSequence sequence = new CommandSequence();
			sequence.Add(new BeginLibraryTransaction(Procedure));

			inventory.AddPasteAction(sequence);
			inventory.AddOperatorMetadata(true);
			inventory.Select();
			EditProcedureBoundsCommand bounds_command = new EditProcedureBoundsCommand(Procedure, inventory.GetOperatorLocations());
			sequence.Add(bounds_command);

			sequence.Add(new EndLibraryTransaction(Procedure));
			IssueCommand(sequence);
		}
	}
}
