/*
 * Represents one operator instance placed in a procedure graph. It reads its instance ID, type ID
 * and wired inputs from a binary stream. Once added to a procedure, it resolves the operator or
 * sub-procedure it instantiates and builds one input and one output view model per port. Comment,
 * location, size and attached note live in an editing state fetched from the procedure. Setting
 * these raises change notifications and moves the port view models along. When the instance is a
 * sub-procedure, it mirrors changes to that procedure's inputs and outputs until it is removed or
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// The property panel for an operator instance is driven by ProcedureOperatorViewModel. The
    /// class also implements translation so the node can be dragged and attached to notes.
    /// </summary>
    [PropertyViewModelAttribute( typeof( ProcedureOperatorViewModel ) )]
    public class ProcedureOperatorProbe : ProcedureElementProbe, ITranslatableWithNotifications
    {
        //B-Data
        private int m_OperatorID;
        /// <summary>
        /// This type ID is looked up in OnAdded, first as an operator and then as a procedure, to
        /// find what this instance runs.
        /// </summary>
        private int m_OperatorTypeID;

        /// <summary>
        /// Holds one entry per wired input, keyed by the input's connection ID. It is filled by
        /// Stream and updated by HandleConnectionChanged.
        /// </summary>
        public ObservableCollection<OperatorConnection> Connections { get; private set; }

        //C-Local
        private ProcedureOperatorState Edit { get; set; }
        /// <summary>
        /// Port view models are created in OnAdded from the resolved operator. They stay empty if
        /// the type ID cannot be resolved.
        /// </summary>
        public ObservableCollection<ProcedureOperatorInputViewModel> Inputs { get; private set; }
        public ObservableCollection<OperatorOutputViewModel> Outputs { get; private set; }

        //C-Cached
        private OperatorProbeBase m_Operator;

        //D-Model
        public ObservableCollection<ProcedureOperatorInputViewModel> Sinks { get { return Inputs; } }
        /// <summary>
        /// Sinks and Sources return the very same collection objects as Inputs and Outputs, so
        /// changes to either name are seen through both.
        /// </summary>
        public ObservableCollection<OperatorOutputViewModel> Sources { get { return Outputs; } }

        /// <summary>
        /// Edit is only assigned in OnAdded, so Comment, Location, Size and AttachedNoteID
        /// dereference null if used before the probe is added.
        /// </summary>
        public String Comment
        {
            get
            {
                return Edit.Comment;
            }

            set
            {
                if( value != Edit.Comment )
                {
                    // HasComment is raised only when the text flips between blank and non-blank.
                    // For example, "" to "x" raises both notifications, while "x" to "y" raises
                    // only Comment.
                    bool had_comment = HasComment;
                    Edit.Comment = value;
                    NPC( "Comment" );
                    if( had_comment != HasComment )
                        NPC( "HasComment" );
                }
            }
        }

        public bool HasComment
        {
            get
            {
                // A comment made only of spaces or newlines counts as no comment.
                return !String.IsNullOrWhiteSpace( Edit.Comment );
            }
        }

        public int OperatorID
        {
            get
            {
                return m_OperatorID;
            }
        }

        public int OperatorTypeID
        {
            get
            {
                return m_OperatorTypeID;
            }
        }

        public OperatorProbeBase Operator
        {
            get
            {
                return m_Operator;
            }
        }

        public String DisplaySymbol // Symbol of this node displayed, otherwise empty
        {
            get
            {
                // The key is checked before indexing so a type without a symbol yields "" instead
                // of a missing-key failure.
                if( Operator != null && Operator.Metadata.ContainsKey( "Symbol" ) )
                {
                    return Operator.Metadata[ "Symbol" ].Value.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public String DisplayLabel // Label of this node displayed, otherwise empty
        {
            get
            {
                if( Operator != null && Operator.Metadata.ContainsKey( "Label" ) )
                {
                    return Operator.Metadata[ "Label" ].Value.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public bool IsDisplaySymbol // Indicates if DisplaySymbol has meta data
        {
            get
            {
                // These flags drive the choice in IsShowText. A metadata value whose ToString is
                // empty counts the same as no metadata.
                return !String.IsNullOrEmpty( DisplaySymbol );
            }
        }

        public bool IsDisplayLabel // Indicates if DisplayLabel has meta data
        {
            get
            {
                return !String.IsNullOrEmpty( DisplayLabel );
            }
        }

        public bool IsShowText // Inverse of IsDisplaySymbol and IsDisplayLabel, used to make the code more readable
        {
            get
            {
                return ( !IsDisplayLabel ) && ( !IsDisplaySymbol );
            }
        }

        public bool IsNotShowText // Not IsShowText, used to make the code more readable
        {
            get
            {
                return !IsShowText;
            }
        }

        public System.Drawing.PointF Location
        {
            get
            {
                return Edit.Location;
            }

            set
            {
                // Assigning an equal point raises nothing and does not move the ports.
                if( value != Edit.Location )
                {
                    Edit.Location = value;
                    OnLocationChanged();
                }
            }
        }

        private void OnLocationChanged()
        {
            NPC( "Location" );
            NPC( "LocationBottomRight" );
            // Each port view model gets the new container origin so the drawn port positions
            // follow the node.
            foreach( var input in Inputs )
            {
                input.NotifyContainerMove( Edit.Location );
            }
            foreach( var output in Outputs )
            {
                output.NotifyContainerMove( Edit.Location );
            }
        }

        public System.Drawing.SizeF Size
        {
            get
            {
                return Edit.Size;
            }

            set
            {
                if( value != Edit.Size )
                {
                    Edit.Size = value;
                    OnSizeChanged();
                }
            }
        }

        /// <summary>
        /// Width and height are exposed as double for binding and stored as float in Size.
        /// </summary>
        public Double WidthReturn
        {
            get
            {
                return Size.Width;
            }

            set
            {
                // The double is narrowed to float before comparing. For example, 10.0000001
                // becomes 10f, equals the current width, and causes no update.
                float width = ( float )value;
                if( width != Size.Width )
                    Size = new SizeF( width, Size.Height );
            }
        }

        public Double HeightReturn
        {
            get
            {
                return Size.Height;
            }

            set
            {
                float height = ( float )value;
                if( height != Size.Height )
                    Size = new SizeF( Size.Width, height );
            }
        }

        public System.Drawing.PointF LocationBottomRight
        {
            get
            {
                // PointF plus SizeF offsets the point by the size. For example, (10,20) plus 30x40
                // gives (40,60).
                return Location + Size;
            }
        }

        private void OnSizeChanged()
        {
            NPC( "Size" );
            NPC( "WidthReturn" );
            NPC( "HeightReturn" );
            // LocationBottomRight depends on both position and size, so it is raised from both
            // OnLocationChanged and OnSizeChanged.
            NPC( "LocationBottomRight" );
        }

        /// <summary>
        /// Holds the ID of the note this node sits in. NotifyEndTranslation sets it to 0 when no
        /// note encloses the node.
        /// </summary>
        internal int AttachedNoteID
        {
            get
            {
                return Edit.NoteID;
            }

            set
            {
                if( value != Edit.NoteID )
                {
                    Edit.NoteID = value;
                    NPC( "AttachedNoteID" );
                }
            }
        }

        public override string AppearanceSelector
        {
            get
            {
                // An unresolved operator (null) falls back to the plain operator appearance.
                return ( Operator != null && Operator.IsActuallyProcedure ) ? ( "ProcedureOperatorAppearance_Procedure" ) : ( "ProcedureOperatorAppearance_Operator" );
            }
        }

        public override string HighlightSelector
        {
            get
            {
                // Selection and highlight combine into four style keys, with
                // selected-and-highlighted checked first.
                if( IsSelected )
                {
                    if( IsHighlighted )
                        return "ProcedureOperatorHighlight_SelectedHighlighted";

                    return "ProcedureOperatorHighlight_Selected";
                }

                if( IsHighlighted )
                    return "ProcedureOperatorHighlight_Highlighted";

                return "ProcedureOperatorHighlight_Normal";
            }
        }

        public override int ProcedureElementID
        {
            get { return OperatorID; }
        }

        public ProcedureOperatorProbe()
        {
            // The ID stays -1 until Stream reads the real instance ID.
            m_OperatorID = -1;
            Connections = new ObservableCollection<OperatorConnection>();
            Inputs = new ObservableCollection<ProcedureOperatorInputViewModel>();
            Outputs = new ObservableCollection<OperatorOutputViewModel>();
        }

        public override void Dispose()
        {
            // Event handlers on a sub-procedure are unhooked before base cleanup runs.
            ReleaseOperator();
            base.Dispose();
        }

        #region IStreamable

        /// <summary>
        /// Base fields are read first. Then come the instance ID, the type ID, a connection count,
        /// and three Int32 values per connection. Connections are appended to the existing list.
        /// </summary>
        public override bool Stream( BinaryReader reader )
        {
            if( !base.Stream( reader ) )
                return false;

            m_OperatorID = reader.ReadInt32();
            m_OperatorTypeID = reader.ReadInt32();

            // A count of zero, or a negative one, reads no connection records.
            Int32 connection_count = reader.ReadInt32();
            for( Int32 connection = 0; connection < connection_count; ++connection )
            {
                Int32 input = reader.ReadInt32();
                Int32 output = reader.ReadInt32();
                Int32 inputnumber = reader.ReadInt32();
                OperatorConnection newconnection;
                newconnection = new OperatorConnection( input );
                // The second and third stream values are passed in the same order
                // HandleConnectionChanged passes the operator-or-constant ID and the
                // output-or-procedure-input ID.
                newconnection.SetOperatorConnection( output, inputnumber );
                Connections.Add( newconnection );
            }
            return true;
        }

        #endregion IStreamable

        protected override void OnAdded()
        {
            base.OnAdded();
            // The editing state is keyed by OperatorID, so Stream must have run before the probe
            // is added.
            Edit = Procedure.GetEditingState<ProcedureOperatorState>( OperatorID );

            // The cast gives both sides of ?? a common type. m_Operator is null if the type ID
            // matches neither an operator nor a procedure.
            m_Operator = Procedure.Directory.FindOperator( OperatorTypeID ) ?? ( OperatorProbeBase )Procedure.Directory.FindProcedure( OperatorTypeID );
            NPC( "Operator" );
            var sub_procedure = m_Operator as ProcedureProbe;
            if( sub_procedure != null )
            {
                if( sub_procedure != Procedure ) // If we're our own operator (so recursive), ignore this
                    sub_procedure.Ensure( ProcedureIs.Viewable );
                // These subscriptions keep this instance's ports in step with the sub-procedure's
                // definition. They are also made for a recursive self-reference, and are removed
                // in ReleaseOperator.
                sub_procedure.Inputs.CollectionChanged += ProcedureDefinitionInputsChanged;
                sub_procedure.Outputs.CollectionChanged += ProcedureDefinitionOutputsChanged;
            }

            //A procedure operator instance is the container.
            if( m_Operator != null ) // Resolving procedures may have returned null here.
            {
                // Ports are created in index order. Each one is given its connection ID from the
                // operator and placed at the current location.
                for( Int32 i = 0; i < m_Operator.InputCount; ++i )
                {
                    var in_viewmodel = new ProcedureOperatorInputViewModel( m_Operator.GetInputID( i ), this, m_Operator );
                    Inputs.Add( in_viewmodel );
                    in_viewmodel.NotifyContainerMove( Edit.Location );
                }
                for( Int32 i = 0; i < m_Operator.OutputCount; ++i )
                {
                    var out_viewmodel = new OperatorOutputViewModel( m_Operator.GetOutputID( i ), this, m_Operator );
                    Outputs.Add( out_viewmodel );
                    out_viewmodel.NotifyContainerMove( Edit.Location );
                }
            }
            // This runs after the ports exist so a pending selection can reach the finished node.
            Procedure.CheckPendingSelection( this );
        }

        protected override void OnRemoving()
        {
            base.OnRemoving();
            // Removing the node drops its sub-procedure subscriptions and the operator reference,
            // so Operator reads null afterwards.
            ReleaseOperator();
        }

        private void ReleaseOperator()
        {
            var procedure = m_Operator as ProcedureProbe;
            if( procedure != null )
            {
                procedure.Inputs.CollectionChanged -= ProcedureDefinitionInputsChanged;
                procedure.Outputs.CollectionChanged -= ProcedureDefinitionOutputsChanged;
            }

            // Clearing the field means a second call, such as Dispose after OnRemoving, finds
            // nothing to unhook.
            m_Operator = null;
        }

        private void ProcedureDefinitionInputsChanged( Object sender, NotifyCollectionChangedEventArgs e )
        {
            if( e.Action == NotifyCollectionChangedAction.Add )
            {
                foreach( ProcedureInputProbe pip in e.NewItems )
                {
                    // A new definition input is appended at the end and reported to the containing
                    // procedure through SinkAdded.
                    var in_viewmodel = new ProcedureOperatorInputViewModel( pip.ConnectionID, this, m_Operator );
                    Inputs.Add( in_viewmodel );
                    in_viewmodel.NotifyContainerMove( Edit.Location );

                    Procedure.SinkAdded( in_viewmodel );
                }
            }
            else if( e.Action == NotifyCollectionChangedAction.Remove )
            {
                foreach( ProcedureInputProbe pip in e.OldItems )
                {
                    // The matching view model is found by connection ID and announced with
                    // SinkRemoving before it leaves Inputs.
                    var in_viewmodel = Inputs.Where( i => i.ConnectionID == pip.ConnectionID ).FirstOrDefault();
                    Procedure.SinkRemoving( in_viewmodel );
                    Inputs.Remove( in_viewmodel );
                }
            }
            else if( e.Action == NotifyCollectionChangedAction.Reset )
            {
                var sub_procedure = m_Operator as ProcedureProbe;
                if( sub_procedure != null )
                {
                    // On Reset, existing view models are reordered to match the definition,
                    // without creating new ones or calling SinkAdded or SinkRemoving.
                    var new_inputs = new List<ProcedureOperatorInputViewModel>();
                    foreach( ProcedureInputProbe pi in sub_procedure.Inputs )
                    {
                        // First throws InvalidOperationException if a definition input has no view
                        // model yet, so every input must already be mirrored.
                        var in_viewmodel = Inputs.Where( i => i.ConnectionID == pi.ConnectionID ).First();
                        new_inputs.Add( in_viewmodel );
                    }

                    // The same instances are re-added in definition order. For example, a
                    // definition order of B,A turns [A,B] into [B,A].
                    Inputs.Clear();
                    foreach( var in_viewmodel in new_inputs )
                        Inputs.Add( in_viewmodel );
                }
            }
        }

        private void ProcedureDefinitionOutputsChanged( Object sender, NotifyCollectionChangedEventArgs e )
        {
            if( e.Action == NotifyCollectionChangedAction.Add )
            {
                foreach( ProcedureOutputProbe pop in e.NewItems )
                {
                    // Outputs are mirrored like inputs. Additions are appended and reported
                    // through SourceAdded.
                    var out_viewmodel = new OperatorOutputViewModel( pop.ConnectionID, this, m_Operator );
                    Outputs.Add( out_viewmodel );
                    out_viewmodel.NotifyContainerMove( Edit.Location );
                    Procedure.SourceAdded( out_viewmodel );
                }
            }
            else if( e.Action == NotifyCollectionChangedAction.Remove )
            {
                foreach( ProcedureOutputProbe pop in e.OldItems )
                {
                    // The output view model is found by connection ID and announced with
                    // SourceRemoving before removal.
                    var out_viewmodel = Outputs.Where( i => i.ConnectionID == pop.ConnectionID ).FirstOrDefault();
                    Procedure.SourceRemoving( out_viewmodel );
                    Outputs.Remove( out_viewmodel );
                }
            }
            else if( e.Action == NotifyCollectionChangedAction.Reset )
            {
                var sub_procedure = m_Operator as ProcedureProbe;
                if( sub_procedure != null )
                {
                    var new_outputs = new List<OperatorOutputViewModel>();
                    foreach( ProcedureOutputProbe po in sub_procedure.Outputs )
                    {
                        // On Reset, outputs are rebuilt in definition order. First requires every
                        // definition output to have a view model.
                        var out_viewmodel = Outputs.Where( o => o.ConnectionID == po.ConnectionID ).First();
                        new_outputs.Add( out_viewmodel );
                    }

                    Outputs.Clear();
                    foreach( var out_viewmodel in new_outputs )
                        Outputs.Add( out_viewmodel );
                }
            }
        }

        public override string ToString()
        {
            // The type IDs print as eight hex digits, for example 255 as 000000FF. This needs
            // Operator to be non-null.
            return String.Format( "Operator instance {0} ({1:X08}) in procedure {2:X08}", ProcedureElementID, Operator.OperatorTypeID, Procedure.OperatorTypeID );
        }

        // try to avoid using this in favour of ProcedureProbe.EnumerateAllInstancesOf, which sets the procedure to be viewable.
        public static IEnumerable<ProcedureOperatorProbe> EnumerateAllInstancesOf( ProcedureProbe procedure )
        {
            // Each procedure that contains the given one is made editable so its operators are
            // loaded. The ones whose type ID matches are then yielded.
            var containing = procedure.Directory.EnumerateProceduresContaining( procedure );
            foreach( var p2 in containing )
            {
                // Ensure runs lazily, one containing procedure at a time, as the caller advances
                // the enumeration.
                p2.Ensure( ProcedureIs.Editable );
                // Cast throws InvalidCastException if the operator collection holds any element
                // that is not a ProcedureOperatorProbe.
                foreach( ProcedureOperatorProbe op in p2.Operators.Cast<ProcedureOperatorProbe>() )
                {
                    if( op.OperatorTypeID == procedure.OperatorTypeID )
                        yield return op;
                }
            }
        }

        #region DynamicMessageReceivers

        /// <summary>
        /// A message with both IDs zero disconnects the input. Any other message creates or updates
        /// the connection keyed by the input's connection ID.
        /// </summary>
        public bool HandleConnectionChanged( MConnectionChanged new_connection_details )
        {
            var connection = Connections.Where( c => c.Input == new_connection_details.ConnectionID ).FirstOrDefault();

            if( new_connection_details.OperatorOrConstantID != 0 ||
                new_connection_details.OperatorOutputOrProcedureInputID != 0 )
            {
                if( connection == null )
                {
                    connection = new OperatorConnection( new_connection_details.ConnectionID );
                    Connections.Add( connection );
                }
                connection.SetOperatorConnection( new_connection_details.OperatorOrConstantID, new_connection_details.OperatorOutputOrProcedureInputID );
            }
            else
            {
                // If no connection existed, Remove receives null, returns false and leaves the
                // list unchanged.
                Connections.Remove( connection );
            }

            // Only input view models with the same connection ID are told to refresh.
            foreach( var input in Inputs )
            {
                if( input.ConnectionID == new_connection_details.ConnectionID )
                    input.NotifyConnectionChanged();
            }

            // This handler always returns false.
            return false;
        }

        #endregion DynamicMessageReceivers

        /// <summary>
        /// This is a boxed snapshot of the attached note ID, handed out through TranslationState.
        /// </summary>
        private struct ProcedureOperatorProbeTranslationState
        {
            public int NoteID;
        }
        int ITranslatable.ID
        {
            get { return OperatorID; }
        }

        System.Windows.Point ITranslatable.Location
        {
            get
            {
                // Translation uses double-precision points. Setting narrows them to float, which
                // can lose precision on large coordinates.
                return new System.Windows.Point( Location.X, Location.Y );
            }
            set
            {
                Location = new PointF( ( float )value.X, ( float )value.Y );
            }
        }

        public object TranslationState
        {
            get
            {
                ProcedureOperatorProbeTranslationState s;
                s.NoteID = Edit.NoteID;
                return s;
            }
            set
            {
                // Values of any other type are ignored. A matching value writes Edit.NoteID
                // directly, without the AttachedNoteID notification.
                if( value is ProcedureOperatorProbeTranslationState )
                {
                    Edit.NoteID = ( ( ProcedureOperatorProbeTranslationState )value ).NoteID;
                }
            }
        }

        /// <summary>
        /// The bounds span from Location over Size, matching LocationBottomRight.
        /// </summary>
        public System.Windows.Rect Bounds { get { return new System.Windows.Rect( new System.Windows.Point( Location.X, Location.Y ), new System.Windows.Vector( Size.Width, Size.Height ) ); } }

        /// <summary>
        /// A multiplier of 1.0 means drag movement is applied unscaled.
        /// </summary>
        public double TranslationMultiplier { get { return 1.0; } }

        /// <summary>
        /// Extreme double values impose no limit on where the node can be dragged.
        /// </summary>
        public System.Windows.Point MinimumTranslation { get { return new System.Windows.Point( Double.MinValue, Double.MinValue ); } }
        public System.Windows.Point MaximumTranslation { get { return new System.Windows.Point( Double.MaxValue, Double.MaxValue ); } }

        public void NotifyBeginTranslation()
        {
            // nothing
        }

        public void NotifyEndTranslation()
        {
            // Attach the first completely enclosing note to the operator.  Detach from all other notes.
            ProcedureNote attach = null;
            ProcedureNote old_attach = null;
            // The test uses strict inequalities, so a node touching a note's edge is not enclosed.
            // attach is overwritten on each match, so the last enclosing note in Annotations order
            // wins. For example, a node at (10,10) sized 20x20 is inside a note spanning 0 to 40
            // on both axes, but not one whose Right is 30.
            foreach( var note in Procedure.Annotations.OfType<ProcedureNote>() )
            {
                if( ( Location.X > note.Left ) &&
                    ( Location.X + Size.Width < note.Right ) &&
                    ( Location.Y > note.Top ) &&
                    ( Location.Y + Size.Height < note.Bottom ) )
                {
                    attach = note;
                }

                // The previously attached note is found in the same pass so both notes can be
                // notified.
                if( note.ID == AttachedNoteID )
                {
                    old_attach = note;
                }
            }

            // 0 is stored when no note encloses the node.
            this.AttachedNoteID = ( attach != null ) ? ( attach.ID ) : ( 0 );

            // Notes are notified only when the attachment actually changes, and each notification
            // is skipped if that side is null.
            if( old_attach != attach )
            {
                if( old_attach != null )
                    old_attach.NotifyNoteAttachementChange();
                if( attach != null )
                    attach.NotifyNoteAttachementChange();
            }
        }
    }

    /// <summary>
    /// This collection probe holds the operator instances of one procedure.
    /// </summary>
    public class ProcedureOperatorsProbe : ProcedureElementsProbe
    {
        /// <summary>
        /// The parameterless form passes a null procedure to the base.
        /// </summary>
        public ProcedureOperatorsProbe() : base( null, typeof( ProcedureOperatorProbe ) )
        {
        }

        public ProcedureOperatorsProbe( ProcedureProbe procedure ) : base( procedure, typeof( ProcedureOperatorProbe ) )
        {
        }

        public override bool HandlePopulationEnd( MNotifyPopulationEnd message )
        {
            // When loading statistics are being gathered, the number of operators loaded is added
            // before the base handles the end of population.
            if( LoadingStats != null )
                LoadingStats.ProcedureOperatorCount += Count;

            return base.HandlePopulationEnd( message );
        }
    }
}
