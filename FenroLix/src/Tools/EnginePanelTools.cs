/*
 * Turns left-button releases over engine panel items into selections. A synthesis job is only
 * flagged as selected. A procedure closure or a bond instead replaces the main window's global
 * selection set: every selectable object in it is unflagged, the set is switched to the clicked
 * item's owner, then emptied and refilled with just that item. Bond selection is also exposed as
 * static helpers, so other code can select a bond or ask whether it is in the global set.
 */
using System.Linq;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;
using Vice.Core.Common;
namespace FenroLix.Tools
{
    [Tool.Target(typeof(SynthesisJob))]
    [Tool.Context(typeof(EnginePanel))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    class EnginePanelJobSelect : Augmenter
    {
        public override bool MouseUp(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                // First() throws if there is no job target, and only the first target is used.
                SynthesisJob synthesis_job = GetTargets<SynthesisJob>().First();
                synthesis_job.IsSelected = true;
                return true;
            }
            return false;
        }
    }

    [Tool.Target(typeof(ProcedureClosure))]
    [Tool.Context(typeof(EnginePanel))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    class EnginePanelClosureSelect : Augmenter
    {
        public override bool MouseUp(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                ProcedureClosure proc_closure = GetTargets<ProcedureClosure>().First();
                MainWindow main_window = (MainWindow)(Global.ViewRoot);
                MarshallingCollection gss = main_window.GlobalSelectionSet;
                // Flags are cleared before gss.Clear() because once the set is emptied the old
                // objects can no longer be reached to unflag them.
                foreach (var sel_element in gss.GetObjects<ISelectable>())
                {
                    sel_element.IsSelected = false;
                }

                // The set is pointed at the job that owns this closure before its contents are
                // replaced.
                main_window.SwitchSelectionSet(proc_closure.GetSynthesisJob(), gss);
                gss.Clear();
                gss.AddObject(proc_closure);
                proc_closure.IsSelected = true;
                return true;
            }
            return false;
        }
    }

    [Tool.Target(typeof(BondViewModel))]
    [Tool.Context(typeof(EnginePanel))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    class EnginePanelBondSelect : Augmenter
    {
        public override bool MouseUp(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                Select(GetTargets<BondViewModel>().First());
                return true;
            }
            return false;
        }

        public static void Select(BondViewModel bond_vm)
        {
            MainWindow main_window = (MainWindow)(Global.ViewRoot);
            MarshallingCollection gss = main_window.GlobalSelectionSet;
            foreach (var sel_element in gss.GetObjects<ISelectable>())
            {
                sel_element.IsSelected = false;
            }
            // For bonds the owner passed to SwitchSelectionSet is the bond's Root rather than a
            // job.
            main_window.SwitchSelectionSet(bond_vm.Bond.Root, gss);
            gss.Clear();
            gss.AddObject(bond_vm);
            bond_vm.IsSelected = true;
        }

        public static bool IsSelected(BondViewModel bond_vm)
        {
            MainWindow main_window = (MainWindow)(Global.ViewRoot);
            MarshallingCollection gss = main_window.GlobalSelectionSet;
            // The test is membership in the global set, not the bond's own IsSelected flag.
            return gss.ContainsObject(bond_vm);
        }
    }
}
