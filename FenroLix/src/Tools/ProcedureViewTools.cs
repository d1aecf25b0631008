/*
 * Lets the procedure editor pan with a right-button drag and zoom with the mouse wheel, both
 * acting on the first target procedure. Panning moves the view centre and keeps it inside the
 * procedure's boundary. Zooming scales by a fixed factor per wheel step and clamps between the
 * minimum and a cap that depends on Control.
 */
using System;
using System.Linq;

using Vice.Core;
using Vice.Core.Tools;

using Belsarix.Plugin;
using System.Windows;

namespace FenroLix.Tools
{
    using System.Windows.Input;

    [Tool.Target(typeof(ProcedureProbe))]
    [Tool.Context(Toolbox.ToolboxType.Editor)]
    class ViewPanning : Augmenter
    {
        bool m_IsPanning;

        ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().First(); }
        }
        public override bool BeginDrag(MouseButton button, Point pos)
        {
            if(button == MouseButton.Right)
            {
                // Drag only pans after a right-button BeginDrag sets this flag, and any EndDrag
                // clears it.
                m_IsPanning = true;
            }
            return base.BeginDrag(button, pos);
        }

        public override bool EndDrag(MouseButton button, Point pos)
        {
            m_IsPanning = false;
            return base.EndDrag(button, pos);
        }
        public override bool Drag(MouseButton button, Point pos, Vector delta)
        {

            if(button == MouseButton.Right && m_IsPanning)
            {
                float x = Procedure.ViewCentre.X;
                float y = Procedure.ViewCentre.Y;
                // The centre moves against the drag, so the content follows the pointer.
                x -= (float)delta.X;
                y -= (float)delta.Y;
                x = Math.Max(Procedure.BoundaryTopLeft.X, Math.Min(x, Procedure.BoundaryBottomRight.X));
                y = Math.Max(Procedure.BoundaryTopLeft.Y, Math.Min(y, Procedure.BoundaryBottomRight.Y));
                Procedure.ViewCentre = new System.Drawing.PointF(x,y);
                return true;
            }
            return false;
        }
    }

    [Tool.Target(typeof(ProcedureProbe))]
    [Tool.Context(Toolbox.ToolboxType.Editor)]
    class ViewZoom : Augmenter
    {
        ProcedureProbe Procedure
        {
            get { return GetTargets<ProcedureProbe>().First(); }
        }
        public override bool Wheel(float amount)
        {
            float zoom = Procedure.ViewZoom;
            bool was_ctrl_zoom = zoom > ProcedureProbe.NormalZoom;
            // Each wheel unit scales by 1.1: an amount of 2 multiplies by 1.21, and an amount of
            // -1 divides by 1.1.
            zoom *= (float)Math.Pow(1.1, amount);
            // Zooming past NormalZoom needs Control, but once the zoom is above it the higher cap
            // stays in force until the zoom falls back to NormalZoom or below.
            float top_zoom = IsControl || was_ctrl_zoom ? ProcedureProbe.MaximumZoom : ProcedureProbe.NormalZoom;
            zoom = Math.Max(ProcedureProbe.MinimumZoom, Math.Min(zoom, top_zoom));
            Procedure.ViewZoom = zoom;
            return true;
        }
    }
}
