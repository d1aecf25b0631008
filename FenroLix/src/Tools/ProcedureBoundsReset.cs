/*
 * Adds a "Reset Boundary" menu entry to the procedure editor that shrinks the target procedure's
 * bounds to the minimum the procedure calculates. The change goes through an
 * EditProcedureBoundsCommand bracketed by BeginCommand and EndCommand, so the edit is recorded as
 * one command.
 */
using System.Linq;
using System.Windows;
using Vice.Core;
using Vice.Core.Tools;
namespace FenroLix.Tools
{
    using Belsarix.Plugin;
    using Vice.Core.Tools;

    [Tool.Context(Toolbox.ToolboxType.Editor)]
    [Tool.Context(typeof(ProcedureEditor))]
    [Tool.Target(typeof(ProcedureProbe))]
    class ProcedureBoundsReset : Augmenter
    {
        public override object[] GetMenuItems()
        {
            string[] menus = { "Reset Boundary" };
            return menus;
        }
        public override void ExecuteMenuItem(object identifier)
        {
            ResetBounds();
        }
        /// <summary>
        /// Only the first target probe is used.
        /// </summary>
        ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().FirstOrDefault(); }
        }
        private  void ResetBounds()
        {
            EditProcedureBoundsCommand cmd = new EditProcedureBoundsCommand(Procedure);
            BeginCommand(cmd);
            Rect bounds = Procedure.CalculateMinimalBounds();
            cmd.EditBounds(bounds);
            EndCommand(cmd);
        }
    }
}
