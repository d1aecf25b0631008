/*
 * Abstract view-model state for one connection anchor on a graph element, bound to a WPF view
 * through PropertyChanged. The anchor is kept as an offset from a parent position, and the
 * absolute anchor is recomputed from both on every read. NotifyContainerMove updates the parent,
 * and the AnchorRelative setter updates the offset; each raises AnchorAbsolute so bindings re-read
 * it. IsHighlighted and Highlight write each other's fields so that they stay consistent.
 * DirtyFlag is read through the derived class's Procedure.
 */
using System;
using System.ComponentModel;
using Vice.Core.Common;
using System.Windows;
using System.Windows.Media;


namespace Belsarix.Plugin
{
    public abstract class ConnectionPointViewModel
        : INotifyPropertyChanged,
        IHighlightable,
        ISelectable,
        IConnectionPointHighlight,
        IDisposable,
        Commands2.IHasDirtyFlag
    {
        /// <summary>
        /// Read-only access to our graph
        /// </summary>
        public abstract ProcedureProbe Procedure { get; }

        /// <summary>
        /// Written only by NotifyContainerMove, so it stays at (0,0) until the first move arrives.
        /// </summary>
        private System.Windows.Point m_ParentPosition;
        /// <summary>
        /// Held as a Vector so that Point.Add can combine it with the parent position. For example,
        /// a parent at (100,50) plus an offset of (10,5) gives an absolute anchor of (110,55).
        /// </summary>
        private System.Windows.Vector m_AnchorRelative;
        private bool m_IsHighlighted;
        private bool m_IsSelected;
        private ConnectionPointHighlights m_HighlightType;


        public InsertionPointViewModel UpperInsertionPoint { get; } = new InsertionPointViewModel();

        public InsertionPointViewModel LowerInsertionPoint { get; } = new InsertionPointViewModel();

        public ConnectionPointViewModel()
        {
            m_HighlightType = ConnectionPointHighlights.None;
        }

        /// <summary>
        /// Connection anchor position relative to the parent position
        /// </summary>
        public System.Windows.Point AnchorRelative
        {
            get
            {
                return new System.Windows.Point(m_AnchorRelative.X, m_AnchorRelative.Y);
            }
            set
            {
                Vector vector = new Vector(value.X, value.Y);
                // Notifies only on a real change, and raises AnchorAbsolute too because that value
                // is derived from this offset.
                if (vector != m_AnchorRelative)
                {
                    m_AnchorRelative = vector;
                    NPC(nameof(AnchorRelative));
                    NPC(nameof(AnchorAbsolute));
                }
            }
        }

        public System.Windows.Point AnchorAbsolute
        {
            get { return Point.Add(m_ParentPosition, m_AnchorRelative); }
        }
        /// <summary>
        /// Some points can have operators rearranged
        /// </summary>
        public virtual bool IsRearrangementSupported { get { return false; } }

        public void EnableUpperInsertionPoint(int index)
        {
            UpperInsertionPoint.InsertionIndex = index;
        }

        public void EnableLowerInsertionPoint(int index)
        {
            LowerInsertionPoint.InsertionIndex = index;
        }

        public void ClearInsertionPoints()
        {
            // Disables both points but leaves their InsertionIndex values as they were.
            LowerInsertionPoint.IsEnabled = false;
            UpperInsertionPoint.IsEnabled = false;
        }

        /// <summary>
        /// Called when the data source notifies a move
        /// </summary>
        /// <param name="position"></param>
        public void NotifyContainerMove(System.Drawing.PointF position)
        {
            // PointF floats widen to double. Only AnchorAbsolute changes here, because the
            // relative offset is not touched.
            m_ParentPosition = new System.Windows.Point(position.X, position.Y);
            NPC(nameof(AnchorAbsolute));
        }

        protected void NPC(string name)
        {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        public bool IsHighlighted
        {
            get
            {
                return m_IsHighlighted;
            }
            set
            {
                if (value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC(nameof(IsHighlighted));
                    // m_IsHighlighted is already updated at this point, so the Highlight setter's
                    // consistency check matches and does not raise IsHighlighted a second time.
                    Highlight = value ? ConnectionPointHighlights.Default : ConnectionPointHighlights.None;
                }
            }
        }

        public ConnectionPointHighlights Highlight
        {
            get
            {
                return m_HighlightType;
            }
            set
            {
                if(value != m_HighlightType)
                {
                    m_HighlightType = value;
                    NPC(nameof(Highlight));
                    // Keeps IsHighlighted equal to (Highlight != None). It writes the field
                    // directly, because going through the IsHighlighted setter would overwrite a
                    // specific highlight with Default.
                    if((value!=ConnectionPointHighlights.None) != m_IsHighlighted)
                    {
                        m_IsHighlighted = value != ConnectionPointHighlights.None;
                        NPC(nameof(IsHighlighted));
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing here; derived classes override it.
        /// </summary>
        public virtual void Dispose()
        {

        }

        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    NPC(nameof(IsSelected));
                }
            }
        }

        public Commands2.IDirtyFlag DirtyFlag
        {
            get
            {
                // Requires Procedure to be non-null and to implement IHasDirtyFlag, or else the
                // cast or member access throws.
                return ((Commands2.IHasDirtyFlag)this.Procedure).DirtyFlag;
            }
        }
    }
}
