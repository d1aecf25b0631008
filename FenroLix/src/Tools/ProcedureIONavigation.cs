/*
 * Two double-click handlers that open a procedure for editing by setting
 * MainWindow.SelectedProcedureObject. One works on a procedure in the operator browser. The other
 * works on an operator node in the procedure editor and looks up its type id as a procedure. A
 * left double-click is consumed even when nothing is opened, and other buttons return false.
 */
using System.Linq;
using System.Windows;

using Vice.Core;
using Vice.Core.Tools;

using Commands2;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Target(typeof(ProcedureProbe))]
    [Context(typeof(OperatorBrowser))]
    [Context(Toolbox.ToolboxType.Editing)]
    class ProcedureBrowserEdit
        : Augmenter
    {
        public override bool MouseDoubleClick(System.Windows.Input.MouseButton button, Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                ProcedureProbe item = GetTargets<ProcedureProbe>().FirstOrDefault();
                if (item != null)
                {
                    MainWindow ed = (MainWindow)Global.ViewRoot;
                    ed.SelectedProcedureObject = item;
                }
                // Returns true even when there was no target.
                return true;
            }
            return false;
        }
    }

    [Target(typeof(ProcedureOperatorProbe))]
    [Context(typeof(ProcedureEditor))]
    [Context(Toolbox.ToolboxType.Editing)]
    class ProcedureOperatorEdit
        : Augmenter
    {
        
        public override bool MouseDoubleClick(System.Windows.Input.MouseButton button, Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                ProcedureOperatorProbe op = GetTargets<ProcedureOperatorProbe>().FirstOrDefault();
                // A missing target still consumes the click.
                if (op == null) return true;
                int typeID = op.OperatorTypeID;
                MainWindow ed = (MainWindow)Global.ViewRoot;
                // Only a type id that names a procedure in the library directory is found here.
                ProcedureProbe proc = ed.Library.Directory.FindProcedure(typeID);
                if (proc != null) ed.SelectedProcedureObject = proc; // Otherwise nothing to edit.
                return true;
            }
            return false;
        }
    }
}
