/*
 * Two tools for selecting elements inside a procedure view. Select keeps each procedure's own
 * Selection collection and the elements' IsSelected flags in step. Mouse down and context menu
 * opening make sure the element under the cursor is selected, and mouse up replaces the selection
 * with that element or, with Control held, toggles it. Elements implementing ISelectionBlocking
 * can refuse selection. Deselect, on a left click on the procedure itself, empties the selection
 * of every targeted procedure. EnsureSelected and Deselect point the main window's selection set
 * at the affected procedure.
 */
using System.Linq;
using Belsarix.Plugin;
using Vice.Core;
using Vice.Core.Tools;
using Vice.Core.Common;
using System.Windows.Input;
namespace FenroLix.Tools
{
    [Tool.Target(typeof(IProcedureElement))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    [Tool.Context(typeof(ISelectableView))]
    class Select : ContextMenu
    {
        public override bool MouseDown(MouseButton button, System.Windows.Point pos)
        {
            if(button == MouseButton.Left)
            {
                // Because we don't want to be selecting by accident, ensure that the selection state is correct
                // on mouse down rather than the usual on mouse up
                EnsureSelected();
                return true;
            }

            return base.MouseDown(button, pos);
        }

        public override bool MouseUp(MouseButton button, System.Windows.Point pos)
        {
            if (button == MouseButton.Left)
            {
                IProcedureElement element = GetTargets<IProcedureElement>().FirstOrDefault();
                ISelectionBlocking select_block = element as ISelectionBlocking;
                // An element that blocks selection, has no procedure or is not ISelectable is
                // ignored, but the click is still consumed.
                if (element != null && (select_block == null || select_block.AllowSelection))
                {
                    ProcedureProbe probe = element.GetProcedure();
                    ISelectable selectable = element as ISelectable;

                    if (probe != null && selectable != null)
                    {
                        // Without Control the selection is emptied first, so the check below finds
                        // the element absent and a plain click leaves exactly this element
                        // selected; with Control held it toggles.
                        if (!IsControl)
                        {
                            foreach (var other_element in probe.Selection.GetObjects<ISelectable>())
                            {
                                other_element.IsSelected = false;
                            }
                            probe.Selection.Clear();
                        }

                        if (probe.Selection.ContainsObject(element))
                        {
                            probe.Selection.RemoveObject(element);
                            selectable.IsSelected = false;
                        }
                        else
                        {
                            probe.Selection.AddObject(element);
                            selectable.IsSelected = true;
                        }
                    }
                }
                return true;
            }
            return base.MouseUp(button, pos);
        }

        protected override void OnContextMenuOpening()
        {
            EnsureSelected();
        }

        void EnsureSelected()
        {
            IProcedureElement element = GetTargets<IProcedureElement>().FirstOrDefault();
            ISelectionBlocking select_block = element as ISelectionBlocking;
            if (element != null && (select_block == null || select_block.AllowSelection))
            {
                ProcedureProbe probe = element.GetProcedure();
                ISelectable selectable = element as ISelectable;

                // An already selected element is left as it is, so pressing on one member of a
                // multi-selection does not collapse it; with Control held nothing changes here,
                // and the toggle is left to MouseUp.
                if (probe != null && selectable != null && !selectable.IsSelected && !IsControl)
                { 
                    foreach (var other_element in probe.Selection.GetObjects<ISelectable>())
                    {
                        other_element.IsSelected = false;
                    }
                    probe.Selection.Clear();

                    probe.Selection.AddObject(element);
                    selectable.IsSelected = true;
                }

                // Runs even when nothing changed so the main window always shows this procedure's
                // selection set whenever there is a procedure.
                if (probe != null)
                {
                    MainWindow main_window = (MainWindow)(Global.ViewRoot);
                    main_window.SwitchSelectionSet(probe, probe.Selection);
                }
            }
        }
    }

    [Tool.Target(typeof(ProcedureProbe))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    [Tool.Context(typeof(ProcedureEditor))]
    class Deselect : Augmenter
    {
        public override bool MouseUp(MouseButton button, System.Windows.Point pos)
        {
            if (button == MouseButton.Left)
            {
                ProcedureProbe last_pp = null;
                // Every target probe is cleared, but only the first one becomes the main window's
                // selection set.
                foreach (ProcedureProbe probe in GetTargets<ProcedureProbe>())
                {
                    if(last_pp == null)
                    {
                        last_pp = probe;
                    }
                    foreach (ISelectable element in probe.Selection.GetObjects<ISelectable>())
                    {
                        element.IsSelected = false;
                    }
                    probe.Selection.Clear();
                }
                if (last_pp != null)
                {
                    MainWindow main_window = (MainWindow)(Global.ViewRoot);
                    main_window.SwitchSelectionSet(last_pp, last_pp.Selection);
                    // Both annotation editing values are reset along with the selection.
                    last_pp.EditAnnotationPosition = null;
                    last_pp.EditAnnotationContent = null;
                }
                return true;
            }
            return false;
        }
    }
}
