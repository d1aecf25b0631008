/*
 * Represents one procedure input inside a procedure and exposes it to property editors. Its id,
 * type, name and description are read from a binary stream. The editable name and description live
 * in a ProcedureInputState that is fetched from the procedure when the procedure is editable. The
 * default value comes from the procedure, and metadata comes from the procedure's input metadata
 * store or is created empty. Enumeration, range and frame details come from a lazily created
 * DefaultValueViewModel. Edits go back through Send messages and procedure notifications, and
 * change events from the metadata collection and the default-value view model are routed into the
 * same path, marking the procedure dirty.
 */
namespace Belsarix.Plugin
{
  using System.IO;
  using Vice.Core.Common;
  using System.Collections.Generic;
  using System;
  using System.Linq;
  using Vice.Core;
  using IPP = Vice.Core.IPropertyViewModel;
  using System.ComponentModel;

  /// <summary>
  /// A procedure input
  /// 
  /// This input must be connected to an operator at all times.
  /// </summary>
  public class ProcedureInputProbe : ProcedureElementProbe, IIODescriptor, IPP
  {
    int m_ProcedureInputID;
    DataType m_OutputType;
    string m_EngineName;
    string m_EngineDescription;
    ProcedureInputViewModel m_Source;
    DefaultValueViewModel m_DefaultValueViewModel;
    OperatorMetadata m_Metadata;
    Dictionary<string, EnumerationViewModel> m_EnumerationViewModels;
    FrameViewModel m_FrameViewModel;
    MatrixViewModel m_MatrixViewModel;

    /// <summary>
    /// Null until NotifyEditorData runs, which OnAdded does only for editable procedures. While it
    /// is null, the Name and Description getters return empty strings.
    /// </summary>
    ProcedureInputState Edit { get; set; }

    public ProcedureInputViewModel Source
    {
      get
      {
        // Lazy evaluation of the the connectable descriptor
        if (m_OutputType != DataType.Invalid && m_Source == null)
        {
          m_Source = new ProcedureInputViewModel(this);
          m_Source.NotifyContainerMove(Procedure.BoundaryTopLeft); 
        }
        return m_Source;
      }
    }

    public override object ElementViewModel { get { return Source; } }

    #region IOPP Implementation

    /// <summary>
    /// Get the output type of this input (invalid, unknown, uninitialised until parameters start being streamed)
    /// </summary>
    public DataType DataType { get { return m_OutputType; } }

    public string Name
    {
      get
      {
        if (Edit != null)
        {
          // An empty edited name falls back to the name read from the stream and is stored back
          // into the editing state.
          if (string.IsNullOrEmpty(Edit.Name))
            Edit.Name = m_EngineName;
          return Edit.Name;
        }
        return "";
      }
      set
      {
        // Only a real change updates the editing state and the local copy, sends the message and
        // marks the procedure modified; assigning the same name does nothing.
        if (value != Edit.Name)
        {
          Edit.Name = value;
          NPC("Name");
          m_EngineName = value;
          Send(new MNameChanged(Name));
          Procedure.NotifyContentModified();
        }
      }
    }

    public string Description
    {
      get
      {
        if (Edit != null)
          return Edit.Description;
        return "";
      }
      set
      {
        if (value != Edit.Description)
        {
          Edit.Description = value;
          NPC("Description");
          m_EngineDescription = value;
          this.NotifyDescriptionChanged();
          Procedure.NotifyContentModified();
        }
      }
    }

    void NotifyDescriptionChanged()
    {
      // The message also carries the current metadata and default value, which is why metadata and
      // default-value changes reuse this path.
      Send(new MDescriptionChanged(Description, Metadata, DefaultValue));
    }

    void NotifyMetadataChanged()
    {
      NotifyDescriptionChanged();
    }

    public DataValue CreateDefaultValue()
    {
      if (Procedure.DefaultInputs != null)
      {
        // A default recorded on the procedure under this input's element id wins; otherwise a
        // fresh value of the input's data type is created.
        var res = (from i in Procedure.DefaultInputs where i.InputID == ProcedureElementID select i.DataValue).FirstOrDefault();
        if (res != null)
          return res;
      }

      return new DataValue(this.DataType);
    }

