/*
 * Deletes the targeted procedures from a Delete menu item or the Delete key, but stops when
 * EnumerateOuterProcedures reports any procedure for the target set. In that case a message
 * explains why, and the procedure list's name filter is set to show the dependants. Otherwise the
 * user confirms and the library is saved to disk. Selections are then cleared, the main window is
 * told which procedures are going, and one sequence of delete commands, bracketed by
 * library-transaction begin and end, is issued.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using Sharp3D.Math.Core;
using System.Windows.Media.Media3D;
using System.Net.Sockets;
using System.Text;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using Vice.Core;
using Vice.Core.Maths;
using Vice.Core.Tools;
using Commands2;

using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Tool.Context(Toolbox.ToolboxType.Library)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Context(typeof(OperatorCollection))]
    [Tool.Target(typeof(ProcedureProbe))]
    class DeleteProcedureToolSelected : Augmenter
    {
        public override object[] GetMenuItems()
        {
            return new object[] { "Delete" };
        }

        public override void ExecuteMenuItem(object identifier)
        {
            Delete();
        }

        protected Library Library
        {
            get { return ((MainWindow)Vice.Core.View.Global.ViewRoot).Library; }
        }

        protected MainWindow Application
        {
            get { return (MainWindow)Vice.Core.View.Global.ViewRoot; }
        }

        /// <summary>
        /// Calls GetTargets on every read, so each use inside Delete queries the targets again.
        /// </summary>
        protected virtual IEnumerable<ProcedureProbe> TargetProcedures
        {
            get { return GetTargets<ProcedureProbe>(); }
        }

        protected OperatorCollection ProcedureList
        {
            get
            {
                // The first procedure collection in the tool's context; Delete writes its
                // NameFilter when dependants block removal.
                return GetContexts<OperatorCollection>().FirstOrDefault();
            }
        }

        public override bool Press(Key key, Point pos)
        {
            // Claims the Delete key on press; the deletion runs on release.
            if (key == Key.Delete) return true;
            else return base.Press(key, pos);
        }

        public override bool Release(Key key, Point pos)
        {
            if (key == Key.Delete)
            {
                Delete();
                return true;
            }
            else return base.Release(key, pos);
        }

        protected void Delete()
        {
            // If any procedure is reported for the whole target set, the delete stops here before
            // anything is saved or changed.
            if (Library.Directory.EnumerateOuterProcedures(TargetProcedures).Count() > 0)
            {
                string msg;
                if (TargetProcedures.Count() == 1)
                {
                    msg = "This procedure has dependants that would be affected by its removal.\n\n" +
                               "Either select multiple procedures to delete the affected ones as well, or remove it from the affected procedures first.";
                }
                else
                {
                    msg = "These procedures have dependants that would be affected by their removal.\n\n" +
                                "Either select multiple procedures to delete the affected ones as well, or remove them from the affected procedures first.";
                }

                MessageBox.Show(msg, "Can't Delete");
                // Builds "outside+:" followed by the targets' full names separated by commas. For
                // example, targets A and B give "outside+:A,B", which becomes the list's name
                // filter.
                StringBuilder dependants_filter = new StringBuilder();
                dependants_filter.Append("outside+:");
                // The flag keeps a comma from appearing before the first name.
                bool first = true;
                foreach (ProcedureProbe procedure in TargetProcedures)
                {
                    if (!first)
                        dependants_filter.Append(',');
                    first = false;
                    string procedure_name = procedure.FullName;
                    dependants_filter.Append(procedure_name);
                }
                ProcedureList.NameFilter = dependants_filter.ToString();
                return;
            }
            else
            {
                // The count only chooses the wording; for example, three targets give "these 3
                // procedures".
                var count = TargetProcedures.Count();
                string msg;
                if(count == 1)
                {
                    msg = "Are you sure you want to delete this procedure?";
                }
                else
                {
                    msg = "Are you sure you want to delete these " + count + " procedures?";
                }
                // Cancel returns with nothing changed; only OK continues.
                if (MessageBox.Show(msg, "Confirm Procedure Delete", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

                // The library is saved synchronously before removal, and if that save reports
                // failure nothing is deleted.
                if (Library.SaveBlocking() == false)
                {
                    MessageBox.Show("Editor was unable to commit procedure data to disk in preparation for removal", "Can't Delete");
                    return;
                }

                // Selections are cleared and the window is notified before the delete commands are
                // issued.
                Vice.Core.Tools.Tool.Global.ClearAllSelections();

                Application.NotifyProcedureRemoving(TargetProcedures);

                CommandSequence transaction = new CommandSequence();
                transaction.Add(new BeginLibraryTransaction(Library));    
                foreach (ProcedureProbe procedure in TargetProcedures)
                {
                    // Each delete identifies its procedure by OperatorTypeID and receives the
                    // marshalled library, as the create command does.
                    DeleteProcedureCommand delete_procedure = new DeleteProcedureCommand(ObjectMarshal.MarshalObject(Library), procedure.OperatorTypeID);
                    transaction.Add(delete_procedure);
                }
                transaction.Add(new EndLibraryTransaction(Library));
                IssueCommand(transaction);
            }
        }
    }
}
