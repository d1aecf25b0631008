/*
 * A procedure's outputs are held as an enumerable probe that can be selected, highlighted and
 * shown through the ProcedureOutputsDataTemplate property template. Both constructors hand the
 * base ProcedureOutputProbe as the element type, and GetOutput finds those elements by ID. When
 * population ends, the element count is added to the loading statistics before the base handler
 * runs. Selection and highlight state live in two private flags, and a fixed name and description
 * label the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vice.Core;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
    [PropertyDataTemplate("ProcedureOutputsDataTemplate")]
    public class ProcedureOutputsProbe : ProcedureElementsProbe, IProcedureElement, ISelectable, IHighlightable, IPropertyViewModel
    {
        #region Fields
        /// <summary>
        /// Both flags start false, so a new probe is neither highlighted nor selected until a
        /// setter changes them.
        /// </summary>
        private bool m_IsHighlighted = false;
        private bool m_IsSelected = false;
        #endregion

        #region Properties
        public bool IsHighlighted
        {
            get { return m_IsHighlighted; }
            set
            {
                // Assigning the current value does nothing, so NPC runs only on a real change; for
                // example, setting true twice in a row calls it once.
                if (value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC("IsHighlighted");
                }
            }
        }

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                // Uses the same change guard as IsHighlighted, so NPC is not called for repeated
                // equal assignments.
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    NPC("IsSelected");
                }
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Passes a null procedure to the base, so GetProcedure returns whatever the base holds for
        /// Procedure rather than a caller-given owner.
        /// </summary>
        public ProcedureOutputsProbe() : base(null, typeof(ProcedureOutputProbe)) { }

        public ProcedureOutputsProbe(ProcedureProbe procedure) : base(procedure, typeof(ProcedureOutputProbe)) { }

        /// <summary>
        /// Adds this collection's Count to the shared statistics before base handling; for example,
        /// 3 outputs raise ProcedureOutputCount from 10 to 13. With no LoadingStats, it goes
        /// straight to the base handler.
        /// </summary>
        public override bool HandlePopulationEnd(MNotifyPopulationEnd message)
        {
            if (LoadingStats != null)
            {
                LoadingStats.ProcedureOutputCount += Count;
            }

            return base.HandlePopulationEnd(message);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Scans the elements in order for the first whose ProcedureElementID equals output_id.
        /// Because of the as cast, the result is null both when nothing matches and when the match
        /// is not a ProcedureOutputProbe.
        /// </summary>
        internal ProcedureOutputProbe GetOutput(int output_id)
        {
            return this.Where(p => p.ProcedureElementID == output_id).FirstOrDefault() as ProcedureOutputProbe;
        }
        #endregion

        #region IProcedureElement Members
        /// <summary>
        /// Returns the Procedure held by the base, which was set from the constructor argument
        /// passed up to it.
        /// </summary>
        public ProcedureProbe GetProcedure()
        {
            return this.Procedure;
        }

        /// <summary>
        /// A constant 0 identifies the container itself, whatever elements it holds.
        /// </summary>
        public int ProcedureElementID
        {
            get { return 0; }
        }
        #endregion

        #region IProperty Members
        /// <summary>
        /// Name and Description return fixed text, and their setters discard any value, so edits
        /// from a property view leave the label unchanged.
        /// </summary>
        public string Name
        {
            get { return "Procedure Outputs"; }
            set { }
        }
        public string Description
        {
            get { return "Outputs from the procedure"; }
            set { }
        }
        Type IPropertyViewModel.DataType
        {
            get { throw new NotImplementedException(); }
        }
        public object Value
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public bool IsInherited
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsOverridden
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public bool IsDirty
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsAvailable
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsEditable
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsNameEditable
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsDescriptionEditable
        {
            get { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Returns a constant false, whatever outputs the probe contains.
        /// </summary>
        public bool IsContainer
        {
            get { return false; }
        }
        public bool IsEnumeration
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsRanged
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsOpen
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public string[] EnumNames
        {
            get { throw new NotImplementedException(); }
        }
        public int EnumIndex
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public bool EnumAsRadioButtons
        {
            get { throw new NotImplementedException(); }
        }
        public bool EnumAsFlags
        {
            get { throw new NotImplementedException(); }
        }
        public List<EnumerationViewModel> Enumerations
        {
            get { throw new NotImplementedException(); }
        }
        public object MinimumValue
        {
            get { throw new NotImplementedException(); }
            set { }
        }
        public object MaximumValue
        {
            get { throw new NotImplementedException(); }
            set { }
        }
        public object MinimumLimit
        {
            get { throw new NotImplementedException(); }
        }
        public object MaximumLimit
        {
            get { throw new NotImplementedException(); }
        }
        public object LargeStep
        {
            get { throw new NotImplementedException(); }
        }
        public object SmallStep
        {
            get { throw new NotImplementedException(); }
        }
        #endregion

        #region IModel Members
        public object Model
        {
            get { throw new NotImplementedException(); }
        }
        #endregion

        #region IFrame Members
        public bool IsWorldSpace
        {
            get { throw new NotImplementedException(); }
        }
        public bool IsFrame
        {
            get { throw new NotSupportedException(); }
        }
        public FrameOrigin FrameOrigin
        {
            get { throw new NotSupportedException(); }
        }
        #endregion
    }
}