    public OperatorMetadata Metadata
    {
      get
      {
        // Metadata is looked up by ConnectionID once, or created empty when the store has no
        // entry. The handler is attached only on this first access, so OnRemoving has something to
        // detach only after this getter has run.
        if (m_Metadata == null)
        {
          if (!Procedure.InputMetadataStore.TryGetValue(ConnectionID, out m_Metadata))
          {
            m_Metadata = new OperatorMetadata();
          }
          ((System.Collections.Specialized.INotifyCollectionChanged)m_Metadata).CollectionChanged += Metadata_collection_CollectionChanged;
        }
        return m_Metadata;
      }
    }

    void Metadata_collection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      NotifyMetadataChanged();
      // The dirty-flag change is wrapped between begin-edit and end-edit notifications, both given
      // null.
      Procedure.NotifyBeginEdit(null);
      Procedure.DirtyFlag.Modify();
      Procedure.NotifyEndEdit(null);
    }

    #endregion

    #region ISSP Implementation

    /// <summary>
    /// Element IDs are 0 for procedure inputs as there is no LinkState between.
    /// </summary>
    public int ElementID
    {
      get { return 0; }
    }

    /// <summary>
    /// Connection ID is the engine ID and the index
    /// </summary>
    public int ConnectionID
    {
      get { return m_ProcedureInputID; }
    }
    #endregion

    public override int ProcedureElementID
    {
      get
      {
        // The streamed input id serves as this element's id, which also keys its default value,
        // its editing state and its metadata.
        return ConnectionID;
      }
    }

    public ProcedureInputProbe()
    {
    }

    protected override void OnAdded()
    {
      base.OnAdded();

      if (Procedure.Usage == ProcedureIs.Editable)
      {
        // duplicate ProcedureInputState with this procedure input
        this.NotifyEditorData();
      }
    }

    protected override void OnRemoving()
    {
      if (m_Metadata != null)
      {
        ((System.Collections.Specialized.INotifyCollectionChanged)m_Metadata).CollectionChanged -= Metadata_collection_CollectionChanged;
      }

      base.OnRemoving();
    }

    public override void NotifyEditorData()
    {
      Edit = Procedure.GetEditingState<ProcedureInputState>(m_ProcedureInputID);
    }

    public override bool Stream(BinaryReader reader)
    {
      // The base class reads its part first. The fields below must then be read in exactly this
      // order and width: Int32 id, UInt32 type, then two strings.
      if (!base.Stream(reader))
        return false;
      m_ProcedureInputID = reader.ReadInt32();
      m_OutputType = (DataType)reader.ReadUInt32();
      m_EngineName = reader.ReadString();
      m_EngineDescription = reader.ReadString();

      return true;
    }

    private DataValue DefaultValue { get { return Procedure.GetDefaultInputValue(ProcedureElementID); } }

    Type IPP.DataType { get { return this.DataType.ToType(); } }
    public object Value
    {
      get
      {
        return this.DefaultValue.Value;
      }

      set
      {
        // The default is stored on the procedure before the description message is resent, so that
        // message carries the new value.
        Procedure.SetDefaultValue(this.ProcedureElementID, value);
        this.NotifyMetadataChanged();
        this.NPC("Value");
      }
    }

    public bool IsInherited { get { return false; } }
    public bool IsOverridden { get { return false; } set { } }
    public bool IsDirty { get { return false; } }
    public bool IsAvailable { get { return true; } }
    public bool IsEditable { get { return this.DefaultValueViewModel.IsEditable; } }
    public bool IsReadOnly { get { return !this.DefaultValueViewModel.IsEditable; } }
    public bool IsNameEditable { get { return true; } }
    public bool IsDescriptionEditable { get { return true; } }
    public bool IsContainer { get { return false; } }

