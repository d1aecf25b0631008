/*
 * Builds the property-grid and connection-point view models for the sinks of a procedure, meaning
 * the inputs of an operator instance and the procedure's own outputs.
 * ProcedureOperatorInputViewModel reads type, name and description from the operator definition's
 * input descriptor. In its constructor it derives the slider range, the limits and any enumeration
 * choices from that descriptor's metadata, then lets per-instance overrides held in the
 * procedure's editing state replace the range. Its Value reads and writes whatever constant is
 * connected to the input, and range edits are written back to the editing state and mark the
 * procedure dirty. ProcedureOutputViewModel wraps a procedure output probe, passing name and
 * description through in both directions and exposing fixed range values. Both subscribe to change
 * events when constructed and unsubscribe in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vice.Core;
using Vice.Core.Common;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Shows one input of one operator instance as a property. It is editable only while the
    /// input's connection is to a constant, and then Value edits that constant.
    /// </summary>
    [PropertyDataTemplate("ProcedureOperatorInputDataTemplate")]
    public class ProcedureOperatorInputViewModel : SinkViewModel, IProcedureElement, IPropertyViewModel, ISelectionBlocking
    {
        ProcedureOperatorProbe m_OperatorInstance;          // instance of operator in procedure
        OperatorProbeBase m_OperatorDefinition;             // definition of operator used by the instance
        int m_InputID;                                      // index of the input on the operator

        FrameViewModel m_FrameViewModel;
        MatrixViewModel m_MatrixViewModel;

        bool m_IsRanged = false;
        /// <summary>
        /// The range values are the span the slider shows, and the limits are the outer bounds. For
        /// the five typed cases in the constructor both come from metadata or from type defaults;
        /// the range can then be replaced by per-instance overrides, while the limits cannot.
        /// </summary>
        DataValue m_MinimumValue;
        DataValue m_MaximumValue;
        DataValue m_MinimumLimit;
        DataValue m_MaximumLimit;

        /// <summary>
        /// Maps each enumerator name to its integer, parsed from a DropList, RadioButtons or Flags
        /// metadata string. It stays null when none is present, and that null is what IsEnumeration
        /// tests. EnumNames and EnumIndex both use the order of its keys as the position.
        /// </summary>
        Dictionary<String, int> m_Enumerations = null;
        bool m_EnumRadioButtons = false;
        bool m_EnumAsBitFlags = false;
        /// <summary>
        /// Holds one view model per parsed entry, built in the same loop as m_Enumerations; the
        /// Value setter invalidates every one of them after each accepted write.
        /// </summary>
        List<EnumerationViewModel> m_EnumerationViewModels = null;

        /// <summary>
        /// True only when the descriptor has a metadata table that contains the key. The type of
        /// the stored value is not checked here, unlike in LookupMetadata.
        /// </summary>
        bool HasMetadata(String name)
        {
            var metadata = m_OperatorDefinition.GetInputDescriptor(m_InputID).Metadata;
            return (metadata != null &&  metadata.ContainsKey(name));
        }

        /// <summary>
        /// Returns the stored value only when its type is exactly T; a missing table, a missing key
        /// or a value of any other type gives default_value. T is inferred from the default
        /// argument, so LookupMetadata("Max", 10.0f) returns 10.0f when Max is stored as anything
        /// other than a float.
        /// </summary>
        T LookupMetadata<T>(String name, T default_value)
        {
            var metadata = m_OperatorDefinition.GetInputDescriptor(m_InputID).Metadata;
            DataValue value;
            if (metadata != null && metadata.TryGetValue(name, out value) && (value.Type == typeof(T)))
            {
                return (T)value.Value;
            }
            return default_value;
        }


        // generic constructor
        public ProcedureOperatorInputViewModel(int input_id, ProcedureOperatorProbe instance, OperatorProbeBase definition)
        {
            // Initialise ViewModel members.
            m_OperatorInstance = instance;
            m_OperatorDefinition = definition;
            m_InputID = input_id;

            {
                // The descriptor is observed so that changes to its name, type or description
                // reach listeners on this view model; Dispose removes the same handler.
                var event_source = m_OperatorDefinition.GetInputDescriptor(m_InputID) as System.ComponentModel.INotifyPropertyChanged;
                if (event_source != null)
                {
                    event_source.PropertyChanged += InputPropertyChanged;
                }
            }

            // The defaults are held as object so that one set of DataValue constructions after the
            // switch can serve every type. They stay null in the default case, where that
            // construction is skipped.
            object default_min = null;
            object default_max = null;
            object default_minlimit = null;
            object default_maxlimit = null;

            // An input counts as ranged by metadata only when both Min and Max exist, since one of
            // them alone is not enough. For the five types handled below the flag ends up true
            // either way, so this test decides the result only for other types.
            m_IsRanged = HasMetadata("Min") && HasMetadata("Max");

            // set defaults for the range and limits in case none are specified in the metadata
            switch (DataType)
            {
                // The literals 0u and 10u make LookupMetadata's type uint, so a "Min" or "Max"
                // stored in metadata as another type fails the type check and falls back to 0 and
                // 10. The limits are likewise uint-typed and default to the full UInt32 range.
                case DataType.UInt32:
                    // if there was no max and minimum specified in the metadata, then create a ranged input to avoid control weirdness
                    if (m_IsRanged)
                    {
                        default_min = LookupMetadata("Min", 0u);
                        default_max = LookupMetadata("Max", 10u);
                    }
                    else
                    {
                        m_IsRanged = true;
                        default_min = 0u;                    // force ranged input to display as one range/slider
                        default_max = 10u;
                    }
                    default_minlimit = LookupMetadata("MinLimit", UInt32.MinValue);
                    default_maxlimit = LookupMetadata("MaxLimit", UInt32.MaxValue);
                    break;

                case DataType.Float:
                    // if there was no max and minimum specified in the metadata, then create a ranged input to avoid control weirdness
                    if (m_IsRanged)
                    {
                        default_min = LookupMetadata("Min", 0.0f);
                        default_max = LookupMetadata("Max", 10.0f);
                    }
                    else
                    {
                        m_IsRanged = true;
                        default_min = 0.0f;                    // force ranged input to display as one range/slider
                        default_max = 10.0f;
                    }
                    // With no MinLimit or MaxLimit metadata, the limits fall back to the most
                    // negative and the largest finite float.
                    default_minlimit = LookupMetadata("MinLimit", Single.MinValue);
                    default_maxlimit = LookupMetadata("MaxLimit", Single.MaxValue);
                    break;

                case DataType.Vector2:
                    // if there was no max and minimum specified in the metadata, then create a ranged input to avoid control weirdness
                    if (m_IsRanged)
                    {
                        // When Min and Max exist but hold another type, the fallback is 0 to 10
                        // per component. With no Min and Max at all it is -10 to 10. So a Vector2
                        // input whose Min is stored as a float gets (0,0) as its minimum, while an
                        // input with no Min gets (-10,-10).
                        default_min = LookupMetadata("Min", new Vector2(0.0f, 0.0f));
                        default_max = LookupMetadata("Max", new Vector2(10.0f, 10.0f));
                    }
                    else
                    {
                        m_IsRanged = true;
                        default_min = new Vector2(-10.0f, -10.0f);          // force ranged input to display as one range/slider
                        default_max = new Vector2( 10.0f,  10.0f);
                    }
                    default_minlimit = LookupMetadata("MinLimit", new Vector2(Single.MinValue, Single.MinValue));
                    default_maxlimit = LookupMetadata("MaxLimit", new Vector2(Single.MaxValue, Single.MaxValue));
                    break;

                case DataType.Vector3:
                    // if there was no max and minimum specified in the metadata, then create a ranged input to avoid control weirdness
                    if (m_IsRanged)
                    {
                        default_min = LookupMetadata("Min", new Vector3(0.0f, 0.0f, 0.0f));
                        default_max = LookupMetadata("Max", new Vector3(10.0f, 10.0f, 10.0f));
                    }
                    else
                    {
                        m_IsRanged = true;
                        default_min = new Vector3(-10.0f, -10.0f, -10.0f);          // force ranged input to display as one range/slider
                        default_max = new Vector3(10.0f, 10.0f, 10.0f);
                    }
                    default_minlimit = LookupMetadata("MinLimit", new Vector3(Single.MinValue, Single.MinValue, Single.MinValue));
                    default_maxlimit = LookupMetadata("MaxLimit", new Vector3(Single.MaxValue, Single.MaxValue, Single.MaxValue));
                    break;

                case DataType.Colour:
                    // if there was no max and minimum specified in the metadata, then create a ranged input to avoid control weirdness
                    if (m_IsRanged)
                    {
                        // Colour range and limits both default to 0 to 1 per channel, and here the
                        // ranged and unranged branches give the same values.
                        default_min = LookupMetadata("Min", new Colour(0.0f, 0.0f, 0.0f));
                        default_max = LookupMetadata("Max", new Colour(1.0f, 1.0f, 1.0f));
                    }
                    else
                    {
                        m_IsRanged = true;
                        default_min = new Colour(0.0f, 0.0f, 0.0f);          // force ranged input to display as one range/slider
                        default_max = new Colour(1.0f, 1.0f, 1.0f);
                    }
                    default_minlimit = LookupMetadata("MinLimit", new Colour(0.0f, 0.0f, 0.0f));
                    default_maxlimit = LookupMetadata("MaxLimit", new Colour(1.0f, 1.0f, 1.0f));
                    break;

                // Other types get DataValues built from the type alone, and m_IsRanged keeps the
                // result of the metadata test. Setting m_MinimumValue here is what makes the null
                // check below skip the conversion.
                default:
                    m_MinimumValue = new DataValue(DataType);
                    m_MaximumValue = new DataValue(DataType);
                    m_MinimumLimit = new DataValue(DataType);
                    m_MaximumLimit = new DataValue(DataType);
                    break;
            }

            // unless we have already been initialised (which happens if we got here through the default case above)
            if (m_MinimumValue == null)
            {
                // convert the defaults we have been given (which presumably came from metadata) into DataValues
                m_MinimumValue = new DataValue(default_min);
                m_MaximumValue = new DataValue(default_max);
                m_MinimumLimit = new DataValue(default_minlimit);
                m_MaximumLimit = new DataValue(default_maxlimit);
            }

            // pull any overridden range stored on the operator instance in the procedure
            {
                var metadata = InputMetadataStore;          // get the store

                // try to pull out the overridden min and max values
                DataValue min_metadata = metadata.GetMetadata(m_InputID, "MinimumValue");
                // A stored override replaces only the range value. The limits always come from
                // descriptor metadata or from the type defaults above.
                if (min_metadata != null)
                {
                    m_MinimumValue = min_metadata;
                }
                DataValue max_metadata = metadata.GetMetadata(m_InputID, "MaximumValue");
                if (max_metadata != null)
                {
                    m_MaximumValue = max_metadata;
                }
            }

            // Exactly one presentation is chosen, trying DropList first, then RadioButtons, then
            // Flags, so a non-empty DropList wins even when the other keys also exist. Because the
            // default is an empty string, a key holding a non-string value is treated as absent.
            String enumlist = LookupMetadata("DropList", "");
            if (enumlist.Length == 0)
            {
                // if we don't have a drop down, try radio buttons
                enumlist = LookupMetadata("RadioButtons", "");
                if (enumlist.Length > 0)
                {
                    m_EnumRadioButtons = true;
                }
                else
                {
                    enumlist = LookupMetadata("Flags", "");
                    if (enumlist.Length > 0)
                    {
                        m_EnumAsBitFlags = true;
                    }
                }
            }


            if (enumlist.Length > 0)
            {
                // split into tokens, and check to see if this input is a set of enumerators...
                m_Enumerations = new Dictionary<string, int>();
                m_EnumerationViewModels = new List<EnumerationViewModel>();

                int enum_index = 0;
                // The list is comma-separated name=value pairs. A token without exactly one '=',
                // or whose value does not parse as an integer, is skipped, but enum_index still
                // advances, so the index given to each view model is the token's position. For
                // example "Off=0,bad,On=1" gives Off index 0 and On index 2. Names are not
                // trimmed, so "A=1, B=2" stores its second key as " B".
                string[] enum_values = enumlist.Split(',');
                foreach (string enum_value in enum_values)
                {
                    string[] enum_components = enum_value.Split('=');
                    if (enum_components.Length == 2)
                    {
                        String name = enum_components[0];
                        int bitid = 0;

                        if (Int32.TryParse(enum_components[1], out bitid))
                        {
                            // A repeated name overwrites its earlier number in the dictionary but
                            // still adds a second view model, so the two collections can differ in
                            // length.
                            m_Enumerations[name] = bitid;
                            // EnumAsFlags is read here, so m_EnumAsBitFlags has to be set before
                            // this loop, as it is above.
                            m_EnumerationViewModels.Add(new EnumerationViewModel(this, enum_index, name, bitid, EnumAsFlags));
                        }
                    }
                    ++enum_index;
                }

                // The unparsed string is registered under the input's Name, including any tokens
                // that were skipped above.
                KnownEnumerations.RegisterEnum(Name, enumlist);
            }
        }


        /// <summary>
        /// The handler is removed from the same descriptor before the definition is cleared. Any
        /// later read of a descriptor-backed or instance-backed property would dereference null.
        /// </summary>
        public override void Dispose()
        {
            var event_source = m_OperatorDefinition.GetInputDescriptor(m_InputID) as System.ComponentModel.INotifyPropertyChanged;
            if (event_source != null)
            {
                event_source.PropertyChanged -= InputPropertyChanged;
            }

            m_OperatorInstance = null;
            m_OperatorDefinition = null;
            m_InputID = 0;
        }

        /// <summary>
        /// Every descriptor change is forwarded as all three names, whatever e.PropertyName holds.
        /// </summary>
        void InputPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // proxy changes from the definition to the instance's input
            NPC("DataType");
            NPC("Name");
            NPC("Description");
        }

        /// <summary>
        /// The default value belongs to this input index on the operator definition, not to the
        /// instance.
        /// </summary>
        protected override DataValue GetDefaultValue()
        {
            return m_OperatorDefinition.GetDefaultInputValue(m_InputID);
        }

        /// <summary>
        /// Found by scanning the instance's connections for one whose Input equals this index; only
        /// the first match is used, and the result is null when the input is unconnected. It is
        /// recomputed on every read, and every Is*, OperatorID and SourceID getter below goes
        /// through it.
        /// </summary>
        public override OperatorConnection Connection
        {
            get
            {
                return m_OperatorInstance.Connections.Where((OperatorConnection connection) => (connection.Input == m_InputID)).FirstOrDefault();
            }
        }

        public override ProcedureProbe Procedure { get { return m_OperatorInstance.Procedure; } }
        public ProcedureOperatorProbe OperatorInstance { get { return m_OperatorInstance; } }
        public OperatorProbeBase OperatorDefinition { get { return m_OperatorDefinition; } }

        /// <summary>
        /// Per-instance range overrides live in the procedure's editing state, keyed by operator
        /// ID, so two instances of one definition keep separate ranges. The constructor reads them
        /// once, and the range setters write them on every change.
        /// </summary>
        IndexedMetadataStore InputMetadataStore
        {
            get
            {
                return m_OperatorInstance.Procedure
                    .GetEditingState<ProcedureOperatorState>(m_OperatorInstance.OperatorID)
                    .InputMetadata;
            }
        }

        #region SinkViewModel

        public override DataType DataType { get { return m_OperatorDefinition.GetInputDescriptor(m_InputID).DataType; } }
        public override string Name { get { return m_OperatorDefinition.GetInputDescriptor(m_InputID).Name; } }
        public override string Description { get { return m_OperatorDefinition.GetInputDescriptor(m_InputID).Description; } }
        public override int ElementID { get { return m_OperatorInstance.OperatorID; } }
        public override int ConnectionID { get { return m_InputID; } }
        public override bool IsConnected { get { return (Connection != null && Connection.IsValid); } }
        public override bool IsConnectedToInput { get { return (Connection != null && Connection.IsProcedureInputconnection); } }
        public override bool IsConnectedToConstant { get { return (Connection != null && Connection.IsConstantConnection); } }
        public override bool IsConnectedToOperator { get { return (Connection != null && Connection.IsOperatorConnection); } }
        /// <summary>
        /// Returns 0 both when the input is unconnected and when it is fed by a non-operator
        /// source.
        /// </summary>
        public override int OperatorID { get { return (Connection != null && Connection.IsOperatorConnection) ? Connection.Operator : 0; } }
        /// <summary>
        /// Picks the ID by the kind of source: the constant ID for a constant, the output index for
        /// an operator, and the procedure input index otherwise. It returns 0 when there is no
        /// connection.
        /// </summary>
        public override int SourceID
        {
            get
            {
                if (IsConnectedToConstant)
                {
                    return Connection.Constant;
                }
                if (Connection != null)
                {
                    return Connection.IsOperatorConnection ? Connection.Output : Connection.ProcedureInput;
                }
                return 0;
            }
        }


        #endregion SinkViewModel

        #region IPropertyViewModel implemenation

        /// <summary>
        /// These explicit implementations make Name and Description read-only through the property
        /// grid, while the overrides stay readable through the class type.
        /// </summary>
        String IPropertyViewModel.Name
        {
            get { return Name; }
            set { throw new NotSupportedException(); }
        }

        String IPropertyViewModel.Description
        {
            get { return Description; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Converts the core DataType to a CLR Type for the property grid.
        /// </summary>
        Type IPropertyViewModel.DataType
        {
            get { return DataType.ToType(); }
        }

        /// <summary>
        /// With no constant connected, the getter falls back to MinimumLimit. For a UInt32 input
        /// with no MinLimit metadata that is 0u.
        /// </summary>
        public Object Value
        {
            get
            {
                // if no connection, return the limit as a value
                if (ConstantInstance != null)
                {
                    return ConstantInstance.Value;
                }
                return MinimumLimit;
            }

            set
            {
                // if we're not connected to a constant, do nothing.
                ProcedureConstantProbe constant = ConstantInstance;
                if (constant != null)
                {
                    // The write goes ahead when the value differs from the constant's current
                    // value, or differs from the last value written here, or nothing has been
                    // written yet. For example, if the constant already compares equal to 5,
                    // setting 5 twice writes once: the first call finds m_PreviousConstantValue
                    // null, and the second finds both values equal.
                    if (!(constant.Value.Equals(value)) || m_PreviousConstantValue == null || !(m_PreviousConstantValue.Equals(value)))
                    {
                        constant.Value = value;
                        m_PreviousConstantValue = new DataValue(value); // need to save off our own copy of the value, as it
                                                                        // doesn't get one a property changed event is received
                        NPC("Value");               // notify any listener

                        // refresh the enumeration view models for the new value
                        if (Enumerations != null)
                        {
                            // Invalidate runs on every enumeration view model after each accepted
                            // write and is skipped along with a skipped write.
                            Enumerations.ForEach((EnumerationViewModel e) => e.Invalidate());
                        }
                    }
                }
            }
        }

        public bool IsInherited { get { return false; } }

        public bool IsOverridden
        {
            get { return false; }
            set { throw new NotSupportedException(); }
        }

        public bool IsDirty { get { return false; } }
        /// <summary>
        /// IsAvailable follows IsConnected, which also requires the connection's IsValid to be
        /// true.
        /// </summary>
        public bool IsAvailable { get { return IsConnected; } }
        public bool IsEditable { get { return !IsReadOnly; } }

        // the input itself is only read only if there is an external connection, as if it's connected
        // to a constant we can edit the value
        public bool IsReadOnly { get { return !IsConnectedToConstant; } }

        public bool IsNameEditable { get { return false; } }
        public bool IsDescriptionEditable { get { return false; } }

        public bool IsContainer { get { return false; } }
        public bool IsEnumeration
        {
            get { return m_Enumerations != null; }
        }
        public Boolean IsRanged
        {
            get
            {
                return m_IsRanged;
            }
            set
            {
                if (value != m_IsRanged)
                {
                    m_IsRanged = value;
                    NPC("IsRanged");
                }
            }
        }

        public bool IsOpen
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Throws NotSupportedException for an input that is not an enumeration rather than
        /// returning an empty array. The names come out in the same key order that EnumIndex counts
        /// in.
        /// </summary>
        public string[] EnumNames
        {
            get
            {
                if (IsEnumeration)
                {
                    return m_Enumerations.Keys.ToArray();
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Gives the position, in key order, of the first key whose number equals the current
        /// Value; a value with no match gives 0, so it shows as the first entry. For
        /// "Low=1,High=4", a Value of 4 gives 1 and a Value of 3 gives 0.
        /// </summary>
        public int EnumIndex
        {
            get
            {
                int index = 0;

                if (Value != null)
                {
                    int value = (int)Value;

                    foreach (string name in m_Enumerations.Keys)
                    {
                        if (value == m_Enumerations[name]) return index;
                        ++index;
                    }
                }
                // didn't find the value in the dictionary (bad test data), default to the first value
                return 0;
            }
            // Walks the keys to the given position and writes that key's number through Value,
            // which only takes effect while a constant is connected. NPC("EnumIndex") runs
            // whenever the position is found, and an index past the end changes nothing and sends
            // no notification.
            set
            {
                int index = 0;
                foreach (string name in m_Enumerations.Keys)
                {
                    if (index == value)
                    {
                        Value = m_Enumerations[name];
                        NPC("EnumIndex");
                        return;
                    }

                    ++index;
                }
            }
        }

        public bool EnumAsRadioButtons { get { return m_EnumRadioButtons; } }
        public bool EnumAsFlags { get { return m_EnumAsBitFlags; } }

        public List<EnumerationViewModel> Enumerations
        {
            get
            {
                return m_EnumerationViewModels;
            }
        }

        /// <summary>
        /// SetValue's result gates the rest. When it reports a change, NPC runs, the value is
        /// stored in the editing state under "MinimumValue" for this input index (where the
        /// constructor reads it back), and the procedure's dirty flag is modified.
        /// </summary>
        public object MinimumValue
        {
            get
            {
                return m_MinimumValue.Value;
            }
            set
            {
                if (m_MinimumValue.SetValue(value))
                {
                    NPC("MinimumValue");

                    var metadata = InputMetadataStore;
                    metadata.SetMetadata(m_InputID, "MinimumValue", value);

                    Procedure.DirtyFlag.Modify();
                }
            }
        }

        /// <summary>
        /// Takes the same path as MinimumValue, using the "MaximumValue" key that the constructor
        /// reads back.
        /// </summary>
        public object MaximumValue
        {
            get
            {
                return m_MaximumValue.Value;
            }
            set
            {
                if (m_MaximumValue.SetValue(value))
                {
                    NPC("MaximumValue");

                    var metadata = InputMetadataStore;
                    metadata.SetMetadata(m_InputID, "MaximumValue", value);

                    Procedure.DirtyFlag.Modify();
                }
            }
        }

        /// <summary>
        /// Limit changes stay in memory only. Unlike the range values, they are neither written to
        /// the editing state nor marked dirty, so the next construction reloads them from metadata.
        /// </summary>
        public object MinimumLimit
        {
            get
            {
                return m_MinimumLimit.Value;
            }
            set
            {
                if (m_MinimumLimit.SetValue(value))
                {
                    NPC("MinimumLimit");
                }
            }
        }

        public object MaximumLimit
        {
            get
            {
                return m_MaximumLimit.Value;
            }
            set
            {
                if (m_MaximumLimit.SetValue(value))
                {
                    NPC("MaximumLimit");
                }
            }
        }


        public object LargeStep
        {
            get { throw new NotImplementedException(); }
        }
        public object SmallStep
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Returns the current connection, or null when the input is unconnected.
        /// </summary>
        public object Model
        {
            get { return Connection; }
        }

        #endregion IPropertyViewModel implemenation

        /// <summary>
        /// Every property derived from Connection is announced again, because each one recomputes
        /// from the connection list on read.
        /// </summary>
        public override void NotifyConnectionChanged()
        {
            NPC("Connection");
            NPC("Value");       // we are connected to a connection, so use that as the value
            NPC("IsAvailable");
            NPC("IsEditable");
            NPC("IsReadOnly");
            base.NotifyConnectionChanged();
        }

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

        public Boolean IsWorldSpace { get { throw new NotImplementedException(); } }
        public Boolean IsFrame { get { throw new NotSupportedException(); } }
        public FrameOrigin FrameOrigin { get { throw new NotSupportedException(); } }

        /// <summary>
        /// Created on first access and kept for the life of the view model, with this input passed
        /// to its constructor; MatrixEditing follows the same pattern.
        /// </summary>
        public FrameViewModel FrameEditing
        {
            get
            {
                if (m_FrameViewModel == null)
                {
                    m_FrameViewModel = new FrameViewModel(this);
                }
                return m_FrameViewModel;
            }
        }

        public MatrixViewModel MatrixEditing
        {
            get
            {
                if (m_MatrixViewModel == null)
                {
                    m_MatrixViewModel = new MatrixViewModel(this);
                }
                return m_MatrixViewModel;
            }
        }

        /// <summary>
        /// Input rows can never be selected.
        /// </summary>
        public Boolean AllowSelection
        {
            get
            {
                return false;
            }
        }
    }

    /// <remarks>
    /// Used to represent a procedure output in a UI list of procedure's inputs and outputs.  An
    /// output is a connection point and is therefore a descendant to SinkViewModel.
    /// </remarks>
    [PropertyDataTemplate("ProcedureOutputDataTemplate")]
    public class ProcedureOutputViewModel : SinkViewModel, IPropertyViewModel, IProcedureElement
    {
        ProcedureOutputProbe m_ProcedureOutput;      // the procedure output that this class represents

        bool m_IsRanged;
        DataValue m_MinimumValue;
        DataValue m_MaximumValue;
        DataValue m_MinimumLimit;
        DataValue m_MaximumLimit;

        public ObjectPropertyViewModel NameViewModel { get; private set; }
        public ObjectPropertyViewModel DescriptionViewModel { get; private set; }

        public ProcedureOutputViewModel(ProcedureOutputProbe output_probe)
        {
            m_ProcedureOutput = output_probe;

            // Separate property view models are built over this instance's Name and Description
            // properties, each with a marshal of this object and its runtime type.
            NameViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Name", null);
            DescriptionViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Description", null);

            // only over-ride changes in name and description, CreateDefaultValue handles the type
            m_ProcedureOutput.PropertyChanged += ProcedureOutput_PropertyChanged;

            m_IsRanged = m_ProcedureOutput.DataType == DataType.Float;
            // Range and limits are fixed float values from 0 to 10 whatever the output's type. The
            // setters below discard writes, so these values never change.
            m_MinimumValue = new DataValue(0f);
            m_MaximumValue = new DataValue(10f);
            m_MinimumLimit = new DataValue(0f);
            m_MaximumLimit = new DataValue(10f);
        }

        /// <summary>
        /// The handler is removed before the probe reference is cleared. Every getter reads the
        /// probe, so nothing should read this view model after Dispose.
        /// </summary>
        public override void Dispose()
        {
            m_ProcedureOutput.PropertyChanged -= ProcedureOutput_PropertyChanged;
            m_ProcedureOutput = null;
        }

        /// <summary>
        /// Property names other than Name and Description, including type changes, are not
        /// forwarded here.
        /// </summary>
        void ProcedureOutput_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // proxy name and description changes from the procedure output
            if (e.PropertyName == "Name" || e.PropertyName == "Description")
            {
                NPC(e.PropertyName);
            }
        }

        /// <summary>
        /// The default comes from the output probe itself, whereas operator inputs ask the operator
        /// definition.
        /// </summary>
        protected override DataValue GetDefaultValue()
        {
            return m_ProcedureOutput.GetDefaultInputValue();
        }

        public override void NotifyConnectionChanged()
        {
            NPC("Connection");
            base.NotifyConnectionChanged();
        }

        #region SinkViewModel

        public override DataType DataType { get { return m_ProcedureOutput.DataType; } }

        /// <summary>
        /// Writes through to the probe and then calls NPC. If the probe also raises its own Name
        /// change, the handler above forwards it a second time.
        /// </summary>
        public override string Name
        {
            get { return m_ProcedureOutput.Name; }
            set
            {
                m_ProcedureOutput.Name = value;
                NPC("Name");
            }
        }

        public override string Description
        {
            get { return m_ProcedureOutput.Description; }
            set
            {
                m_ProcedureOutput.Description = value;
                NPC("Description");
            }
        }

        /// <summary>
        /// ElementID is fixed at 0, and the probe's ConnectionID is what identifies the output.
        /// </summary>
        public override int ElementID { get { return 0; } }
        public override int ConnectionID { get { return m_ProcedureOutput.ConnectionID; } }
        public override ProcedureProbe Procedure { get { return m_ProcedureOutput.Procedure; } }

        public ProcedureOutputProbe OutputProbe { get { return m_ProcedureOutput; } }

        #region SinkViewModel implementation
        
        public override bool IsConnected { get { return m_ProcedureOutput.IsConnected; } }
        public override bool IsConnectedToInput { get { return m_ProcedureOutput.IsConnectedToProcedureInput; } }
        public override bool IsConnectedToConstant { get { return m_ProcedureOutput.IsConnectedToConstant; } }
        public override bool IsConnectedToOperator { get { return m_ProcedureOutput.IsConnectedToOperator; } }
        public override int OperatorID { get { return m_ProcedureOutput.OperatorID; } }

        /// <summary>
        /// Returns the constant ID when the output is fed by a constant, and otherwise the probe's
        /// operator output index; the same index is returned when the output is fed by a procedure
        /// input or is unconnected.
        /// </summary>
        public override int SourceID
        {
            get
            {
                if (IsConnectedToConstant)
                {
                    return m_ProcedureOutput.ConstantID;
                }
                return m_ProcedureOutput.OperatorOutput;
            }
        }

        public override bool IsRearrangementSupported
        {
            get
            {
                return true;
            }
        }

        #endregion SinkViewModel implementation

        #endregion SinkViewModel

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


        #region IPropertyViewModel implementation

        Type IPropertyViewModel.DataType { get { return m_ProcedureOutput.DataType.ToType(); } }

        #region Values

        /// <summary>
        /// Reads the connected constant, or falls back to MinimumLimit, which is 0f here. Writes go
        /// straight to the constant without the repeat check used by the operator-input setter, and
        /// are dropped when no constant is connected.
        /// </summary>
        public Object Value
        {
            get
            {
                // if no connection, return the limit as a value
                if (ConstantInstance != null)
                {
                    return ConstantInstance.Value;
                }
                return MinimumLimit;
            }

            set
            {
                // only settable if we have a constant
                if (ConstantInstance != null)
                {
                    ConstantInstance.Value = value;
                    NPC("Value");               // notify any listener
                }
            }
        }

        # endregion Values

        public bool IsInherited { get { return false; } }

        public bool IsOverridden
        {
            get { return false; }
            set { throw new NotImplementedException(); }
        }

        public bool IsDirty { get { return false; } }
        /// <summary>
        /// Always available, unlike operator inputs, where IsAvailable follows IsConnected.
        /// </summary>
        public bool IsAvailable { get { return true; } }
        public bool IsEditable { get { return !IsReadOnly; } }

        // the input itself is only read only if there is an external connection, as if it's connected
        // to a constant we can edit the value
        public bool IsReadOnly { get { return !IsConnectedToConstant; } }

        public bool IsNameEditable { get { throw new NotImplementedException(); } }
        public bool IsDescriptionEditable { get { throw new NotImplementedException(); } }


        // editor behaviour...
        public bool IsContainer { get { return false; } }      // this object is not a container

        #region IEnumerable

        public bool IsEnumeration { get { return false; } }
        public bool IsRanged { get { return false; } }

        /// <summary>
        /// The open state is read from the probe, and the setter ignores writes.
        /// </summary>
        public bool IsOpen
        {
            get { return m_ProcedureOutput.IsOpen; }
            set { }
        }


        public string[] EnumNames { get { throw new NotImplementedException(); } }
        public int EnumIndex { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool EnumAsRadioButtons { get { throw new NotImplementedException(); } }
        public bool EnumAsFlags { get { throw new NotImplementedException(); } }
        public List<EnumerationViewModel> Enumerations { get { throw new NotImplementedException(); } }
        #endregion IEnumerable

        #region IRanged

        public Object MinimumValue { get { return m_MinimumValue.Value; } set { } }
        public Object MaximumValue { get { return m_MaximumValue.Value; } set { } }
        public Object MinimumLimit { get { return m_MinimumLimit.Value; } }
        public Object MaximumLimit { get { return m_MaximumLimit.Value; } }
        public Object LargeStep { get { throw new NotImplementedException(); } }
        public Object SmallStep { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Returns this view model itself, whereas operator inputs return their connection.
        /// </summary>
        public Object Model
        {
            get { return this; }
        }

        #endregion IRanged

        public Boolean IsWorldSpace { get { throw new NotSupportedException(); } }
        public Boolean IsFrame { get { throw new NotSupportedException(); } }
        public FrameOrigin FrameOrigin { get { throw new NotSupportedException(); } }

        #endregion IPropertyViewModel
    }

}
