/*
 * Creates a new procedure in the library from three gestures: Alt+N over the procedure list, a
 * menu item over a procedure, and a menu item over the procedure list. Each gesture calls New(),
 * which places a CreateNewProcedureCommand between library-transaction begin and end commands and
 * issues the three as one sequence. The category and name passed to the command come from
 * overridable properties. Subclasses choose whether the suggestion comes from a selected or
 * hovered procedure or is a fixed default.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Microsoft.Win32;
using Sharp3D.Math.Core;
using System.Windows.Media.Media3D;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Vice.Core.Tools;
using Commands2;
using Vice.Core.Maths;
using Vice.Core;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    /// <summary>
    /// Shared base for the new-procedure gestures. Subclasses pick the trigger and may change which
    /// procedure the suggested category and name come from.
    /// </summary>
    abstract class CreateNewProcedureTool : Augmenter
    {
        protected Library Library
        {
            get
            {
                // Reads the library from the global view root, and the cast throws if that root is
                // not a MainWindow.
                return ((MainWindow)Vice.Core.View.Global.ViewRoot).Library;
            }
        }

        protected virtual ProcedureProbe TargetProcedure
        {
            get
            {
                // By default this is the first procedure in the global selection set, or null when
                // nothing is selected.
                return ((MainWindow)Vice.Core.View.Global.ViewRoot).GlobalSelectionSet.GetObjects<ProcedureProbe>().FirstOrDefault();
            }
        }

        protected virtual string SuggestedCategory
        {
            get
            {
                // Copies the target's category so the new procedure sits beside it; with no target
                // the fixed default category is used.
                var proc_target = TargetProcedure;
                if (proc_target != null)
                {
                    return proc_target.Category;
                }
                return "new category";
            }
        }

        protected virtual string SuggestedName
        {
            get
            {
                var proc_target = TargetProcedure;
                if (proc_target != null)
                {
                    // For example, a target named "Blur" gives "Blur new".
                    return proc_target.Name + " new";
                }
                return "new procedure";
            }
        }

        protected void New()
        {
            // The begin and end library-transaction commands bracket the create command, so all
            // three go out as one issued sequence.
            CommandSequence transaction = new CommandSequence();
            transaction.Add(new BeginLibraryTransaction(Library));

            // The command receives ObjectMarshal.MarshalObject(Library) rather than Library itself.
            CreateNewProcedureCommand command = new CreateNewProcedureCommand(ObjectMarshal.MarshalObject(Library), SuggestedCategory, SuggestedName);
            transaction.Add(command);
            transaction.Add(new EndLibraryTransaction(Library));
            IssueCommand(transaction);
        }
    }

    // Alt+N while mouse is over the procedure list
    [Tool.Context(Toolbox.ToolboxType.Selection)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Target(typeof(OperatorCollection))]
    class CreateNewProcedureToolSelected : CreateNewProcedureTool
    {
        public override bool Press(Key key, Point pos)
        {
            // Claims Alt+N on press by returning true; the procedure is created on the matching
            // release.
            if (key == Key.N && IsAlt) return true;
            return base.Press(key, pos);
        }

        public override bool Release(Key key, Point pos)
        {
            if (key == Key.N && IsAlt)
            {
                New();
                return true;
            }
            return base.Release(key, pos);
        }

        /// <summary>
        /// A fixed name replaces the selection-derived one, but the category still follows the
        /// selected procedure when there is one.
        /// </summary>
        protected override string SuggestedName
        {
            get
            {
                return "new procedure";
            }
        }
    }

    // Menu item while mouse is over a procedure
    [Tool.Context(Toolbox.ToolboxType.Default)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Target(typeof(ProcedureProbe))]
    class CreateNewProcedureToolProcHover : CreateNewProcedureTool
    {
        public override object[] GetMenuItems()
        {
            return new object[] { "Add new procedure" };
        }

        public override void ExecuteMenuItem(object identifier)
        {
            New();
        }

        /// <summary>
        /// Uses the hovered procedure instead of the global selection, so the suggested category
        /// and name follow the item under the mouse.
        /// </summary>
        protected override ProcedureProbe TargetProcedure
        {
            get
            {
                return GetTargets<ProcedureProbe>().FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// An empty context-menu tool with the same contexts and target type as the list-hover creation
    /// tool.
    /// </summary>
    [Tool.Context(Toolbox.ToolboxType.Default)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Target(typeof(OperatorCollection))]
    class ProcedureBrowserContextMenu : Vice.Core.Tools.ContextMenu
    {
    }

    // Menu item while mouse is over the procedure list.
    [Tool.Context(Toolbox.ToolboxType.Default)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Target(typeof(OperatorCollection))]
    class CreateNewProcedureToolListHover : CreateNewProcedureTool
    {
        public override object[] GetMenuItems()
        {
            // The menu item is offered only when the first hovered collection shows procedures;
            // returning null offers no item.
            var lists = GetTargets<OperatorCollection>();
            if (lists.FirstOrDefault().ShowProcedures)
            {
                return new object[] { "Add new procedure" };
            }
            else
            {
                return null;
            }
        }

        public override void ExecuteMenuItem(object identifier)
        {
            New();
        }

        /// <summary>
        /// Only the name is fixed here; the category still comes from the selected procedure if one
        /// exists.
        /// </summary>
        protected override string SuggestedName
        {
            get
            {
                return "new procedure";
            }
        }
    }
}
