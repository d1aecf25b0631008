/*
 * Acts as the container for a procedure's inputs, holding ProcedureInputProbe elements through its
 * base class, and appears as one selectable, highlightable property entry. Of its property
 * members, only Name, Description, IsContainer and the element id return values; every other one
 * throws NotSupportedException, so callers must not query them on this entry. It also finds an
 * input by element id and adds its element count to the loading statistics when population ends.
 */
namespace Belsarix.Plugin
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Vice.Core;
  using Vice.Core.Common;
  using IPP = Vice.Core.IPropertyViewModel;

  [PropertyDataTemplate("ProcedureInputsDataTemplate")]
  public class ProcedureInputsProbe : ProcedureElementsProbe, IProcedureElement, ISelectable, IHighlightable, IPP
  {
    bool m_IsHighlighted = false;
    bool m_IsSelected = false;

    #region Selection
    public bool IsHighlighted
    {
      get
      {
        return m_IsHighlighted;
      }

      set
      {
        // A change notification is raised only when the flag actually changes; selection below
        // follows the same rule.
        if (value != m_IsHighlighted)
        {
          m_IsHighlighted = value;
          this.NPC("IsHighlighted");
        }

      }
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
          this.NPC("IsSelected");
        }
      }
    }
    #endregion

    /// <summary>
    /// The parameterless form passes a null procedure to the base class. Both forms pass
    /// ProcedureInputProbe as the element type.
    /// </summary>
    public ProcedureInputsProbe() : base(null, typeof(ProcedureInputProbe)) { }

    public ProcedureInputsProbe(ProcedureProbe procedure) : base(procedure, typeof(ProcedureInputProbe)) { }

    internal ProcedureInputProbe GetInput(int input_id)
    {
      // Linear search over the contained elements. It returns null when no element has that id and
      // also when the match is not a ProcedureInputProbe. Because an input's element id is its
      // streamed input id, this is a lookup by input id.
      return this.Where((ProcedureElementProbe p) => { return p.ProcedureElementID == input_id; }).FirstOrDefault() as ProcedureInputProbe;
    }

    public ProcedureProbe GetProcedure()
    {
      return Procedure;
    }

    /// <summary>
    /// Element IDs are 0 for procedure inputs as there is no LinkState between.
    /// </summary>
    public int ProcedureElementID
    {
      // Fixed at 0 whatever inputs are held, unlike the inputs' own element ids.
      get { return 0; }
    }
    /// <summary>
    /// The setters accept and ignore assignments, so this label and description never change.
    /// </summary>
    public string Name { get { return "Procedure Inputs"; } set { } }
    public string Description { get { return "Inputs to the procedure"; } set { } }
    Type IPP.DataType { get { throw new NotSupportedException(); } }
    public object Value { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public bool IsInherited { get { throw new NotSupportedException(); } }
    public bool IsOverridden { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public bool IsDirty { get { throw new NotSupportedException(); } }
    public bool IsAvailable { get { throw new NotSupportedException(); } }
    public bool IsEditable { get { throw new NotSupportedException(); } }
    public bool IsNameEditable { get { throw new NotSupportedException(); } }
    public bool IsDescriptionEditable { get { throw new NotSupportedException(); } }
    public bool IsContainer { get { return false; } }

    public bool IsEnumeration { get { throw new NotSupportedException(); } }
    public bool IsRanged { get { throw new NotSupportedException(); } }
    public bool IsOpen { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public string[] EnumNames { get { throw new NotSupportedException(); } }
    public int EnumIndex { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public bool EnumAsRadioButtons { get { throw new NotSupportedException(); } }
    public bool EnumAsFlags { get { throw new NotSupportedException(); } }
    public List<EnumerationViewModel> Enumerations { get { throw new NotSupportedException(); } }

    /// <summary>
    /// The range setters do nothing while their getters throw.
    /// </summary>
    public object MinimumValue { get { throw new NotSupportedException(); } set { } }
    public object MaximumValue { get { throw new NotSupportedException(); } set { } }
    public object MinimumLimit { get { throw new NotSupportedException(); } }
    public object MaximumLimit { get { throw new NotSupportedException(); } }

    public object LargeStep { get { throw new NotSupportedException(); } }
    public object SmallStep { get { throw new NotSupportedException(); } }

    public object Model { get { throw new NotSupportedException(); } }

    public bool IsWorldSpace { get { throw new NotSupportedException(); } }

    public bool IsFrame { get { throw new NotSupportedException(); } }
    public FrameOrigin FrameOrigin { get { throw new NotSupportedException(); } }

    public override bool HandlePopulationBegin(MNotifyPopulationBegin message)
    {
      return base.HandlePopulationBegin(message);
    }

    public override bool HandlePopulationEnd(MNotifyPopulationEnd message)
    {
      if (LoadingStats != null)
      {
        // The count is added rather than assigned, so repeated populations accumulate in the same
        // counter; nothing is counted when no statistics object is present.
        LoadingStats.ProcedureInputCount += Count;
      }

      return base.HandlePopulationEnd(message);
    }
  }
}
