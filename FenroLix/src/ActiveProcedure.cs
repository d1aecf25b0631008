/*
 * Wraps a ProcedureProbe as a selectable, highlightable list entry linked to its neighbours. The
 * selection and highlight flags are pushed down to the probe's IsVisible and IsHighlighted. The
 * probe's own IsLive changes are relayed upward as this object's notification. SetAdjacent fills
 * Previous, Next and both presence flags; before it runs they read null and false.
 */
using Belsarix.Plugin;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Vice.Core.Common;

namespace FenroLix
{
    public class ActiveProcedure : INotifyPropertyChanged, IHighlightable, ISelectable
    {
        private bool m_IsHighlighted;
        private bool m_IsSelected;

        public ProcedureProbe Procedure { get; private set; }
        public ActiveProcedure Previous { get; private set; }
        public ActiveProcedure Next { get; private set; }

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
                    NPC("IsSelected");

                    // Selecting an entry shows its probe and deselecting hides it, but the probe
                    // is only written when the flag actually changes.
                    Procedure.IsVisible = value;
                }
            }
        }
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
                    NPC("IsHighlighted");

                    Procedure.IsHighlighted = value;
                }
            }
        }
        public bool IsPresentInPrevious { get; private set; }
        public bool IsNotPresentInPrevious { get; private set; }
        public bool IsClosing 
        {
            get
            {
                return false;
            }
            set
            {
                // The assigned value is discarded, so readers always get false and setting only
                // raises a notification.
                NPC("IsClosing");
            }
        }
        public bool IsLive
        {
            get
            {
                return Procedure.IsLive;
            }
            set
            {
                // The probe's IsLive is not written here; a differing value only raises a
                // notification so bindings re-read the probe.
                if(value != Procedure.IsLive)
                {
                    NPC("IsLive");
                }
            }
        }
    

        public ActiveProcedure(ProcedureProbe proc)
        {
            Procedure = proc;
            // Only the probe's IsLive changes are forwarded, as this object's own IsLive
            // notification; other probe properties are ignored.
            Procedure.PropertyChanged += Procedure_PropertyChanged;
        }

        private void Procedure_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "IsLive")
            {
                NPC("IsLive");
            }
        }

        public void SetAdjacent(ActiveProcedure prev, ActiveProcedure next)
        {
            Previous = prev;
            Next = next;
            // True only when a previous entry exists and its probe's OperatorIDs contains this
            // probe's OperatorTypeID. For example, previous IDs {3, 7} with type 7 gives true, and
            // a null prev gives false.
            IsPresentInPrevious = prev != null ? prev.Procedure.OperatorIDs.Contains(Procedure.OperatorTypeID) : false;
            IsNotPresentInPrevious = !IsPresentInPrevious;
            NPC("IsPresentInPrevious");
            NPC("IsNotPresentInPrevious");
            NPC("Previous");
            NPC("Next");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NPC(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
