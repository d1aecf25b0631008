/*
 * Observable holder for view-wide state: the hit stack, the active view, the view under the hit,
 * the list of views and the root element. Each settable property raises PropertyChanged only when
 * the new value differs by reference, while SetViewRoot notifies every time. Views is one fixed
 * collection, so callers change it in place and watch its own notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;

#region Global View State Data
namespace Vice.Core.Tools
{
    public class ViewGlobalStateData : INotifyPropertyChanged
    {
        public List<HitStackItem> HitStack
        {
            get { return m_HitStack; }
            set
            {
                // Compared by reference, so a list changed in place and assigned again raises
                // nothing; assign a new list to notify.
                if (value != m_HitStack)
                {
                    m_HitStack = value;
                    NPC("HitStack");
                }
            }
        }
        public ViewContext ActiveView
        {
            get { return m_ActiveView; }
            set 
            {
                if (m_ActiveView != value)
                {
                    m_ActiveView = value;
                    NPC("ActiveView");
                }
            }
        }

        public IView HitView
        {
            get { return m_HitView; }
            set
            {
                if (m_HitView != value)
                {
                    m_HitView = value;
                    NPC("HitView");
                }
            }
        }


        public System.Windows.FrameworkElement ViewRoot { get { return m_ViewRoot; } }
        public System.Collections.ObjectModel.ObservableCollection<ViewContext> Views { get { return m_Views; } }

        List<HitStackItem> m_HitStack;
        System.Collections.ObjectModel.ObservableCollection<ViewContext> m_Views = new System.Collections.ObjectModel.ObservableCollection<ViewContext>();
        ViewContext m_ActiveView;
        IView m_HitView;
        System.Windows.FrameworkElement m_ViewRoot;

        /// <summary>
        /// Notifies even when the same element is passed again.
        /// </summary>
        public void SetViewRoot(System.Windows.FrameworkElement view_root)
        {
            m_ViewRoot = view_root;
            NPC("ViewRoot");
        }

        protected void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
#endregion
