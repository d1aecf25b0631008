/*
 * A render layer that clears depth, colour or both, depending on which constructor built it. It
 * writes those settings after the base layer's data.
 */
using System.Drawing;
using System.IO;

namespace Belsarix.Plugin
{
    public class ClearLayer : RenderLayer
    {
        /// <summary>
        /// The parameterless constructor leaves both flags false, so the layer clears nothing.
        /// </summary>
        private bool m_IsZClear;
        private bool m_IsColourClear;
        private Color m_ClearColour;

        public ClearLayer()
        {
        }

        //clear depth
        public ClearLayer(bool clear_z_no_colour)
        {
            m_IsZClear = clear_z_no_colour;
        }

        //clear both
        public ClearLayer(bool clear_z, Color clear_colour)
        {
            m_IsZClear = clear_z;
            m_ClearColour = clear_colour;
            m_IsColourClear = true;
        }

        //clear colour
        public ClearLayer(Color clear_colour_no_z)
        {
            m_ClearColour = clear_colour_no_z;
            m_IsColourClear = true;
        }

        public override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer))
            {
                return false;
            }
            // The order is the depth flag, the colour flag, then the colour as a 32-bit ARGB
            // integer. The colour is written even when colour clearing is off.
            writer.Write(m_IsZClear);
            writer.Write(m_IsColourClear);
            writer.Write(m_ClearColour.ToArgb());
            return true;
        }
    }
}
