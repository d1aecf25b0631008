/*
 * Wraps one Bond for display in a tree, keeping a lazily built list of child view models and
 * exposing the bond's bonded properties as a read-only, change-notifying collection. Update is
 * meant to be called repeatedly: it resynchronizes the child list when the bond's ChildListVersion
 * moves, recurses into every child, and attaches or detaches monitoring when the bond gains or
 * loses its BondedProperties collection. Expanding or collapsing forces an immediate resync, so a
 * collapsed node holds no child view models. Selection drives Bond.IsPropertyBonding unless the
 * override flag is set, and FindViewModel expands each ancestor on the way to a nested bond.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Vice.Core
{
    public class BondViewModel 
        : IPropertiesViewModel
        , ICollection<IPropertyViewModel>
        , Vice.Core.Common.ISelectable
    {
        /// <summary>
        /// Topmost ancestor of Bond, found once in the constructor by walking Parent links and not
        /// recomputed afterwards.
        /// </summary>
        private Bond m_Root;
        private bool m_IsExpanded;
        private bool m_IsSelected;

        public Bond Bond { get; private set; }

        private ObservableCollection<BondViewModel> m_ChildBondViewModels;
        public ObservableCollection<BondViewModel> ChildBondViewModels { get { return m_ChildBondViewModels; } }

        public Bond Root { get { return m_Root; } }

        public string BondTypeName { get { return Bond.GetType().Name; } }

        /// <summary>
        /// Reads the bond's own child list, so it can be true while the node is collapsed and
        /// ChildBondViewModels is empty.
        /// </summary>
        public bool HasChildren { get { return Bond.Children.Count > 0; } }

        public bool IsExpanded
        {
            get { return m_IsExpanded; }
            set
            {
                if (value != m_IsExpanded)
                {
                    m_IsExpanded = value;
                    NPC("IsExpanded");
                    // Forced so the child list fills or empties at once even when the bond's
                    // ChildListVersion has not changed.
                    SyncCollection(true);
                }
            }
        }

        private bool m_IsPropertyBondingOverride = false;
        public bool IsPropertyBondingOverride
        {
            get { return m_IsPropertyBondingOverride; }
            set
            {
                if (value != m_IsPropertyBondingOverride)
                {
                    m_IsPropertyBondingOverride = value;
                    // Turning the override on forces bonding on; turning it off leaves
                    // Bond.IsPropertyBonding at whatever value it had.
                    if (value)
                    {
                        Bond.IsPropertyBonding = true;
                    }
                    NPC("IsPropertyBondingOverride");
                }
            }
        }

        /// <summary>
        /// Every set raises the notification, even when the value is unchanged; while the override
        /// is on, selection no longer switches bonding on or off.
        /// </summary>
        public bool IsSelected 
        {
            get { return m_IsSelected;  }
            set 
            {
                if (!m_IsPropertyBondingOverride)
                {
                    Bond.IsPropertyBonding = value;
                }
                m_IsSelected = value;
                NPC("IsSelected");
            }
        }
        
        /// <summary>
        /// Last ChildListVersion seen by SyncCollection; starting at -1 makes the first sync run
        /// unless the bond reports that same value.
        /// </summary>
        private int m_BondChildVersion = -1;

        public BondViewModel(Bond bond)
            : base()
        {
            Bond = bond;
            m_Root = bond;

            // For a chain C under B under a parentless A, m_Root ends as A.
            while (m_Root.Parent != null)
            {
                m_Root = m_Root.Parent;
            }

            m_ChildBondViewModels = new ObservableCollection<BondViewModel>();
        }

        /// <summary>
        /// Children are synced before the loop, so child view models created here are updated in
        /// the same pass.
        /// </summary>
        public void Update()
        {
            SyncCollection();
            foreach (var vm in m_ChildBondViewModels)
            {
                vm.Update();
            }

            // Only presence is compared: monitoring starts when the bond gains a collection and
            // stops when it loses one.
            var has_bonded_property = Bond.BondedProperties != null;
            var has_bonded_monitor = m_BondedProperties != null;
            if (has_bonded_property != has_bonded_monitor)
            {
                if (has_bonded_property)
                {
                    StartBondedPropertyMonitoring();
                }
                else
                {
                    StopBondedPropertyMonitoring();
                }
            }
        }

        /// <summary>
        /// Adds view models for target children that lack one, removes those whose bond is no
        /// longer in the target list, then reorders to match Bond.Children. New child view models
        /// start collapsed, so their own children are not built until they are expanded.
        /// </summary>
        private void SyncCollection(bool force_update = false)
        {
            if (force_update || Bond.ChildListVersion != m_BondChildVersion)
            {
                m_BondChildVersion = Bond.ChildListVersion;
                // Collapsing therefore removes every child view model, dropping their expansion
                // state.
                var target_list = IsExpanded ? Bond.Children : new ObservableCollection<Bond>();
                var additions = target_list
                    .Where(c => m_ChildBondViewModels.All(vm => c != vm.Bond))
                    .ToArray();
                var removals = m_ChildBondViewModels
                    .Where(vm => target_list.All(c => c != vm.Bond))
                    .ToArray();

                foreach (var add_obj in additions)
                {
                    m_ChildBondViewModels.Add(new BondViewModel(add_obj));
                }
                foreach (var rem_obj in removals)
                {
                    m_ChildBondViewModels.Remove(rem_obj);
                }

                // Moves the matching view model into slot i, e.g. view models for [B, A] against
                // children [A, B]: at i=0 the one for A is removed from slot 1 and inserted at 0,
                // giving [A, B]. When collapsed the list is empty and the loop does not run.
                for (int i = 0; i < m_ChildBondViewModels.Count; i++)
                {
                    if (m_ChildBondViewModels[i].Bond != Bond.Children[i])
                    {
                        var vm = m_ChildBondViewModels.Where(c => c.Bond == Bond.Children[i]).FirstOrDefault();
                        m_ChildBondViewModels.Remove(vm);
                        m_ChildBondViewModels.Insert(i, vm);
                    }
                }

                // HasChildren reads Bond.Children, so it is re-announced after each sync in case
                // the child count changed.
                NPC("HasChildren");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NPC(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private event NotifyCollectionChangedEventHandler m_BondedPropertyCollectionChanged;

        private PropertyBonding m_BondedProperties;
        /// <summary>
        /// Forwards the bonded property collection's changes and sends a Reset so listeners reload.
        /// The handler is detached from the previous collection before attaching to the new one.
        /// </summary>
        private void StartBondedPropertyMonitoring()
        {
            if (m_BondedProperties != null)
            {
                m_BondedProperties.CollectionChanged -= OnBondedPropertiesCollectionChanged;
            }
            m_BondedProperties = Bond.BondedProperties;
            m_BondedProperties.CollectionChanged += OnBondedPropertiesCollectionChanged;
            if (m_BondedPropertyCollectionChanged != null)
            {
                m_BondedPropertyCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Detaches from the held collection and raises Reset so listeners clear the properties
        /// they showed.
        /// </summary>
        private void StopBondedPropertyMonitoring()
        {
            if (m_BondedProperties != null)
            {
                m_BondedProperties.CollectionChanged -= OnBondedPropertiesCollectionChanged;
            }
            m_BondedProperties = null;
            if (m_BondedPropertyCollectionChanged != null)
            {
                m_BondedPropertyCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Passes the underlying collection as sender, not this view model.
        /// </summary>
        private void OnBondedPropertiesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_BondedPropertyCollectionChanged != null)
            {
                m_BondedPropertyCollectionChanged(sender, e);
            }
        }

        #region ICollection_for_Properties
        /// <summary>
        /// The property collection is read-only from here: Add, Clear and Remove throw
        /// NotSupportedException, and IsReadOnly reports true.
        /// </summary>
        void ICollection<IPropertyViewModel>.Add(IPropertyViewModel item)
        {
            throw new NotSupportedException();
        }

        void ICollection<IPropertyViewModel>.Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// With no collection held, Contains is false, Count is 0, CopyTo writes nothing and
        /// enumeration is empty.
        /// </summary>
        bool ICollection<IPropertyViewModel>.Contains(IPropertyViewModel item)
        {
            return m_BondedProperties != null && m_BondedProperties.Contains(item);
        }

        /// <summary>
        /// Writes items consecutively from arrayIndex, so the array needs room for Count items past
        /// that index.
        /// </summary>
        void ICollection<IPropertyViewModel>.CopyTo(IPropertyViewModel[] array, int arrayIndex)
        {
            if (m_BondedProperties != null)
            {
                foreach (IPropertyViewModel item in m_BondedProperties)
                {
                    array[arrayIndex++] = item;
                }
            }
        }

        int ICollection<IPropertyViewModel>.Count
        {
            get
            {
                if (m_BondedProperties != null)
                {
                    return m_BondedProperties.Count;
                }
                return 0;
            }
        }

        bool ICollection<IPropertyViewModel>.IsReadOnly
        {
            get { return true; }
        }

        bool ICollection<IPropertyViewModel>.Remove(IPropertyViewModel item)
        {
            throw new NotSupportedException();
        }

        IEnumerator<IPropertyViewModel> IEnumerable<IPropertyViewModel>.GetEnumerator()
        {
            if (m_BondedProperties != null)
            {
                return m_BondedProperties.GetEnumerator();
            }
            return Enumerable.Empty<IPropertyViewModel>().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (m_BondedProperties != null)
            {
                return m_BondedProperties.GetEnumerator();
            }
            return Enumerable.Empty<IPropertyViewModel>().GetEnumerator();
        }

        /// <summary>
        /// Subscribers go to the private event, which receives both forwarded collection changes
        /// and the Reset raised when monitoring starts or stops.
        /// </summary>
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
        {
            add
            {
                m_BondedPropertyCollectionChanged += value;
            }
            remove
            {
                m_BondedPropertyCollectionChanged -= value;

            }
        }
        #endregion

        /// <summary>
        /// Returns this when it wraps target; otherwise walks up from target to the ancestor whose
        /// parent is this bond, expands this node so a view model for that ancestor exists, and
        /// recurses into it. For target C under B under this bond A, the walk stops at B, then B's
        /// view model expands and returns its child view model for C. If target is not below this
        /// bond the walk reaches null and the result is null; ancestors on a successful path are
        /// left expanded.
        /// </summary>
        public BondViewModel FindViewModel(Bond target) 
        {
            if (Bond == target)
            {
                return this;
            }
            else
            {
                var found = target;
                while (found != null && found.Parent != this.Bond)
                {
                    found = found.Parent;
                }
                if (found != null)
                {
                    IsExpanded = true;
                    // Child is in children, so it may be in view model.
                    foreach (var vm in m_ChildBondViewModels)
                    {
                        if (vm.Bond == found)
                        {
                            var vm_found = vm.FindViewModel(target);
                            if (vm_found != null)
                            {
                                return vm_found;
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
