/*
 * ProcedureOutputState holds the user-edited name and description of a procedure output and
 * streams them by key. ProcedureOutputProbe reads the output's ID, data type, engine-supplied name
 * and description, and upstream link from a binary stream. It also creates its sink view model and
 * a default value there. The name and description fall back to the engine values while the edited
 * ones are empty. A connection message rewrites which constant, operator output or procedure input
 * feeds this output. The probe also serves as a property view model for the default value, taking
 * flags and limits from a lazily created DefaultValueViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using System.Windows;
using Vice.Core;

namespace Belsarix.Plugin
{
    public class ProcedureOutputState : IStreamable
    {
        public String Name;
        public String Description;

        #region IStreamable

        public bool Stream( IStream stream )
        {
            // The fields are passed by ref so the stream can assign them as well as read them.
            stream.Data( "Name", ref Name );
            stream.Data( "Description", ref Description );
            return true;
        }

        #endregion IStreamable

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion IDisposable
    }

    public class ProcedureOutputProbe : ProcedureElementProbe, IIODescriptor, IPropertyViewModel
    {
        //B-Data
        private int m_ProcedureOutputID;
        /// <summary>
        /// These fields are filled once per Stream call, in the order they are read there.
        /// </summary>
        private DataType m_OutputType;
        private String m_EngineName;
        private String m_EngineDescription;
        private int m_OperatorID;
        private int m_OperatorOutput;
        private DataValue m_DefaultValue;

        //C-Local
        private ProcedureOutputState Edit { get; set; }
        /// <summary>
        /// The sink is created in Stream, so it is null before streaming.
        /// </summary>
        public ProcedureOutputViewModel Sink { get; private set; }

        //D-Model
        public override object ElementViewModel
        {
            get { return Sink; }
        }
        public DataType DataType { get { return m_OutputType; } }
        public String Name
        {
            get
            {
                // Edit is only set by NotifyEditorData. Until then, for example when the procedure
                // is not editable, the name reads as "".
                if( Edit != null )
                {
                    // An empty edited name is replaced by the engine name on read. So clearing the
                    // name and reading it again brings back the engine name.
                    if( String.IsNullOrEmpty( Edit.Name ) )
                        Edit.Name = m_EngineName;

                    return Edit.Name;
                }

                return "";
            }

            set
            {
                if( value != Edit.Name )
                {
                    Edit.Name = value;
                    NPC( "Name" );

                    // The engine name is updated too, so later empty-name fallbacks use the new
                    // name. The change is then sent to the engine and the procedure is marked
                    // modified.
                    m_EngineName = value;
                    Send( new MNameChanged( Name ) );

                    // Notify that the procedure has been modified
                    Procedure.NotifyContentModified();
                }
            }
        }
        public String Description
        {
            get
            {
                if( Edit != null )
                {
                    // The description uses the same fallback, but its setter neither updates
                    // m_EngineDescription nor sends a message to the engine.
                    if( String.IsNullOrEmpty( Edit.Description ) )
                        Edit.Description = m_EngineDescription;

                    return Edit.Description;
                }

                return "";
            }

            set
            {
                if( value != Edit.Description )
                {
                    Edit.Description = value;
                    NPC( "Description" );

                    // Notify that the procedure has been modified
                    Procedure.NotifyContentModified();
                }
            }
        }

        public DataValue CreateDefaultValue()
        {
            throw new NotSupportedException();
        }

        public OperatorMetadata Metadata
        {
            get { return null; }
        }

        private void NotifyDescriptionChanged()
        {
            // Metadata is always null here, so the message carries only the description and the
            // default value.
            Send( new MDescriptionChanged( Description, Metadata, m_DefaultValue ) );
        }

        private void NotifyMetadataChanged()
        {
            // Metadata changes are reported with the same description message.
            NotifyDescriptionChanged();
        }

        public int ElementID { get { return 0; } }
        public int ConnectionID { get { return m_ProcedureOutputID; } }
        public override int ProcedureElementID { get { return ConnectionID; } }

        /// <summary>
        /// The pair m_OperatorID and m_OperatorOutput encodes the source. For example, (5,0) is
        /// constant 5, (5,2) is operator 5 output 2, and (0,3) is procedure input 3.
        /// </summary>
        public int ConstantID
        {
            get
            {
                return ( IsConnectedToConstant ) ? ( m_OperatorID ) : ( 0 );
            }
        }

        public int OperatorID
        {
            get
            {
                return ( IsConnectedToOperator ) ? ( m_OperatorID ) : ( 0 );
            }
        }

        public int OperatorOutput
        {
            get
            {
                return ( IsConnectedToOperator ) ? ( m_OperatorOutput ) : ( 0 );
            }
        }

        public int ProcedureInput
        {
            get
            {
                return ( IsConnectedToProcedureInput ) ? ( m_OperatorOutput ) : ( 0 );
            }
        }

        /// <summary>
        /// This reads true even when both IDs are zero, a case where none of the three
        /// IsConnectedTo flags holds.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return ( true );
            }
        }

        public bool IsConnectedToConstant
        {
            get
            {
                return ( m_OperatorID != 0 && m_OperatorOutput == 0 );
            }
        }

        public bool IsConnectedToOperator
        {
            get
            {
                return ( m_OperatorID != 0 && m_OperatorOutput != 0 );
            }
        }

        public bool IsConnectedToProcedureInput
        {
            get
            {
                return ( m_OperatorID == 0 && m_OperatorOutput != 0 );
            }
        }

        #region Implementation

        public ProcedureOutputProbe()
        {
        }

        protected override void OnAdded()
        {
            base.OnAdded();

            // Editing data is loaded only for editable procedures. Otherwise Edit stays null.
            if( Procedure.Usage == ProcedureIs.Editable )
            {
                NotifyEditorData();
            }
        }

        public override void NotifyEditorData()
        {
            // The editing state is keyed by the output ID read in Stream. The sink is placed at
            // the procedure's boundary corner.
            Edit = Procedure.GetEditingState<ProcedureOutputState>( m_ProcedureOutputID );
            Sink.NotifyContainerMove( Procedure.BoundaryTopLeft );
        }

        public DataValue GetDefaultInputValue()
        {
            return ( m_DefaultValue );
        }

        #endregion Implementation

        #region IStreamable

        public override bool Stream( System.IO.BinaryReader reader )
        {
            if( !base.Stream( reader ) )
                return false;

            m_ProcedureOutputID = reader.ReadInt32();
            // The type is stored as an unsigned 32-bit value and cast to the DataType enum.
            m_OutputType = ( DataType )reader.ReadUInt32();
            m_EngineName = reader.ReadString();
            m_EngineDescription = reader.ReadString();
            m_OperatorID = reader.ReadInt32();
            m_OperatorOutput = reader.ReadInt32();

            // Each Stream call creates a new sink and a fresh default value of the streamed type.
            Sink = new ProcedureOutputViewModel( this );
            m_DefaultValue = new DataValue( m_OutputType );

            return true;
        }

        #endregion IStreamable

        #region DynamicMessageReceivers

        public bool HandleConnectionChanged( MConnectionChanged change )
        {
            // The raw pair is overwritten, which changes every derived connection getter. Only
            // OperatorID and OperatorOutput are raised, before the sink refreshes.
            m_OperatorID = change.OperatorOrConstantID;
            m_OperatorOutput = change.OperatorOutputOrProcedureInputID;
            NPC( "OperatorID" );
            NPC( "OperatorOutput" );
            Sink.NotifyConnectionChanged();
            // Like the operator handler, this always returns false.
            return false;
        }


        #endregion DynamicMessageReceivers

        #region IPropertyViewModel

        Type IPropertyViewModel.DataType
        {
            get
            {
                return DataType.ToType();
            }
        }

        public Object Value
        {
            get
            {
                return m_DefaultValue.Value;
            }
            set
            {
                // != on object compares references, so assigning a newly boxed equal number still
                // counts as a change.
                if( value != m_DefaultValue.Value )
                {
                    m_DefaultValue.SetValue( value );
                    NPC( "Value" );
                }
            }
        }

        public Boolean IsInherited { get { return false; } }
        public Boolean IsOverridden
        {
            get
            {
                return false;
            }
            set
            {
                // nothing
            }
        }
        public Boolean IsDirty { get { return false; } }
        // Overridable evaluations
        public Boolean IsAvailable { get { return true; } }
        /// <summary>
        /// Editability, enum and range flags, and limits are all taken from the lazily created
        /// DefaultValueViewModel.
        /// </summary>
        public Boolean IsEditable { get { return DefaultValueViewModel.IsEditable; } }
        public Boolean IsReadOnly { get { return !DefaultValueViewModel.IsEditable; } }
        public Boolean IsNameEditable { get { return true; } }
        public Boolean IsDescriptionEditable { get { return true; } }
        // Flags indicating specific properities of the property
        public Boolean IsContainer { get { return false; } }
        public Boolean IsEnumeration { get { return DefaultValueViewModel.IsEnum; } }
        public Boolean IsRanged { get { return DefaultValueViewModel.IsRanged; } }
        public Boolean IsOpen
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        public String[] EnumNames
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        public Int32 EnumIndex
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
            }
        }
        public Boolean EnumAsRadioButtons { get { return DefaultValueViewModel.IsRadioEnum; } }
        public Boolean EnumAsFlags { get { return DefaultValueViewModel.IsFlagsEnum; } }
        public List<EnumerationViewModel> Enumerations
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        public Object MinimumValue
        {
            get
            {
                return DefaultValueViewModel.MinValue;
            }
            set
            {
                // only relevant for containers which we don't support
            }
        }
        public Object MaximumValue
        {
            get
            {
                return DefaultValueViewModel.MaxValue;
            }
            set
            {
                // only relevant for containers which we don't support
            }
        }
        public Object MinimumLimit { get { return DefaultValueViewModel.MinLimit; } }
        public Object MaximumLimit { get { return DefaultValueViewModel.MaxLimit; } }
        /// <summary>
        /// Both steps are a default instance of the CLR type, for example 0 for numeric types.
        /// </summary>
        public Object LargeStep { get { return Activator.CreateInstance( DataType.ToType() ); } }
        public Object SmallStep { get { return Activator.CreateInstance( DataType.ToType() ); } }
        public Object Model { get { return DefaultValueViewModel; } }
        public Boolean IsWorldSpace { get { return DefaultValueViewModel.IsWorldSpace; } }
        /// <summary>
        /// A value counts as a frame only when the output's data type is exactly DataType.Frame.
        /// </summary>
        public Boolean IsFrame { get { return ( DataType == DataType.Frame ); } }
        public FrameOrigin FrameOrigin { get { return DefaultValueViewModel.FrameOrigin; } }

        private DefaultValueViewModel m_DefaultValueViewModel;
        private DefaultValueViewModel DefaultValueViewModel
        {
            get
            {
                // The view model is created on first access and subscribed once, so each later
                // access reuses it.
                if( m_DefaultValueViewModel == null )
                {
                    m_DefaultValueViewModel = new DefaultValueViewModel( this );
                    m_DefaultValueViewModel.PropertyChanged += DefaultValueViewModel_PropertyChanged;
                }

                return m_DefaultValueViewModel;
            }
        }

        private void DefaultValueViewModel_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // EnumType changes need no re-raise here, but they still fall through to the update
            // below.
            if( e.PropertyName == "EnumType" )
            {
                // Enum types never change, because changing the type creates a new view model
            }
            else if( e.PropertyName == "IsWorldSpace" )
            {
                NPC( "IsWorldSpace" );
            }
            else if( e.PropertyName == "FrameOrigin" )
            {
                NPC( "FrameOrigin" );
            }
            // Every property change of the default value view model, whichever name it carries,
            // re-sends the description message and marks the procedure dirty.
            NotifyMetadataChanged();
            Procedure.DirtyFlag.Modify();
        }

        #endregion IPropertyViewModel
    }
}