    public bool IsEnumeration { get { return this.DefaultValueViewModel.IsEnum; } }
    public bool IsRanged { get { return this.DefaultValueViewModel.IsRanged; } }
    public bool IsOpen { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

    public string[] EnumNames
    {
      get
      {
        if (IsEnumeration)
        {
          EnsureEnumerations();
          return this.m_EnumerationViewModels.Keys.ToArray();
        }
        throw new NotSupportedException();
      }
    }

    private void EnsureEnumerations()
    {
      if (m_EnumerationViewModels == null)
        m_EnumerationViewModels = this.DefaultValueViewModel.EnumType.ToViewModels(this, this.DefaultValueViewModel.IsFlagsEnum);
    }

    public int EnumIndex
    {
      get
      {
        int index = 0;
        if (Value != null)
        {
          // The value is unboxed as int and compared with each entry's Value in key order. For
          // example, with entries A=1, B=4, C=9 and a value of 4, the result is 1. With no match
          // the result equals the number of entries, and with a null value it is 0.
          int actual = (int)Value;
          EnsureEnumerations();
          foreach (string key in this.m_EnumerationViewModels.Keys)
          {
            if (actual == m_EnumerationViewModels[key].Value)
              return index;
            ++index;
          }
        }
        return index;
      }
      set
      {
        // Entries are walked in the same key order as the getter. An index outside the range
        // changes nothing and sends no notification.
        int index = 0;
        EnsureEnumerations();
        foreach (string key in this.m_EnumerationViewModels.Keys)
        {
          if (index == value)
          {
            this.Value = this.m_EnumerationViewModels[key].Value;
            this.NPC("EnumIndex");
            return;
          }
          ++index;
        }
      }
    }
    public bool EnumAsRadioButtons { get { return this.DefaultValueViewModel.IsRadioEnum; } }
    public bool EnumAsFlags { get { return this.DefaultValueViewModel.IsFlagsEnum; } }
    public List<EnumerationViewModel> Enumerations
    {
      get
      {
        // This is the same lazy build as EnsureEnumerations; the cache is reset when the
        // default-value view model reports a new EnumType.
        if (m_EnumerationViewModels == null)
          m_EnumerationViewModels = this.DefaultValueViewModel.EnumType.ToViewModels(this, this.DefaultValueViewModel.IsFlagsEnum);
        return m_EnumerationViewModels.Values.ToList();
      }
    }

    public object MinimumValue
    { 
      get 
      { 
        return this.DefaultValueViewModel.MinValue; 
      } 

      // Minimum and maximum come from the default-value view model, and assignments to them are
      // ignored.
      set { } 
    }

    public object MaximumValue 
    { 
      get
      {
        return this.DefaultValueViewModel.MaxValue;
      }
      
      set { }
    }

    public object MinimumLimit 
    {
      get
      {
        return this.DefaultValueViewModel.MinLimit;
      }
    }

    public object MaximumLimit 
    {
      get
      {
        return this.DefaultValueViewModel.MaxLimit;
      }
    }

    /// <summary>
    /// Both steps are a newly created instance of the input's CLR type, for example 0 when that
    /// type is a numeric value type.
    /// </summary>
    public object LargeStep { get { return Activator.CreateInstance(this.DataType.ToType()); } }
    public object SmallStep { get { return Activator.CreateInstance(this.DataType.ToType()); } }

    public object Model
    {
      get
      {
        return this.DefaultValueViewModel;
      }
    }

    public bool IsWorldSpace { get { return this.DefaultValueViewModel.IsWorldSpace; } }
    public bool IsFrame { get { return this.DataType == DataType.Frame; }}
    public FrameOrigin FrameOrigin { get { return this.DefaultValueViewModel.FrameOrigin; } }

    private DefaultValueViewModel DefaultValueViewModel
    {
      get
      {
        // The view model is created and subscribed once, so its change events reach this probe
        // from then on.
        if (m_DefaultValueViewModel == null)
        {
          m_DefaultValueViewModel = new DefaultValueViewModel(this);
          m_DefaultValueViewModel.PropertyChanged += this.DefaultValueViewModel_PropertyChanged;
        }
        return m_DefaultValueViewModel;
      }
    }

    void DefaultValueViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case "EnumType":
          // A new enum type makes the cached enumeration entries stale, so they are dropped for a
          // lazy rebuild and the dependent properties are announced again.
          m_EnumerationViewModels = null;
          this.NPC("Enumerations");
          this.NPC("EnumNames");
          this.NPC("Value");
          break;
        case "IsWorldSpace":
          this.NPC("IsWorldSpace");
          break;
        case "FrameOrigin":
          this.NPC("FrameOrigin");
          break;
      }
      // Every property change, including names not listed above, resends the description message
      // and marks the procedure dirty.
      this.NotifyMetadataChanged();
      Procedure.DirtyFlag.Modify();
    }

    /// <summary>
    /// The frame and matrix editors are created on first access and then reused.
    /// </summary>
    public FrameViewModel FrameEditing { get { return m_FrameViewModel ?? (m_FrameViewModel = new FrameViewModel(this)); } }
    public MatrixViewModel MatrixEditing { get { return m_MatrixViewModel ?? (m_MatrixViewModel = new MatrixViewModel(this)); } }
  }
}
