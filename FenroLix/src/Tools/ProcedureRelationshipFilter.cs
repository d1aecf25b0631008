/*
 * Adds a "Relationship..." submenu for procedures to the operator browser. Choosing an entry
 * writes a filter string into the main window's procedure list. The string is the entry's
 * identifier, a colon, then the full names of every targeted procedure joined by commas.
 */
using Vice.Core;
using Vice.Core.Tools;
namespace FenroLix.Tools
{
    using Belsarix.Plugin;
    using Vice.Core.Tools;

    [Tool.Context(Toolbox.ToolboxType.Browser)]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Target(typeof(ProcedureProbe))]
    class ProcedureRelationshipFilter : Augmenter
    {
        protected OperatorCollection ProcedureList
        {
            get
            {
                return (Vice.Core.View.Global.ViewRoot as MainWindow).ProcedureList;
            }
        }
        public override object[] GetMenuItems()
        {
            MenuViewModel root = new MenuViewModel("Relationship...");
            // Each entry's Identifier is the string that ExecuteMenuItem receives and puts before
            // the colon.
            root.AddItem(new MenuEntryViewModel("Show Dependants")
            {
                Identifier = "outside",
                Tooltip = "All procedure relying on this procedure"
            });
            root.AddItem(new MenuEntryViewModel("Show Dependees")
            {
                Identifier = "inside",
                Tooltip = "All procedures this procedure relies upon"
            });
            root.AddItem(new MenuEntryViewModel("Show Procedures")
            {
                Identifier = "contents",
                Tooltip = "Just the procedures this procedure has in it"
            });
            root.AddItem(new MenuEntryViewModel("Show Users")
            {
                Identifier = "contains",
                Tooltip = "Just the procedures with this procedure in"
            });
            return new object[] { root };
        }
        public override void ExecuteMenuItem(object identifier)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // For "Show Dependees" with targets named Lib.A and Lib.B, the filter becomes
            // "inside:Lib.A,Lib.B".
            string category = (string)identifier;
            sb.Append(category + ":");
            // has_one puts a comma before every name except the first.
            bool has_one = false;
            foreach (ProcedureProbe operator_probe in GetTargets<ProcedureProbe>())
            {
                if (has_one)
                {
                    sb.Append(',');
                }
                has_one = true;
                sb.Append(operator_probe.FullName);
            }
            ProcedureList.NameFilter = sb.ToString();
        }
    }
}
