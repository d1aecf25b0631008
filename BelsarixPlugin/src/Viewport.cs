/*
 * Wraps a native window handle in a viewport bond and streams it as two 32-bit halves. A
 * ViewportManager attaches viewports and a Viewport attaches layers, each as child bonds.
 */
using System;
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
    #region Classes

    #region Viewport class

    public class Viewport : Bond
    {
        public Viewport()
        {
        }

        public Viewport(IntPtr window_handle)
        {
            m_WindowHandle = window_handle;
        }

        public override bool Stream(BinaryWriter writer)
        {
            // By value, lower_bits holds the high half and higher_bits the low half. The low 32
            // bits are written first, so a handle of 0x0000000100000002 writes 2 then 1.
            UInt32 lower_bits = (UInt32)(((Int64)m_WindowHandle) >> 32 & 0xffffffff);
            UInt32 higher_bits = (UInt32)(((Int64)m_WindowHandle) & 0xffffffff);
            writer.Write(higher_bits);
            writer.Write(lower_bits);
            return true;
        }

        /// <summary>
        /// Returns the same layer so the call can be chained.
        /// </summary>
        public Layer AddLayer(Layer layer)
        {
            AddBond(layer);
            return layer;
        }

        IntPtr m_WindowHandle;
    }

    #endregion


    #region ViewportManager class

    public class ViewportManager : Bond
    {
        /// <summary>
        /// Returns the same viewport so the call can be chained.
        /// </summary>
        public Viewport AddViewport(Viewport viewport)
        {
            AddBond(viewport);
            return viewport;
        }

    }

    #endregion

    #endregion
}
