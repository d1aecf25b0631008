/*
 * Provides two drag tools for wiring connections inside a procedure. NewConnectionFromSink drags a
 * new connection out of a sink and highlights sources of the sink's data type. On release it
 * either connects the sink to the chosen source, or adds a new procedure input and wires every
 * instance of the procedure to a fresh constant for it. MoveExistingConnection drags one end of a
 * connection to a new source or sink, or leaves it detached and gives the freed sink a constant.
 * Hover feedback arrives through the monitor setters, which record the chosen point and swap its
 * highlight, and changes are issued as one sequence between library-transaction begin and end.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Sharp3D.Math.Core;
using System.Windows.Media.Media3D;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Vice.Core.Tools;
using Commands2;
using Vice.Core.Maths;
using Vice.Core;
using FenroLix;
using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Tool.Target(typeof(SinkViewModel))]
    [Tool.Context(Toolbox.ToolboxType.Default)]
    class NewConnectionFromSink : ConnectionPointDragEditing, ISourceMonitor
    {
        /// <summary>
        /// m_CurrentTarget is the hovered source that passed the type check, and m_OldHighlight
        /// keeps its earlier highlight so it can be restored when the cursor moves off.
        /// </summary>
        private SourceViewModel m_CurrentTarget = null;
        private ConnectionPointHighlights m_OldHighlight = ConnectionPointHighlights.None;
        private ConnectionViewModel m_Connection;
        /// <summary>
        /// -1 means no new procedure input was offered; any other value lets a release with no
        /// source target add a new input.
        /// </summary>
        private int m_NewProcedureInputIndex = -1;
        private List<SourceViewModel> m_HighlightedSources = new List<SourceViewModel>();
        private SinkViewModel Sink { get { return GetTargets<SinkViewModel>().First(); } }
        protected override ConnectionPointViewModel ConnectionPoint { get { return Sink; } }
        /// <summary>
        /// For this tool the inherited editing logic reorders the procedure's outputs, through the
        /// outputs collection and RearrangeProcedureOutputsCommand.
        /// </summary>
        protected override ProcedureElementsProbe ConnectionPointElements { get { return Procedure.Outputs; } }

        protected override RearrangeProcedureIOCommand CreateIORearrangementCommand(List<int> new_io)
        {
            return new RearrangeProcedureOutputsCommand(Procedure, new_io);
        }

        protected override bool BeginConnection(Point pos)
        {
            // The preview connection hangs off the sink and is added to the procedure's
            // connections so it is drawn. Its free end follows the cursor in world coordinates.
            m_Connection = new ConnectionViewModel(Sink, true);
            Procedure.Connections.Add(m_Connection);
            m_Connection.SourcePosition = ViewToWorld(pos);
            HighlightSources();
            return m_Connection != null;
        }

        protected override void UpdateConnection(Point pos)
        {
            m_Connection.SourcePosition = ViewToWorld(pos);
        }

        protected override void CancelConnection()
        {
            if (m_Connection != null)
            {
                // TargetSource is cleared while m_Connection is still set, because the setter
                // ignores calls once it is null; this restores the hovered source's highlight. The
                // null check makes a second cancel do nothing.
                TargetSource = null;
                Procedure.Connections.Remove(m_Connection);
                m_Connection = null;
                UnhighlightSources();
            }
        }

        protected override void EndConnection()
        {
            // With neither a compatible source nor a new-input offer, the drag is cancelled and
            // nothing is issued.
            if (m_CurrentTarget == null && m_NewProcedureInputIndex == -1)
            {
                Cancel();
                return;
            }

            if (m_CurrentTarget != null)
            {
                CommandSequence transaction = new CommandSequence();
                transaction.Add(new BeginLibraryTransaction(m_CurrentTarget.Procedure));

                EditConnectionCommand edit_connection = new EditConnectionCommand(Sink, m_CurrentTarget);
                transaction.Add(edit_connection);
                // If the sink was fed by a constant, that constant is deleted in the same
                // transaction, so the sink is left with only the new source.
                if(Sink.IsConnectedToConstant)
                {
                    DeleteConstantCommand delete_constant = new DeleteConstantCommand(Sink.ConstantInstance);
                    transaction.Add(delete_constant);
                }

                transaction.Add(new EndLibraryTransaction(m_CurrentTarget.Procedure));
                IssueCommand(transaction);
                return;
            }
            else
            {
                CommandSequence transaction = new CommandSequence();
                transaction.Add(new BeginLibraryTransaction(Procedure));

                // The new input takes a fresh ID from the procedure's inputs, and the sink is
                // connected to that input instead of to a source.
                int proc_input = Procedure.Inputs.GenerateNewID();
                AddProcedureInputCommand add_input = new AddProcedureInputCommand(Procedure, proc_input, Sink.Name, Sink.DataType, -1);
                transaction.Add(add_input);
                EditConnectionCommand edit_connection = new EditConnectionCommand(Sink, proc_input, EditConnectionCommand.ConnectFrom.ProcedureInput);
                transaction.Add(edit_connection);
                if (Sink.IsConnectedToConstant)
                {
                    DeleteConstantCommand delete_constant = new DeleteConstantCommand(Sink.ConstantInstance);
                    transaction.Add(delete_constant);
                }
                // Every operator instance of this procedure needs a value for the new input. Each
                // host procedure is loaded and given a constant built from the sink's data type,
                // wired to that input.
                foreach (ProcedureOperatorProbe op_instance in ProcedureOperatorProbe.EnumerateAllInstancesOf(Procedure))
                {
                    op_instance.Procedure.Ensure(ProcedureIs.Loaded);
                    // NewConstantID is read from the add command when the edit command is built,
                    // before the sequence is issued.
                    AddConstantCommand add_constant = new AddConstantCommand(op_instance.Procedure, new DataValue(Sink.DataType));
                    transaction.Add(add_constant);
                    EditConnectionCommand edit_op_connection = new EditConnectionCommand(op_instance.Procedure,
                                                                                         op_instance.OperatorID, proc_input, add_constant.NewConstantID,
                                                                                         EditConnectionCommand.ConnectFrom.Constant, 0, 0);
                    transaction.Add(edit_op_connection);
                }

                transaction.Add(new EndLibraryTransaction(Procedure));
                IssueCommand(transaction);
            }
        }

        private void HighlightSources()
        {
            // Sources are gathered by the sink's data type and kept in the list, so exactly these
            // are reset afterwards.
            m_HighlightedSources.AddRange(Procedure.EnumerateSourceType(Sink.DataType));
            foreach (SourceViewModel source in m_HighlightedSources)
            {
                source.Highlight = ConnectionPointHighlights.Compatible2;
            }
        }

        private void UnhighlightSources()
        {
            foreach (SourceViewModel source in m_HighlightedSources)
            {
                // Resetting goes through IsHighlighted instead of a saved Highlight value, and the
                // list is emptied for the next drag.
                source.IsHighlighted = false;
            }
            m_HighlightedSources.Clear();
        }

        public SourceViewModel TargetSource
        {
            set
            {
                // Ignored when no drag is running or the same source is reported again. An
                // incompatible source is ignored and the current choice stays, while null clears
                // it.
                if (m_Connection == null || value == m_CurrentTarget) return;
                if (value == null || CheckValidTarget(value))
                {
                    if (m_CurrentTarget != null)
                        m_CurrentTarget.Highlight = m_OldHighlight;
                    m_CurrentTarget = value;
                    if (m_CurrentTarget != null)
                    {
                        // The source's current highlight is saved before it is marked Chosen2, so
                        // moving off restores it.
                        m_OldHighlight = m_CurrentTarget.Highlight;
                        m_CurrentTarget.Highlight = ConnectionPointHighlights.Chosen2;
                    }
                    m_Connection.SetPotentialSource(m_CurrentTarget);
                }
            }
        }

        /// <summary>
        /// Only stored here; EndConnection compares it against -1 and uses it as nothing more than
        /// a flag.
        /// </summary>
        public int NewProcedureInputIndex
        {
            set
            {
                m_NewProcedureInputIndex = value;
            }
        }

        /// <summary>
        /// Only an exact data-type match with the sink counts as valid.
        /// </summary>
        private bool CheckValidTarget(SourceViewModel target)
        {
            return (target.DataType == Sink.DataType);
        }
    }

    /// <summary>
    /// Drags one end of an existing connection. m_IsMovingSource decides which end moves and which
    /// monitor setters are honoured.
    /// </summary>
    [Tool.Target(typeof(ConnectionViewModel))]
    [Tool.Context(Toolbox.ToolboxType.Default)]
    class MoveExistingConnection : Augmenter, ISinkMonitor, ISourceMonitor
    {
        /// <summary>
        /// -1 means no new index was offered; each setter stores its index only when the matching
        /// end is the one moving.
        /// </summary>
        private int m_NewProcedureOutputIndex = -1;
        private int m_NewProcedureInputIndex = -1;

        private SourceViewModel m_CurrentSourceTarget = null;
        private SinkViewModel m_CurrentSinkTarget = null;
        private ConnectionPointHighlights m_OldHighlight = ConnectionPointHighlights.None;
        private List<ConnectionPointViewModel> m_HighlightedConnectionPoints = new List<ConnectionPointViewModel>();
        private ConnectionViewModel m_ConnectionPreview = null;
        private bool m_IsMovingSource;

        private ConnectionViewModel Connection { get { return GetTargets<ConnectionViewModel>().First(); } }
        /// <summary>
        /// Takes the procedure from the attached source first, then the sink, and gives null when
        /// neither end is attached.
        /// </summary>
        private ProcedureProbe Procedure
        {
            get
            {
                if (Connection.Source != null)
                    return Connection.Source.Procedure;
                else if (Connection.Sink != null)
                    return Connection.Sink.Procedure;
                return null;
            }
        }

        public override void Deactivate()
        {
            Done();
        }

        /// <summary>
        /// While the preview exists, clearing TargetSink and TargetSource restores the hovered
        /// point's highlight before the preview is removed. Deactivate also calls this, so leaving
        /// in mid-drag clears everything.
        /// </summary>
        private void Done()
        {
            if (m_ConnectionPreview != null)
            {
                TargetSink = null;
                TargetSource = null;
                Procedure.Connections.Remove(m_ConnectionPreview);
                m_ConnectionPreview = null;
                UnhighlightConnectionPoints();
            }
            Connection. IsSubdued = false;
        }

        public override bool BeginDrag(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left)
            {
                // Only non-constant connections build a preview; for the rest BeginDrag still
                // claims the left button and does nothing else.
                if (Connection.IsNonConstantConnection)
                {
		            // Grabbing near the source end while a sink is attached moves the source: the
		            // preview hangs off the sink and its source follows the cursor. Otherwise the
		            // source stays fixed and the sink end follows.
		            if(Connection.IsCursorOverSource && Connection.Sink != null)
		            {
			            m_IsMovingSource = true;
			            m_ConnectionPreview = new ConnectionViewModel( Connection.Sink, true );
                        Procedure.Connections.Add( m_ConnectionPreview );
		                m_ConnectionPreview.SourcePosition = ViewToWorld(pos);
		            }
		            else if(Connection.Source != null)
		            {
			            m_IsMovingSource = false;
                        m_ConnectionPreview = new ConnectionViewModel(Connection.Source, true);
			            Procedure.Connections.Add( m_ConnectionPreview );
		                m_ConnectionPreview.SinkPosition = ViewToWorld(pos);
		            }
		            else
		            {
			            return true; // tool doesn't support this
		            }

		            // The connection being moved is dimmed while its preview is dragged.
		            Connection.IsHighlighted = false;
		            Connection.IsSubdued = true;
		            HighlightConnectionPoints();
		        }
                return true;
            }
            return false;
        }

        public override bool Drag(MouseButton button, Point pos, Vector delta)
        {
            if (button == MouseButton.Left && m_ConnectionPreview != null)
            {
                if (m_IsMovingSource)
                {
                    m_ConnectionPreview.SourcePosition = ViewToWorld(pos);
                }
                else
                {
                    m_ConnectionPreview.SinkPosition = ViewToWorld(pos);
                }
                return true;
            }
            return false;
        }

        public override bool EndDrag(MouseButton button, Point pos)
        {
            if (button == MouseButton.Left && m_ConnectionPreview != null)
            {
                CommandSequence transaction = new CommandSequence();
                transaction.Add(new BeginLibraryTransaction(Procedure));

                // A hovered valid point or an offered new index counts as a target; with none at
                // all, the connection is detached.
                if (m_CurrentSourceTarget != null || m_CurrentSinkTarget != null || m_NewProcedureInputIndex >= 0 || m_NewProcedureOutputIndex >= 0)
                {
                    if (m_CurrentSinkTarget == null && m_CurrentSourceTarget == null)
                    {
                        return false;
                    }
		            else if(m_IsMovingSource)
		            {
			            // New target is a source point
                        EditConnectionCommand edit_connection = new EditConnectionCommand(Connection.Sink, m_CurrentSourceTarget);    
			            transaction.Add(edit_connection);
		            }
		            else
		            {
			            // New target is a sink point (and we wind up with a dangling source)
			            if(m_CurrentSinkTarget != null && m_CurrentSinkTarget.IsConnectedToConstant)
			            {
				            // If we somehow wind up with two constants being connected to the sink, we need
				            // to destroy the existing one so that we don't wind up with two :(
                            DeleteConstantCommand delete_constant = new DeleteConstantCommand(m_CurrentSinkTarget.ConstantInstance);
				            transaction.Add(delete_constant);
			            }
                        // The fixed source is wired to the new sink. Any sink it leaves gets a
                        // constant made from that sink's OldConstantValue.
                        EditConnectionCommand edit_connection1 = new EditConnectionCommand(m_CurrentSinkTarget, Connection.Source);
			            transaction.Add(edit_connection1);
                        if (Connection.Sink != null)
                        {
                            AddConstantCommand add_constant = new AddConstantCommand(Procedure, Connection.Sink.OldConstantValue);
                            transaction.Add(add_constant);
                            // NewConstantID is taken from the add command when this edit is built,
                            // before the sequence is issued.
                            EditConnectionCommand edit_connection2 = new EditConnectionCommand(Connection.Sink, add_constant.NewConstantID, EditConnectionCommand.ConnectFrom.Constant);
                            transaction.Add(edit_connection2);
                        }
		            }
	            }
	            else
	            {
		            // Sink/source just hanging out in space ether	
                    if (Connection.Sink != null)
                    {
                        // Dropped in empty space, the old sink is reconnected to a new constant
                        // made from its OldConstantValue.
                        AddConstantCommand add_constant2 = new AddConstantCommand(Procedure, Connection.Sink.OldConstantValue);
                        transaction.Add(add_constant2);
                        EditConnectionCommand edit_constant = new EditConnectionCommand(Connection.Sink, add_constant2.NewConstantID, EditConnectionCommand.ConnectFrom.Constant);
                        transaction.Add(edit_constant);
                    }
	            }

                transaction.Add(new EndLibraryTransaction(Procedure));
                IssueCommand(transaction);

	            // After issuing, the preview, highlights and dimming are cleared.
	            Done();
                return true;
            }
            return false;
        }

        private void HighlightConnectionPoints()
        {
            // Compatible points come from the fixed end's data type: sources matching the sink
            // when the source moves, otherwise sinks matching the source.
            if (m_IsMovingSource)
            {
                m_HighlightedConnectionPoints.AddRange(Procedure.EnumerateSourceType(Connection.Sink.DataType));
            }
            else
            {
                m_HighlightedConnectionPoints.AddRange(Procedure.EnumerateSinkType(Connection.Source.DataType));
            }

            foreach (ConnectionPointViewModel connection in m_HighlightedConnectionPoints)
            {
                connection.Highlight = ConnectionPointHighlights.Compatible2;
            }
        }

        private void UnhighlightConnectionPoints()
        {
            foreach (ConnectionPointViewModel connection in m_HighlightedConnectionPoints)
            {
                connection.IsHighlighted = false;
            }
            m_HighlightedConnectionPoints.Clear();
        }

        /// <summary>
        /// Converts a view point to world space through the procedure, narrowing to float for
        /// Vector2 and widening back for Point.
        /// </summary>
        private Point ViewToWorld(Point pos)
        {
            var proc = Procedure;
            var world_pos = proc.ViewToWorld(new Vector2((float)pos.X, (float)pos.Y));
            return new Point(world_pos.X, world_pos.Y);
        }

        public SinkViewModel TargetSink
        {
            set
            {
                // Honoured only while the sink end moves; otherwise it follows the same rules as
                // TargetSource.
                if (m_IsMovingSource || m_ConnectionPreview == null || value == m_CurrentSinkTarget) return;
                if (value == null || CheckValidSinkTarget(value))
                {
                    if (m_CurrentSinkTarget != null)
                        m_CurrentSinkTarget.Highlight = m_OldHighlight;
                    m_CurrentSinkTarget = value;
                    if (m_CurrentSinkTarget != null)
                    {
                        m_OldHighlight = m_CurrentSinkTarget.Highlight;
                        m_CurrentSinkTarget.Highlight = ConnectionPointHighlights.Chosen2;
                    }
                    m_ConnectionPreview.SetPotentialSink(m_CurrentSinkTarget);
                }
            }
        }

        public int NewProcedureOutputIndex
        {
            set
            {
                // Accepted only while the sink end is moving.
                if(m_IsMovingSource == false)
                {
                    m_NewProcedureOutputIndex = value;
                }
            }
        }

        private bool CheckValidSinkTarget(SinkViewModel target)
        {
            // A sink is valid only when the connection has a source and their data types match
            // exactly.
            return Connection.Source != null && target.DataType == Connection.Source.DataType;
        }

        public SourceViewModel TargetSource
        {
            set
            {
                if (m_IsMovingSource == false || m_ConnectionPreview == null || value == m_CurrentSourceTarget) return;
                if (value == null || CheckValidSourceTarget(value))
                {
                    if (m_CurrentSourceTarget != null)
                        m_CurrentSourceTarget.Highlight = m_OldHighlight;
                    m_CurrentSourceTarget = value;
                    if (m_CurrentSourceTarget != null)
                    {
                        m_OldHighlight = m_CurrentSourceTarget.Highlight;
                        m_CurrentSourceTarget.Highlight = ConnectionPointHighlights.Chosen2;
                    }
                    m_ConnectionPreview.SetPotentialSource(m_CurrentSourceTarget);
                }
            }
        }

        public int NewProcedureInputIndex
        {
            set
            {
                // Accepted only while the source end is moving.
                if(m_IsMovingSource == true)
                {
                    m_NewProcedureInputIndex = value;
                }
            }
        }

        private bool CheckValidSourceTarget(SourceViewModel target)
        {
            // A source is valid only when the connection has a sink and their data types match
            // exactly.
            return Connection.Sink != null && target.DataType == Connection.Sink.DataType;
        }

    }
}
