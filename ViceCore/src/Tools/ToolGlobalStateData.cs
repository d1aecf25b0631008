/*
 * Holds the drag-and-drop and freeze state that every tool shares through Tool.Global, raising
 * PropertyChanged so displays can follow it. A tool starts a drag with a source and later stops
 * it, which also resets the drag toolbox of every view. It also clears keyboard focus and
 * selections across the views.
 */
using System.Windows;
using Vice.Core.Common;
using System.ComponentModel;

namespace Vice.Core.Tools
{
    public class ToolGlobalStateData : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain flag with no change notification; set through Tool.Freeze.
        /// </summary>
        public bool Frozen { get; set; }

        /// <summary>
        /// The window the views live in, as the view state holds it.
        /// </summary>
        public System.Windows.FrameworkElement ViewRoot { get { return View.Global.ViewRoot; } }

        /// <summary>
        /// Setting it raises IsDragAndDropActive too, since that property is derived from the
        /// source being non-null; an unchanged value raises nothing.
        /// </summary>
        public object DragSource
        {
            get
            {
                return m_DragSource;
            }
            private set
            {
                if ( value != m_DragSource)
                {
                    m_DragSource = value;
                    NPC("DragSource");
                    NPC("IsDragAndDropActive");
                }
            }
        }

        public Point DragPosition
        {
            get
            {
                return m_DragPosition;
            }
            internal set
            {
                if (value != m_DragPosition)
                {
                    m_DragPosition = value;
                    NPC("DragPosition");
                }
            }
        }

        public Tool DragCause
        {
            get
            {
                return m_DragCause;
            }
            internal set
            {
                // Compared by reference, so only a different tool instance counts as a change.
                if (!ReferenceEquals(value, m_DragCause))
                {
                    m_DragCause = value;
                    NPC("DragCause");
                }
            }
        }

        public bool IsDragAndDropActive
        {
            get
            {
                return m_DragSource != null;
            }
        }

        /// <summary>
        /// The source is set before the cause, so a listener on DragSource still sees the previous
        /// DragCause.
        /// </summary>
        internal void StartDragAndDrop(Tool cause, object source)
        {
            DragSource = source;
            DragCause = cause;
        }

        /// <summary>
        /// Ends the drag for all tools: source and cause are cleared, then each view's drag toolbox
        /// is reset.
        /// </summary>
        internal void StopDragAndDrop(Tool cause)
        {
            DragSource = null;
            DragCause = null;
            ResetAllDragToolboxes();
        }

        internal void ResetAllDragToolboxes()
        {
            // Resets all drag tools on all views.
            foreach (ViewContext vc in View.Global.Views)
            {
                vc.Tools.ResetDrag();
            }
        }

        /// <summary>
        /// Moves focus to the active view's element, taking it from whatever control held it;
        /// nothing happens without an active view or when that view is not a FrameworkElement.
        /// </summary>
        public void ClearKeyboardFocus()
        {
            if (View.Global.ActiveView != null )
            {
                FrameworkElement fe = View.Global.ActiveView.View as FrameworkElement;
                if ( fe != null )
                {
                    fe.Focus();
                }
            }
        }

        /// <summary>
        /// Each selected item's ISelectable interfaces are unflagged before the view's selection
        /// list is emptied, so no item is left marked as selected; views with a null selection are
        /// skipped.
        /// </summary>
        public void ClearAllSelections()
        {
            foreach (ViewContext vc in View.Global.Views )
            {
                if ( vc.Selection != null )
                {
                    foreach (IInterfaceMarshal selected in vc.Selection)
                    {
                        foreach (ISelectable selectable in selected.FindInterfaces<ISelectable>())
                        {
                            selectable.IsSelected = false;
                        }
                    }
                    vc.Selection.Clear();
                    
                }
            }
        }

        protected void NPC(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private Tool m_DragCause;
        private object m_DragSource;
        private Point m_DragPosition;
    }
}
