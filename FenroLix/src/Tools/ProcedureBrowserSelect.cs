/*
 * Selects operators in the operator browser on a left or right click. When the clicked item is a
 * procedure, Control adds to the selection and Shift extends it. Select first builds the wanted
 * selection as a list, then syncs the global selection set to it: unwanted objects are removed and
 * unflagged, wanted ones are added if missing and flagged, and the set is switched to the
 * operator's directory. Shift selection uses ProceduresInSameCategory to get the ordered list of
 * procedures that share the clicked one's category.
 */
using System;
using System.Linq;

using Vice.Core;
using Vice.Core.Tools;
using System.Collections.Generic;
using Belsarix.Plugin;
using System.Windows.Input;
namespace FenroLix.Tools
{
    using Belsarix.Plugin;

    using Vice.Core;
    using Vice.Core.Common;
    using Vice.Core.Tools;

    [Tool.Target(typeof(OperatorProbeBase))]
    [Tool.Context(typeof(OperatorBrowser))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    class ProcedureBrowserSelect : ContextMenu
    {
        public override bool MouseUp(MouseButton button, System.Windows.Point pos)
        {
            if (button == MouseButton.Left || button == MouseButton.Right)
            {
                bool left_click = button == MouseButton.Left, right_click = button == MouseButton.Right;

                OperatorProbeBase object_probe = GetTargets<OperatorProbeBase>().FirstOrDefault();
                if (object_probe != null)
                {
                    bool is_proc = object_probe.IsActuallyProcedure;
                    bool do_accumulate = is_proc && IsControl;
                    bool do_sequential = is_proc && IsShift;
                    bool is_selected = object_probe.IsSelected;
                    // A right click still selects an unselected item so the context menu acts on
                    // it, but it leaves an existing selection alone so a multi-selection survives
                    // opening the menu.
                    bool want_select = left_click || (right_click && !is_selected);
                    if (want_select)
                    {
                        Select(object_probe, do_accumulate, do_sequential);
                    }
                }

                // The base ContextMenu only sees right clicks; left clicks are consumed here.
                if (right_click)
                {
                    base.MouseUp(button, pos);
                }
                return true;
            }
            // Buttons other than left and right fall through to the base class.
            return base.MouseUp(button, pos);
        }

        public static void Select(OperatorProbeBase op, bool want_accumulate, bool want_sequential)
        {
            MainWindow main_window = (MainWindow)(Global.ViewRoot);
            MarshallingCollection gss = main_window.GlobalSelectionSet;
            var ods = gss.GetObjects<OperatorProbeBase>().ToList();
            var new_selection = new List<OperatorProbeBase>();

            // Accumulating or extending keeps only the already selected operators of the same
            // category, so anything selected in another category is dropped.
            if (want_accumulate || want_sequential)
            {
                foreach (var other_op in ods)
                {
                    if (other_op.Category == op.Category)
                    {
                        new_selection.Add(other_op);
                    }
                }
                if (want_sequential)
                {
                    var op_list = ProceduresInSameCategory(op).ToList();
                    // Find the most adjecent to the current
                    int min_selected_idx = int.MaxValue, max_selected_idx = int.MinValue;
                    int op_idx = -1;
                    for (int n = 0; n < op_list.Count; ++n)
                    {
                        if (op_list[n].IsSelected)
                        {
                            min_selected_idx = Math.Min(min_selected_idx, n);
                            max_selected_idx = Math.Max(max_selected_idx, n);
                        }
                        if(op_list[n] == op)
                        {
                            op_idx = n;
                        }
                    }
                    // If no procedure in the list is selected, or the clicked one is not in it,
                    // Shift adds nothing, not even the clicked item.
                    if(min_selected_idx != int.MaxValue && max_selected_idx != int.MinValue && op_idx != -1)
                    {
                        int selection_idx = max_selected_idx;
                        // Picks the selected end nearest the click, and a tie keeps the max end.
                        // Example: with selections at 1 and 2 and a click at 5, |1-5|=4 is not
                        // less than |2-5|=3, so index 2 is used and procedures 2 through 5 are
                        // added.
                        if(Math.Abs(min_selected_idx - op_idx) < Math.Abs(max_selected_idx - op_idx))
                        {
                            selection_idx = min_selected_idx;
                        }
                        int start_idx = op_idx < selection_idx ? op_idx : selection_idx;
                        int end_idx = op_idx > selection_idx ? op_idx : selection_idx;
                        for (int n = start_idx; n <= end_idx; ++n)
                        {
                            var new_sel_op = op_list[n];
                            if (!new_selection.Contains(new_sel_op))
                            {
                                new_selection.Add(new_sel_op);
                            }
                        }
                    }
                }
                else if (!new_selection.Contains(op))
                {
                    // Control without Shift adds the clicked operator once; an operator that is
                    // already selected stays selected rather than toggling off.
                    new_selection.Add(op);
                }
            }
            else
            {
                new_selection.Add(op);
            }
            // ToList snapshots the set so objects can be removed while iterating over it.
            foreach (var obj in gss.GetObjects().ToList())
            {
                if (!new_selection.Contains(obj))
                {
                    gss.RemoveObject(obj);
                    if (obj is ISelectable)
                    {
                        (obj as ISelectable).IsSelected = false;
                    }
                }
            }
            foreach (var new_sel in new_selection)
            {
                if (!gss.ContainsObject(new_sel))
                {
                    gss.AddObject(new_sel);
                }
                // The flag is set even on objects already in the set, so every flag matches
                // membership.
                new_sel.IsSelected = true;
            }

            main_window.SwitchSelectionSet(op.Directory, gss);
        }

        public static bool IsSelected(OperatorProbeBase op)
        {
            MainWindow main_window = (MainWindow)(Global.ViewRoot);
            MarshallingCollection gss = main_window.GlobalSelectionSet;
            return gss.ContainsObject(op);

        }

        public static IEnumerable<OperatorProbeBase> ProceduresInSameCategory(OperatorProbeBase op)
        {
            // Matches the category against OperatorSet names and returns only the ProcedureProbe
            // entries of the first matching set; no match gives an empty list.
            foreach (OperatorSet opset in (Vice.Core.View.Global.ViewRoot as MainWindow).ProcedureList.AvailableOperators)
            {
                if (opset.Name == op.Category)
                {
                    return opset.Operators.OfType<ProcedureProbe>();
                }
            }
            return new List<OperatorProbeBase>();
        }
    }
}
