/*
 * Moves a procedure's selected elements with a left-button drag, using one command sequence that
 * is started at drag start, fed deltas while the mouse moves and ended on release. The sequence
 * holds a TranslateCommand over the procedure's selection and an EditProcedureBoundsCommand. Each
 * phase also sends the procedure the matching begin, move or end movement notification for the
 * selected translatable objects. A non-null m_Translate marks a drag in progress.
 */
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

using Vice.Core;
using Vice.Core.Maths;
using Vice.Core.Tools;
using Commands2;

using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Tool.Target(typeof(ProcedureOperatorProbe))]
    [Tool.Context(Toolbox.ToolboxType.Default)]
    class DragPositioner : Augmenter
    {
        /// <summary>
        /// First() throws on an empty target list, so Procedure can only be read while an element
        /// is targeted.
        /// </summary>
        private ProcedureElementProbe FirstElement { get { return GetTargets<ProcedureElementProbe>().First(); } }
        private ProcedureProbe Procedure { get { return FirstElement.Procedure; } }

        private CommandSequence m_Transaction;
        private TranslateCommand m_Translate;

        public override bool BeginDrag(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left)
            {
                // The sequence starts here and ends in EndDrag; in between, the translate command
                // inside it takes every drag delta.
                m_Transaction = new CommandSequence();
                m_Translate = new TranslateCommand(Procedure.Selection);
                m_Transaction.Add(m_Translate);
                Command update_bounds = new EditProcedureBoundsCommand(Procedure, true);
                m_Transaction.Add(update_bounds);
                BeginCommand(m_Transaction);
                Procedure.NotifyBeginElementMovement(Procedure.Selection.GetObjects<ITranslatable>());
                return true;
            }
            return false;
        }

        public override bool Drag(MouseButton button, Point pos, Vector delta)
        {
            if (button == MouseButton.Left && m_Translate != null)
            {
                // Each delta is narrowed to float and added to the translation. A drag with no
                // earlier left-button BeginDrag is ignored because m_Translate is null.
                m_Translate.Translate((float)delta.X, (float)delta.Y);
                Procedure.NotifyElementMovement(Procedure.Selection.GetObjects<ITranslatable>());
                return true;
            }
            return false;
        }

        public override bool EndDrag(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left && m_Translate != null)
            {
                EndCommand(m_Transaction);
                // Clearing both fields ends the drag state, so later Drag calls return false until
                // the next BeginDrag.
                m_Transaction = null;
                m_Translate = null;
                Procedure.NotifyEndElementMovement(Procedure.Selection.GetObjects<ITranslatable>());
                return true;
            }
            return false;
        }
    }
}
