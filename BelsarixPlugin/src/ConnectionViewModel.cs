using System;
using System.Linq;
using System.ComponentModel;
using Vice.Core;
using System.Windows;
using Vice.Core.Tools;
using Vice.Core.Maths;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
    /// <summary>
    /// A connection can have the following forms:
    /// Sink only - an input connection with a potential source
    /// Source only - a source connection with no sink
    /// Source and sink - a full completed connection
    /// Sink and link point - full connection with a registered constant
    /// </summary>
    public class ConnectionViewModel : INotifyPropertyChanged, IHighlightable, IHoverTracking
    {
        #region Source Properties

        private SourceViewModel m_Source = null;

        private System.Windows.Point m_AbsoluteSourcePosition;

        /// <summary>
        /// The source of the connection, can be null.
        /// </summary>
        public SourceViewModel Source
        {
            get
            {
                return m_Source;
            }
            private set
            {
                // Swaps the PropertyChanged subscription so only the current source can move this
                // connection. The old source is unhooked first so it keeps no reference to this
                // connection.
                if(!Object.ReferenceEquals(value, m_Source))
                {
                    if(m_Source!=null)
                    {
                        m_Source.PropertyChanged -= HandleSourceChanged;
                    }
                    m_Source = value;
                    if(m_Source != null)
                    {
                        m_Source.PropertyChanged += HandleSourceChanged;
                    }
                    // Copies the new source's anchor into the cached position before any
                    // notifications, so bindings read the updated value.
                    OnSourceMoved();
                    NPC(nameof(Source));
                    NPC(nameof(IsConnected));
                    NPC(nameof(IsSourceConnected));
                    NPC(nameof(IsConstantConnection));
                    NPC(nameof(IsOperatorConstantConnection));
                    NPC(nameof(IsNonConstantConnection));
                }
            }
        }

        /// <summary>
        /// Only anchor moves matter here. Other source property changes are ignored.
        /// </summary>
        private void HandleSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(SourceViewModel.AnchorAbsolute))
            {
                OnSourceMoved();
            }
        }

        private void OnSourceMoved()
        {
            SyncPositions();
            NPC(nameof(SourcePosition));
            NPC(nameof(SourceHandle));
            NPC(nameof(SinkHandle));
        }
        /// <summary>
        /// A source is attached
        /// </summary>
        public bool IsSourceConnected { get { return m_Source != null; } }

        /// <summary>
        /// Float position of the source
        /// </summary>
        public System.Windows.Point SourcePosition
        {
            get
            {
                return m_AbsoluteSourcePosition;
            }
            set
            {
                // While a source is attached its anchor decides the position, so writes only apply
                // to a dangling end being dragged.
                if (!IsSourceConnected)
                {
                    m_AbsoluteSourcePosition = value;
                    OnSourceMoved();
                }
            }
        }

        /// <summary>
        /// Handle position for use as a spline control point in the view
        /// </summary>
        public System.Windows.Point SourceHandle
        {
            get
            {
                // The handle sits a third of the span to the right of the source. For example, a
                // span of 300 gives an offset of (100,0), or (100,75) when no source is attached.
                var distance = (float)Point.Subtract(SourcePosition,SinkPosition).Length;
                var vertical = IsSourceConnected ? 0f : distance * 0.25f;
                return Point.Add(SourcePosition, new Vector(distance / 3f,vertical));
            }
        }
        #endregion
        #region Sink Properties
        private SinkViewModel m_Sink;

        private System.Windows.Point m_AbsoluteSinkPosition;

        public SinkViewModel Sink
        {
            get
            {
                return m_Sink;
            }
            private set
            {
                // Same subscription swap as Source, for the sink end.
                if (!Object.ReferenceEquals(value,m_Sink))
                {
                    if (m_Sink != null)
                    {
                        m_Sink.PropertyChanged -= HandleSinkChanged;
                    }
                    m_Sink = value;
                    if (m_Sink != null)
                    {
                        m_Sink.PropertyChanged += HandleSinkChanged;
                    }
                    OnSinkMoved();
                    NPC(nameof(Sink));
                    NPC(nameof(IsConnected));
                    NPC(nameof(IsSinkConnected));
                    NPC(nameof(IsConstantConnection));
                    NPC(nameof(IsOperatorConstantConnection));
                    NPC(nameof(IsNonConstantConnection));
                }
            }
        }

        private void HandleSinkChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SinkViewModel.AnchorAbsolute))
            {
                OnSinkMoved();
            }
            else if (e.PropertyName == nameof(SinkViewModel.IsConnectedToConstant))
            {
                //When an input is ungrounded require a late check of IsConnected and its sub properties
                NPC(nameof(IsNonConstantConnection));
                NPC(nameof(IsConstantConnection));
                NPC(nameof(IsOperatorConstantConnection));
                OnSinkMoved();
            }
            else if (e.PropertyName == nameof(SinkViewModel.Connection))
            {
                // The sink's connection changed, so the link is dropped and rebuilt. The first
                // constant or source that accepts the sink wins, and the search stops there.
                Source = null;
                //If we are deleting a connection make sure our sink moves off the constant 
                //  too so as not to break the logic invariant
                WithdrawConstant(Constant);
                // Both branches need Procedure to be non-null, which holds here because m_Sink is
                // set.
                if (m_Sink.IsConnectedToConstant)
                {
                    //The sink is connected to a constant so offer it the procedure's constants
                    foreach (var c in this.Procedure.EnumerateConstants())
                    {
                        if (OfferConstant(c)) { break; }
                    }
                }
                else
                {
                    //The sink is not connected to a constant, so offer it the available sources
                    foreach (var o in this.Procedure.EnumerateSources())
                    {
                        if (OfferSource(o)) { break; }
                    }
                }
            }
        }

        private void OnSinkMoved()
        {
            SyncPositions();
            NPC(nameof(SinkPosition));
            NPC(nameof(SinkHandle));
            NPC(nameof(SourceHandle));
        }

        /// <summary>
        /// A sink is attached
        /// </summary>
        public bool IsSinkConnected { get { return m_Sink != null; } }

        /// <summary>
        /// Float position of the sink
        /// </summary>
        public System.Windows.Point SinkPosition
        {
            get
            {
                return m_AbsoluteSinkPosition;
            }
            set
            {
                // Ignored while a sink is attached, for the same reason as SourcePosition.
                if (!IsSinkConnected)
                {
                    m_AbsoluteSinkPosition = value;
                    OnSinkMoved();
                }
            }
        }

        /// <summary>
        /// Handle position for use as a spline control point in the view
        /// </summary>
        public System.Windows.Point SinkHandle
        {
            get
            {
                var delta = Point.Subtract(SinkPosition, SourcePosition);
                var distance = (float)delta.Length;
                // When the sink end is loose, its handle bends opposite to the vertical drag. For
                // example, delta (300,40) with a span of about 302.7 gives an offset of about
                // (-100.9,-10).
                var vertical = IsSinkConnected ? 0f : (float)delta.Y * -0.25f;
                return Point.Add(SinkPosition, new Vector(-distance / 3f, vertical));
            }
        }
        #endregion
        /// <summary>
        /// Get the procedure 
        /// </summary>
        protected ProcedureProbe Procedure
        {
            get
            {
                // Uses the first end that is present, in the order sink, source, constant. Returns
                // null when none is attached.
                if (m_Sink != null) return m_Sink.Procedure;
                if (m_Source != null) return m_Source.Procedure;
                if (m_Constant != null) return m_Constant.Procedure;
                return null;
            }
        }

        public bool IsConnected
        {
            get {
                // The override lets a connection being previewed draw as connected before both
                // ends exist.
                return (m_Source != null && m_Sink != null) || m_OverrideShowConnected;
            }
        }

        public bool IsNonConstantConnection
        {
            get
            {
                // True when at least one end exists and the sink is not grounded to a constant.
                // The override forces it to true.
                return (
                    (m_Source != null || m_Sink != null) &&
                    (m_Sink == null || !m_Sink.IsConnectedToConstant)
                ) || m_OverrideShowConnected;
            }
        }

        public bool IsConstantConnection
        {
            get
            {
                // A grounded sink without a real source. The override rules it out so a preview
                // never draws as a constant.
                return (
                    !IsConnected &&
                    m_Sink != null &&
                    m_Sink.IsConnectedToConstant &&
                    !m_OverrideShowConnected
                );
            }
        }

        public bool IsOperatorConstantConnection
        {
            get
            {
                if (!IsConstantConnection) return false;
                // Constants that ground a procedure output are not operator constants.
                if (m_Sink!=null && m_Sink as ProcedureOutputViewModel != null) return false;
                return true;
            }
        }

        private ProcedureConstantProbe m_Constant;

        /// <summary>
        /// Non-null if this is a grounding connection of a constant value
        /// </summary>
        public ProcedureConstantProbe Constant {
            get
            {
                return m_Constant;
            }
            internal set
            {
                if(!ReferenceEquals(value,m_Constant))
                {
                    m_Constant = value;
                    NPC(nameof(Constant));
                }
            }
        }

        private bool m_IsHighlighted;
        private bool m_IsCursorOverSource;

        /// <summary>
        /// This is not an active cursor command, but a hint that the 
        ///  hovering cursor is probably over the source of this connection,
        ///  allowing us to dynamically readjust the handles for aesthetics.
        /// </summary>
        public bool IsCursorOverSource
        {
            // Both hover flags read false unless the connection is highlighted.
            get { return m_IsCursorOverSource && m_IsHighlighted; }
            private set
            {
                if (value != m_IsCursorOverSource)
                {
                    m_IsCursorOverSource = value;
                    NPC(nameof(IsCursorOverSource));
                    NPC(nameof(IsCursorOverSink));
                }
            }
        }

        public bool IsCursorOverSink { get { return !m_IsCursorOverSource && m_IsHighlighted; } }

        private bool m_OverrideShowConnected;

        private bool m_IsSubdued;

        public bool IsSubdued
        {
            get { return m_IsSubdued; }
            set
            {
                if (value != m_IsSubdued)
                {
                    m_IsSubdued = value; NPC(nameof(IsSubdued));
                }
            }
        }
        /// <summary>
        /// Determine what data type this connection is running
        /// </summary>
        public DataType DataType
        {
            get 
            {
                // The data type comes from the first of these that is present: constant, then
                // source, then sink. With none attached it falls back to the default DataType.
                if (m_Constant != null)
                    return m_Constant.DataType;
                if (m_Source == null)
                {
                    if (m_Sink == null)
                        return default(DataType);
                    else
                        return m_Sink.DataType;
                }
                else
                {
                    return m_Source.DataType;
                }
            }
        }

        public ConnectionViewModel(SourceViewModel source, SinkViewModel sink, bool override_show_connection = false)
        {
            // The override is assigned after both ends are set, so the notifications raised during
            // construction see it as false.
            this.Source = source;
            this.Sink = sink;
            m_OverrideShowConnected = override_show_connection;
        }
        public ConnectionViewModel(SinkViewModel sink, bool override_show_connection = false)
        {
            this.Source = null;
            this.Sink = sink;
            m_OverrideShowConnected = override_show_connection;
        }
        public ConnectionViewModel(SourceViewModel source, bool override_show_connection = false)
        {
            this.Source = source;
            this.Sink = null;
            m_OverrideShowConnected = override_show_connection;
        }


        private void SyncPositions()
        {
            if (m_Source != null) { m_AbsoluteSourcePosition = m_Source.AnchorAbsolute; }
            if (m_Sink != null) { m_AbsoluteSinkPosition = m_Sink.AnchorAbsolute; }
        }
        /// <summary>
        /// Offer hook for other connections that want to attach to this point
        ///  but can't because they are too far away
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public bool OfferSource(SourceViewModel source)
        {
            // Reattaches only when the sink already records a connection. Input sources match on
            // SourceID alone, while operator sources must match both OperatorID and SourceID.
            if (m_Sink != null && m_Sink.IsConnected)
            {
                //Check direct source ID
                if ( m_Sink.IsConnectedToInput && source.IsInput && m_Sink.SourceID == source.SourceID) {
                    this.Source = source;
                    return true;
                } else if (m_Sink.IsConnectedToOperator && source.IsOperator && m_Sink.OperatorID == source.OperatorID && m_Sink.SourceID == source.SourceID)
                {
                    this.Source = source;
                    return true;
                }
            }
            return false;
        }
        public bool OfferConstant(ProcedureConstantProbe constant)
        {
            //if we are an endpoint ready for a constant and it emits a matching ID
            if (this.IsConstantConnection && constant.ConstantID == m_Sink.SourceID)
            {
                this.Constant = constant;
                m_Sink.NotifyConstantValue(constant);
                return true;
            }
            return false;
        }

        public bool WithdrawConstant(ProcedureConstantProbe constant)
        {
            // Matches by reference, so only the exact attached constant is removed. Passing null
            // clears nothing unless no constant is attached, and then it still returns true.
            if (ReferenceEquals(Constant, constant))
            {
                Constant = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempt to set the sink point if it is compatible with the current source
        /// </summary>
        /// <param name="sink"></param>
        /// <returns></returns>
        public bool SetPotentialSink(SinkViewModel sink)
        {
            // A null end always succeeds, so the end can be cleared or left loose. Otherwise both
            // ends must carry the same DataType.
            if ((m_Source == null || sink == null || m_Source.DataType == sink.DataType))
            {
                //if source is unset or null it is might be set successfully
                this.Sink = sink;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Attempt to set the source point if it is compatible with the current sink
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public bool SetPotentialSource(SourceViewModel source)
        {
            if ((m_Sink == null || source == null || m_Sink.DataType == source.DataType))
            {
                //if sink is unset or source is null it might be set successfully
                this.Source = source;
                return true;
            }
            return false;
        }

        private void NPC(string name)
        {
            if(PropertyChanged!=null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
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
                if(value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC(nameof(IsHighlighted));
                    NPC(nameof(IsCursorOverSource));
                    NPC(nameof(IsCursorOverSink));
                    if (Procedure != null)
                    {
                        // The procedure tracks a single highlighted connection. Clearing highlight
                        // on any connection sets it to null, even when another connection holds
                        // it.
                        Procedure.HilightedConnection = value ? this : null;
                    }
                }
            }
        }

        public void NotifyHover(Point point, Vector delta)
        {
            // if it's not connected - hover effects should not happen
            if(IsConnected)
            {
                var procedure = Procedure;

                if (procedure != null)
                {// convert from view space to world space via the procedure's view transform
                    var pt = ((IViewTransform)procedure).ViewToWorld(new Vector2((float)point.X, (float)point.Y));
                    point = new Point(pt.X, pt.Y);

                    if (Source != null && Sink != null)
                    {
                        Point source_point = Source.AnchorAbsolute;
                        Point sink_point = Sink.AnchorAbsolute;
                        // Whichever anchor is nearer wins, judged by squared world-space distance.
                        // A tie counts as the sink.
                        IsCursorOverSource = (Point.Subtract(point, source_point).LengthSquared < Point.Subtract(point, sink_point).LengthSquared);
                    }
                }
            }
        }
    }
}
