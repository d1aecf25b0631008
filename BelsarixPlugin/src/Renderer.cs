/*
 * Renderer waits for its two manager children, a viewport manager and a camera manager, to be
 * attached as bonds. It caches each one as it arrives and raises the matching availability event.
 * Once both are present it raises Ready and sets IsReady. Removing any child clears readiness, and
 * removing a manager also drops its cached reference.
 */
using System;
using Vice.Core;

namespace Belsarix.Plugin
{
    #region Classes

    #region Renderer class

    /// <summary>
    /// The top-level renderer object. This contains all the top-level resources for rendering - the
    /// primary viewport render group and the primary camera group.
    /// </summary>
    public class Renderer : BondBoundary
    {
        #region Members

        ViewportManager m_Viewports = null;
        CameraManager m_Cameras = null;
        public ViewportManager Viewports { get { return m_Viewports; } }

        #endregion


        #region Events

        public event Action ViewportsAvailable;
        public CameraManager Cameras { get { return m_Cameras; } }
        public event Action CamerasAvailable;
        public event Action Ready;

        #endregion


        #region Attributes

        public bool IsReady { get; private set; }

        #endregion


        #region Bond Methods

        protected override void OnAddedChild(Bond child, int index)
        {
            base.OnAddedChild(child, index);

            // A child that is neither manager is ignored here, but it still reaches the readiness
            // check below.
            if (child is ViewportManager)
            {
                m_Viewports = (ViewportManager)child;

                if (ViewportsAvailable != null)
                    ViewportsAvailable();
            }
            else if (child is CameraManager)
            {
                m_Cameras = (CameraManager)child;

                if (CamerasAvailable != null)
                    CamerasAvailable();
            }

            // Check we are ready
            if (m_Viewports != null && m_Cameras != null)
            {
                // Ready is raised before IsReady becomes true, so handlers still read IsReady as
                // false. It is also raised again for every later child added while both managers
                // are held.
                if (Ready != null)
                    Ready();

                IsReady = true;
            }
        }

        protected override void OnRemovingChild(Bond child, int index)
        {
            // Readiness is cleared for any child removal, even an unrelated one. It returns only
            // when a later child is added while both managers are still cached.
            IsReady = false;

            if (child is ViewportManager)
                m_Viewports = null;
            else if (child is CameraManager)
                m_Cameras = null;

            // The cached manager is dropped before the base removal runs.
            base.OnRemovingChild(child, index);
        }

        #endregion
    }

    #endregion

    #endregion
}
