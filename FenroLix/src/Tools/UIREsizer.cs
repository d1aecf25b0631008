/*
 * Moves a translatable UI element by left-dragging it. Mouse down calls Freeze(true), and
 * BeginDrag captures the first target. Each Drag adds the scaled pointer movement to the element's
 * location, within its minimum and maximum translation. EndDrag, MouseUp and Deactivate each call
 * Freeze(false), and EndDrag and MouseUp also drop the element.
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

    using Sharp3D.Math.Core;

    [Tool.Target(typeof(ITranslatable))]
    [Tool.Target(typeof(IUIElement))]
    [Tool.Context(Toolbox.ToolboxType.View)]
    class UIREsizer : Augmenter
    {
        /// <summary>
        /// Non-null only from a left BeginDrag until the drag ends; Drag does nothing while it is
        /// null.
        /// </summary>
        ITranslatable m_Translate;
        public override bool MouseDown(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left)
            {
                Freeze(true);
				return true;
            }
			return false;
		}

        ITranslatable FirstElement
        {
            get { return GetTargets<ITranslatable>().First(); }
        }

        public override bool BeginDrag(MouseButton button, Point pos)
        {
            if(button == MouseButton.Left)
            {
                m_Translate = FirstElement;
                return true;
            }
            return false;
        }

        public override bool Drag(MouseButton button, Point pos, Vector delta)
        {
            if(button == MouseButton.Left && m_Translate != null)
            {

                // Default multipler is 1.0 (1 value unit = 1 render unit)
                double multi = m_Translate.TranslationMultiplier;

                double x = m_Translate.Location.X;
                double y = m_Translate.Location.Y;

                // Example: a delta of (10, -4) with a multiplier of 0.5 moves the location by (5,
                // -2) before clamping.
                x += delta.X * multi;
                y += delta.Y * multi;

                // Each axis is clamped separately, so a drag past one limit still moves along the
                // other axis.
                x = Math.Max(m_Translate.MinimumTranslation.X, Math.Min(x, m_Translate.MaximumTranslation.X));
                y = Math.Max(m_Translate.MinimumTranslation.Y, Math.Min(y, m_Translate.MaximumTranslation.Y));

                m_Translate.Location = new System.Windows.Point(x,y);
                return true;
            }
            return false;
        }
        public override bool EndDrag(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left && m_Translate != null)
            {
                m_Translate = null;
                Freeze(false);
                return true;
            }
            return false;
        }

        public override bool MouseUp(MouseButton button, Point pos)
        {
            if(button == MouseButton.Left)
            {
                m_Translate = null;
                Freeze(false);
                return true;
            }
            return false;
        }

        public override void Deactivate()
        {
            Freeze(false);
            base.Deactivate();
        }
    }

}
