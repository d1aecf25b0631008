/*
 * Presents one output of an operator instance inside a procedure as a connection-point view model.
 * SourceViewModel sets out what the source end of a connection must report: whether it is an input
 * or an operator, which operator and slot it is, and its element and connection IDs. Its
 * IIODescriptor members throw NotImplementedException unless overridden, except Metadata, which
 * returns null. OperatorOutputViewModel reads name, type and description live from the operator
 * definition's output descriptor and takes its IDs from the operator instance. It subscribes to
 * the descriptor's change events when constructed, and Dispose removes that subscription.
 */
using System;
using System.Windows;
using Vice.Core;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Base for the feeding end of a link: subclasses supply the identity members, and the
    /// descriptor members throw unless overridden.
    /// </summary>
    public abstract class SourceViewModel : ConnectionPointViewModel, IIODescriptor
    {
        public abstract Boolean IsInput { get; }
        public abstract Boolean IsOperator { get; }
        public abstract int OperatorID { get; }
        public abstract int SourceID { get; }

        #region IIODescriptor implementation
        public abstract Int32 ElementID { get; }
        public abstract Int32 ConnectionID { get; }
        public virtual DataType DataType { get { throw new NotImplementedException(); } }
        public virtual String Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public virtual String Description { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public virtual DataValue CreateDefaultValue() { throw new NotImplementedException(); }
        /// <summary>
        /// Unlike the members above it, Metadata returns null instead of throwing, so reading it on
        /// a subclass that does not override it gives no metadata and no exception.
        /// </summary>
        public virtual OperatorMetadata Metadata { get { return null; } }
        #endregion IIODescriptor implementation
    }


    /// <summary>
    /// Reports itself as a non-selectable operator source. ElementID and OperatorID are both the
    /// instance's operator ID, while ConnectionID, SourceID and ProcedureElementID are all the
    /// output index.
    /// </summary>
    public class OperatorOutputViewModel : SourceViewModel, ISelectionBlocking, IProcedureElement
    {
        ProcedureOperatorProbe m_OperatorInstance;          // instance of operator in procedure
        OperatorProbeBase m_OperatorDefinition;             // definition of operator used by the instance
        int m_OutputID;                                     // index of the output on the operator

        public OperatorOutputViewModel(int id, ProcedureOperatorProbe instance, OperatorProbeBase definition)
        {
            // Initialise ViewModel members.
            m_OperatorInstance = instance;
            m_OperatorDefinition = definition;
            m_OutputID = id;

            // Only a descriptor that implements INotifyPropertyChanged is observed; with any other
            // descriptor, changes to name, type or description are not forwarded.
            var event_source = m_OperatorDefinition.GetOutputDescriptor(m_OutputID) as System.ComponentModel.INotifyPropertyChanged;
            if (event_source != null)
            {
                event_source.PropertyChanged += OutputPropertyChanged;
            }
        }


        public override void Dispose()
        {
            // The descriptor is looked up again with the stored index so that the handler added in
            // the constructor is the one removed, and this has to happen before the fields are
            // cleared below.
            var event_source = m_OperatorDefinition.GetOutputDescriptor(m_OutputID) as System.ComponentModel.INotifyPropertyChanged;
            if (event_source != null)
            {
                event_source.PropertyChanged -= OutputPropertyChanged;
            }

            // Once these are cleared, every getter that reads the definition or the instance would
            // dereference null, so the view model must not be read after Dispose.
            m_OperatorInstance = null;
            m_OperatorDefinition = null;
            m_OutputID = 0;
        }

        /// <summary>
        /// A change to any descriptor property, whatever its name, is forwarded as all three names,
        /// because each getter below reads through to the descriptor.
        /// </summary>
        void OutputPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // proxy changes from the definition to the instance's output
            NPC("DataType");
            NPC("Name");
            NPC("Description");
        }

        public ProcedureOperatorProbe OperatorInstance { get { return m_OperatorInstance; } }
        public OperatorProbeBase OperatorDefinition { get { return m_OperatorDefinition; } }
        public override ProcedureProbe Procedure { get { return m_OperatorInstance.Procedure; } }

        #region CompatibilityInterface impl
        /// <summary>
        /// Nothing is cached here: every read fetches the descriptor again by output index.
        /// </summary>
        public override DataType DataType { get { return m_OperatorDefinition.GetOutputDescriptor(m_OutputID).DataType; } }

        public override string Name { get { return m_OperatorDefinition.GetOutputDescriptor(m_OutputID).Name; } }

        public override string Description { get { return m_OperatorDefinition.GetOutputDescriptor(m_OutputID).Description; } }

        public override int ElementID { get { return m_OperatorInstance.OperatorID; } }

        public override int ConnectionID { get { return m_OutputID; } }

        public override bool IsInput { get { return false; } }

        public override bool IsOperator { get { return true; } }

        public override int OperatorID { get { return m_OperatorInstance.OperatorID; } }

        public override int SourceID { get { return m_OutputID; } }

        #endregion CompatibilityInterface impl


        #region IProcedureElement implementation

        public ProcedureProbe GetProcedure()
        {
            return this.Procedure;
        }

        public int ProcedureElementID
        {
            get
            {
                return ConnectionID;
            }
        }


        #endregion IProcedureElement

        #region ISelectionBlocking

        public Boolean AllowSelection
        {
            get
            {
                return false;
            }
        }

        #endregion
    }
}
