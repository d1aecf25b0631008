/*
 * Drags from a source either to a sink of the same data type, connecting them, or onto the output
 * area, creating a new procedure output fed by the source. Vertical drags on sources that support
 * it reorder the procedure inputs through the base class. A preview connection follows the cursor
 * while connecting. As an ISinkMonitor, it learns the hovered sink and the output-area index from
 * the DraggingOver tools, and EndConnection turns whichever is set into one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Belsarix.Plugin;
using Commands2;
using Vice.Core.Tools;


namespace FenroLix.Tools
{
	[Tool.Target(typeof(SourceViewModel))]
	[Tool.Context(Toolbox.ToolboxType.MouseDrag)]
	class NewConnectionFromSource : ConnectionPointDragEditing, ISinkMonitor
	{
		SinkViewModel					m_CurrentTarget = null;
		ConnectionPointHighlights		m_OldHighlight;
		ConnectionViewModel				m_Connection;

		/// <summary>
		/// -1 means the cursor is not over the output area.
		/// </summary>
		Int32 m_NewProcedureOutputIndex = -1;

		List<SinkViewModel> m_HighlightedSinks = new List<SinkViewModel>();

		SourceViewModel Source
		{
			get { return GetTargets<SourceViewModel>().First(); }
		}

		protected override ConnectionPointViewModel ConnectionPoint
		{
			get { return Source; }
		}

		protected override ProcedureElementsProbe ConnectionPointElements
		{
			get { return Procedure.Inputs; }
		}

		protected override RearrangeProcedureIOCommand CreateIORearrangementCommand(List<int> new_io)
		{
			return new RearrangeProcedureInputsCommand(Procedure, new_io);
		}

		protected override void CancelConnection()
		{
			if (m_Connection != null)
			{
				TargetSink = null;
				Procedure.Connections.Remove(m_Connection);
				m_Connection = null;
				UnhighlightSinks();
			}
		}

		/// <summary>
		/// The preview is added to the procedure's connections with its loose end at the cursor in
		/// world coordinates, and every sink of the source's data type is marked Possible.
		/// </summary>
		protected override bool BeginConnection(System.Windows.Point pos)
		{
			m_Connection = new ConnectionViewModel(Source, true);
			Procedure.Connections.Add(m_Connection);
			m_Connection.SinkPosition = ViewToWorld(pos);
			HighlightSinks();
			return m_Connection != null;
		}

		protected override void UpdateConnection(System.Windows.Point pos)
		{
			m_Connection.SinkPosition = ViewToWorld(pos);
		}
		
		/// <summary>
		/// A targeted sink wins over the output area; with neither, the drag is cancelled. The sink
		/// case also deletes any constant the sink was connected to, in the same transaction.
		/// </summary>
		protected override void EndConnection()
		{
			if (m_CurrentTarget == null && m_NewProcedureOutputIndex == -1)
			{
				Cancel();
				return;
			}


			if (m_CurrentTarget != null)
			{
				CommandSequence sequence = new CommandSequence();
				sequence.Add(new BeginLibraryTransaction(m_CurrentTarget.Procedure));

				// Command to connect the source to the sink
				EditConnectionCommand connect = new EditConnectionCommand(m_CurrentTarget, Source);
				sequence.Add(connect);

				// Delete any connection constant on the sink we've just connected
				if (m_CurrentTarget.IsConnectedToConstant)
				{
					DeleteConstantCommand deleteConstant = new DeleteConstantCommand(m_CurrentTarget.ConstantInstance);
					sequence.Add(deleteConstant);
				}

				sequence.Add(new EndLibraryTransaction(m_CurrentTarget.Procedure));
				IssueCommand(sequence);
				return;
			}

			if (m_NewProcedureOutputIndex != -1)
			{
				CommandSequence sequence = new CommandSequence();
				sequence.Add(new BeginLibraryTransaction(Procedure));

				// The ID is generated first because both the add-output command and the connection
				// refer to it; the output takes the source's name and data type.
				Int32 procedure_output_id = Procedure.Outputs.GenerateNewID();

				AddProcedureOutputCommand add_output = new AddProcedureOutputCommand(Procedure, procedure_output_id, Source.Name, Source.DataType, -1);
				sequence.Add(add_output);

				EditConnectionCommand connect = new EditConnectionCommand(procedure_output_id, Source);
				sequence.Add(connect);

				sequence.Add(new EndLibraryTransaction(Procedure));
				IssueCommand(sequence);
			}

		}

		void HighlightSinks()
		{
			m_HighlightedSinks.AddRange(Procedure.EnumerateSinkType(Source.DataType));
			foreach (SinkViewModel sink in m_HighlightedSinks)
			{
				sink.Highlight = ConnectionPointHighlights.Possible;
			}
		}

		void UnhighlightSinks()
		{
			foreach (SinkViewModel sink in m_HighlightedSinks)
			{
				sink.IsHighlighted = false;
			}
			m_HighlightedSinks.Clear();
		}

		/// <summary>
		/// Ignored unless a preview connection exists and the value differs from the current
		/// target. A sink of another data type is ignored too, leaving the previous target. On a
		/// change, the old target's saved highlight is restored, the new target's highlight is
		/// saved and set to Targeted, and the preview is told its potential sink.
		/// </summary>
		public SinkViewModel TargetSink 
		{
			set
			{
				if (m_Connection != null && value != m_CurrentTarget)
				{
					if (value == null || CheckValidTarget(value))
					{
						if (m_CurrentTarget != null)
						{
							// revert old sink back to old highlight
							m_CurrentTarget.Highlight = m_OldHighlight;
						}
						m_CurrentTarget = value;
						if (m_CurrentTarget != null)
						{
							m_OldHighlight = m_CurrentTarget.Highlight;
							m_CurrentTarget.Highlight = ConnectionPointHighlights.Targeted;
						}
					    m_Connection.SetPotentialSink(m_CurrentTarget);
					}
				}
			}
		}

		public Int32 NewProcedureOutputIndex 
		{ 
			set 
			{ 
				m_NewProcedureOutputIndex = value; 
			} 
		}

		Boolean CheckValidTarget(SinkViewModel target)
		{
			return target.DataType == Source.DataType;
		}
	}
}
